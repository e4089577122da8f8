namespace WeldeRix;

/// <summary>
/// The program sound: 48 kHz interleaved stereo on one timeline, frame 0 at <see cref="Anchor"/>.
/// Microphone buffers are placed on it at their own host time; each <see cref="Tick"/> takes what
/// has become due, runs it through the Microphone fader, lets Mix add the media sound, and sends it
/// on. The output runs <see cref="Latency"/> behind the clock, so a buffer that arrives a little
/// late still lands where it was captured.
/// </summary>
internal sealed class ProgramAudio(Func<double> clock)
{
    private const int Rate = 48_000;
    private const double Latency = 0.15;
    /// <summary>Frames of sound (four seconds) that can wait on the timeline ahead of the output.</summary>
    private const int Capacity = Rate * 4;
    /// <summary>A buffer this close to where the last one ended joins it without a gap or overlap (10 ms).</summary>
    private const int Slack = Rate / 100;
    private const double StallSeconds = 2;

    private readonly object gate = new();
    private readonly object ticking = new();
    private readonly float[] timeline = new float[Capacity * 2];
    private long next;
    private long? placeNext;
    private int rampIn;
    private bool spliced, stallRaised;
    private double heard;
    private float[] gains = [];

    /// <summary>Host time of frame 0; null until audio runs.</summary>
    public double? Anchor { get; private set; }
    /// <summary>Viewers hear silence, whatever is playing.</summary>
    public bool Muted { get; set; }
    /// <summary>Opens and closes the microphone on the timeline, sample-exactly.</summary>
    public Fader Microphone { get; } = new(open: true);

    /// <summary>The finished sound, starting at this frame after the anchor.</summary>
    public event Action<long, float[]>? Output;
    /// <summary>Add other sound into the block, already carrying the microphone.</summary>
    public event Action<long, float[]>? Mix;
    /// <summary>Peak of what viewers hear (before Muted), and of the microphone as it came in, 0 to 1.</summary>
    public event Action<float, float>? Level;
    /// <summary>The microphone has sent nothing for two seconds.</summary>
    public event Action? Stalled;

    /// <summary>
    /// A new microphone takes over: what the last one left ahead of the output is dropped, the new
    /// one fades in from silence, and it has two seconds to start sending.
    /// </summary>
    public void BeginSplice()
    {
        lock (gate)
        {
            Start();
            Array.Clear(timeline);
            placeNext = null;
            rampIn = 0;
            heard = clock();
            spliced = true;
            stallRaised = false;
        }
    }

    /// <summary>Puts a microphone buffer on the timeline at the host time of its first frame.</summary>
    public void Place(double time, float[] samples)
    {
        lock (gate)
        {
            var anchor = Start();
            heard = clock();
            var frames = samples.Length / 2;
            var at = (long)Math.Round((time - anchor) * Rate);
            // Small jitter in the timestamps is absorbed; a larger jump re-anchors the buffers.
            if (placeNext is { } end && Math.Abs(at - end) <= Slack) at = end;
            placeNext = at + frames;
            // Only the part still ahead of the output and within the timeline is kept.
            for (var i = (int)Math.Max(0, next - at); i < frames && at + i < next + Capacity; i++)
            {
                var gain = rampIn < Fader.Samples ? (float)rampIn++ / Fader.Samples : 1f;
                var slot = (int)((at + i) % Capacity) * 2;
                timeline[slot] = samples[i * 2] * gain;
                timeline[slot + 1] = samples[i * 2 + 1] * gain;
            }
        }
    }

    /// <summary>Produces and sends the sound that has become due since the last tick.</summary>
    public void Tick()
    {
        // A tick that comes while the last one is still running leaves its share to the next.
        if (!Monitor.TryEnter(ticking)) return;
        try
        {
            var now = clock();
            long first;
            float[] block;
            double anchor;
            var stalled = false;
            lock (gate)
            {
                anchor = Start();
                var due = (long)Math.Floor((now - Latency - anchor) * Rate);
                if (due <= next) return;
                // The timeline holds only Capacity frames: after a long stall (the PC asleep) the
                // frames older than that are gone, so they are not produced either, and the slots the
                // jump skips over are cleared, as Place never wrote the frames now read from them.
                for (var at = next; at < Math.Min(due - Capacity, next + Capacity); at++)
                {
                    var slot = (int)(at % Capacity) * 2;
                    timeline[slot] = timeline[slot + 1] = 0;
                }
                next = Math.Max(next, due - Capacity);
                first = next;
                block = new float[(due - next) * 2];
                for (var at = next; at < due; at++)
                {
                    var slot = (int)(at % Capacity) * 2;
                    block[(at - first) * 2] = timeline[slot];
                    block[(at - first) * 2 + 1] = timeline[slot + 1];
                    timeline[slot] = timeline[slot + 1] = 0;
                }
                next = due;
                if (spliced && !stallRaised && now - heard > StallSeconds) stalled = stallRaised = true;
            }

            var microphone = Peak(block);
            var frames = block.Length / 2;
            if (gains.Length < frames) gains = new float[frames];
            var state = Microphone.Fill(anchor, first, gains.AsSpan(0, frames));
            if (state == FaderState.Closed) Array.Clear(block);
            else if (state == FaderState.Moving)
                for (var i = 0; i < block.Length; i++) block[i] *= gains[i / 2];
            Mix?.Invoke(first, block);
            var peak = Peak(block);
            if (Muted) Array.Clear(block);
            Output?.Invoke(first, block);
            Level?.Invoke(peak, microphone);
            if (stalled) Stalled?.Invoke();
        }
        finally { Monitor.Exit(ticking); }
    }

    /// <summary>Sets the anchor the first time audio runs, so the output starts now.</summary>
    private double Start() => Anchor ??= clock() - Latency;

    private static float Peak(float[] block)
    {
        var peak = 0f;
        foreach (var sample in block) peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }
}
