namespace WeldeRix;

/// <summary>An audio input that reports captured sample buffers and failures.</summary>
interface IAudioSource : IDisposable
{
  /// <summary>
  /// Identifies the source among others; Name is for display.
  /// </summary>
  string Id { get; }
  string Name { get; }

  /// <summary>
  /// Raised with a double and the sample buffer for each capture.
  /// </summary>
  event Action<double, float[]>? Buffer;
  /// <summary>
  /// Raised with a message when capture fails.
  /// </summary>
  event Action<string>? Failed;
}
