using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WeldeRix;

/// <summary>
/// Gives a borderless window (WindowStyle None) the keyboard controls a title bar would bring:
/// Alt+F4 closes, Win+↓/↑ minimize and maximize.
/// </summary>
internal static class SystemMenu
{
    private const int StyleIndex = -16; // GWL_STYLE
    private const nint SysMenuStyles = 0x00080000 | 0x00020000 | 0x00010000; // WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
    private const uint FrameChanged = 0x0020 | 0x0010 | 0x0004 | 0x0002 | 0x0001; // SWP_FRAMECHANGED | NOACTIVATE | NOZORDER | NOMOVE | NOSIZE

    /// <summary>Call from SourceInitialized, once the window has its handle.</summary>
    public static void Install(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Without a caption these styles show nothing, but Windows reads them for the shortcuts.
        SetWindowLongPtrW(handle, StyleIndex, GetWindowLongPtrW(handle, StyleIndex) | SysMenuStyles);
        SetWindowPos(handle, 0, 0, 0, 0, 0, FrameChanged);
    }

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
