namespace WeldeRix;

/// <summary>One NV12 picture and the host time (seconds, <see cref="HostClock"/>) it was taken at.</summary>
internal sealed record VideoFrame(byte[] Nv12, int Width, int Height, double Time);
