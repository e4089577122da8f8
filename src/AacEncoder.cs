using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// Media Foundation's AAC-LC encoder: interleaved 16-bit PCM in, raw AAC frames (no ADTS headers)
/// out. The bitrate must be one the encoder offers: 96, 128, 160 or 192 kbps.
/// </summary>
internal sealed class AacEncoder : IDisposable
{
    const int NeedMoreInput = unchecked((int)0xC00D6D72);
    const int BeginStreaming = 0x10000000, StartOfStream = 0x10000003;
    const int ProvidesSamples = 0x100, CanProvideSamples = 0x200;
    static readonly Guid EncoderClass = new("93af0c51-2275-45d2-a35b-f2ba21caed00");

    readonly IMFTransform transform;
    /// <summary>The output sample, reused for every frame, since the encoder doesn't provide one.</summary>
    readonly IMFSample? output;
    readonly int sampleRate, channels;
    /// <summary>PCM frames fed so far, which time-stamp the input.</summary>
    long fed;
    bool disposed;

    /// <summary>The two-byte AAC-LC configuration the frames are decoded with.</summary>
    public byte[] AudioSpecificConfig { get; }

    public AacEncoder(int sampleRate, int channels, int bitrate)
    {
        this.sampleRate = sampleRate;
        this.channels = channels;
        AudioSpecificConfig = Flv.AudioSpecificConfig(sampleRate, channels);
        transform = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(EncoderClass, throwOnError: true)!)!;
        try
        {
            var input = AudioType(MF.FormatPcm);
            MF.Set(input, MF.AudioBlockAlignment, 2 * channels);
            MF.Set(input, MF.AudioBytesPerSecond, 2 * channels * sampleRate);
            var accepted = transform.SetInputType(0, input, 0);
            MF.Release(input);
            Marshal.ThrowExceptionForHR(accepted);
            var aac = AudioType(MF.FormatAac);
            MF.Set(aac, MF.AudioBytesPerSecond, bitrate / 8);
            MF.Set(aac, MF.AacPayloadType, 0);
            accepted = transform.SetOutputType(0, aac, 0);
            MF.Release(aac);
            Marshal.ThrowExceptionForHR(accepted);
            transform.GetOutputStreamInfo(0, out var info);
            if ((info.Flags & (ProvidesSamples | CanProvideSamples)) == 0) output = MF.CreateSample(info.Size);
            transform.ProcessMessage(BeginStreaming, 0);
            transform.ProcessMessage(StartOfStream, 0);
        }
        catch
        {
            MF.Release(output);
            MF.Release(transform);
            throw;
        }
    }

    IMFMediaType AudioType(Guid subtype)
    {
        var type = MF.CreateMediaType();
        MF.Set(type, MF.MajorType, MF.MediaTypeAudio);
        MF.Set(type, MF.Subtype, subtype);
        MF.Set(type, MF.AudioBitsPerSample, 16);
        MF.Set(type, MF.AudioSampleRate, sampleRate);
        MF.Set(type, MF.AudioChannels, channels);
        return type;
    }

    /// <summary>
    /// Encodes one block of 1024 frames and returns the AAC frames that came out: none while the
    /// encoder fills up at the start, usually one after that. A failure throws.
    /// </summary>
    public IEnumerable<byte[]> Encode(short[] interleaved)
    {
        var frames = interleaved.Length / channels;
        var sample = MF.CreateSample(interleaved.Length * 2, MemoryMarshal.AsBytes(interleaved.AsSpan()));
        try
        {
            sample.SetSampleTime(fed * 10_000_000 / sampleRate);
            sample.SetSampleDuration(frames * 10_000_000L / sampleRate);
            Marshal.ThrowExceptionForHR(transform.ProcessInput(0, sample, 0));
            fed += frames;
        }
        finally { MF.Release(sample); }

        List<byte[]> produced = [];
        while (true)
        {
            var frame = MF.ProcessOutput(transform, 0, output, out _, out var status);
            if (status == NeedMoreInput) return produced;
            Marshal.ThrowExceptionForHR(status);
            if (frame is { Length: > 0 }) produced.Add(frame);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        MF.Release(output);
        MF.Release(transform);
    }
}
