namespace WeldeRix;

/// <summary>
/// A microphone that needs no hardware: a 440 Hz beep for the first quarter of every second of host
/// time, sent as a capture device sends, in 10 ms buffers of 48 kHz stereo stamped with the host
/// time of their first frame.
/// </summary>
internal sealed class SyntheticMicrophone : IAudioSource
{
    private const int Rate = 48_000;
    private const int Frames = Rate / 100;

    /// <summary>The device DeviceCatalog lists when synthetic sources are on; virtual, so a real default comes first.</summary>
    public static MicDevice Device { get; } = new("synthetic-microphone", "Test Tone", IsVirtual: true);

    private readonly ManualResetEventSlim stopping = new();
    private readonly Thread thread;

    public SyntheticMicrophone()
    {
        thread = new(Run) { IsBackground = true, Name = "WeldeRix test tone" };
        thread.Start();
    }

    public string Id => Device.Id;
    public string Name => Device.Name;
    public event Action<double, float[]>? Buffer;
    /// <summary>Raised when sending stops on an error.</summary>
    public event Action<string>? Failed;

    private void Run()
    {
        var start = HostClock.Now;
        long sent = 0;
        try
        {
            while (!stopping.Wait(5))
            {
                // Every buffer whose last frame has passed goes out, so none is sent early.
                while ((sent + Frames) / (double)Rate <= HostClock.Now - start)
                {
                    var time = start + sent / (double)Rate;
                    var samples = new float[Frames * 2];
                    for (var i = 0; i < Frames; i++)
                    {
                        var sound = (time + i / (double)Rate) % 1 < 0.25
                            ? 0.2f * (float)Math.Sin(2 * Math.PI * 440 * (sent + i) / Rate)
                            : 0f;
                        samples[i * 2] = samples[i * 2 + 1] = sound;
                    }
                    Buffer?.Invoke(time, samples);
                    sent += Frames;
                }
            }
        }
        catch (Exception error)
        {
            Log.Warn($"{Name} stopped: {error.Message}");
            Failed?.Invoke(error.Message);
        }
    }

    public void Dispose()
    {
        stopping.Set();
        if (Thread.CurrentThread != thread) thread.Join(1000);
    }
}
