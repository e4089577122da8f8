using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// One run of an H.264 or HEVC encoder MFT: NV12 pictures in, Annex B access units out, at a constant
/// bitrate for live use. A synchronous transform is driven from Encode; an asynchronous hardware one
/// from a thread reading its events, and it takes a picture only when it has asked for one.
/// </summary>
internal sealed class EncoderSession : IDisposable
{
    const int NeedMoreInput = unchecked((int)0xC00D6D72);
    const int StreamChange = unchecked((int)0xC00D6D61);
    const int NotAccepting = unchecked((int)0xC00D36B5);
    const int ErrorEvent = 1, NeedInputEvent = 601, HaveOutputEvent = 602, DrainCompleteEvent = 603;
    const int Drain = 0x1, BeginStreaming = 0x10000000, EndOfStream = 0x10000002, StartOfStream = 0x10000003;
    const int ProvidesSamples = 0x100, CanProvideSamples = 0x200;
    const int SyncTransforms = 0x1, HardwareTransforms = 0x4, SortAndFilter = 0x40;
    static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");

    /// <summary>
    /// Serialises every call into the transform. Events are raised after it is let go, so a
    /// subscriber can call back in.
    /// </summary>
    readonly object gate = new();
    readonly IMFActivate activate;
    readonly IMFTransform transform;
    readonly ICodecAPI? codecApi;
    /// <summary>The output sample for a transform that doesn't provide its own, reused for every picture.</summary>
    readonly IMFSample? output;
    /// <summary>The thread reading an asynchronous transform's events; null for a synchronous one.</summary>
    readonly Thread? events;
    readonly ManualResetEventSlim drained = new();
    readonly int inputStream, outputStream;
    /// <summary>Input requests from an asynchronous transform not yet answered with a picture.</summary>
    int wanted;
    /// <summary>Set when Dispose starts: no more input is taken.</summary>
    bool finishing;
    /// <summary>Set once the last pictures are out: nothing calls into the transform after it.</summary>
    bool closed;
    /// <summary>The first failure; after it no more input is taken.</summary>
    string? failure;

    /// <summary>Frames not taken, counted with Interlocked.</summary>
    public long DroppedFrames;

    public string Name { get; }
    public bool IsHardware { get; }
    public VideoCodec Codec { get; }
    public int Width { get; }
    public int Height { get; }
    public int FrameRate { get; }
    /// <summary>The rate the encoder runs at: a change the encoder ignored leaves it as it was.</summary>
    public int Bitrate { get; private set; }

    public event Action<EncodedVideo>? Encoded;
    public event Action<string>? Failed;
    /// <summary>Raised on the thread pool with the rate the encoder didn't apply.</summary>
    public event Action<int>? BitrateChangeIgnored;

    EncoderSession(IMFActivate activate, IMFTransform transform, string name, bool hardware,
        VideoCodec codec, int width, int height, int frameRate, int bitrate)
    {
        this.activate = activate;
        this.transform = transform;
        Name = name;
        IsHardware = hardware;
        Codec = codec;
        Width = width;
        Height = height;
        FrameRate = frameRate;
        Bitrate = bitrate;
        try
        {
            // An asynchronous transform refuses every call until it is unlocked.
            var asynchronous = false;
            if (transform.GetAttributes(out var attributes) >= 0)
            {
                var key = MF.TransformAsync;
                asynchronous = attributes.GetUINT32(ref key, out var flag) >= 0 && flag != 0;
                key = MF.TransformAsyncUnlock;
                if (asynchronous) attributes.SetUINT32(ref key, 1);
                MF.Release(attributes);
            }

            // Not implemented means the streams are numbered from zero.
            int[] inputs = [0], outputs = [0];
            if (transform.GetStreamIDs(1, inputs, 1, outputs) < 0) inputs[0] = outputs[0] = 0;
            (inputStream, outputStream) = (inputs[0], outputs[0]);

            // Rate control is read when the output type is set, so it goes first. No B pictures:
            // every picture leaves in display order with one time, and a keyframe every two seconds
            // lets a viewer join.
            codecApi = transform as ICodecAPI;
            SetCodecValue(RateControlMode, 0u);
            SetCodecValue(MeanBitRate, (uint)bitrate);
            SetCodecValue(GopSize, (uint)frameRate * 2);
            SetCodecValue(BPictureCount, 0u);

            var outputType = VideoType(codec == VideoCodec.H264 ? MF.FormatH264 : MF.FormatHevc);
            MF.Set(outputType, MF.AverageBitrate, bitrate);
            // H.264 High profile; HEVC Main.
            MF.Set(outputType, MF.Profile, codec == VideoCodec.H264 ? 100 : 1);
            var accepted = transform.SetOutputType(outputStream, outputType, 0);
            MF.Release(outputType);
            if (accepted < 0) throw new NotSupportedException($"it refuses the output format (0x{accepted:X8})");
            var inputType = VideoType(MF.FormatNV12);
            accepted = transform.SetInputType(inputStream, inputType, 0);
            MF.Release(inputType);
            if (accepted < 0) throw new NotSupportedException($"it refuses NV12 input (0x{accepted:X8})");

            transform.GetOutputStreamInfo(outputStream, out var info);
            if ((info.Flags & (ProvidesSamples | CanProvideSamples)) == 0)
                output = MF.CreateSample(Math.Max(info.Size, width * height * 3 / 2));
            transform.ProcessMessage(BeginStreaming, 0);
            transform.ProcessMessage(StartOfStream, 0);
            if (asynchronous)
            {
                var generator = (IMFMediaEventGenerator)transform;
                events = new Thread(() => Pump(generator)) { IsBackground = true, Name = "WeldeRix encoder events" };
                events.Start();
            }
        }
        catch
        {
            Shutdown();
            throw;
        }
    }

    /// <summary>
    /// Starts the first encoder that takes the codec at this size: hardware first, then software when
    /// allowed. NotSupportedException when none does.
    /// </summary>
    public static Task<EncoderSession> StartAsync(
        VideoCodec codec, int width, int height, int frameRate, int bitrate, bool allowSoftware) =>
        Task.Run(() =>
        {
            var input = new MftRegisterTypeInfo { MajorType = MF.MediaTypeVideo, Subtype = MF.FormatNV12 };
            var output = new MftRegisterTypeInfo
            {
                MajorType = MF.MediaTypeVideo,
                Subtype = codec == VideoCodec.H264 ? MF.FormatH264 : MF.FormatHevc,
            };
            var format = codec == VideoCodec.H264 ? "H.264" : "HEVC";
            string? problem = null;
            foreach (var hardware in allowSoftware ? new[] { true, false } : [true])
            {
                var found = MF.FindTransforms(MF.VideoEncoderCategory,
                    (hardware ? HardwareTransforms : SyncTransforms) | SortAndFilter, input, output);
                EncoderSession? chosen = null;
                try
                {
                    foreach (var candidate in found)
                    {
                        var key = MF.FriendlyName;
                        var name = candidate.GetAllocatedString(ref key, out var friendly, out _) >= 0 ? friendly : format + " encoder";
                        var iid = typeof(IMFTransform).GUID;
                        var created = candidate.ActivateObject(ref iid, out var transform);
                        if (created < 0)
                        {
                            problem = $"{name} doesn't start (0x{created:X8})";
                            continue;
                        }
                        try
                        {
                            return chosen = new EncoderSession(candidate, (IMFTransform)transform, name, hardware,
                                codec, width, height, frameRate, bitrate);
                        }
                        catch (Exception error)
                        {
                            problem = $"{name}: {error.Message}";
                            Log.Warn($"Encoder {problem}");
                        }
                    }
                }
                finally
                {
                    foreach (var candidate in found)
                        if (!ReferenceEquals(candidate, chosen?.activate)) MF.Release(candidate);
                }
            }
            throw new NotSupportedException(problem == null
                ? $"This PC has no {format} encoder"
                : $"No {format} encoder works here ({problem})");
        });

    IMFMediaType VideoType(Guid subtype)
    {
        var type = MF.CreateMediaType();
        MF.Set(type, MF.MajorType, MF.MediaTypeVideo);
        MF.Set(type, MF.Subtype, subtype);
        MF.Set(type, MF.FrameSize, Width, Height);
        MF.Set(type, MF.FrameRate, FrameRate, 1);
        MF.Set(type, MF.PixelAspectRatio, 1, 1);
        // Progressive.
        MF.Set(type, MF.InterlaceMode, 2);
        return type;
    }

    /// <summary>
    /// Hands a picture (time in 100 ns units) to the encoder. False when it wasn't taken: the session
    /// is closing or failed, or an asynchronous encoder hasn't asked for a picture yet.
    /// </summary>
    public bool Encode(byte[] nv12, long time)
    {
        List<EncodedVideo> pictures = [];
        string? failed = null;
        var taken = false;
        lock (gate)
        {
            if (!finishing && failure == null && (events == null || wanted > 0))
            {
                try
                {
                    var sample = MF.CreateSample(nv12.Length, nv12);
                    try
                    {
                        sample.SetSampleTime(time);
                        sample.SetSampleDuration(10_000_000 / FrameRate);
                        var status = transform.ProcessInput(inputStream, sample, 0);
                        taken = status >= 0;
                        if (taken && events != null) wanted--;
                        if (status < 0 && status != NotAccepting) failed = Fail($"the encoder refused a picture (0x{status:X8})");
                        // A synchronous encoder hands out what it has right away.
                        else if (events == null) failed = Collect(pictures);
                    }
                    finally { MF.Release(sample); }
                }
                catch (COMException error)
                {
                    failed = Fail($"the encoder failed (0x{error.HResult:X8})");
                }
            }
        }
        if (!taken) Interlocked.Increment(ref DroppedFrames);
        Raise(pictures, failed);
        return taken;
    }

    /// <summary>
    /// Takes the encoder's output: everything it has when synchronous, one picture per output event
    /// when asynchronous. Returns a failure to report, if any. Called under the gate.
    /// </summary>
    string? Collect(List<EncodedVideo> pictures)
    {
        do
        {
            var data = MF.ProcessOutput(transform, outputStream, output, out var time, out var status);
            if (status == NeedMoreInput) return null;
            if (status == StreamChange)
            {
                // The encoder changed its output format (hardware ones do at the start): the new one
                // is taken as offered.
                var offered = transform.GetOutputAvailableType(outputStream, 0, out var type);
                if (offered >= 0) offered = transform.SetOutputType(outputStream, type, 0);
                MF.Release(type);
                if (offered < 0) return Fail($"the encoder changed to a format it won't set (0x{offered:X8})");
                continue;
            }
            if (status < 0) return Fail($"the encoder failed (0x{status:X8})");
            if (data != null) pictures.Add(new EncodedVideo(data, time));
        } while (events == null);
        return null;
    }

    /// <summary>Reads an asynchronous encoder's events until it is shut down.</summary>
    void Pump(IMFMediaEventGenerator generator)
    {
        try
        {
            while (true)
            {
                generator.GetEvent(0, out var happened);
                int type, status;
                try
                {
                    happened.GetType(out type);
                    happened.GetStatus(out status);
                }
                finally { MF.Release(happened); }

                List<EncodedVideo> pictures = [];
                string? failed = null;
                lock (gate)
                {
                    if (closed) return;
                    if (status < 0 || type == ErrorEvent) failed = Fail($"the encoder stopped (0x{status:X8})");
                    else if (type == NeedInputEvent) wanted++;
                    else if (type == HaveOutputEvent) failed = Collect(pictures);
                    else if (type == DrainCompleteEvent) drained.Set();
                }
                Raise(pictures, failed);
            }
        }
        catch (Exception error)
        {
            // Shutting the encoder down ends GetEvent with an error; before that it is a failure.
            string? failed;
            lock (gate) failed = closed ? null : Fail("the encoder stopped: " + error.Message);
            Raise([], failed);
        }
        finally { drained.Set(); }
    }

    /// <summary>Records the first failure and returns it for reporting; later ones return null. Called under the gate.</summary>
    string? Fail(string reason)
    {
        if (failure != null) return null;
        failure = reason;
        return reason;
    }

    void Raise(List<EncodedVideo> pictures, string? failed)
    {
        foreach (var picture in pictures) Encoded?.Invoke(picture);
        if (failed == null) return;
        Log.Warn($"{Name}: {failed}");
        Failed?.Invoke(failed);
    }

    bool SetCodecValue(Guid key, object value) => codecApi != null && codecApi.SetValue(ref key, ref value) >= 0;

    /// <summary>
    /// Changes the mean bitrate live. When the encoder refuses it, or takes it and reads back
    /// another, Bitrate stays and BitrateChangeIgnored follows.
    /// </summary>
    public void SetBitrate(int bitsPerSecond)
    {
        bool applied;
        lock (gate)
        {
            if (finishing) return;
            var key = MeanBitRate;
            applied = SetCodecValue(MeanBitRate, (uint)bitsPerSecond)
                && (codecApi!.GetValue(ref key, out var now) < 0 || now is not uint rate || rate == (uint)bitsPerSecond);
            if (applied) Bitrate = bitsPerSecond;
        }
        if (!applied) ThreadPool.QueueUserWorkItem(_ => BitrateChangeIgnored?.Invoke(bitsPerSecond));
    }

    /// <summary>Asks for the next picture to be a keyframe.</summary>
    public void RequestKeyframe()
    {
        lock (gate)
            if (!finishing) SetCodecValue(ForceKeyFrame, 1u);
    }

    /// <summary>
    /// Drains the encoder, raising Encoded for its last pictures, then shuts it down and releases it.
    /// </summary>
    public void Dispose()
    {
        List<EncodedVideo> pictures = [];
        bool draining;
        lock (gate)
        {
            if (finishing) return;
            finishing = true;
            draining = failure == null;
            if (draining)
            {
                try
                {
                    transform.ProcessMessage(EndOfStream, 0);
                    transform.ProcessMessage(Drain, 0);
                    if (events == null) Collect(pictures);
                }
                catch (COMException error)
                {
                    Log.Warn($"{Name} couldn't finish its last pictures (0x{error.HResult:X8})");
                    draining = false;
                }
            }
        }
        // An asynchronous encoder hands out its last pictures on the event thread, then says it's done.
        if (events != null && draining && !drained.Wait(TimeSpan.FromSeconds(2)))
            Log.Warn($"{Name} didn't finish its last pictures in time");
        Raise(pictures, null);
        lock (gate) closed = true;
        Shutdown();
        MF.Release(activate);
    }

    /// <summary>Shuts the transform down, which also ends the event thread, and releases it.</summary>
    void Shutdown()
    {
        (transform as IMFShutdown)?.Shutdown();
        events?.Join(1000);
        activate.ShutdownObject();
        MF.Release(output);
        MF.Release(transform);
    }
}
