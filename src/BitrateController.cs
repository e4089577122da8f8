using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldeRix;

/// Lowers the encoder's bitrate when the link can't carry it, and raises it again after a
/// calm stretch.
///
/// A cut follows congestion with a steady queue above 32 KiB, or a backlog of more than
/// one and a half seconds. It takes the bitrate to 90% of what the link achieved, or 60%
/// when the backlog is steep, but never below 70% of the current rate in one step. After a
/// cut the level holds for three seconds unless the backlog keeps growing.
internal sealed class BitrateController {
    /// <summary>
    /// 61,440 bits per second; a cut never goes below Minimum, which defaults to this.
    /// </summary>
    public const int Floor = 60 * 1024;
    /// <summary>
    /// Subtracted from the link's capacity so video and audio fit together.
    /// </summary>
    public const int AudioBitrate = 96_000;

    private readonly Queue<long> sent = new();
    private readonly Queue<long> queued = new();
    private int calmSeconds;
    private int holdSeconds;

    public BitrateController(int maximum, int start, int minimum = Floor) {
        Maximum = maximum;
        Minimum = minimum;
        Bitrate = start;
    }

    public int Maximum { get; }
    public int Minimum { get; }
    public int Bitrate { get; private set; }

    public void Reset() {
        sent.Clear();
        queued.Clear();
        calmSeconds = 0;
        holdSeconds = 0;
    }

    /// One sample per second. Returns the new bitrate when it changed.
    public (int Bitrate, Reason Reason)? Update(
        long sentBytesPerSecond,
        long queuedBytes,
        bool congested
    ) {
        sent.Enqueue(sentBytesPerSecond);
        // Five seconds of throughput are averaged, smoothing one-second swings.
        if (sent.Count > 5) sent.Dequeue();

        queued.Enqueue(queuedBytes);
        // The smallest of the last three queue sizes counts as the steady backlog, so a brief
        // burst doesn't trigger a cut.
        if (queued.Count > 3) queued.Dequeue();

        long averageSent = sent.Sum() / sent.Count;
        // Bytes to bits, less the audio: 100,000 B/s average gives 800,000 − 96,000 = 704,000 bps
        // for video.
        long capacity = Math.Max(0, averageSent * 8 - AudioBitrate);

        long steadyBacklog = queued.Min();
        double backlog = BacklogSeconds(steadyBacklog, averageSent, Bitrate + AudioBitrate);

        if (holdSeconds > 0) holdSeconds--;

        if ((congested && steadyBacklog > 32 * 1024) || backlog > 1.5) {
            calmSeconds = 0;
            // During the hold only a backlog above six seconds forces another cut.
            if (holdSeconds > 0 && backlog <= breakHoldAt) return null;

            // With nothing measured sent, the cut falls back to 80% of the current rate.
            long reduced = capacity > 0 ? capacity * 9 / 10 : Bitrate * 8L / 10;
            if (backlog > steepAt && capacity > 0) reduced = Math.Min(reduced, capacity * 6 / 10);
            // From 2,000,000 bps with 704,000 capacity: 90% gives 633,600, but the 70% floor lifts
            // it to 1,400,000.
            reduced = Math.Max(Minimum, Math.Max(Bitrate * 7L / 10, reduced));
            // A result not below the current rate is no cut, and the hold isn't restarted.
            if (reduced >= Bitrate) return null;

            Bitrate = (int)reduced;
            holdSeconds = 3;
            return (Bitrate, backlog > steepAt ? Reason.Backlog : Reason.Congested);
        }

        /// Calm only while the send queue stays below 64 KiB and data is leaving.
        if (queuedBytes >= 64 * 1024 || sentBytesPerSecond <= 0) {
            calmSeconds = 0;
            return null;
        }

        /// Fifteen calm seconds raise the rate by a tenth of the maximum, never past it.
        calmSeconds++;
        // Any cut or busy second resets the count.
        if (calmSeconds < 15 || Bitrate >= Maximum) return null;
        calmSeconds = 0;

        // With a 3,000,000 maximum each raise adds 300,000, capped at the maximum.
        Bitrate = Math.Min(Maximum, Bitrate + Maximum / 10);
        return (Bitrate, Reason.Recovered);
    }

    /// How long the queued bytes would take to leave at the rate being achieved, with a
    /// quarter of the payload's rate as the least assumed, so that an idle link doesn't
    /// read as an endless backlog.
    public static double BacklogSeconds(long queuedBytes, long sentBytesPerSecond, long payloadBitsPerSecond) =>
        queuedBytes == 0
            ? 0
            : queuedBytes * 8.0 / Math.Max(Math.Max(sentBytesPerSecond * 8, payloadBitsPerSecond / 4), 1);

    private const double breakHoldAt = 6;
    private const double steepAt = 3;

    public enum Reason { Congested, Backlog, Recovered }
}
