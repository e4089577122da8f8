namespace WeldeRix;

/// <summary>What the stream carries, sent to the server as onMetaData.</summary>
internal sealed record StreamMetadata(
    VideoCodec Codec,
    int Width,
    int Height,
    int FrameRate,
    int VideoKbps,
    int AudioKbps,
    int SampleRate,
    int Channels);
