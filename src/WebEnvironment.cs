using Microsoft.Web.WebView2.Core;
namespace WeldeRix;

static class WebEnvironment
{
  /// <summary>
  /// Holds the task rather than the result, so concurrent callers await the same creation instead
  /// of starting a second one.
  /// </summary>
  static Task<CoreWebView2Environment>? shared;

  /// <summary>One environment shared by the app's window and its popups, so a popup's CoreWebView2 can be handed back to the page that opened it (window.opener).</summary>
  public static Task<CoreWebView2Environment> GetAsync() => shared ??= CreateAsync();

  static async Task<CoreWebView2Environment> CreateAsync()
  {
    // Media may play without a user gesture.
    var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" };
    // The user data folder lives in the app's data directory, so cookies and sign-in state persist
    // between runs.
    return await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(AppConfig.DataDirectory, "WebView2"), options: options);
  }
}
