using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;

namespace WeldeRix;

/// <summary>
/// A file added to the Studio's strip — a picture, a video, a PDF or a presentation — that is
/// cut to like a camera. Each kind renders its own Picture at the program's size; this base keeps
/// a picture that doesn't move feeding the program while the item is on air.
/// </summary>
internal abstract class MediaItem : IVideoSource
{
    private static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".webm"];
    private static readonly Guid ByteAccess = new("5b0d3235-4dba-4d44-865e-8f1d0e4fd04d");
    private static int count;

    private readonly CancellationTokenSource stop = new();
    private volatile bool standby = true;
    private int repeating;

    protected MediaItem(string path, int programWidth, int programHeight)
    {
        FilePath = path;
        ProgramWidth = programWidth;
        ProgramHeight = programHeight;
        // A counter rather than the path, so the same file removed and added again is a new tile.
        Id = "media-" + Interlocked.Increment(ref count);
        Name = Path.GetFileName(path);
        Device = new CameraDevice(Id, Name, CameraKind.Media);
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>How StudioEngine lists the item beside the cameras.</summary>
    public CameraDevice Device { get; }
    public string FilePath { get; }
    public int ProgramWidth { get; private set; }
    public int ProgramHeight { get; private set; }
    /// <summary>Whether the picture leaves black bars in the program; an item is always shown whole.</summary>
    public bool Letterbox => Picture is { } shown && (shown.Width < ProgramWidth || shown.Height < ProgramHeight);

    /// <summary>The latest frame, also the strip's thumbnail.</summary>
    public VideoFrame? Picture { get; protected set; }

    /// <summary>A line under the tile, such as the page or the playing time.</summary>
    public virtual string Detail => "";

    /// <summary>
    /// Items start on standby: they are quiet until cut to, and go back to it when released.
    /// </summary>
    public virtual bool Standby
    {
        get => standby;
        set
        {
            standby = value;
            // The repeater starts with the first cut, so an item that never goes on air costs nothing.
            if (!value && Interlocked.Exchange(ref repeating, 1) == 0) _ = RepeatAsync();
        }
    }

    /// <summary>While true (and not on standby), Picture is delivered again at 30 fps.</summary>
    protected virtual bool RepeatsPicture => true;

    public event Action<VideoFrame>? Frame;
    public event Action<string>? Failed;

    protected abstract Task RenderAsync();

    protected void Deliver(VideoFrame frame) => Frame?.Invoke(frame);

    /// <summary>Renders the item again for a new program size.</summary>
    public async Task ResizeAsync(int width, int height)
    {
        ProgramWidth = width;
        ProgramHeight = height;
        try { await RenderAsync(); }
        catch (Exception error)
        {
            // A file moved or deleted since it was added can't follow; it says so instead of
            // holding up the rest of the strip.
            Log.Warn($"{Name} couldn't be shown at {width}x{height}: {error.Message}");
            Failed?.Invoke($"{Name} can't be shown any more: {error.Message}");
        }
    }

    /// <summary>
    /// Opens a file by its extension: a presentation is made into a PDF first, and anything that
    /// is not a video or a PDF is read as a picture.
    /// </summary>
    public static async Task<MediaItem> OpenAsync(string path, int width, int height)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (Presentations.IsPresentation(path))
            return await PdfMedia.LoadAsync(path, width, height, await Presentations.ToPdfAsync(path));
        if (extension == ".pdf")
            return await PdfMedia.LoadAsync(path, width, height);
        if (VideoExtensions.Contains(extension))
            return await VideoMedia.LoadAsync(path, width, height);
        return await StillMedia.LoadAsync(path, width, height);
    }

    /// <summary>
    /// Decodes an image to NV12 at the size it is shown in the program: the whole picture, made
    /// to fit and, when smaller, enlarged.
    /// </summary>
    protected static async Task<VideoFrame> DecodeAsync(IRandomAccessStream stream, int programWidth, int programHeight)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var (width, height) = ProgramGeometry.SourceSize(
            (int)Math.Max(1, decoder.OrientedPixelWidth), (int)Math.Max(1, decoder.OrientedPixelHeight),
            programWidth, programHeight, Framing.Fit, allowUpscale: true);
        // The scale applies before the EXIF rotation, so a picture taken upright is scaled on its
        // stored sides.
        var turned = decoder.OrientedPixelWidth != decoder.PixelWidth;
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)(turned ? height : width),
            ScaledHeight = (uint)(turned ? width : height),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // Premultiplied, so transparent areas come out black like the program around them.
        using var decoded = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        using var nv12 = SoftwareBitmap.Convert(decoded, BitmapPixelFormat.Nv12, BitmapAlphaMode.Ignore);
        return new VideoFrame(Nv12Bytes(nv12), nv12.PixelWidth, nv12.PixelHeight, HostClock.Now);
    }

    /// <summary>
    /// An NV12 SoftwareBitmap's planes as tightly packed bytes, read through the buffer's
    /// IMemoryBufferByteAccess.
    /// </summary>
    internal static unsafe byte[] Nv12Bytes(SoftwareBitmap bitmap)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        var bytes = new byte[width * height * 3 / 2];
        using var buffer = bitmap.LockBuffer(BitmapBufferAccessMode.Read);
        using var reference = buffer.CreateReference();
        var luma = buffer.GetPlaneDescription(0);
        var chroma = buffer.GetPlaneDescription(1);
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(((IWinRTObject)reference).NativeObject.ThisPtr, in ByteAccess, out var access));
        try
        {
            byte* data;
            uint capacity;
            // IMemoryBufferByteAccess::GetBuffer
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, int>)(*(void***)access)[3])(access, &data, &capacity));
            for (var row = 0; row < height; row++)
                new ReadOnlySpan<byte>(data + luma.StartIndex + row * luma.Stride, width).CopyTo(bytes.AsSpan(row * width));
            for (var row = 0; row < height / 2; row++)
                new ReadOnlySpan<byte>(data + chroma.StartIndex + row * chroma.Stride, width).CopyTo(bytes.AsSpan(width * height + row * width));
        }
        finally { Marshal.Release(access); }
        return bytes;
    }

    /// <summary>Delivers Picture again, stamped now, so a still keeps feeding the program.</summary>
    private async Task RepeatAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1 / 30.0));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
                if (!standby && RepeatsPicture && Picture is { } shown)
                    Deliver(shown with { Time = HostClock.Now });
        }
        catch (OperationCanceledException) { }
    }

    public virtual ValueTask DisposeAsync()
    {
        standby = true;
        stop.Cancel();
        return ValueTask.CompletedTask;
    }
}
