using Microsoft.Web.WebView2.Core;
namespace WeldeRix;
/// <summary>
/// What the native shell will do with each page the web app wants to show.
/// </summary>
static class WebPolicy
{
  /// <summary>
  /// Identity hosts whose sign-in pages the web app opens as popups.
  /// </summary>
  static readonly HashSet<string> PopupHosts = new(StringComparer.OrdinalIgnoreCase) { "accounts.google.com", "www.paypal.com", "www.sandbox.paypal.com", "signin.streamhost.example", "appleid.apple.com" };

  /// <summary>True for the web app's own pages, which stay in the window and get the bridge.</summary>
  public static bool IsInApp(Uri url)
  {
    var host = url.Host.ToLowerInvariant();
    // Loopback hosts count as in-app only when the configured base URL uses that same host, e.g.
    // localhost matches only a localhost base URL.
    if (host is "localhost" or "127.0.0.1") return host == AppConfig.BaseUrl.Host.ToLowerInvariant();
    return AppConfig.InAppHosts.Contains(host);
  }

  /// <summary>True for the identity hosts the web app opens popups for.</summary>
  public static bool IsPopupHost(Uri url) => PopupHosts.Contains(url.Host.ToLowerInvariant());

  /// <summary>
  /// What to answer a page's permission request with. Only the web app's own pages get permissions; every other origin is denied.
  /// </summary>
  public static CoreWebView2PermissionState Permission(CoreWebView2PermissionKind kind, string host)
  {
    // The origin check comes first, so no permission kind is ever allowed outside the web app.
    if (!AppConfig.IsWebAppHost(host)) return CoreWebView2PermissionState.Deny;
    return kind switch
    {
      CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera or
      CoreWebView2PermissionKind.ClipboardRead or CoreWebView2PermissionKind.MultipleAutomaticDownloads or
      CoreWebView2PermissionKind.FileReadWrite or CoreWebView2PermissionKind.Autoplay => CoreWebView2PermissionState.Allow,
      CoreWebView2PermissionKind.Geolocation or CoreWebView2PermissionKind.Notifications => CoreWebView2PermissionState.Deny,
      // Everything else gets the browser's default.
      _ => CoreWebView2PermissionState.Default,
    };
  }
}
