using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
namespace WeldeRix;

/// <summary>
/// Hosts WebView2's native popups — `window.open()` from a sign-in page — in windows we control.
/// </summary>
sealed class PopupWindow : Window
{
  readonly MainWindow owner;
  readonly WebView2 web = new();

  public PopupWindow(MainWindow owner, CoreWebView2WindowFeatures features)
  {
    this.owner = owner;
    Owner = owner;
    Title = "Sign In";
    Icon = owner.Icon;
    // A size the page asks for is honored only above these floors; without one the popup opens at
    // 520 by 680.
    Width = Math.Max(420, features.HasSize ? (int)features.Width : 520);
    Height = Math.Max(520, features.HasSize ? (int)features.Height : 680);
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;
    Content = web;
  }

  /// <summary>Initializes the popup's WebView2 and returns its core, which the host hands the page when it creates the window.</summary>
  public async Task<CoreWebView2> InitializeAsync()
  {
    // The environment must be the shared one, so the popup's CoreWebView2 can belong to the parent's window.
    await web.EnsureCoreWebView2Async(await WebEnvironment.GetAsync());
    // Page settings are applied before the core is returned, so the popup's first navigation
    // already carries them.
    var core = web.CoreWebView2;
    // The popup presents the same user agent as the main window.
    core.Settings.UserAgent = owner.UserAgent;
    core.Settings.IsStatusBarEnabled = false;
    core.WindowCloseRequested += (_, _) => Close();
    core.DocumentTitleChanged += (_, _) =>
    {
      if (!string.IsNullOrWhiteSpace(core.DocumentTitle)) Title = core.DocumentTitle;
    };
    core.NavigationStarting += (_, e) =>
    {
      // A navigation to anything but a web scheme moves to the system.
      if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) || target.Scheme is "http" or "https" or "about" or "blob" or "data") return;
      e.Cancel = true;
      owner.OpenOutside(target);
    };
    core.LaunchingExternalUriScheme += (_, e) =>
    {
      // The launch is always cancelled, even when the URI fails to parse and nothing is opened.
      e.Cancel = true;
      if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) owner.OpenOutside(target);
    };
    core.NewWindowRequested += (_, e) =>
    {
      // A page inside the popup never gets a further popup; a parseable target goes outside, and
      // anything else is dropped.
      e.Handled = true;
      if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) owner.OpenOutside(target);
    };
    // Every permission request from a popup is denied, whatever the origin.
    core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
    return core;
  }
}
