namespace WeldeRix;

/// <summary>One encoded access unit in Annex B form and its time in 100 ns units.</summary>
internal sealed record EncodedVideo(byte[] AnnexB, long Time);
