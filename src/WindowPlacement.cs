using System.Runtime.InteropServices;
using System.Windows;

namespace WeldeRix;

/// <summary>
/// Each window's size and position between runs, kept in <see cref="Settings"/> under the window's
/// name. A saved rectangle that no monitor shows any more (a screen unplugged, the layout changed)
/// is not used for the position: the window comes back centred on the main screen.
/// </summary>
internal static class WindowPlacement
{
    /// <summary>How much of a window's top must be on a monitor: enough to grab it.</summary>
    private const double TopBand = 40;

    /// <summary>A window's normal (not maximized) rectangle in device-independent units, and whether it was maximized.</summary>
    internal sealed record Bounds(double Left, double Top, double Width, double Height, bool Maximized);

    /// <summary>Call before the window is shown; <paramref name="width"/> and <paramref name="height"/> are the first-start size.</summary>
    public static void Restore(Window window, string name, double width, double height)
    {
        window.Width = width;
        window.Height = height;
        if (!Settings.Current.Placements.TryGetValue(name, out var saved) || saved.Width <= 0 || saved.Height <= 0) return;

        window.Width = saved.Width;
        window.Height = saved.Height;
        if (IsOnScreen(saved))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
        }
        else
        {
            var work = SystemParameters.WorkArea;
            window.Width = Math.Min(saved.Width, work.Width);
            window.Height = Math.Min(saved.Height, work.Height);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        if (saved.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>Keeps the window's restore bounds, which hold its normal rectangle even while it is maximized or minimized.</summary>
    public static void Save(Window window, string name)
    {
        var bounds = window.RestoreBounds;  // Empty before the window is shown
        if (bounds.IsEmpty) return;
        Settings.Current.Placements[name] = new Bounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized);
        Settings.Current.Save();
    }

    /// <summary>Whether the top band of the rectangle meets any monitor; MonitorFromRect works in pixels, at the system DPI before a window exists.</summary>
    private static bool IsOnScreen(Bounds saved)
    {
        double scale = GetDpiForSystem() / 96.0;
        PixelRect band = new((int)(saved.Left * scale), (int)(saved.Top * scale),
            (int)((saved.Left + saved.Width) * scale), (int)((saved.Top + Math.Min(TopBand, saved.Height)) * scale));
        return MonitorFromRect(band, MonitorDefaultToNull) != 0;
    }

    private const uint MonitorDefaultToNull = 0; // MONITOR_DEFAULTTONULL

    /// <summary>RECT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PixelRect(int Left, int Top, int Right, int Bottom);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(in PixelRect rect, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}
