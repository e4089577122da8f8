using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeRix;

/// A video encoder whose bitrate can change while it runs.
///
/// Changes go straight to the live session until that session ignores one. After that,
/// <see cref="SetBitrate" /> starts a new session in the background and feeds it the same
/// input. The new session takes over with its first picture at or after the moment it
/// started receiving frames, so no picture is published twice.
internal sealed class VideoEncoder : IDisposable {
    /// <summary>
    /// Every field below is read and written only under this lock; session callbacks and the
    /// background start take it too.
    /// </summary>
    private readonly object gate = new();
    private readonly bool allowSoftware;
    /// <summary>
    /// Pictures from the incoming session, kept until the live one reaches the switch point; more
    /// than a second's worth forces the switch.
    /// </summary>
    private readonly List<EncodedVideo> held = [];

    private EncoderSession active;
    private EncoderSession? next;
    private int nextBitrate;
    /// <summary>
    /// Timestamp of the first frame fed to the incoming session; the live session hands over at its
    /// first picture at or after it.
    /// </summary>
    private long? switchAt;
    /// <summary>
    /// True while a session start is in flight, so a second start never begins alongside it.
    /// </summary>
    private bool starting;
    private bool disposed;

    /// Set by the caller; <see cref="Bitrate" /> may lag behind while the new session starts.
    private int wantedBitrate;

    /// <summary>
    /// Until a session has ignored a live change, rate changes are done in place. After the
    /// first ignored change the rest are session switches, with up to a second of both
    /// streams in between.
    /// </summary>
    private bool inPlace = true;

    public VideoCodec Codec { get; }
    public int Width { get; }
    public int Height { get; }
    public int FrameRate { get; }
    public int Bitrate { get; private set; }
    public string Name => active.Name;
    public bool IsHardware => active.IsHardware;
    /// <summary>
    /// The counter belongs to the live session, so it starts again from that session's count after
    /// every switch.
    /// </summary>
    public long DroppedFrames => Interlocked.Read(in active.DroppedFrames);

    public event Action<EncodedVideo>? Encoded;
    public event Action<string>? Failed;

    private VideoEncoder(EncoderSession first, bool allowSoftware) {
        active = first;
        this.allowSoftware = allowSoftware;
        Codec = first.Codec;
        Width = first.Width;
        Height = first.Height;
        FrameRate = first.FrameRate;
        wantedBitrate = Bitrate = first.Bitrate;
        Attach(first);
    }

    public static async Task<VideoEncoder> StartAsync(
        VideoCodec codec,
        int width,
        int height,
        int frameRate,
        int bitrate,
        bool allowSoftware = true
    ) {
        var session = await EncoderSession.StartAsync(
            codec, width, height, frameRate, bitrate, allowSoftware
        );
        return new VideoEncoder(session, allowSoftware);
    }

    private void Attach(EncoderSession session) {
        // Each handler carries its session so a late event from a retired or replaced session can
        // be told apart and ignored.
        session.Encoded += picture => OnEncoded(session, picture);
        session.Failed += reason => OnFailed(session, reason);
        session.BitrateChangeIgnored += _ => OnChangeIgnored(session);
    }

    /// <summary>
    /// Input always goes to the live session and, once a switch is in progress, to the one
    /// being prepared as well: that way its first frame is a key frame and needs no history.
    /// </summary>
    public bool Encode(byte[] nv12, long time) {
        lock (gate) {
            if (disposed) return false;
            if (next is not null) {
                // Only the first frame after the incoming session is attached sets the switch
                // point; later frames leave it unchanged.
                switchAt ??= time;
                next.Encode(nv12, time);
            }
            return active.Encode(nv12, time);
        }
    }

    public void SetBitrate(int bitsPerSecond) {
        lock (gate) {
            // A repeated value is dropped here, so the same request never starts a second session.
            if (disposed || bitsPerSecond == wantedBitrate) return;
            wantedBitrate = bitsPerSecond;

            if (inPlace) {
                active.SetBitrate(bitsPerSecond);
                Bitrate = bitsPerSecond;
                return;
            }

            StartNextSession();
        }
    }

    public void RequestKeyframe() {
        lock (gate) {
            active.RequestKeyframe();
        }
    }

    /// The session understood the request and then ignored it. Every later change takes a
    /// session switch instead.
    private void OnChangeIgnored(EncoderSession session) {
        lock (gate) {
            if (!ReferenceEquals(session, active) || disposed) return;

            if (inPlace) Log.Info($"{session.Name} ignores live bitrate changes: switching encoder sessions instead");
            inPlace = false;
            // The live session kept its old rate, so the reported rate goes back to it before a
            // switch is tried.
            Bitrate = session.Bitrate;
            StartNextSession();
        }
    }

    /// Begins a session for <see cref="wantedBitrate" />. Starts one at a time; further
    /// changes are picked up when it arrives.
    private void StartNextSession() {
        // A change made while a session is starting is picked up when that session takes over,
        // because it calls this again.
        if (starting || next is not null || disposed || wantedBitrate == Bitrate) return;

        starting = true;
        // Captured under the lock, so a later change can't alter the rate of the session being
        // started.
        int bitrate = wantedBitrate;
        _ = Task.Run(async () => {
            EncoderSession? session = null;
            try {
                session = await EncoderSession.StartAsync(
                    Codec, Width, Height, FrameRate, bitrate, allowSoftware
                );
            } catch (Exception e) {
                Log.Warn($"Couldn't start an encoder at {bitrate / 1000} kbps: {e.Message}");
            }

            lock (gate) {
                starting = false;
                // A failed start leaves the encoder on the live session; the next change tries
                // again.
                if (session is null) return;
                // The encoder was disposed while this session started, so the new session is
                // retired rather than attached.
                if (disposed) {
                    Retire(session);
                    return;
                }

                Attach(session);
                next = session;
                nextBitrate = bitrate;
                // Cleared so the switch point comes from the first frame this session actually
                // receives.
                switchAt = null;
            }
        });
    }

    /// Only a picture from the live session is published until the next one has taken over:
    /// both encode the same timeline, so publishing both would duplicate pictures.
    private void OnEncoded(EncoderSession from, EncodedVideo picture) {
        List<EncodedVideo>? publish = null;

        lock (gate) {
            if (ReferenceEquals(from, active)) {
                // The live session's own picture at the switch point is dropped; the held pictures
                // from the incoming one cover that time.
                if (next is not null && switchAt is { } at && picture.Time >= at) {
                    Log.Info($"Encoder: {Bitrate / 1000} → {nextBitrate / 1000} kbps (new session)");
                    Retire(active);
                    active = next;
                    next = null;
                    switchAt = null;
                    Bitrate = nextBitrate;
                    publish = [.. held];
                    held.Clear();
                    // A rate asked for during the switch starts its own session now.
                    StartNextSession();
                } else {
                    publish = [picture];
                }
            } else if (ReferenceEquals(from, next)) {
                held.Add(picture);
                // At 30 fps, a 31st held picture means the live session produced nothing past the
                // switch point for about a second.
                if (held.Count > FrameRate) {
                    // It should have taken over by now: don't grow without bound.
                    Log.Warn("Encoder: the old session stalled during a switch");
                    Retire(active);
                    active = next;
                    next = null;
                    switchAt = null;
                    Bitrate = nextBitrate;
                    publish = [.. held];
                    held.Clear();
                }
            }
        }

        if (publish is null) return;
        // Published outside the lock so a subscriber can call back into this encoder without
        // deadlocking.
        foreach (var p in publish) Encoded?.Invoke(p);
    }

    private void OnFailed(EncoderSession session, string reason) {
        bool active;
        lock (gate) {
            // A failed incoming session is dropped quietly; the live one keeps publishing.
            if (ReferenceEquals(session, next)) {
                next = null;
                switchAt = null;
                held.Clear();
                Retire(session);
                return;
            }
            active = ReferenceEquals(session, this.active);
        }
        // Failures from a session already retired are not reported.
        if (active) Failed?.Invoke(reason);
    }

    /// Finalizing a session can take a while, and nothing needs to wait for it.
    private static void Retire(EncoderSession session) {
        _ = Task.Run(session.Dispose);
    }

    public void Dispose() {
        EncoderSession first, second;
        lock (gate) {
            if (disposed) return;
            disposed = true;
            first = active;
            second = next!;
            next = null;
        }

        // Disposed outside the lock; finalizing may block and may raise events that take the lock.
        second?.Dispose();
        first.Dispose();
    }
}
