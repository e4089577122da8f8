using System.Windows;
using System.Windows.Controls;
namespace WeldeRix;

/// <summary>Asks for a stream key pasted from How to Go Live and validates its format.</summary>
sealed class StreamKeyDialog : Window
{
  /// <summary>
  /// The key entry box; Ask reads and trims its text after the dialog closes.
  /// </summary>
  readonly TextBox field = new() { MinWidth = 340, Margin = new Thickness(0, 12, 0, 0) };

  StreamKeyDialog(Window owner)
  {
    Owner = owner;
    Title = "Go Live with a Stream Key";
    SizeToContent = SizeToContent.WidthAndHeight;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;

    var open = new Button { Content = "Open", IsDefault = true, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
    var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 96 };
    // Setting DialogResult closes the modal dialog; Cancel needs no handler because IsCancel does
    // the same with false.
    open.Click += (_, _) => { DialogResult = true; };

    Content = new StackPanel
    {
      Margin = new Thickness(24),
      Children =
      {
        new TextBlock { Text = "Paste the stream key from the event's How to Go Live page or from the invitation you received.", TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
        field,
        new StackPanel
        {
          Orientation = Orientation.Horizontal,
          HorizontalAlignment = HorizontalAlignment.Right,
          Margin = new Thickness(0, 20, 0, 0),
          Children = { open, cancel },
        },
      },
    };

    // Pre-fill from the clipboard when it already holds a key.
    try
    {
      // Clipboard access can throw when another process holds it open, hence the empty catch; a
      // failure only skips the pre-fill.
      var clip = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
      // A quick length check, 6 to 40 characters, runs before the format check so long clipboard
      // text is never pre-filled.
      if (clip.Length is >= 6 and <= 40 && StreamKeys.LooksValid(clip)) field.Text = clip;
    }
    catch (Exception) { }

    // Selecting the pre-filled text lets a fresh paste replace it.
    Loaded += (_, _) => { field.Focus(); field.SelectAll(); };
  }

  /// <summary>The validated key, or null when the user cancels or the text doesn't look like a key.</summary>
  public static string? Ask(Window owner)
  {
    var dialog = new StreamKeyDialog(owner);
    // Closing the window or pressing Cancel gives false or null, and both return null.
    if (dialog.ShowDialog() != true) return null;
    var key = dialog.field.Text.Trim();
    // The text is checked again because the user may have edited or replaced the pre-fill.
    if (StreamKeys.LooksValid(key)) return key;
    MessageBox.Show(owner, "That doesn't look like a stream key.", "WeldeRix", MessageBoxButton.OK, MessageBoxImage.Warning);
    return null;
  }
}
