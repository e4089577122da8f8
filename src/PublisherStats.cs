/*
 * Holds one snapshot of upload rate, queue backlog, frame rate and codec.
 */
namespace WeldeRix;

internal sealed record PublisherStats(
    int UploadKbps,
    int TargetKbps,
    int QueuedKB,
    double BacklogSeconds,
    int Fps,
    VideoCodec Codec,
    string Quality);
