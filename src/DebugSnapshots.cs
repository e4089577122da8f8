/*
 * Writes one PNG per visible application window into a snapshot folder, naming each file from the
 * caller's prefix and the window title. CaptureAsync walks the windows in order. A window holding
 * an initialized WebView2 is captured by the web control itself. Any other window has its content
 * rendered over an opaque fill with RenderTargetBitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WeldeRix;

/// <summary>PNG captures of every window that is visible right now, for layout checks from scripts.</summary>
internal static class DebugSnapshots
{
    public static async Task CaptureAsync(string name, string? directory)
    {
        var folder = directory ?? Path.Combine(AppConfig.DataDirectory, "Snapshots");
        Directory.CreateDirectory(folder);
        // Counts every window, visible or not, so an untitled window's fallback name reflects its
        // position in the whole collection.
        var index = 0;
        foreach (Window window in Application.Current.Windows)
        {
            index++;
            if (!window.IsVisible) continue;
            var file = Path.Combine(folder, name + "-" + Sanitize(string.IsNullOrWhiteSpace(window.Title) ? "window" + index : window.Title) + ".png");
            // WebView2 paints outside the XAML visual tree, so it is captured from the controller.
            var web = FindWebView(window);
            // The first WebView2 found depth-first supplies the whole image and the XAML render
            // below is skipped; one not yet initialized falls through to that render.
            if (web?.CoreWebView2 is { } core) { await using var stream = File.Create(file); await core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream); continue; }
            if (window.Content is not FrameworkElement content || content.ActualWidth <= 0) continue;
            var dpi = VisualTreeHelper.GetDpi(content);
            // Pixel size is the DIP size times the DPI scale, so 800 DIPs at 150% become 1200
            // pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var backing = new DrawingVisual();
            using (var context = backing.RenderOpen())
            {
                // The window background is not part of the content visual, so an opaque fill is
                // drawn first: the window's own brush when fully opaque, else the theme resource,
                // else the system window brush.
                Brush fill = window.Background is SolidColorBrush { Color.A: 255 } solid ? solid : window.TryFindResource("SolidBackgroundFillColorBaseBrush") as Brush ?? SystemColors.WindowBrush;
                context.DrawRectangle(fill, null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            }
            bitmap.Render(backing);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            await using var output = File.Create(file);
            encoder.Save(output);
        }
        Log.Info($"Snapshots written: {name} → {folder}");
    }

    private static Microsoft.Web.WebView2.Wpf.WebView2? FindWebView(DependencyObject root)
    {
        if (root is Microsoft.Web.WebView2.Wpf.WebView2 web) return web;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindWebView(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Keeps letters and digits, turns any other character into '-', and cuts the result to 40
    /// characters.
    /// </summary>
    private static string Sanitize(string text) => new(text.Select(c => char.IsLetterOrDigit(c) ? c : '-').Take(40).ToArray());
}
