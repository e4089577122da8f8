/*
 * Publishes captured video and audio to an RTMP server from a background loop. Each attempt reuses
 * or rebuilds the video encoder, opens a session, then checks it once a second until it fails or
 * is cancelled, with a backoff delay before the next attempt. Encoded pictures arrive through
 * OnEncoded, while captured audio is buffered in a short ring and fed to an AAC encoder once the
 * first packaged picture fixes the shared zero timestamp. The gate lock guards the session,
 * packager, ring and timing fields, because encoder callbacks, audio capture and the loop run on
 * different threads.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WeldeRix;

/// <summary>
/// Encodes the captured picture and sound and publishes them to an RTMP server, reconnecting on its own
/// until it is stopped.
/// </summary>
internal sealed class Publisher : IDisposable
{
    private const int AudioBitrate = BitrateController.AudioBitrate;
    /// <summary>
    /// Keeps 3 × 48000 = 144000 sample frames of audio behind the newest chunk, so FeedAudio can
    /// reach back to the first video picture.
    /// </summary>
    private const int RingSeconds = 3;
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int FrameRate = 30;
    private const int MinimumBitrate = BitrateController.Floor;
    /// <summary>
    /// One AAC frame takes 1024 sample frames per channel, so pcm holds 2048 interleaved shorts.
    /// </summary>
    private const int AacFrameSamples = 1024;

    /// <summary>
    /// Indexed by consecutive failures minus one, clamped at both ends: after a live session ends
    /// normally (failures 0) or after the first failure the wait is 0.5 s, and from the fifth
    /// failure on it is 5 s.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5),
    };

    private readonly string server;
    private readonly string streamKey;
    private readonly int width;
    private readonly int height;
    private readonly int maximumBitrate;
    private readonly VideoCodec preferredCodec;
    private readonly object gate = new();
    private CancellationTokenSource cancel = new();
    /// <summary>
    /// First is the sample-frame index of the chunk's first frame, and Stereo holds interleaved
    /// left/right samples.
    /// </summary>
    private readonly List<(long First, float[] Stereo)> ring = new();
    private VideoEncoder? encoder;
    private VideoPackager? packager;
    private RtmpPublishSession? session;
    private AacEncoder? aac;
    private BitrateController? controller;
    private Task? loop;
    private bool codecFallback;
    /// <summary>
    /// gateOpen turns true only once a picture has been packaged; until then gateStart is NaN and
    /// no audio or later video is sent.
    /// </summary>
    private bool gateOpen;
    private double gateStart;
    /// <summary>
    /// Absolute sample-frame index of the next frame to feed, or long.MaxValue while no audio
    /// anchor is known.
    /// </summary>
    private long audioNext;
    private long aacFrames;
    private int pcmFill;
    /// <summary>
    /// The video-clock time of sample frame 0, so (time - anchor) * SampleRate turns a video time
    /// into a frame index.
    /// </summary>
    private double? audioAnchor;
    private int gateFrames;
    private bool wantsLive;
    /// <summary>
    /// Volatile because the encoder's Failed handler and the audio path write it, while the monitor
    /// loop reads it on another thread.
    /// </summary>
    private volatile string? encoderFailure;
    private short[] pcm = new short[AacFrameSamples * Channels];

    public PublisherState State { get; private set; }
    public int Attempt { get; private set; }
    public string? Reason { get; private set; }
    public string? Problem { get; private set; }
    public DateTime? LiveSince { get; private set; }
    public VideoCodec Codec { get { return encoder?.Codec ?? preferredCodec; } }
    public bool WentLive { get { return LiveSince != null; } }
    public event Action? Changed;
    public event Action<PublisherStats>? Stats;

    public Publisher(string server, string streamKey, int width, int height, VideoCodec preferredCodec)
    {
        this.server = server;
        this.streamKey = streamKey;
        this.width = width;
        this.height = height;
        this.preferredCodec = preferredCodec;
        // 1080 lines or more gives 2800 × 1024 = 2,867,200 bps; anything smaller gives 1,843,200
        // bps.
        maximumBitrate = (height >= 1080 ? 2800 : 1800) * 1024;
    }

    public void Start()
    {
        CancellationToken token;
        lock (gate)
        {
            // A second Start while publishing is requested does nothing.
            if (wantsLive)
            {
                return;
            }

            wantsLive = true;
            // Each run gets a new token source, so a publisher that was stopped can publish again.
            cancel = new CancellationTokenSource();
            token = cancel.Token;
        }

        Log.Info("Publish requested");
        // The loop task is kept so StopAsync can wait for it.
        loop = Task.Run(() => RunAsync(token));
    }

    public void Video(byte[] nv12, double time)
    {
        // Pictures that arrive before an encoder exists are dropped; the time in seconds is scaled
        // by MF.ReferenceTimePerSecond and rounded.
        encoder?.Encode(nv12, (long)Math.Round(time * MF.ReferenceTimePerSecond));
    }

    public void Audio(double anchor, long first, float[] stereo)
    {
        lock (gate)
        {
            audioAnchor = anchor;
            ring.Add((first, stereo));
            // Chunks ending before this point are pruned, for example with first = 500000 the
            // limit is 356000, so a chunk at 350000 with 4800 frames (ending at 354800) goes.
            long oldest = first - (long)RingSeconds * SampleRate;
            ring.RemoveAll(chunk => chunk.First + chunk.Stereo.Length / Channels < oldest);
            if (!gateOpen)
            {
                return;
            }

            // A failure closes the gate and records the first error only, so the next monitor tick
            // ends the session and PrepareEncoderAsync rebuilds.
            try
            {
                FeedAudio();
            }
            catch (Exception failure)
            {
                Log.Error("Audio encoding failed", failure);
                gateOpen = false;
                encoderFailure ??= "audio: " + failure.Message;
            }
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        int failures = 0;
        bool wasLive = false;
        while (!token.IsCancellationRequested)
        {
            // While offline the loop only polls once a second and counts no attempt or failure.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Set(PublisherState.Reconnecting, Math.Max(Attempt, 1), "No internet connection",
                    "Your PC is offline. WeldeRix will reconnect as soon as the internet is back.");
                Log.Info("Network unavailable");
                while (!NetworkInterface.GetIsNetworkAvailable() && !token.IsCancellationRequested)
                {
                    await Delay(TimeSpan.FromSeconds(1), token);
                }

                Log.Info("Network available");
                continue;
            }

            Attempt++;
            // Connecting is shown only for the first attempt before ever going live; Reason and
            // Problem are passed through so earlier errors stay visible.
            Set(Attempt == 1 && !wasLive ? PublisherState.Connecting : PublisherState.Reconnecting, Attempt, Reason, Problem);
            Stopwatch watch = Stopwatch.StartNew();
            RtmpPublishSession? current = null;
            try
            {
                await PrepareEncoderAsync(wasLive);
                StreamMetadata metadata = new(encoder!.Codec, width, height, FrameRate, controller!.Bitrate / 1000,
                    AudioBitrate / 1000, SampleRate, Channels);
                current = await RtmpPublishSession.StartAsync(server, streamKey, metadata, token);
                Log.Info($"Publishing (attempt {Attempt}, {watch.Elapsed.TotalSeconds:0.00} s)");
                OpenGate(current);
                // Set only on the first success, so WentLive stays true across reconnects.
                LiveSince ??= DateTime.UtcNow;
                wasLive = true;
                failures = 0;
                Attempt = 0;
                Set(PublisherState.Live, 0, null, null);
                string reason = await MonitorAsync(current, token);
                CloseGate();
                // On cancellation the session gets up to one second for an orderly stop instead of
                // being disposed.
                if (token.IsCancellationRequested)
                {
                    await current.StopAsync(TimeSpan.FromSeconds(1));
                    break;
                }

                current.Dispose();
                Reason = reason;
                Log.Warn("Publish interrupted: " + reason);
                // A stall on HEVC switches to H.264 for the rest of this publisher's life, since
                // codecFallback is never cleared; PrepareEncoderAsync then rebuilds the encoder
                // because the codec differs.
                if (reason == "Upload stalled" && encoder.Codec == VideoCodec.Hevc && !codecFallback)
                {
                    codecFallback = true;
                    Log.Warn("HEVC output stalled; switching to H.264");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception failure)
            {
                CloseGate();
                // A session that started before the failure is closed, so no connection stays open
                // across retries.
                current?.Dispose();
                failures++;
                Reason = Describe(failure);
                Log.Warn($"Publish attempt {Attempt} failed after {watch.Elapsed.TotalSeconds:0.00} s: {Reason}");
                if (failures >= 3)
                {
                    Problem = "WeldeRix can't reach the stream server (" + Reason + "). Check that the event is purchased and inside its streaming window, and that nobody else is live on it. Still retrying…";
                }

                Changed?.Invoke();
            }

            // Delay swallows cancellation, so the while condition ends the loop.
            await Delay(Backoff[Math.Min(Math.Max(failures - 1, 0), Backoff.Length - 1)], token);
        }

        Set(PublisherState.Idle, 0, null, null);
        Log.Info("Publish stopped by user");
    }

    private static async Task Delay(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PrepareEncoderAsync(bool reconnect)
    {
        // The encoder is kept across reconnects unless it reported a failure or the wanted codec
        // changed.
        VideoCodec codec = codecFallback ? VideoCodec.H264 : preferredCodec;
        if (encoderFailure != null)
        {
            encoder?.Dispose();
            encoder = null;
            encoderFailure = null;
        }

        if (encoder == null || encoder.Codec != codec)
        {
            encoder?.Dispose();
            encoder = null;
            // Reconnects start at half the maximum, never below the floor, for example 2,867,200 /
            // 2 = 1,433,600 bps at 1080.
            int start = reconnect ? Math.Max(MinimumBitrate, maximumBitrate / 2) : maximumBitrate;
            try
            {
                encoder = await VideoEncoder.StartAsync(codec, width, height, FrameRate, start, codec == VideoCodec.H264);
            }
            catch (NotSupportedException) when (codec == VideoCodec.Hevc)
            {
                Log.Info("No HEVC encoder: streaming H.264");
                codec = VideoCodec.H264;
                encoder = await VideoEncoder.StartAsync(codec, width, height, FrameRate, start, true);
            }

            // Handlers are attached once per new encoder; Failed only records the reason, and the
            // monitor acts on it at its next tick.
            encoder.Encoded += OnEncoded;
            encoder.Failed += reason => encoderFailure = reason;
            controller = new BitrateController(maximumBitrate, start, MinimumBitrate);
            Log.Info($"Encoder: {codec} {width}x{height}@{FrameRate} CBR {start / 1000} kbps, audio {AudioBitrate / 1000} kbps ({encoder.Name})");
        }
        else if (reconnect)
        {
            int half = Math.Max(MinimumBitrate, maximumBitrate / 2);
            controller = new BitrateController(maximumBitrate, half, MinimumBitrate);
            encoder.SetBitrate(half);
        }
    }

    /// <summary>
    /// Prepares a new session: a new packager, a fresh AAC encoder, and its sequence header queued
    /// first as audio tag type 8 at time 0, so the server has the configuration before any frames
    /// arrive.
    /// </summary>
    private void OpenGate(RtmpPublishSession current)
    {
        lock (gate)
        {
            session = current;
            packager = new VideoPackager(encoder!.Codec);
            aac?.Dispose();
            aac = new AacEncoder(SampleRate, Channels, AudioBitrate);
            current.Enqueue(new FlvTag(8, 0u, Flv.AacSequenceHeader(aac.AudioSpecificConfig), false, true));
            gateOpen = false;
            gateStart = double.NaN;
            gateFrames = 0;
            controller!.Reset();
        }

        // Requested outside the lock; the gate stays closed until OnEncoded gets tags for a
        // picture.
        encoder.RequestKeyframe();
    }

    /// <summary>
    /// After this, OnEncoded and FeedAudio enqueue nothing; the AAC encoder stays until the next
    /// OpenGate or Dispose.
    /// </summary>
    private void CloseGate()
    {
        lock (gate)
        {
            session = null;
            gateOpen = false;
            gateStart = double.NaN;
            packager = null;
        }
    }

    /// <summary>
    /// The first picture that yields tags becomes time 0 and starts audio. Later pictures get
    /// millisecond offsets, for example 12.0333 s against a start of 12.000 s gives 33 ms, and
    /// pictures older than the start are dropped.
    /// </summary>
    private void OnEncoded(EncodedVideo picture)
    {
        lock (gate)
        {
            if (session == null || packager == null)
            {
                return;
            }

            double time = picture.Time / MF.ReferenceTimePerSecond;
            if (double.IsNaN(gateStart))
            {
                List<FlvTag> first = packager.Package(picture, 0u);
                if (first.Count == 0)
                {
                    return;
                }

                gateStart = time;
                gateOpen = true;
                foreach (FlvTag tag in first)
                {
                    session.Enqueue(tag);
                }

                gateFrames++;
                StartAudio();
                return;
            }

            if (time < gateStart)
            {
                return;
            }

            uint timestamp = (uint)Math.Round((time - gateStart) * 1000);
            foreach (FlvTag tag in packager.Package(picture, timestamp))
            {
                session.Enqueue(tag);
            }

            gateFrames++;
        }
    }

    /// <summary>
    /// Restarts the AAC timeline at 0 to match video, for example a start of 10.5 s with an anchor
    /// of 10.0 s makes frame 24000 the first frame fed.
    /// </summary>
    private void StartAudio()
    {
        aacFrames = 0;
        pcmFill = 0;
        audioNext = audioAnchor is double anchor ? (long)Math.Round((gateStart - anchor) * SampleRate) : long.MaxValue;
        FeedAudio();
    }

    /// <summary>
    /// Walks the ring from audioNext, skipping chunks that end before it, copying frames into pcm
    /// and encoding each full block of 1024. A partial block waits in pcm for the next call.
    /// </summary>
    private void FeedAudio()
    {
        if (aac == null || session == null || !gateOpen)
        {
            return;
        }

        if (audioNext == long.MaxValue)
        {
            if (audioAnchor is not double anchor)
            {
                return;
            }

            audioNext = (long)Math.Round((gateStart - anchor) * SampleRate);
        }

        foreach ((long first, float[] stereo) in ring)
        {
            int frames = stereo.Length / Channels;
            if (first + frames <= audioNext)
            {
                continue;
            }

            for (int i = (int)Math.Max(0, audioNext - first); i < frames; i++)
            {
                pcm[pcmFill * 2] = ToShort(stereo[i * 2]);
                pcm[pcmFill * 2 + 1] = ToShort(stereo[i * 2 + 1]);
                if (++pcmFill >= AacFrameSamples)
                {
                    pcmFill = 0;
                    foreach (byte[] frame in aac.Encode(pcm))
                    {
                        // Timestamps come from the count of AAC frames produced, truncated to
                        // milliseconds, for example frame 3 gives 3 × 1024 × 1000 / 48000 = 64 ms.
                        uint timestamp = (uint)(aacFrames * AacFrameSamples * 1000 / SampleRate);
                        session.Enqueue(new FlvTag(8, timestamp, Flv.AacFrame(frame), false, false));
                        aacFrames++;
                    }
                }
            }

            // Moving past each chunk keeps the next call from feeding the same frames twice.
            audioNext = first + frames;
        }
    }

    private static short ToShort(float sample)
    {
        // Scales and clamps before the cast, for example 1.0 gives 32767 and -1.5 gives -32768;
        // the cast truncates toward zero.
        return (short)Math.Clamp(sample * 32767f, -32768f, 32767f);
    }

    private async Task<string> MonitorAsync(RtmpPublishSession current, CancellationToken token)
    {
        TaskCompletionSource<string> ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any stall message is reduced to exactly "Upload stalled", which RunAsync compares
        // against to decide on the H.264 fallback.
        current.Failed += reason => ended.TrySetResult(
            reason.StartsWith("Upload stalled") ? "Upload stalled" : "Connection closed (" + reason + ")");
        long lastSent = current.BytesSent;
        Queue<long> queues = new();
        int zeroSeconds = 0;
        int tick = 0;
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        Stopwatch interval = Stopwatch.StartNew();
        while (!token.IsCancellationRequested)
        {
            // Maps the tick, even a cancelled one, to an empty string so WhenAny never throws;
            // cancellation is checked just below.
            Task<string> ticked = timer.WaitForNextTickAsync(token).AsTask().ContinueWith(_ => "");
            if (await Task.WhenAny(ended.Task, ticked) == ended.Task)
            {
                return ended.Task.Result;
            }

            if (token.IsCancellationRequested)
            {
                return "Stopped";
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return "Network lost";
            }

            string? failure = encoderFailure;
            if (failure != null)
            {
                return "Encoder failed (" + failure + ")";
            }

            // Floors the measured interval at half a second so a short tick cannot inflate bytes
            // per second or fps.
            double seconds = Math.Max(0.5, interval.Elapsed.TotalSeconds);
            interval.Restart();
            long sent = current.BytesSent;
            long delta = sent - lastSent;
            lastSent = sent;
            long upload = (long)(delta / seconds);
            long queued = current.QueuedBytes;
            int fps;
            lock (gate)
            {
                fps = (int)Math.Round(gateFrames / seconds);
                gateFrames = 0;
                // Counts consecutive ticks with no bytes sent while the gate is open; five in a
                // row end the session.
                zeroSeconds = delta == 0 && gateOpen ? zeroSeconds + 1 : 0;
            }

            if (zeroSeconds >= 5)
            {
                return "Upload stalled";
            }

            queues.Enqueue(queued);
            if (queues.Count > 3)
            {
                queues.Dequeue();
            }

            long[] recent = queues.ToArray();
            // The queue counts as growing only when the last three samples rise strictly.
            bool growing = recent.Length == 3 && recent[0] < recent[1] && recent[1] < recent[2];
            (int, BitrateController.Reason)? change = controller!.Update(upload, queued, growing);
            double backlog = BitrateController.BacklogSeconds(queued, upload, controller.Bitrate + AudioBitrate);
            if (change is (int bitrate, BitrateController.Reason why))
            {
                encoder!.SetBitrate(bitrate);
                string detail = $"video bitrate → {bitrate / 1000} kbps (upload {upload * 8 / 1000} kbps, {queued / 1024} KB queued)";
                if (why == BitrateController.Reason.Recovered)
                {
                    Log.Info("Uplink recovered: " + detail);
                }
                else if (why == BitrateController.Reason.Backlog)
                {
                    Log.Warn("Upload falling behind: " + detail);
                }
                else
                {
                    Log.Warn("Uplink congested: " + detail);
                }
            }

            int target = encoder!.Bitrate;
            // For example at 1080, "good" needs at least 0.6 × 2,867,200 = 1,720,320 bps and under
            // one second of backlog.
            string quality = target < 300000 || backlog > 3 ? "poor"
                : target >= maximumBitrate * 0.6 && backlog < 1 ? "good"
                : "fair";
            PublisherStats stats = new((int)(upload * 8 / 1000), target / 1000, (int)(queued / 1024), backlog, fps, encoder.Codec, quality);
            Stats?.Invoke(stats);
            // Logs every tenth tick, about every ten seconds.
            if (++tick % 10 == 0)
            {
                Log.Info($"Upload {stats.UploadKbps} kbps · {stats.Codec} {stats.TargetKbps} kbps · {stats.Fps} fps · {stats.QueuedKB} KB queued ({backlog:0.0} s)");
            }
        }

        return "Stopped";
    }

    private static string Describe(Exception e)
    {
        // Turns an exception into short text for Reason and the Problem message.
        return e switch
        {
            TimeoutException => "the server didn't answer in time",
            RtmpRejectedException rejected => rejected.Code.Contains("closed") ? "publish refused" : "publish refused (" + rejected.Code + ")",
            SocketException socket => $"network error: {socket.SocketErrorCode}",
            IOException io => "network error: " + io.Message,
            NotSupportedException unsupported => unsupported.Message,
            _ => e.Message,
        };
    }

    /// <summary>
    /// Runs on the loop thread or the caller of StopAsync and raises Changed without holding the
    /// lock.
    /// </summary>
    private void Set(PublisherState state, int attempt, string? reason, string? problem)
    {
        State = state;
        Attempt = attempt;
        Reason = reason;
        Problem = problem;
        Changed?.Invoke();
    }

    public async Task StopAsync()
    {
        lock (gate)
        {
            if (!wantsLive)
            {
                return;
            }

            wantsLive = false;
        }

        Set(PublisherState.Stopping, 0, null, null);
        cancel.Cancel();
        if (loop != null)
        {
            // Waits at most three seconds for the loop, then closes the gate and reports Idle
            // either way.
            await Task.WhenAny(loop, Task.Delay(3000));
        }

        CloseGate();
        Set(PublisherState.Idle, 0, null, null);
    }

    public void Dispose()
    {
        // Cancels the loop without waiting for it, then disposes the session, video encoder and
        // AAC encoder.
        cancel.Cancel();
        session?.Dispose();
        encoder?.Dispose();
        aac?.Dispose();
    }
}
