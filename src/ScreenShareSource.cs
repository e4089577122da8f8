namespace WeldeRix;

/// <summary>
/// What StudioEngine puts on air for the shared screen. It follows whichever share is current —
/// a share replaced by another carries on without a new cut — and sends its newest picture,
/// fitted to the program, at 30 fps even while the screen stands still, since capture only
/// delivers pictures that changed.
/// </summary>
internal sealed class ScreenShareSource : IVideoSource
{
    private readonly Func<ScreenShare?> share;
    private readonly int width, height;
    private readonly CancellationTokenSource stop = new();
    private VideoFrame? captured, fitted;

    public ScreenShareSource(Func<ScreenShare?> share, int width, int height)
    {
        this.share = share;
        this.width = width;
        this.height = height;
        _ = RunAsync();
    }

    public string Id => "screen-share";
    public string Name => share()?.Name ?? "Screen";
    /// <summary>Whether the picture leaves black bars in the program; a screen is always shown whole.</summary>
    public bool Letterbox => fitted is { } shown && (shown.Width < width || shown.Height < height);
    public bool Standby { get; set; }

    public event Action<VideoFrame>? Frame;
    public event Action<string>? Failed;

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1 / 30.0));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                if (Standby || share()?.Latest is not { } latest) continue;
                if (!ReferenceEquals(latest, captured)) (captured, fitted) = (latest, Fit(latest));
                if (fitted is { } picture) Frame?.Invoke(picture with { Time = HostClock.Now });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Log.Warn("Screen share picture: " + error.Message);
            Failed?.Invoke("The shared screen can't be shown: " + error.Message);
        }
    }

    /// <summary>The picture at the size it takes in the program, averaged down when it is larger.</summary>
    private VideoFrame Fit(VideoFrame picture)
    {
        var (fitWidth, fitHeight) = ProgramGeometry.SourceSize(picture.Width, picture.Height, width, height, Framing.Fit);
        if (fitWidth == picture.Width && fitHeight == picture.Height) return picture;
        var nv12 = new byte[fitWidth * fitHeight * 3 / 2];
        Scale(picture.Nv12, 0, picture.Width, picture.Height, 1, nv12, 0, fitWidth, fitHeight);
        Scale(picture.Nv12, picture.Width * picture.Height, picture.Width / 2, picture.Height / 2, 2,
            nv12, fitWidth * fitHeight, fitWidth / 2, fitHeight / 2);
        return new VideoFrame(nv12, fitWidth, fitHeight, picture.Time);
    }

    /// <summary>
    /// One plane of samples with `channels` bytes each (1 for luma, 2 for the interleaved chroma),
    /// every output sample the average of the 2×2 input samples it lands on.
    /// </summary>
    private static void Scale(byte[] source, int from, int sourceWidth, int sourceHeight, int channels, byte[] target, int to, int targetWidth, int targetHeight)
    {
        var stride = sourceWidth * channels;
        Parallel.For(0, targetHeight, y =>
        {
            var top = from + Math.Clamp((int)((long)y * sourceHeight / targetHeight), 0, Math.Max(0, sourceHeight - 2)) * stride;
            var below = sourceHeight > 1 ? stride : 0;
            for (var x = 0; x < targetWidth; x++)
            {
                var column = Math.Clamp((int)((long)x * sourceWidth / targetWidth), 0, Math.Max(0, sourceWidth - 2)) * channels;
                var right = sourceWidth > 1 ? channels : 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    var at = top + column + channel;
                    target[to + (y * targetWidth + x) * channels + channel] =
                        (byte)((source[at] + source[at + right] + source[at + below] + source[at + below + right] + 2) >> 2);
                }
            }
        });
    }

    /// <summary>The share itself belongs to StudioEngine and outlives this source.</summary>
    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        return ValueTask.CompletedTask;
    }
}
