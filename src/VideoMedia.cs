using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WeldeRix;

/// Plays a video clip as a program layer: pictures decoded on the GPU where it can, frame-exact seeking
/// and looping, and its sound mixed into the program while the item is on air.
sealed class VideoMedia : MediaItem
{
    const int Rate = 48_000;
    /// <summary>
    /// Created once for all videos; when no Direct3D device exists every handle is zero and Open
    /// goes straight to CPU decoding.
    /// </summary>
    static readonly Lazy<(nint device, nint manager, nint context)> Gpu =
        new(() =>
        {
            try
            {
                var device = Direct3D.CreateDevice();
                return (device, MF.CreateDeviceManager(device), Direct3D.ImmediateContext(device));
            }
            catch (Exception error)
            {
                Log.Warn("Videos decode on the CPU: no Direct3D device (" + error.Message + ")");
                // All-zero handles stand for "no GPU", which Open checks through the manager.
                return ((nint)0, (nint)0, (nint)0);
            }
        });

    IMFSourceReader? reader;
    Thread? thread;
    volatile bool playing;
    volatile bool onAir;
    volatile bool loop;
    bool ended;
    bool hasSound;
    bool checkedGpu;
    int width;
    int height;
    int channels;
    int inputRate;
    double duration;
    double position;
    double loopBase;
    /// The next picture, decoded before it's due — frame includes the decoded bytes when on the CPU.
    Decoded? next;
    double startHost;
    LinearResampler? resampler;
    /// Where the queued sound wants to start — continuity is kept by continuing from here.
    long soundNext;
    volatile bool paused;
    string? failure;
    readonly object readerGate = new();
    readonly object soundGate = new();
    readonly List<(long Start, float[] Frames)> sound = [];
    readonly Fader heard = new(open: false);
    float[] gains = [];
    double lastShown = double.NegativeInfinity;
    nint staging;

    VideoMedia(string path, int programWidth, int programHeight)
        : base(path, programWidth, programHeight) { }

    public override string Detail => failure != null ? "Can't play this video"
        : ended ? "Ended · " + Clock(duration)
        : (playing ? "▶ " : paused ? "❚❚ " : "") + Clock(position) + " / " + Clock(duration);
    public double Position => position;
    public double Duration => duration;
    public bool Playing => playing;
    public bool Paused => paused;
    public bool Ended => ended;
    /// Whether this file carries sound at all.
    public bool HasSound => hasSound;
    public string? Failure => failure;
    /// Starts over at the end, frame-exactly.
    public bool Loop { get => loop; set => loop = value; }
    /// When this plays live, its sound joins the mix.
    public bool OnAir { get => onAir; set { onAir = value; UpdateSound(); } }

    void UpdateSound() => heard.Set(onAir && playing && hasSound, HostClock.Now);

    /// Where to start decoding a picture at `at`: no later than one frame before it — unless
    /// another frame was just shown, in which case the decoder steps forward from that one.
    internal static double SkipBefore(double lastShown, double at) => Math.Max(lastShown + 0.025, at - 1.0 / 30.0);

    /// While the video isn't playing, its last picture is repeated.
    protected override bool RepeatsPicture => !playing;

    public override bool Standby
    {
        get => base.Standby;
        set
        {
            base.Standby = value;
            // Going to standby pauses; coming back resumes only if the user hadn't paused it.
            if (value) Pause();
            else if (!paused) Play();
        }
    }

    /// Picks up where it was stopped — restarted only if it had ended or failed.
    public Task PlayAsync() => Task.Run(() =>
    {
        paused = false;
        // Only an ended or failed clip is opened again; a paused one resumes from where it was.
        if (ended || failure != null)
            lock (readerGate)
                Picture = (next = Open()) is { } restart ? Take(restart) : null;
        if (!Standby) Play();
    });

    public Task PauseAsync() => Task.Run(() => { paused = true; Pause(); });

    /// Frame-exact: ends the read ahead in flight and picks up at the new moment.
    public Task SeekAsync(double seconds) => Task.Run(() =>
    {
        var wasPlaying = playing;
        Pause();
        // Waits for the on-air fader to close before the sound queue is cleared, so the cut isn't
        // heard as a click.
        if (wasPlaying && onAir) Thread.Sleep(60);
        lock (readerGate)
        {
            if (reader == null) return;
            if (ended || failure != null) Open();
            // Keeping the target half a second short of the end leaves at least one picture to
            // decode after the seek.
            var target = Math.Clamp(seconds, 0, Math.Max(0, duration - 0.5));
            var status = MF.SetPosition(reader, target);
            if (status != 0) Log.Warn($"Video media couldn't seek (0x{status:X8})");
            lock (soundGate) sound.Clear();
            resampler = hasSound ? new(inputRate, Rate) : null;
            soundNext = 0;
            // A seek leaves the clip's own clock, so the loop offset restarts at zero.
            loopBase = 0;
            lastShown = double.NegativeInfinity;
            // Starting a little before the target keeps a frame whose timestamp is just short of
            // the target from being skipped.
            next = ReadPicture(target - 0.02);
            position = next?.Time ?? target;
            // A paused seek shows the picture at once, stamped with the current host time.
            if (next != null) Picture = Take(next) with { Time = HostClock.Now };
        }
        if (wasPlaying && !Standby) Play();
    });

    public static async Task<MediaItem> LoadAsync(string path, int programWidth, int programHeight)
    {
        var item = new VideoMedia(path, programWidth, programHeight);
        await item.RenderAsync();
        return item;
    }

    /// Opens the file and shows its first frame, ready for the first take.
    protected override Task RenderAsync() => Task.Run(() =>
    {
        Pause();
        lock (readerGate)
            Picture = (next = Open()) is { } first ? Take(first) : null;
    });

    Decoded? Open()
    {
        if (Gpu.Value.manager != 0)
        {
            try
            {
                OpenReader(Gpu.Value.manager);
                // A GPU reader that opens but gives no first picture is dropped for a CPU reader.
                if (ReadPicture() is { } gpu) return gpu;
                Log.Warn("Video media: no picture from the GPU, decoding on the CPU");
            }
            catch (InvalidDataException error)
            {
                Log.Warn("Video media: the GPU can't decode it (" + error.Message + "), decoding on the CPU");
            }
        }
        OpenReader(0);
        return ReadPicture();
    }

    void OpenReader(nint gpu)
    {
        MF.Release(reader);
        reader = null;
        reader = MF.CreateSourceReader(FilePath, gpu);
        reader.SetStreamSelection(MF.All, false);
        IMFMediaType native;
        if (reader.SetStreamSelection(MF.FirstVideo, true) != 0
            || reader.GetNativeMediaType(MF.FirstVideo, 0, out native) != 0)
            throw new InvalidDataException("no video in this file");
        var (sourceWidth, sourceHeight) = MF.GetPair(native, MF.FrameSize);
        MF.Release(native);
        // decoded straight to the size it takes in the program
        (width, height) = ProgramGeometry.SourceSize(Math.Max(2, sourceWidth), Math.Max(2, sourceHeight),
            ProgramWidth, ProgramHeight, Framing.Fit, fill: true);
        var wanted = MF.CreateMediaType();
        MF.Set(wanted, MF.MajorType, MF.MediaTypeVideo);
        MF.Set(wanted, MF.Subtype, MF.FormatNV12);
        MF.Set(wanted, MF.FrameSize, width, height);
        var accepted = reader.SetCurrentMediaType(MF.FirstVideo, 0, wanted);
        MF.Release(wanted);
        if (accepted != 0) throw new InvalidDataException($"Windows can't decode this video (0x{accepted:X8}); try an MP4 with H.264");

        // A clip with no sound track just plays without sound
        hasSound = false;
        if (reader.SetStreamSelection(MF.FirstAudio, true) == 0)
        {
            var wantedAudio = MF.CreateMediaType();
            MF.Set(wantedAudio, MF.MajorType, MF.MediaTypeAudio);
            MF.Set(wantedAudio, MF.Subtype, MF.FormatFloat);
            if (reader.SetCurrentMediaType(MF.FirstAudio, 0, wantedAudio) == 0
                && reader.GetCurrentMediaType(MF.FirstAudio, out var got) == 0)
            {
                channels = MF.GetInt(got, MF.AudioChannels, 0);
                inputRate = MF.GetInt(got, MF.AudioSampleRate, 0);
                hasSound = channels > 0 && inputRate > 0;
                MF.Release(got);
            }
            MF.Release(wantedAudio);
            // A sound track in a format that can't be turned into float is deselected, or the
            // reader would keep buffering samples nobody reads.
            if (!hasSound) reader.SetStreamSelection(MF.FirstAudio, false);
        }

        duration = MF.Duration(reader);
        position = 0;
        ended = false;
        lock (soundGate) sound.Clear();
        resampler = hasSound ? new(inputRate, Rate) : null;
        soundNext = 0;
        loopBase = 0;
        lastShown = double.NegativeInfinity;
        checkedGpu = false;
        failure = null;
        Log.Info($"Video media: {sourceWidth}x{sourceHeight} → {width}x{height}, {duration:0.0} s, {(hasSound ? $"sound {inputRate} Hz × {channels}" : "no sound")}");
    }

    /// The next picture with its time on the clip's own clock; null at the end of the file.
    Decoded? ReadPicture(double skipBefore = double.NegativeInfinity)
    {
        while (reader != null)
        {
            var read = reader.ReadSample(MF.FirstVideo, 0, out _, out var flags, out var time, out var sample);
            // a failed read or the end of the stream: no more pictures
            if (read < 0 || (flags & MF.SourceEndOfStream) != 0) { MF.Release(sample); return null; }
            if (sample is { } deliver)
            {
                try
                {
                    var at = loopBase + time / MF.ReferenceTimePerSecond;
                    // Continues in the loop; the finally still releases the skipped sample.
                    if (at < skipBefore) continue;     // before a seek target, or already too late
                    return new(at, Copy(deliver));
                }
                finally { MF.Release(deliver); }
            }
        }
        return null;
    }

    /// The picture's bytes, or null when it waits in the staging texture on the GPU.
    byte[]? Copy(IMFSample sample)
    {
        var onGpu = MF.Texture(sample, out var texture, out var slice);
        try
        {
            if (!checkedGpu)
            {
                checkedGpu = true;
                Log.Info("Video media decoded on the " + (onGpu ? "GPU" : "CPU"));
            }
            if (onGpu)
            {
                var (format, atlasWidth, atlasHeight) = Direct3D.Describe(texture);
                // A texture in another format or smaller than the output size is copied through
                // the CPU path.
                if (format == Direct3D.FormatNv12 && atlasWidth >= width && atlasHeight >= height)
                {
                    // The staging texture is made again only when the output size changed, so one
                    // texture is reused frame after frame.
                    if (staging == 0
                        || Direct3D.Describe(staging) is var (_, stagingWidth, stagingHeight)
                            && (stagingWidth != width || stagingHeight != height))
                    {
                        if (staging != 0) Marshal.Release(staging);
                        staging = Direct3D.CreateStagingNv12(Gpu.Value.device, width, height);
                    }
                    Direct3D.CopyToStaging(Gpu.Value.context, staging, texture, slice, width, height);
                    // The bytes stay in staging until Take maps them, so only the frame actually
                    // shown is pulled off the GPU.
                    return null;   // mapped when the frame is taken
                }
            }
            return MF.Picture(sample, width, height);
        }
        finally { if (texture != 0) Marshal.Release(texture); }
    }

    /// The frame as it's shown: its bytes, pulled off the GPU when it wasn't copied right away.
    VideoFrame Take(Decoded picture)
    {
        if (picture.Bytes == null)
            picture.Bytes = Direct3D.MapNv12(Gpu.Value.context, staging, width, height);
        return new(picture.Bytes, width, height, picture.Time);
    }

    /// The next chunk of sound, resampled to 48 kHz, or false at the end of the track.
    bool ReadSound()
    {
        var read = reader!.ReadSample(MF.FirstAudio, 0, out _, out var flags, out var time, out var sample);
        if (read < 0 || (flags & MF.SourceEndOfStream) != 0) { MF.Release(sample); return false; }
        if (sample == null) return true;
        float[] floats;
        try { floats = MemoryMarshal.Cast<byte, float>(MF.Bytes(sample)).ToArray(); }
        finally { MF.Release(sample); }
        // A buffer holding less than one whole frame across all channels adds nothing.
        if (floats.Length / channels == 0) return true;
        var at = (long)Math.Round((loopBase + time / MF.ReferenceTimePerSecond) * Rate);
        // A chunk more than 50 ms (2400 frames at 48 kHz) off from where the last one ended is
        // taken as a jump, a seek or a new pass, and re-anchors the queue; smaller drift is
        // absorbed so chunks butt up without gaps or overlaps.
        if (soundNext == 0 || Math.Abs(at - soundNext) > Rate / 20) soundNext = at;   // a seek
        resampler ??= new(inputRate, Rate);
        var resampled = resampler.Resample(floats, channels);
        lock (soundGate) sound.Add((soundNext, resampled));
        // Sound chunks are interleaved stereo, so Length / 2 is their frame count at 48 kHz; the
        // next chunk is queued to start right where this one ends.
        soundNext += resampled.Length / 2;
        return true;
    }

    void Play()
    {
        lock (this)
        {
            // Play is idempotent; only one decoding thread runs per item.
            if (playing || reader == null) return;
            playing = true;
            thread = new(Run) { IsBackground = true, Name = "WeldeRix video" };
            thread.Start();
        }
    }

    void Pause()
    {
        Thread? joining;
        lock (this) { playing = false; joining = thread; thread = null; }
        UpdateSound();
        // Pause can be reached from the decoding thread itself, which must not wait on its own
        // end; otherwise it waits up to a second.
        if (joining != null && joining != Thread.CurrentThread) joining.Join(1000);
    }

    void Run()
    {
        try
        {
            if (ended)
                lock (readerGate) next = Open();          // starts over
            // Host time that corresponds to the clip's time zero, so frame and sound schedules share one timebase.
            startHost = HostClock.Now - (loopBase + position);
            UpdateSound();
            var soundDone = !hasSound;
            var soundAt = loopBase + position;
            var looped = false;
            while (playing)
            {
                var at = HostClock.Now - startHost;
                lock (readerGate)
                {
                    // keep about half a second of sound read ahead of the frames
                    while (!soundDone && soundAt < at + 0.5)
                        soundAt = (soundDone = !ReadSound()) ? soundAt : soundNext > 0 ? (double)soundNext / Rate : soundAt + 0.1;
                    // Frames already too late are skipped at decode, so a slow machine drops
                    // pictures instead of falling further behind.
                    next ??= ReadPicture(SkipBefore(lastShown, at));
                }
                lock (soundGate)
                    sound.RemoveAll(chunk => (chunk.Start + chunk.Frames.Length / 2) / (double)Rate < at - 1);
                // A frame up to 2 ms early is shown now, so a sleep that wakes just short of its
                // due time doesn't hold it back another turn.
                if (next is { } decoded && decoded.Time <= at + 0.002)
                {
                    VideoFrame shown;
                    lock (readerGate) shown = Take(decoded);
                    position = shown.Time - loopBase;
                    lastShown = shown.Time;
                    // The picture carries the host time it belongs to.
                    var presented = shown with { Time = startHost + shown.Time };
                    Picture = presented;
                    Deliver(presented);
                    next = null;
                }
                else if (next == null && soundDone)
                {
                    // Both pictures and sound are done: loop back to the start, or end.
                    if (loop && Rewind())
                    {
                        if (!looped) Log.Info("Video media looping");
                        looped = true;
                        // read the next pass's sound from its start
                        soundDone = !hasSound;
                        soundAt = loopBase;
                        continue;
                    }
                    ended = true;
                    position = duration > 0 ? duration : position;   // the bar and the subline agree
                    Log.Info("Video media ended");
                    break;
                }
                else Thread.Sleep(TimeSpan.FromSeconds(next == null ? 0.01 : Math.Clamp(next.Time - at, 0.001, 0.01)));
            }
        }
        catch (Exception error)
        {
            Log.Warn("Video media stopped: " + error.GetType().Name + ": " + error.Message);
            failure = error.Message;
        }
        finally { playing = false; UpdateSound(); }
    }

    /// Seeks back to the start and seeds the next pass's first frame and resampler.
    bool Rewind()
    {
        lock (readerGate)
        {
            // A reader that reports no duration would loop with length zero; one frame past the
            // last one shown gives each pass a length, at about 30 fps.
            var len = Math.Max(duration, lastShown - loopBase + 1.0 / 30.0);   // no final duration → continue after the last frame
            // A pass shorter than 0.1 s, or a failed seek, ends the clip instead of looping.
            if (reader is null || !(len > 0.1) || MF.SetPosition(reader, 0) != 0) return false;
            // loopBase keeps growing by one pass each loop, so frame and sound times keep rising
            // across passes and the schedules never jump back.
            loopBase += len;
            soundNext = 0;
            resampler = hasSound ? new(inputRate, Rate) : null;   // resampler starts each pass at zero; soundNext re-anchors meanwhile
            next = ReadPicture();   // the first frame of the next pass
            return next != null;
        }
    }

    /// Adds the clip's sound for this buffer into the stereo mix, through the on-air fader.
    public void MixInto(double anchor, long first, float[] stereo)
    {
        var cells = stereo.Length / 2;
        if (gains.Length < cells) gains = new float[cells];
        var state = heard.Fill(anchor, first, gains.AsSpan(0, cells));
        if (state == FaderState.Closed) return;
        // Turns the buffer's host time into a 48 kHz frame index on the clip's clock, the same
        // index the sound chunks carry in Start; e.g. a buffer 2 s after startHost begins at frame
        // 96000.
        var from = (long)Math.Round((anchor + first / (double)Rate - startHost) * Rate);   // source time at the buffer's start
        lock (soundGate)
            foreach (var (start, frames) in sound)
            {
                var fromFrame = Math.Max(from, start);
                var until = Math.Min(from + cells, start + frames.Length / 2);
                for (var at = fromFrame; at < until; at++)
                {
                    // While the fader is moving, each frame takes its own gain; gains is indexed
                    // from the buffer's start, hence at - from.
                    var gain = state == FaderState.Open ? 1f : gains[at - from];
                    stereo[(at - from) * 2] += frames[(at - start) * 2] * gain;
                    stereo[(at - from) * 2 + 1] += frames[(at - start) * 2 + 1] * gain;
                }
            }
    }

    internal static string Clock(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    public override async ValueTask DisposeAsync()
    {
        Pause();
        await base.DisposeAsync();
        // The reader and staging texture are freed under readerGate so no decode can be using
        // them.
        await Task.Run(() => { lock (readerGate) { MF.Release(reader); reader = null; if (staging != 0) Marshal.Release(staging); staging = 0; } });
    }

    /// A decoded frame waiting for its moment, with its bytes filled in later if they weren't copied yet.
    sealed class Decoded(double time, byte[]? bytes)
    {
        public readonly double Time = time;
        public byte[]? Bytes = bytes;
    }
}

sealed class MicCapture : IAudioSource
{
    readonly MMDevice device;
    readonly AudioClient client;
    readonly AudioCaptureClient captureClient;
    readonly EventWaitHandle ready = new(false, EventResetMode.AutoReset);
    readonly Thread thread;
    volatile bool stopping;
    int failed;

    public string Id { get; }
    public string Name { get; }
    public int Channels { get; }
    public event Action<double, float[]>? Buffer;

    MicCapture(MMDevice device)
    {
        this.device = device;
        Id = device.ID;
        Name = device.FriendlyName;
        client = device.AudioClient;
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.NoPersist | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
            1_000_000, 0, format, Guid.Empty);
        Channels = format.Channels;
        client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
        captureClient = client.AudioCaptureClient;
        thread = new(Run) { IsBackground = true, Name = "Microphone " + Name, Priority = ThreadPriority.Highest };
    }

    /// Opens and starts the microphone; a missing device or a denied privacy setting is reported as such.
    public static MicCapture Start(string deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device;
        try { device = enumerator.GetDevice(deviceId); }
        catch (Exception) { throw new InvalidOperationException("The microphone was disconnected."); }
        try
        {
            var capture = new MicCapture(device);
            capture.client.Start();
            capture.thread.Start();
            Log.Info("Microphone started: " + capture.Name);
            return capture;
        }
        catch (System.Runtime.InteropServices.COMException error) when (error.HResult == unchecked((int)0x80070005))
        {
            throw new MicAccessDeniedException();
        }
        catch (UnauthorizedAccessException)
        {
            throw new MicAccessDeniedException();
        }
        catch (System.Runtime.InteropServices.COMException error)
        {
            throw new InvalidOperationException($"{device.FriendlyName} can't be used right now (0x{error.HResult:X8}).");
        }
    }

    void Run()
    {
        try
        {
            while (!stopping)
            {
                // The 200 ms timeout lets the loop notice stopping even when no packets come.
                ready.WaitOne(200);
                while (!stopping && captureClient.GetNextPacketSize() > 0)
                {
                    var data = captureClient.GetBuffer(out var frames, out var bufferFlags, out _, out var position);
                    var buffer = new float[frames * 2];
                    // A packet marked silent may carry no usable data, so the zeroed array is
                    // passed on as is.
                    if ((bufferFlags & AudioClientBufferFlags.Silent) == 0)
                        Marshal.Copy(data, buffer, 0, buffer.Length);
                    captureClient.ReleaseBuffer(frames);
                    // The packet's device position becomes the host time of its first frame.
                    if (frames > 0) Buffer?.Invoke(HostClock.FromHundredNanoseconds(position), buffer);
                }
            }
        }
        catch (Exception error)
        {
            // Caught while stopping too, since nothing above this thread catches; a failure the
            // disposal caused is not reported.
            if (!stopping)
                Fail(error.HResult == unchecked((int)0x88890004)
                    ? Name + " was disconnected."
                    : Name + " stopped: " + error.Message);
        }
    }

    void Fail(string reason)
    {
        // Reports a failure at most once, however many paths hit it.
        if (Interlocked.Exchange(ref failed, 1) == 1) return;
        Log.Warn(reason);
        Failed?.Invoke(reason);
    }

    public event Action<string>? Failed;

    public void Dispose()
    {
        stopping = true;
        ready.Set();
        thread.Join(1000);
        // Stop can throw once the device is gone; disposal goes on regardless.
        try { client.Stop(); } catch (Exception) { }
        captureClient.Dispose();
        client.Dispose();
        device.Dispose();
        ready.Dispose();
    }
}

/// The Microphone privacy setting denied the app — told apart from a microphone that's unavailable,
/// so the dialog can send you straight to the setting instead of just saying it didn't work.
sealed class MicAccessDeniedException()
    : Exception("WeldeRix isn't allowed to use the microphone.");
