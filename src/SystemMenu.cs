using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WeldeRix;

/// <summary>
/// Gives a borderless window (WindowStyle None) the keyboard controls a title bar would bring:
/// Alt+F4 closes, Win+↓/↑ minimize and maximize, Alt+Space opens the system menu.
/// </summary>
internal static class SystemMenu
{
    private const int StyleIndex = -16; // GWL_STYLE
    private const nint SysMenuStyles = 0x00080000 | 0x00020000 | 0x00010000; // WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
    private const uint FrameChanged = 0x0020 | 0x0010 | 0x0004 | 0x0002 | 0x0001; // SWP_FRAMECHANGED | NOACTIVATE | NOZORDER | NOMOVE | NOSIZE
    private const int SysCommand = 0x0112; // WM_SYSCOMMAND
    private const uint ScSize = 0xF000, ScMove = 0xF010, ScMaximize = 0xF030, ScKeyMenu = 0xF100, ScRestore = 0xF120;
    private const uint Grayed = 0x1; // MF_GRAYED (MF_BYCOMMAND and MF_ENABLED are 0)
    private const uint ReturnCommand = 0x0100; // TPM_RETURNCMD

    /// <summary>Call from SourceInitialized, once the window has its handle.</summary>
    public static void Install(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Without a caption these styles show nothing, but Windows reads them for the shortcuts.
        SetWindowLongPtrW(handle, StyleIndex, GetWindowLongPtrW(handle, StyleIndex) | SysMenuStyles);
        SetWindowPos(handle, 0, 0, 0, 0, 0, FrameChanged);
        HwndSource.FromHwnd(handle).AddHook(Hook);

        // Alt+Space arrives as SC_KEYMENU with a space; Windows shows no menu for a window without a
        // caption, so it is shown here at the window's top-left corner, as a title bar would.
        nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            if (message != SysCommand || (wParam & 0xFFF0) != ScKeyMenu || lParam != ' ') return 0;
            handled = true;
            bool maximized = window.WindowState == WindowState.Maximized;
            var menu = GetSystemMenu(hwnd, false);
            foreach (var (item, enabled) in new[] { (ScRestore, maximized), (ScMove, !maximized), (ScSize, !maximized), (ScMaximize, !maximized) })
                EnableMenuItem(menu, item, enabled ? 0 : Grayed);
            var corner = window.PointToScreen(new Point(0, 0));
            int command = TrackPopupMenu(menu, ReturnCommand, (int)corner.X, (int)corner.Y, 0, hwnd, 0);
            if (command != 0) PostMessageW(hwnd, SysCommand, command, 0);
            return 0;
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint window, bool revert);

    [DllImport("user32.dll")]
    private static extern int EnableMenuItem(nint menu, uint item, uint enable);

    /// <summary>With TPM_RETURNCMD it returns the chosen command, 0 for none.</summary>
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint window, nint rect);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint window, int message, nint wParam, nint lParam);
}
