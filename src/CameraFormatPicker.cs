/*
 * Turns camera frame formats into plain CameraFormat values and picks the one closest to a
 * requested size and frame rate. Describe flattens a MediaFrameFormat and keeps its list index,
 * and Pick runs Score over every saved format and keeps the highest.
 */
using Windows.Media.Capture.Frames;

namespace WeldeRix;

// Pure format selection: works on saved formats instead of a live MediaFrameSource.
internal readonly record struct CameraFormat(int Index, int Width, int Height, double MaxFrameRate, bool IsCompressed);

internal static class CameraFormatPicker
{
    public static CameraFormat Describe(MediaFrameFormat format, int index)
    {
        // A zero denominator gives a frame rate of 0, so the format counts as too slow for any
        // target above 0.5 fps.
        double frameRate = format.FrameRate.Denominator == 0
            ? 0
            : (double)format.FrameRate.Numerator / format.FrameRate.Denominator;
        string subtype = format.Subtype.ToUpperInvariant();
        return new CameraFormat(
            index,
            (int)format.VideoFormat.Width,
            (int)format.VideoFormat.Height,
            frameRate,
            subtype is "MJPG" or "JPEG" or "H264" or "HEVC");
    }

    /// <summary>
    /// Returns null for an empty list. On equal scores the earlier format wins, because only a
    /// strictly higher score replaces it.
    /// </summary>
    public static CameraFormat? Pick(IReadOnlyList<CameraFormat> formats, int targetWidth, int targetHeight, double targetFrameRate)
    {
        CameraFormat? best = null;
        double bestScore = double.NegativeInfinity;
        foreach (CameraFormat format in formats)
        {
            double score = Score(format, targetWidth, targetHeight, targetFrameRate);
            if (score > bestScore)
            {
                best = format;
                bestScore = score;
            }
        }
        return best;
    }

    public static double Score(CameraFormat format, int targetWidth, int targetHeight, double targetFrameRate)
    {
        // Scores are zero or negative, and higher is better. A camera within 0.5 fps of the target
        // pays no frame-rate cost, while 15 fps against a 30 fps target costs 1000*15/30 = 500.
        double score = 0;

        // Frame rate is the hard constraint: a camera that can't reach it tops out low.
        if (format.MaxFrameRate + 0.5 < targetFrameRate)
            score -= 1000 * (targetFrameRate - format.MaxFrameRate) / targetFrameRate;

        double pixels = (double)format.Width * format.Height;
        double target = (double)targetWidth * targetHeight;
        // For a 1920x1080 target, 1280x720 loses 400*(1-0.444) ≈ 222 but 3840x2160 loses only
        // 60*log2(4) = 120, so a larger format beats a smaller one.
        if (pixels + 1 < target)
            score -= 400 * (1 - pixels / target);
        else
            score -= 60 * Math.Log2(pixels / target);

        // Prefer formats whose aspect ratio matches the target.
        score -= 120 * Math.Abs(Math.Log((double)format.Width / Math.Max(format.Height, 1) / ((double)targetWidth / targetHeight)));

        if (format.IsCompressed)
            score -= 5;
        return score;
    }
}
