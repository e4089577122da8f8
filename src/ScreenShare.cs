using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace WeldeRix;

/// <summary>
/// A monitor or a window captured with Windows.Graphics.Capture. Each new picture is copied on the
/// GPU into a texture the CPU can read, and made into NV12 only when someone asks for Latest, so
/// a screen that changes at 144 Hz costs no more than the program takes.
/// </summary>
internal sealed class ScreenShare : IDisposable
{
    /// <summary>The largest program; a bigger screen is made smaller as it is converted.</summary>
    private const int MaxWidth = 1920, MaxHeight = 1080;
    private static readonly Guid CaptureItem = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    private static readonly Guid CaptureItemInterop = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");

    private readonly GraphicsCaptureItem item;
    private readonly Windows.Foundation.TypedEventHandler<GraphicsCaptureItem, object> closed;
    private readonly nint device, context;
    private readonly IDirect3DDevice direct3D;
    private readonly Direct3D11CaptureFramePool pool;
    private readonly GraphicsCaptureSession session;
    private readonly object gate = new();
    private SizeInt32 poolSize;
    private nint staging;
    private int copiedWidth, copiedHeight;
    private bool fresh, disposed;
    private VideoFrame? latest;
    private int ended;

    /// <summary>Windows 10 2004 (API contract 10) and a capture-capable system.</summary>
    public static bool IsSupported =>
        ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 10) && GraphicsCaptureSession.IsSupported();

    public string Name { get; }
    /// <summary>How StudioEngine lists the share beside the cameras.</summary>
    public CameraDevice Device { get; }
    /// <summary>Why the share ended on its own; null while it runs.</summary>
    public string? EndedReason { get; private set; }
    public event Action<string>? Ended;

    private ScreenShare(GraphicsCaptureItem item, string name, string closedReason)
    {
        this.item = item;
        Name = name;
        Device = new CameraDevice("screen-share", name, CameraKind.Screen);
        device = Direct3D.CreateDevice();
        context = Direct3D.ImmediateContext(device);
        direct3D = Direct3D.ForWinRt(device);
        poolSize = item.Size;
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(direct3D, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, poolSize);
        session = pool.CreateCaptureSession(item);
        pool.FrameArrived += OnFrameArrived;
        closed = (_, _) => End(closedReason);
        item.Closed += closed;
        session.StartCapture();
        Log.Info($"Screen share started: {item.Size.Width}x{item.Size.Height}");
    }

    /// <summary>A whole monitor, by its HMONITOR.</summary>
    public static Task<ScreenShare> DisplayAsync(nint monitor) => Task.Run(() =>
    {
        var displays = Direct3D.Displays();
        var index = displays.FindIndex(display => display.Handle == monitor);
        var name = displays.Count > 1 && index >= 0 ? $"Screen {index + 1}" : "Entire Screen";
        return new ScreenShare(CreateForMonitor(monitor), name, "The shared screen was disconnected.");
    });

    /// <summary>The system's picker, owned by our window; null when it was cancelled.</summary>
    public static async Task<ScreenShare?> PickAsync(nint owner)
    {
        var picker = new GraphicsCapturePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, owner);
        var item = await picker.PickSingleItemAsync();
        return item is null ? null : new ScreenShare(item, item.DisplayName, $"{item.DisplayName} was closed.");
    }

    /// <summary>
    /// The newest picture as NV12, at most 1920×1080. Converted here, on the caller's thread, only
    /// when a new one has arrived since the last call.
    /// </summary>
    public VideoFrame? Latest
    {
        get
        {
            lock (gate)
            {
                if (fresh && !disposed)
                {
                    fresh = false;
                    var (width, height) = ProgramGeometry.SourceSize(copiedWidth, copiedHeight, MaxWidth, MaxHeight, Framing.Fit);
                    try
                    {
                        var (data, pitch) = Direct3D.Map(context, staging);
                        try { latest = ToNv12(data, pitch, copiedWidth, copiedHeight, width, height); }
                        finally { Direct3D.Unmap(context, staging); }
                    }
                    // A lost GPU (a driver update, a removed adapter) ends the share; the strip
                    // asking for a thumbnail must not fail with it.
                    catch (Exception error) { End($"Screen sharing stopped: {error.Message}"); }
                }
                return latest;
            }
        }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            using var frame = sender.TryGetNextFrame();
            if (frame is null) return;
            var content = frame.ContentSize;
            // A resized window: the pool follows, so the next frames hold all of it.
            if (content.Width != poolSize.Width || content.Height != poolSize.Height)
            {
                poolSize = content;
                sender.Recreate(direct3D, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, content);
            }
            var texture = Direct3D.TextureOf(frame.Surface);
            try
            {
                var (_, textureWidth, textureHeight) = Direct3D.Describe(texture);
                int width = Math.Min(content.Width, textureWidth), height = Math.Min(content.Height, textureHeight);
                // A minimised window has nothing to show; the last picture stays.
                if (width < 2 || height < 2) return;
                lock (gate)
                {
                    if (disposed) return;
                    if (staging == 0 || width != copiedWidth || height != copiedHeight)
                    {
                        if (staging != 0) Marshal.Release(staging);
                        staging = 0;
                        staging = Direct3D.CreateStaging(device, width, height, Direct3D.FormatBgra);
                        (copiedWidth, copiedHeight) = (width, height);
                    }
                    Direct3D.CopyToStaging(context, staging, texture, 0, width, height);
                    fresh = true;
                }
            }
            finally { Marshal.Release(texture); }
        }
        catch (Exception error)
        {
            End($"Screen sharing stopped: {error.Message}");
        }
    }

    /// <summary>
    /// BGRA to NV12 (BT.601 video range, as the preview reads it back), scaled on the way: each
    /// output pixel averages the 2×2 source pixels it lands on, and each chroma pair the four
    /// output pixels it covers.
    /// </summary>
    private static unsafe VideoFrame ToNv12(nint data, int pitch, int sourceWidth, int sourceHeight, int width, int height)
    {
        var nv12 = new byte[width * height * 3 / 2];
        var columns = new int[width];
        for (var x = 0; x < width; x++) columns[x] = Math.Min(sourceWidth - 2, (int)((long)x * sourceWidth / width)) * 4;
        var bgra = (byte*)data;
        Parallel.For(0, height / 2, pair =>
        {
            var chroma = width * height + pair * width;
            for (var x = 0; x < width; x += 2)
            {
                int blue = 0, green = 0, red = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    var y = pair * 2 + dy;
                    var row = bgra + (long)Math.Min(sourceHeight - 2, (int)((long)y * sourceHeight / height)) * pitch;
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var at = row + columns[x + dx];
                        var below = at + pitch;
                        int b = (at[0] + at[4] + below[0] + below[4] + 2) >> 2;
                        int g = (at[1] + at[5] + below[1] + below[5] + 2) >> 2;
                        int r = (at[2] + at[6] + below[2] + below[6] + 2) >> 2;
                        nv12[y * width + x + dx] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                        blue += b; green += g; red += r;
                    }
                }
                blue = (blue + 2) >> 2; green = (green + 2) >> 2; red = (red + 2) >> 2;
                nv12[chroma + x] = (byte)(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                nv12[chroma + x + 1] = (byte)(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
            }
        });
        return new VideoFrame(nv12, width, height, HostClock.Now);
    }

    /// <summary>IGraphicsCaptureItemInterop::CreateForMonitor on the item's activation factory.</summary>
    private static unsafe GraphicsCaptureItem CreateForMonitor(nint monitor)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in CaptureItemInterop, out var interop));
        try
        {
            nint created;
            var iid = CaptureItem;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)interop)[4])(interop, monitor, &iid, &created));
            try { return GraphicsCaptureItem.FromAbi(created); }
            finally { Marshal.Release(created); }
        }
        finally
        {
            Marshal.Release(interop);
            GC.KeepAlive(factory);
        }
    }

    private void End(string reason)
    {
        // Told once: the window closing and the capture failing can both come.
        if (Interlocked.Exchange(ref ended, 1) == 1) return;
        EndedReason = reason;
        Log.Info("Screen share ended: " + reason);
        Ended?.Invoke(reason);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        // Stopping it ourselves is not an end to report.
        Interlocked.Exchange(ref ended, 1);
        item.Closed -= closed;
        pool.FrameArrived -= OnFrameArrived;
        session.Dispose();
        pool.Dispose();
        direct3D.Dispose();
        lock (gate)
        {
            if (staging != 0) Marshal.Release(staging);
            staging = 0;
        }
        Marshal.Release(context);
        Marshal.Release(device);
        Log.Info("Screen share stopped");
    }
}
