using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace WeldeRix;

/// <summary>
/// A camera through Windows.Media.Capture's frame reader: the format closest to the program is
/// chosen, the reader scales it to the size the program shows it at, and each frame comes out as
/// NV12 stamped with the host time it was captured.
/// </summary>
internal sealed class CameraCapture : IVideoSource
{
    private const double FrameRate = 30;
    /// <summary>On standby a camera still sends one frame a second, so the strip's tile stays live.</summary>
    private const double StandbyInterval = 1;
    private const int AccessDenied = unchecked((int)0x80070005);

    private readonly MediaCapture capture;
    private readonly MediaFrameReader reader;
    private readonly int width, height;
    private volatile bool standby;
    private double lastStandbyFrame;
    private int busy, failed, disposed;

    public string Id { get; }
    public string Name { get; }
    /// <summary>Whether the picture leaves black bars in the program.</summary>
    public bool Letterbox { get; }
    public bool Standby { get => standby; set => standby = value; }

    public event Action<VideoFrame>? Frame;
    public event Action<string>? Failed;

    private CameraCapture(CameraDevice device, MediaCapture capture, MediaFrameReader reader, int width, int height, bool letterbox, bool standby)
    {
        Id = device.Id;
        Name = device.Name;
        Letterbox = letterbox;
        this.standby = standby;
        this.capture = capture;
        this.reader = reader;
        this.width = width;
        this.height = height;
        capture.Failed += (_, error) => Fail(error.Code switch
        {
            0xC00D3EA2 => $"{Name} was disconnected.",                        // MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED
            0xC00D3EA3 => $"{Name} was taken by another app.",                 // MF_E_VIDEO_RECORDING_DEVICE_PREEMPTED
            _ => $"{Name} stopped: {error.Message}",
        });
        reader.FrameArrived += OnFrameArrived;
    }

    /// <summary>
    /// Opens the camera for a program of width×height and its framing; <paramref name="standby"/>
    /// opens it quiet, as the strip holds its cameras. The Camera privacy setting refusing us is
    /// told apart as CameraAccessDeniedException.
    /// </summary>
    public static Task<CameraCapture> StartAsync(CameraDevice device, int width, int height, Framing framing, bool standby) =>
        OpenAsync(device, width, height, framing, standby, shared: false);

    /// <summary>
    /// Exclusive control lets us choose the format; a camera another app is already using can
    /// still be shared at whatever format it runs.
    /// </summary>
    private static async Task<CameraCapture> OpenAsync(CameraDevice device, int width, int height, Framing framing, bool standby, bool shared)
    {
        var capture = new MediaCapture();
        MediaFrameReader? reader = null;
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = device.Id,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = shared ? MediaCaptureSharingMode.SharedReadOnly : MediaCaptureSharingMode.ExclusiveControl,
            });
            // The recording stream first: on cameras that have both it carries the best formats.
            var source = capture.FrameSources.Values
                .Where(candidate => candidate.Info.SourceKind == MediaFrameSourceKind.Color)
                .OrderBy(candidate => candidate.Info.MediaStreamType switch { MediaStreamType.VideoRecord => 0, MediaStreamType.VideoPreview => 1, _ => 2 })
                .FirstOrDefault() ?? throw new InvalidOperationException($"{device.Name} sends no colour video.");
            if (!shared)
            {
                var formats = source.SupportedFormats.ToList();
                if (CameraFormatPicker.Pick(formats.Select(CameraFormatPicker.Describe).ToList(), width, height, FrameRate) is { } best)
                    await source.SetFormatAsync(formats[best.Index]);
            }
            var format = source.CurrentFormat.VideoFormat;
            int sourceWidth = (int)Math.Max(2, format.Width), sourceHeight = (int)Math.Max(2, format.Height);
            var (outWidth, outHeight) = ProgramGeometry.SourceSize(sourceWidth, sourceHeight, width, height, framing, allowUpscale: true);
            // The reader scales without changing the shape; a cropping framing then cuts the
            // middle out of a picture scaled to cover it.
            var cover = Math.Max((double)outWidth / sourceWidth, (double)outHeight / sourceHeight);
            var scaled = new BitmapSize
            {
                Width = (uint)Math.Max(outWidth, (int)Math.Round(sourceWidth * cover / 2) * 2),
                Height = (uint)Math.Max(outHeight, (int)Math.Round(sourceHeight * cover / 2) * 2),
            };
            reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Nv12, scaled);
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            var camera = new CameraCapture(device, capture, reader, outWidth, outHeight, outWidth < width || outHeight < height, standby);
            var status = await reader.StartAsync();
            if (status == MediaFrameReaderStartStatus.Success)
            {
                Log.Info($"Camera started: {device.Name}, {sourceWidth}x{sourceHeight} → {outWidth}x{outHeight}{(shared ? ", shared" : "")}");
                return camera;
            }
            if (status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable && !shared)
                throw new InvalidOperationException("another app has it");
            throw new InvalidOperationException($"{device.Name} can't be used right now ({status}).");
        }
        catch (Exception error)
        {
            reader?.Dispose();
            capture.Dispose();
            if (error is UnauthorizedAccessException || error.HResult == AccessDenied) throw new CameraAccessDeniedException();
            if (shared) throw;
            Log.Info($"{device.Name} can't be had alone ({error.Message}); sharing it");
        }
        return await OpenAsync(device, width, height, framing, standby, shared: true);
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Frames that arrive while one is still being converted are dropped, never queued.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            var now = HostClock.Now;
            if (standby)
            {
                if (now - lastStandbyFrame < StandbyInterval) return;
                lastStandbyFrame = now;
            }
            using var frame = sender.TryAcquireLatestFrame();
            // The bitmap outlives the frame until disposed, and undisposed ones stop the flow of frames.
            using var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;
            // SystemRelativeTime is on the same QPC clock as HostClock.
            var time = frame?.SystemRelativeTime?.TotalSeconds ?? now;
            VideoFrame picture;
            if (bitmap.BitmapPixelFormat == BitmapPixelFormat.Nv12)
                picture = Framed(MediaItem.Nv12Bytes(bitmap), bitmap.PixelWidth, bitmap.PixelHeight, time);
            else
            {
                using var converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Nv12);
                picture = Framed(MediaItem.Nv12Bytes(converted), converted.PixelWidth, converted.PixelHeight, time);
            }
            Frame?.Invoke(picture);
        }
        catch (Exception error) when (Volatile.Read(ref disposed) == 0)
        {
            Fail($"{Name} stopped: {error.Message}");
        }
        finally { Volatile.Write(ref busy, 0); }
    }

    /// <summary>
    /// The picture cut around its centre to the size the program shows it at, when the framing
    /// crops; otherwise as it came.
    /// </summary>
    private VideoFrame Framed(byte[] nv12, int frameWidth, int frameHeight, double time)
    {
        if (frameWidth <= width && frameHeight <= height) return new VideoFrame(nv12, frameWidth, frameHeight, time);
        int cutWidth = Math.Min(frameWidth, width), cutHeight = Math.Min(frameHeight, height);
        int left = (frameWidth - cutWidth) / 2 & ~1, top = (frameHeight - cutHeight) / 2 & ~1;
        var cut = new byte[cutWidth * cutHeight * 3 / 2];
        for (var row = 0; row < cutHeight; row++)
            nv12.AsSpan((top + row) * frameWidth + left, cutWidth).CopyTo(cut.AsSpan(row * cutWidth));
        // Each chroma row holds the U,V pairs of two picture rows.
        for (var row = 0; row < cutHeight / 2; row++)
            nv12.AsSpan(frameWidth * frameHeight + (top / 2 + row) * frameWidth + left, cutWidth).CopyTo(cut.AsSpan(cutWidth * cutHeight + row * cutWidth));
        return new VideoFrame(cut, cutWidth, cutHeight, time);
    }

    private void Fail(string reason)
    {
        // Reported once, however many paths notice it.
        if (Interlocked.Exchange(ref failed, 1) == 1) return;
        Log.Warn(reason);
        Failed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        // Closing it ourselves is not a failure.
        Interlocked.Exchange(ref failed, 1);
        reader.FrameArrived -= OnFrameArrived;
        // A camera already gone can't be stopped; it is released all the same.
        try { await reader.StopAsync(); } catch (Exception) { }
        reader.Dispose();
        capture.Dispose();
    }
}

/// <summary>The Camera privacy setting denied the app — told apart from a camera that's unavailable,
/// so the Studio can send you straight to the setting instead of just saying it didn't work.</summary>
sealed class CameraAccessDeniedException()
    : Exception("WeldeRix isn't allowed to use the camera.");
