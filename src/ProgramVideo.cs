namespace WeldeRix;

/// <summary>
/// The program picture. One source is on air; a thread of its own renders its latest frame at
/// program size 30 times a second, a smaller frame centred on black, and stamps each picture with
/// the host time it was made. A cut is applied on that thread, and every event is raised there too,
/// in order, never under the lock.
/// </summary>
internal sealed class ProgramVideo : IDisposable
{
    private const double FrameSeconds = 1 / 30.0;
    private const double DissolveSeconds = 0.5;
    /// <summary>How long a source being switched to may take to send a picture.</summary>
    private const double SwitchSeconds = 2;
    /// <summary>How long the on-air source may go without a frame before it counts as stalled.</summary>
    private const double StallSeconds = 2;

    private readonly object gate = new();
    private readonly List<Action> events = [];
    private readonly Dictionary<IVideoSource, Action> detach = [];
    private readonly ManualResetEventSlim stopping = new();
    private readonly Thread thread;
    private IVideoSource? onAir, incoming;
    private bool incomingWarm;
    private double incomingSince;
    private VideoFrame? incomingFrame, latest;
    private double lastFrameAt;
    private bool onAirFailed, stallRaised;
    /// <summary>The last picture sent, held while a fresh source has no frame yet and dissolved from at a cut.</summary>
    private byte[]? shown;
    private byte[]? dissolveFrom;
    private double dissolveStart;

    public ProgramVideo(int width, int height)
    {
        Width = width;
        Height = height;
        thread = new(Run) { IsBackground = true, Name = "WeldeRix program video" };
        thread.Start();
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>What sources are opened for; the pictures arrive already framed.</summary>
    public Framing Framing { get; set; }
    /// <summary>Whether a cut crossfades over half a second instead of switching at once.</summary>
    public bool Dissolve { get; set; }
    public string? OnAirId { get { lock (gate) return onAir?.Id; } }
    public string? SwitchingToId { get { lock (gate) return incoming?.Id; } }

    /// <summary>Each program picture, NV12 at program size, with its host time in seconds.</summary>
    public event Action<byte[], double>? Output;
    /// <summary>A source the program no longer uses, handed back to be kept or closed.</summary>
    public event Action<IVideoSource>? Released;
    public event Action<IVideoSource>? WentOnAir;
    /// <summary>A switch that didn't happen; the source (null when none was given) comes back through Released.</summary>
    public event Action<IVideoSource?, string>? SwitchFailed;
    public event Action<IVideoSource, string>? OnAirFailed;
    public event Action<IVideoSource>? OnAirStalled;

    /// <summary>
    /// Cuts to the source on the render thread. A warm source (from standby, or media) is cut to
    /// with its next frame, or reported through SwitchFailed if none comes within two seconds; a
    /// freshly opened one at once, the last picture held until its first frame. A source still
    /// switching when another is asked for is released unused.
    /// </summary>
    public void SwitchTo(IVideoSource source, bool warm)
    {
        lock (gate)
        {
            if (source == incoming) return;
            if (incoming is { } superseded) Release(superseded);
            incoming = null;
            if (source == onAir) return;
            incoming = source;
            incomingWarm = warm;
            incomingSince = HostClock.Now;
            incomingFrame = null;
            Action<VideoFrame> frame = picture => OnFrame(source, picture);
            Action<string> failed = reason => OnFailed(source, reason);
            source.Frame += frame;
            source.Failed += failed;
            detach[source] = () => { source.Frame -= frame; source.Failed -= failed; };
        }
    }

    /// <summary>Takes everything off air: black until the next switch.</summary>
    public void Clear()
    {
        lock (gate)
        {
            if (incoming is { } switching) Release(switching);
            if (onAir is { } current) Release(current);
            incoming = onAir = null;
            latest = null;
            dissolveFrom = null;
        }
    }

    private void Release(IVideoSource source)
    {
        if (detach.Remove(source, out var undo)) undo();
        events.Add(() => Released?.Invoke(source));
    }

    private void OnFrame(IVideoSource source, VideoFrame frame)
    {
        lock (gate)
        {
            if (source == incoming) incomingFrame = frame;
            else if (source == onAir)
            {
                latest = frame;
                lastFrameAt = HostClock.Now;
                stallRaised = false;
            }
        }
    }

    private void OnFailed(IVideoSource source, string reason)
    {
        lock (gate)
        {
            if (source == incoming)
            {
                incoming = null;
                events.Add(() => SwitchFailed?.Invoke(source, reason));
                Release(source);
            }
            // Reported once; it stays on air, its last picture held, until something replaces it.
            else if (source == onAir && !onAirFailed)
            {
                onAirFailed = true;
                events.Add(() => OnAirFailed?.Invoke(source, reason));
            }
        }
    }

    private void Run()
    {
        var due = HostClock.Now;
        while (!stopping.Wait(TimeSpan.FromSeconds(Math.Max(0, due - HostClock.Now))))
        {
            var now = HostClock.Now;
            // A render more than a frame late starts the schedule again rather than bursting.
            due = due + FrameSeconds < now ? now + FrameSeconds : due + FrameSeconds;
            try
            {
                var picture = Render(now);
                Flush();
                Output?.Invoke(picture, now);
            }
            catch (Exception error) { Log.Warn($"Program video: {error.Message}"); }
        }
    }

    private byte[] Render(double now)
    {
        lock (gate)
        {
            if (incoming is { } next)
            {
                if (!incomingWarm || incomingFrame is not null) Cut(next, now);
                else if (now - incomingSince > SwitchSeconds)
                {
                    incoming = null;
                    events.Add(() => SwitchFailed?.Invoke(next, "It sent no picture."));
                    Release(next);
                }
            }
            if (onAir is { } current && !onAirFailed && !stallRaised && now - lastFrameAt > StallSeconds)
            {
                stallRaised = true;
                events.Add(() => OnAirStalled?.Invoke(current));
            }

            var picture = new byte[Width * Height * 3 / 2];
            if (latest is { } frame) Draw(frame, picture);
            else if (onAir is not null && shown is not null) shown.CopyTo(picture, 0);
            else Black(picture);
            // The dissolve starts with the new source's first picture.
            if (dissolveFrom is { } from && latest is not null)
            {
                if (double.IsNaN(dissolveStart)) dissolveStart = now;
                var mix = (now - dissolveStart) / DissolveSeconds;
                if (mix >= 1) dissolveFrom = null;
                else Blend(from, picture, mix);
            }
            shown = picture;
            return picture;
        }
    }

    private void Cut(IVideoSource next, double now)
    {
        var previous = onAir;
        onAir = next;
        incoming = null;
        latest = incomingFrame;
        incomingFrame = null;
        lastFrameAt = now;
        onAirFailed = stallRaised = false;
        dissolveFrom = Dissolve ? shown : null;
        dissolveStart = double.NaN;
        events.Add(() => WentOnAir?.Invoke(next));
        if (previous is not null) Release(previous);
    }

    private void Flush()
    {
        Action[] due;
        lock (gate) { due = [.. events]; events.Clear(); }
        // One handler that throws must not keep the others, a Released above all, from running.
        foreach (var raise in due)
            try { raise(); }
            catch (Exception error) { Log.Warn($"Program video event: {error.Message}"); }
    }

    /// <summary>Centres the frame, cropping the middle of one larger than the program.</summary>
    private void Draw(VideoFrame frame, byte[] picture)
    {
        int width = Math.Min(frame.Width, Width) & ~1, height = Math.Min(frame.Height, Height) & ~1;
        int fromX = (frame.Width - width) / 2 & ~1, fromY = (frame.Height - height) / 2 & ~1;
        int toX = (Width - width) / 2 & ~1, toY = (Height - height) / 2 & ~1;
        if (width != Width || height != Height) Black(picture);
        int fromChroma = frame.Width * frame.Height, toChroma = Width * Height;
        for (var y = 0; y < height; y++)
            Buffer.BlockCopy(frame.Nv12, (fromY + y) * frame.Width + fromX, picture, (toY + y) * Width + toX, width);
        // NV12 chroma: half the rows, each as many bytes wide as the picture (U and V interleaved).
        for (var y = 0; y < height / 2; y++)
            Buffer.BlockCopy(frame.Nv12, fromChroma + (fromY / 2 + y) * frame.Width + fromX, picture, toChroma + (toY / 2 + y) * Width + toX, width);
    }

    private void Black(byte[] picture)
    {
        Array.Fill(picture, (byte)16, 0, Width * Height);
        Array.Fill(picture, (byte)128, Width * Height, Width * Height / 2);
    }

    /// <summary>Mixes the old picture into the new one, mix going from 0 (all old) to 1 (all new).</summary>
    private static void Blend(byte[] from, byte[] to, double mix)
    {
        var weight = (int)(mix * 256);
        for (var i = 0; i < to.Length; i++) to[i] = (byte)((from[i] * (256 - weight) + to[i] * weight) >> 8);
    }

    /// <summary>Stops rendering and hands back whatever was on air or switching through Released.</summary>
    public void Dispose()
    {
        stopping.Set();
        if (Thread.CurrentThread != thread) thread.Join(1000);
        Clear();
        Flush();
    }
}
