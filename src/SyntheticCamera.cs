namespace WeldeRix;

/// <summary>
/// A camera that needs no hardware: a coloured test picture with a box sweeping across it every two
/// seconds of host time, 30 frames a second, for testing the Studio without devices. The first
/// behaves like a 16:9 HD camera, the second like a 4:3 webcam, so framing shows on both.
/// </summary>
internal sealed class SyntheticCamera : IVideoSource
{
    /// <summary>The cameras DeviceCatalog lists when synthetic sources are on.</summary>
    public static IReadOnlyList<CameraDevice> Devices { get; } =
    [
        new("synthetic-camera-1", "Test Camera (HD)", CameraKind.Synthetic),
        new("synthetic-camera-2", "Test Camera (4:3)", CameraKind.Synthetic),
    ];

    /// <summary>Per device: the size it pretends to capture at and its background in Y, U, V.</summary>
    private static readonly (int Width, int Height, byte Y, byte U, byte V)[] Looks =
    [
        (1920, 1080, 40, 200, 110),
        (640, 480, 170, 60, 170),
    ];

    /// <summary>On standby a frame every half second keeps its tile alive.</summary>
    private const double StandbySeconds = 0.5;

    private readonly (int Width, int Height, byte Y, byte U, byte V) look;
    private readonly int width, height;
    private readonly ManualResetEventSlim stopping = new();
    private readonly Thread thread;
    private volatile bool standby;

    private SyntheticCamera(CameraDevice device, int programWidth, int programHeight, Framing framing, bool standby)
    {
        Id = device.Id;
        Name = device.Name;
        look = Looks[Math.Max(0, Devices.ToList().FindIndex(d => d.Id == device.Id)) % Looks.Length];
        // Drawn rather than scaled, so it is as sharp at any size.
        (width, height) = ProgramGeometry.SourceSize(look.Width, look.Height, programWidth, programHeight, framing, allowUpscale: true);
        Letterbox = width < programWidth || height < programHeight;
        this.standby = standby;
        thread = new(Run) { IsBackground = true, Name = "WeldeRix " + Name };
    }

    /// <summary>
    /// Starts sending at once, for the program's size and framing; <paramref name="standby"/> opens
    /// it quiet, as the strip holds its cameras.
    /// </summary>
    public static IVideoSource Start(CameraDevice device, int programWidth, int programHeight, Framing framing, bool standby)
    {
        var camera = new SyntheticCamera(device, programWidth, programHeight, framing, standby);
        camera.thread.Start();
        Log.Info($"Synthetic camera started: {camera.Name} at {camera.width}x{camera.height}");
        return camera;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>Whether the picture leaves black bars in the program.</summary>
    public bool Letterbox { get; }
    public bool Standby { get => standby; set => standby = value; }

    public event Action<VideoFrame>? Frame;
    /// <summary>Raised when sending stops on an error.</summary>
    public event Action<string>? Failed;

    private void Run()
    {
        var due = HostClock.Now;
        var sent = double.NegativeInfinity;
        try
        {
            while (!stopping.Wait(TimeSpan.FromSeconds(Math.Max(0, due - HostClock.Now))))
            {
                var now = HostClock.Now;
                due = due + 1 / 30.0 < now ? now + 1 / 30.0 : due + 1 / 30.0;
                if (standby && now - sent < StandbySeconds) continue;
                sent = now;
                Frame?.Invoke(Draw(now));
            }
        }
        catch (Exception error)
        {
            Log.Warn($"{Name} stopped: {error.Message}");
            Failed?.Invoke(error.Message);
        }
    }

    private VideoFrame Draw(double time)
    {
        var picture = new byte[width * height * 3 / 2];
        var luma = width * height;
        Array.Fill(picture, look.Y, 0, luma);
        for (var i = luma; i < picture.Length; i += 2) { picture[i] = look.U; picture[i + 1] = look.V; }
        // A white box a quarter of the height, sweeping the middle band left to right.
        var size = height / 4 & ~1;
        var left = (int)(time / 2 % 1 * (width - size)) & ~1;
        var top = (height - size) / 2 & ~1;
        for (var y = top; y < top + size; y++)
        {
            Array.Fill(picture, (byte)235, y * width + left, size);
            if (y % 2 == 0) Array.Fill(picture, (byte)128, luma + y / 2 * width + left, size);
        }
        return new(picture, width, height, time);
    }

    public ValueTask DisposeAsync()
    {
        stopping.Set();
        // Joined off the caller's thread: the last frame may still be on its way.
        return new(Task.Run(() => thread.Join(1000)));
    }
}
