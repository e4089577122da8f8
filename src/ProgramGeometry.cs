namespace WeldeRix;

/// <summary>
/// Where a source's picture goes in the program. Sources are opened for the program's size and
/// framing and send pictures at the size given here, never larger than the program; the program
/// centres a smaller one on black.
/// </summary>
internal static class ProgramGeometry
{
    /// <summary>
    /// Automatic crops when the cropped picture keeps at least this much of the source: a 4:3
    /// camera in a 16:9 program keeps exactly 3/4 and fills it, a portrait phone is shown whole.
    /// </summary>
    private const double AutomaticKeeps = 0.75;

    /// <summary>
    /// The size the source is drawn at in the program. Fill crops the source to the program's
    /// shape and covers it, Fit shows the whole picture inside it, Automatic chooses between them.
    /// A picture is never drawn larger than its own pixels unless <paramref name="fill"/> (a clip,
    /// which should take the whole program whatever its resolution) or
    /// <paramref name="allowUpscale"/> (a page measured in points, rendered at any size) says so.
    /// Both sides come out even, as NV12 needs; for example a 640×480 source in a 1920×1080
    /// program gives 640×360 for Fill, 640×480 for Fit, and 1440×1080 for Fit with fill.
    /// </summary>
    public static (int Width, int Height) SourceSize(int sourceWidth, int sourceHeight, int programWidth, int programHeight,
        Framing framing, bool fill = false, bool allowUpscale = false)
    {
        // The two shapes compared without division: wider than the program when across > down.
        double across = (double)sourceWidth * programHeight, down = (double)sourceHeight * programWidth;
        var crop = framing == Framing.Fill
            || framing == Framing.Automatic && Math.Min(across, down) / Math.Max(across, down) >= AutomaticKeeps;
        double width = sourceWidth, height = sourceHeight;
        // The largest program-shaped part of the source, taken from its middle.
        if (crop && across > down) width = down / programHeight;
        else if (crop) height = across / programWidth;
        var scale = Math.Min(programWidth / width, programHeight / height);
        if (!fill && !allowUpscale) scale = Math.Min(scale, 1);
        return (Even(width * scale), Even(height * scale));
    }

    private static int Even(double size) => Math.Max(2, (int)Math.Round(size / 2) * 2);
}
