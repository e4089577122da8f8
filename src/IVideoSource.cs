namespace WeldeRix;

/// <summary>A video input that delivers frames and reports failures.</summary>
interface IVideoSource : IAsyncDisposable
{
  /// <summary>
  /// Id and Name identify the source and give it a display label.
  /// </summary>
  string Id { get; }
  string Name { get; }
  bool Letterbox { get; }
  /// <summary>
  /// Standby can be set by the consumer.
  /// </summary>
  bool Standby { get; set; }

  /// <summary>
  /// Raised for each delivered frame.
  /// </summary>
  event Action<VideoFrame>? Frame;
  event Action<string>? Failed;
}
