using System.Windows;
using System.Windows.Controls;
namespace WeldeRix;

/// <summary>Asks before something that can't be taken back, such as stopping a live stream.</summary>
sealed class ConfirmDialog : Window
{
  ConfirmDialog(Window owner, string title, string message, string confirm, string cancel)
  {
    Owner = owner;
    Title = title;
    SizeToContent = SizeToContent.WidthAndHeight;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;

    // Enter and Escape both keep things as they are: only a click on the confirm button goes ahead.
    var yes = new Button { Content = confirm, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
    var no = new Button { Content = cancel, IsDefault = true, IsCancel = true, MinWidth = 96 };
    yes.Click += (_, _) => { DialogResult = true; };

    Content = new StackPanel
    {
      Margin = new Thickness(24),
      Children =
      {
        new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Margin = new Thickness(0, 8, 0, 0) },
        new StackPanel
        {
          Orientation = Orientation.Horizontal,
          HorizontalAlignment = HorizontalAlignment.Right,
          Margin = new Thickness(0, 20, 0, 0),
          Children = { yes, no },
        },
      },
    };

    Loaded += (_, _) => no.Focus();
  }

  /// <summary>True only when the confirm button was clicked; closing the dialog or cancelling gives false.</summary>
  public static bool Ask(Window owner, string title, string message, string confirm, string cancel) =>
    new ConfirmDialog(owner, title, message, confirm, cancel).ShowDialog() == true;
}
