/*
 * Opens a fixed 960×600 window at screen position 40,40. Its text counts slides up once a second
 * and its gold bar sweeps across, giving screen capture a picture that changes predictably.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WeldeRix;

/// <summary>Local stand-in for a slide show: a window with a changing slide number and a moving bar. Test tool only.</summary>
internal sealed class TestSlideWindow : Window
{
    public TestSlideWindow()
    {
        Title = "WeldeRix Test Slide";
        Width = 960;
        Height = 600;
        Left = 40;
        Top = 40;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Showing the window leaves focus where it was.
        ShowActivated = false;
        var canvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(30, 58, 95)) };
        var text = new TextBlock { FontSize = 96, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        Canvas.SetLeft(text, 60);
        Canvas.SetTop(text, 40);
        var bar = new Rectangle { Width = 40, Height = 280, Fill = Brushes.Gold };
        Canvas.SetTop(bar, 240);
        canvas.Children.Add(text);
        canvas.Children.Add(bar);
        Content = canvas;
        var started = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            // Elapsed time comes from the clock rather than a tick count, so late ticks do not
            // make the display drift.
            var t = (DateTime.UtcNow - started).TotalSeconds;
            text.Text = $"Slide {(int)t + 1}";
            // The bar crosses 800 pixels every four seconds and then jumps back; at t = 5 it sits
            // at 60 + 200 = 260.
            Canvas.SetLeft(bar, 60 + (t % 4) / 4 * 800);
        };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}
