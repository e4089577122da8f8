/*
 * Shows a borderless, always-on-top 288×162 window with a preview bitmap and status, recording and
 * muted pills along its bottom edge. The owner pushes each frame and its state through Update and
 * places the window with ShowAway; the window works nothing out itself. Pressing the left button
 * hands the drag to the OS, and the distance moved then decides between raising Clicked and
 * storing the new position in a static field that ShowAway reuses. At SourceInitialized, native
 * calls stop the window taking focus, round its corners and pass its handle to
 * Direct3D.ExcludeFromCapture.
 */
namespace WeldeRix;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal sealed class FloatingPreview : Window
{
    /// <summary>
    /// The grid is fixed at this size and SizeToContent makes the window match it, so ShowAway can
    /// use these constants as the window's size; Gap is the margin kept from the work area's edges.
    /// </summary>
    private const double PictureWidth = 288, PictureHeight = 162, Gap = 24;

    /// <summary>
    /// Static, so a position dragged to in one instance is reused by every later FloatingPreview in
    /// the process; it stays null until the first real drag.
    /// </summary>
    private static Point? movedTo;

    /// <summary>
    /// The centred origin makes the mirror flip in Update turn the image around its middle instead
    /// of throwing it off to the left.
    /// </summary>
    private readonly Image picture = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };
    private readonly Border statusPill;
    private readonly TextBlock statusText = new() { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12 };
    private readonly Border recordingPill;
    private readonly Border mutedPill;

    /// <summary>
    /// Fired when the performer clicks the preview (rather than dragging it).
    /// </summary>
    public event Action? Clicked;

    public FloatingPreview()
    {
        this.Title = "WeldeRix Live Preview";
        this.WindowStyle = WindowStyle.None;
        this.ResizeMode = ResizeMode.NoResize;
        this.ShowInTaskbar = false;
        // Together with the NoActivate style added in SourceInitialized, this keeps showing the
        // window from taking focus away from the performer.
        this.ShowActivated = false;
        this.Topmost = true;
        this.SizeToContent = SizeToContent.WidthAndHeight;
        this.Background = Brushes.Black;
        this.Cursor = Cursors.Hand;
        this.ToolTip = "Back to the Studio (drag to move)";

        // on-air pills — these states are visible to the performer here, not only in the dashboard.
        var statePanel = new StackPanel { Orientation = Orientation.Horizontal };
        statePanel.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        statePanel.Children.Add(this.statusText);
        // No background is passed here, so the status pill stays transparent until Update supplies
        // the caller's brush.
        this.statusPill = Pill(statePanel);

        var recordingPanel = new StackPanel { Orientation = Orientation.Horizontal };
        recordingPanel.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(Color.FromRgb(0xE0, 0x29, 0x1F)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        recordingPanel.Children.Add(new TextBlock { Text = "REC", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12 });
        this.recordingPill = Pill(recordingPanel, Dark());

        var mutedPanel = new StackPanel { Orientation = Orientation.Horizontal };
        mutedPanel.Children.Add(new TextBlock { FontFamily = Icons, Text = "\uF781", Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        mutedPanel.Children.Add(new TextBlock { Text = "Muted", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12 });
        this.mutedPill = Pill(mutedPanel, Dark());

        this.Content = new Grid
        {
            Width = PictureWidth,
            Height = PictureHeight,
            Children =
            {
                this.picture,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(8),
                    Children = { this.statusPill, this.recordingPill, this.mutedPill },
                },
                // the way back — it's an overlay over the output, so it has to say how to get there.
                new TextBlock
                {
                    FontFamily = Icons, Text = "\uE8A7", Foreground = Brushes.White, FontSize = 13, Opacity = 0.85,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(8), ToolTip = "Back to the Studio",
                },
            },
        };

        this.SourceInitialized += delegate
        {
            // The native handle exists only from SourceInitialized on, which is why this styling
            // is done in the handler rather than directly in the constructor.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // toolwindow + never-activate: keep the performer's focus
            // (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE).
            SetWindowLongPtrW(handle, ExtendedStyle,
                (nint)((long)GetWindowLongPtrW(handle, ExtendedStyle) | NoActivate | ToolWindow));
            // round corners (DWMWA_WINDOW_CORNER_PREFERENCE = round).
            var round = 2;
            DwmSetWindowAttribute(handle, 33, ref round, sizeof(int));
            Direct3D.ExcludeFromCapture(handle, true);
        };

        this.MouseLeftButtonDown += this.OnMouseDown;
    }

    /// <summary>Shows this frame's output and its status. Text and colours are the caller's —
    /// the window paints exactly what it is given.</summary>
    public void Update(BitmapSource? preview, bool mirror, string status, Brush statusBackground, bool recording, bool muted)
    {
        if (!ReferenceEquals(this.picture.Source, preview))
        {
            this.picture.Source = preview;
        }

        // ScaleTransform(-1, 1) flips horizontally only; with no mirror the identity transform
        // clears any earlier flip.
        this.picture.RenderTransform = mirror ? new ScaleTransform(-1, 1) : Transform.Identity;
        this.statusText.Text = status;
        this.statusPill.Background = statusBackground;
        // Collapsed rather than Hidden, so an absent pill takes no space and the remaining pills
        // close up in the row.
        this.recordingPill.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        this.mutedPill.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the preview at the lower-right corner of the work area unless the performer has dragged
    /// it somewhere this session that is still on screen — then it stays where they left it.
    /// </summary>
    public void ShowAway()
    {
        // Already showing: the window stays where it is and nothing is recomputed.
        if (this.IsVisible)
        {
            return;
        }

        var area = SystemParameters.WorkArea;
        // Example: a work area whose Right is 1920 and Bottom is 1040 gives Left 1920 − 288 − 24 =
        // 1608 and Top 1040 − 162 − 24 = 854.
        var fallback = new Point(area.Right - PictureWidth - Gap, area.Bottom - PictureHeight - Gap);
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The remembered point is used only if the whole 288×162 rectangle starting there lies
        // inside the virtual-screen bounds, which span all monitors; otherwise the lower-right
        // corner is used.
        var target = movedTo is { } remembered
            && desktop.Contains(new Rect(remembered, new Size(PictureWidth, PictureHeight))) ? remembered : fallback;
        this.Left = target.X;
        this.Top = target.Y;
        this.Show();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The position before the drag is captured so the distance moved can be measured once
        // DragMove returns.
        var origin = new Point(this.Left, this.Top);
        try
        {
            // the OS owns the drag until the button comes up.
            this.DragMove();
        }
        catch (InvalidOperationException)
        {
            return; // released outside a drag
        }

        // Movement is summed as |dx| + |dy|, and under 4 counts as a click: 2 right and 1 down
        // gives 3 and raises Clicked, while 3 and 1 gives 4 and is stored as a move.
        if (Math.Abs(this.Left - origin.X) + Math.Abs(this.Top - origin.Y) < 4)
        {
            this.Clicked?.Invoke();
        }
        else
        {
            movedTo = new Point(this.Left, this.Top);
        }
    }

    /// <summary>
    /// Given as a fallback list, so glyphs come from the first of the two fonts that is installed.
    /// </summary>
    private static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Each pill gets the same right margin, which spaces them along the horizontal row.
    /// </summary>
    private static Border Pill(UIElement content, Brush? background = null) => new()
    {
        Child = content, Background = background, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 3, 8, 3),
        Margin = new Thickness(0, 0, 6, 0),
    };

    /// <summary>
    /// Returns a new brush on each call, so each pill owns its own instance; alpha 0xB0 makes the
    /// near-black background partly see-through.
    /// </summary>
    private static Brush Dark() => new SolidColorBrush(Color.FromArgb(0xB0, 0x10, 0x10, 0x10));

    const int ExtendedStyle = -20; // GWL_EXSTYLE
    const nint NoActivate = 0x08000000; // WS_EX_NOACTIVATE
    const nint ToolWindow = 0x00000080; // WS_EX_TOOLWINDOW

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    /// <summary>Rounds the window's corners (Windows 11).</summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
