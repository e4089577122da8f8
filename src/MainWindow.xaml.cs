using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WeldeRix;

/// <summary>
/// The viewer window: a WebView2 showing the web app's pages, with streaming handed to the native
/// <see cref="StudioWindow"/>. The page talks to us through the native bridge.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LaunchOptions options;
    private readonly NativeBridge bridge;
    private readonly List<PopupWindow> popups = [];
    private Uri? lastFailedUri;
    private Action? errorAction;
    private FullScreenState? fullScreen;

    internal MainWindow(LaunchOptions options)
    {
        this.options = options;
        InitializeComponent();
        bridge = new NativeBridge(this);
        WindowPlacement.Restore(this, "Main", 1320, 860);

        // The hidden title bar keeps the controls we need: Alt+F4 closes, Win+↓ minimizes.
        SourceInitialized += (_, _) => SystemMenu.Install(this);

        Loaded += async (_, _) => await InitializeWebAsync();
        Closing += (_, _) => SavePlacement();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Remember size/position for next time — also run while a Studio window is in front.</summary>
    internal void SavePlacement() => WindowPlacement.Save(this, "Main");

    /// <summary>The app's own CoreWebView2 — popups need it to open in the same profile.</summary>
    internal CoreWebView2? Core => Web.CoreWebView2;

    /// <summary>User-agent string for popups; set once WebView2 has started.</summary>
    internal string UserAgent { get; private set; } = "";

    // ------------------------------------------------------------------ web startup

    private async Task InitializeWebAsync()
    {
        CoreWebView2Environment environment;
        try
        {
            environment = await WebEnvironment.GetAsync();
            await Web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowError("WeldeRix needs Microsoft Edge WebView2",
                "Install the WebView2 Runtime from Microsoft, then open WeldeRix again.",
                actionTitle: "Get WebView2",
                action: () => ExternalLauncher.Open(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703")));
            return;
        }
        catch (Exception exception)
        {
            Log.Error("WebView2 didn't start", exception);
            ShowError("WeldeRix couldn't start", exception.Message, actionTitle: "Restart WeldeRix",
                action: RestartApp);
            return;
        }

        var core = Web.CoreWebView2;
        var settings = core.Settings;
        // The suffix lets the web app tell it is running inside this viewer; popups reuse the same
        // string.
        UserAgent = settings.UserAgent + " WeldeRixWindows/" + AppInfo.Version;
        settings.UserAgent = UserAgent;
        settings.IsStatusBarEnabled = false;
        settings.AreDevToolsEnabled = options.DevTools || AppInfo.IsDebugBuild;
        Web.DefaultBackgroundColor = Color.White;  // matches the page, so nothing flashes black

        // The bridge is installed before every page's own scripts run, so it's available from the
        // very first load instead of after some arbitrary delay.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(NativeBridge.InjectedScript);

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
        core.PermissionRequested += OnPermissionRequested;
        core.DownloadStarting += (_, e) => Log.Info("Download: " + Path.GetFileName(e.ResultFilePath));
        core.ProcessFailed += OnProcessFailed;
        core.ContainsFullScreenElementChanged += (_, _) => SetFullScreen(core.ContainsFullScreenElement);
        core.WebMessageReceived += bridge.OnWebMessageReceived;

        // Saved zoom outside 0.5–3 (or never set, 0) falls back to 100%.
        Web.ZoomFactor = Settings.Current.WebZoom is >= 0.5 and <= 3 ? Settings.Current.WebZoom : 1;
        Web.ZoomFactorChanged += (_, _) =>
        {
            Settings.Current.WebZoom = Web.ZoomFactor;
            Settings.Current.Save();
        };

        Log.Info("WebView2 " + environment.BrowserVersionString + " ready");

        if (options.Link is { } link) HandleLink(link);
        else Load("");

        // A Studio key from the command line is opened only after the first page load has been
        // started, and only if it passes the format check.
        if (options.OpenStudioKey is { } key && StreamKeys.LooksValid(key)) await OpenStudioAsync(key);
        // Work queued by Load or HandleLink before WebView2 existed runs once, in arrival order,
        // then the queue is emptied so nothing runs twice.
        foreach (var action in whenReady) action();
        whenReady.Clear();

        DebugScenario.RunIfRequested(this, options);
    }

    internal void Load(string path)
    {
        // Called from other windows too, possibly before WebView2 has started.
        if (Core is null)
        {
            // Deferred rather than dropped: the call is replayed after startup.
            whenReady.Add(() => Load(path));
            return;
        }
        var uri = AppConfig.WebAppUrl(path);
        Log.Info($"Loading {uri.Scheme}://{uri.Authority}{uri.AbsolutePath}");
        HideError();
        Core.Navigate(uri.AbsoluteUri);
    }

    /// <summary>Called by App when a second launch forwards its arguments (or a link).</summary>
    internal void HandleActivation(LaunchOptions launch)
    {
        BringToFront();
        if (launch.Link is { } link) HandleLink(link);
    }

    private readonly List<Action> whenReady = [];

    // ------------------------------------------------------------------ opening from outside

    /// <summary>A link handed to the app from outside.</summary>
    private void HandleLink(Uri uri)
    {
        // WebView2 isn't up yet (this can run from App before the window is shown).
        if (Core is null)
        {
            whenReady.Add(() => HandleLink(uri));
            return;
        }

        // App links are handled natively first; only plain URLs reach the in-app/outside split.
        if (AppLink.Parse(uri) is { } link) { Open(link); return; }

        // Not an app link: web pages of the app are shown in it, everything else goes outside.
        if (uri.Scheme is "http" or "https" && WebPolicy.IsInApp(uri))
            Core.Navigate(uri.AbsoluteUri);
        else
            ExternalLauncher.Open(uri);
    }

    /// <summary>A new in-page window asked for an outside URL (popup form, legacy handoff).</summary>
    internal void OpenOutside(Uri uri)
    {
        if (AppLink.Parse(uri) is { } link) Open(link);
        else ExternalLauncher.Open(uri);
    }

    /// <summary>
    /// async void because it is called fire-and-forget from links and shortcuts; a branch link
    /// resolves over the network and then opens whatever it points to.
    /// </summary>
    internal async void Open(AppLink link)
    {
        switch (link)
        {
            case AppLink.Studio studio:
                Log.Info("App link: Studio for " + StreamKeys.Mask(studio.StreamKey));
                await OpenStudioAsync(studio.StreamKey);
                break;

            case AppLink.Page page:
                BringToFront();
                Load(page.Path);
                break;

            case AppLink.Web web:
                ExternalLauncher.Open(web.Url);
                break;

            case AppLink.Branch branch:
                if (await AppLink.ResolveAsync(branch.Url) is { } resolved) Open(resolved);
                else
                {
                    Log.Warn("Couldn't read the app link " + branch.Url.Host + branch.Url.AbsolutePath);
                    MessageBox.Show(this, "Check your internet connection and try again.",
                        "WeldeRix couldn't open this link", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                break;
        }
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost on and off forces the window above others even when focus-stealing rules
        // would keep it behind.
        Topmost = true;   // briefly, so it comes to front even when launched from a browser
        Topmost = false;
        Focus();
    }

    // ------------------------------------------------------------------ Studio

    internal async Task OpenStudioAsync(string key)
    {
        var existing = StudioWindow.Current;
        // Asking again for the key that is already open reuses that Studio's event instead of a
        // second lookup or a second window.
        if (existing?.Engine.Event.StreamKey == key)
        {
            OpenStudio(existing.Engine.Event);
            return;
        }

        // Local testing only (OpenStudioWithoutLookup): don't call the production API.
        if (options.OpenStudioWithoutLookup)
        {
            // The "TEST-" prefix is the only thing deciding test mode and the title here; the
            // ingest URL is fixed and the other fields are left empty or zero.
            OpenStudio(new StudioEvent(key, key.StartsWith("TEST-") ? "Test Event" : "Live Event", key.StartsWith("TEST-"),
                null, null, null, 0, "rtmps://ingest.example:443/live", null));
            return;
        }

        JsonObject? payload = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The lookup runs on a fresh HttpClient with a 20-second cap; a timeout or network
            // error lands in the catch below and shows the offline message, not the "no event"
            // one.
            using var response = await http.GetAsync(AppConfig.WebAppUrl("/api/events/" + key));
            // A non-success status becomes an empty object, so it falls through to the "no event
            // uses this key" message rather than the network-failure one.
            payload = response.IsSuccessStatusCode
                ? (JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject)
                : new JsonObject();
        }
        catch (Exception exception)
        {
            Log.Warn("Event lookup failed: " + exception.Message);
            MessageBox.Show(this, "WeldeRix couldn't look up this event. Check your internet connection and try again.",
                "WeldeRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The event must echo back exactly the key we asked for; a missing, null, non-string or
        // different stream_key means no match.
        if (payload?["stream_key"] is not JsonValue echoed || !echoed.TryGetValue<string>(out var echoedKey) || echoedKey != key)
        {
            MessageBox.Show(this, "No event uses the stream key “" + key + "”. Check the key and try again.",
                "WeldeRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Missing or non-boolean flags count as false, so an event opens only when the API
        // positively says it is published or a test.
        var published = payload?["is_published"] is JsonValue p && p.TryGetValue<bool>(out var isPublished) && isPublished;
        var isTest = payload?["is_test"] is JsonValue t && t.TryGetValue<bool>(out var v) && v;
        if (!published && !isTest)
        {
            MessageBox.Show(this, "This event hasn't been purchased yet, so it can't go live. Open it in WeldeRix to buy it or run a free test.",
                "WeldeRix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // payload cannot be null here: the stream_key check above already returned unless it
        // matched a non-null key.
        payload!["streamKey"] = key;     // the API spells it stream_key; the rest of Studio wants streamKey
        if (StudioEvent.FromPayload(payload) is { } studioEvent) OpenStudio(studioEvent);
    }

    internal StudioWindow? OpenStudio(StudioEvent studioEvent)
    {
        var window = StudioWindow.Open(studioEvent, this, options.SyntheticSources, options.RtmpServerOverride);
        if (window is not null) bridge.Watch(window);
        return window;
    }

    /// <summary>Toolbar "Go Live w/ Stream Key" / Shift+Ctrl+K.</summary>
    internal void GoLiveWithStreamKey()
    {
        if (StreamKeyDialog.Ask(this) is { } key) Open(new AppLink.Studio(key));
    }

    // ------------------------------------------------------------------ navigation policy

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparsable URIs are left for WebView2 to handle.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;

        switch (uri.Scheme.ToLowerInvariant())
        {
            case "http" or "https":
                // A purchase link clicked in the page → the OS browser (payments and "manage
                // subscription" handoffs always happen outside the app).
                if (Purchases.IsPurchase(uri))
                {
                    e.Cancel = true;
                    Purchases.Open(uri);
                }
                else if (!WebPolicy.IsInApp(uri))
                {
                    e.Cancel = true;
                    OpenOutside(uri);
                }
                break;
            // These schemes load page content or run script in place, so they are left alone;
            // cancelling them would break pages that rely on them.
            case "about" or "blob" or "data" or "javascript":
                break;
            default:
                // mailto:, custom apps, system:cmd, …: never inside the web view.
                e.Cancel = true;
                OpenOutside(uri);
                break;
        }
    }

    private void OnLaunchingExternalUriScheme(object? sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
    {
        // The page can still launch another application directly with an app URI (mailto:, Zoom, …).
        e.Cancel = true;
        // Always cancelled, so WebView2's own launch prompt never appears; the URI is routed
        // through our own app-link and external-open handling instead.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) OpenOutside(uri);
    }

    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The result is ignored on purpose: an unparsable URI leaves uri null, and null is treated
        // as a popup below rather than thrown on.
        Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri);

        // A "Continue with PayPal" button that was opened as a window anyway.
        if (uri != null && Purchases.IsPurchase(uri))
        {
            e.Handled = true;
            Purchases.Open(uri);
            return;
        }

        // about: and null URIs are how script-opened windows start (window.open with no URL), so
        // they must get a real popup for the opener to script.
        if (uri is null || uri.Scheme == "about" || WebPolicy.IsPopupHost(uri))
        {
            // A popup — give it a real WebView2 surface sharing this profile, and let JavaScript
            // own it (postMessage-based checkout relays, payment providers, x.com sharing …).
            var deferral = e.GetDeferral();
            try
            {
                var popup = new PopupWindow(this, e.WindowFeatures);
                // Popups are tracked so they stay referenced while open, and are dropped when
                // closed.
                popups.Add(popup);
                popup.Closed += (_, _) => popups.Remove(popup);
                popup.Show();
                // NewWindow must be set before Handled, otherwise WebView2 would open its own
                // default window.
                e.NewWindow = await popup.InitializeAsync();
                e.Handled = true;
            }
            catch (Exception exception)
            {
                Log.Error("Popup failed", exception);
            }
            finally
            {
                deferral.Complete();
            }
            return;
        }

        // Anything else ("_blank" links that navigated somewhere unexpected): don't spawn a window.
        e.Handled = true;
        // uri is non-null here: the null case returned in the popup branch above.
        if (WebPolicy.IsInApp(uri)) Core?.Navigate(uri.AbsoluteUri);
        else OpenOutside(uri);
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // An unparsable origin gives an empty host, which is passed to the policy as is.
        var host = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ? uri.Host : "";
        e.State = WebPolicy.Permission(e.PermissionKind, host);
        Log.Info($"Permission {e.PermissionKind} for {host}: {e.State}");
    }

    // ------------------------------------------------------------------ error surface

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            HideError();
            return;
        }

        // Aborted = a navigation was superseded (a redirect); no offline panel for that.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || e.HttpStatusCode >= 400)
            return;

        Log.Warn($"Page failed to load: {e.WebErrorStatus}");
        // The retry target is the current http(s) page; if there is none, the app's base URL is
        // used so Try Again always has somewhere to go.
        lastFailedUri = Uri.TryCreate(Core?.Source, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http")
            ? u : AppConfig.BaseUrl;

        // Connectivity-type failures get the offline wording; any other status is named in the
        // message so it can be reported.
        if (e.WebErrorStatus is CoreWebView2WebErrorStatus.ServerUnreachable
            or CoreWebView2WebErrorStatus.Timeout
            or CoreWebView2WebErrorStatus.ConnectionAborted
            or CoreWebView2WebErrorStatus.ConnectionReset
            or CoreWebView2WebErrorStatus.Disconnected
            or CoreWebView2WebErrorStatus.CannotConnect
            or CoreWebView2WebErrorStatus.HostNameNotResolved)
            ShowError("You're offline", "Check your internet connection, then try again.");
        else
            ShowError("WeldeRix couldn't load", $"Something went wrong ({e.WebErrorStatus}). Try again in a moment.");
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Warn($"Web process failed: {e.ProcessFailedKind} ({e.Reason}, exit code {e.ExitCode})");
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                ShowError("WeldeRix needs to restart", "The web view stopped unexpectedly.",
                    actionTitle: "Restart WeldeRix", action: RestartApp);
                break;
            // A crashed or hung renderer can be recovered by reloading; a dead browser process
            // cannot, so only that case asks for a restart.
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                Core?.Reload();
                break;
        }
    }

    private void ShowError(string title, string message, string? actionTitle = "Try Again", Action? action = null)
    {
        ErrorTitle.Text = title;
        ErrorMessage.Text = message;
        // With no action given, the button retries the page through Reload.
        errorAction = action ?? Reload;
        RetryButton.Content = actionTitle;
        // Passing null for actionTitle hides the button entirely.
        RetryButton.Visibility = actionTitle is null ? Visibility.Collapsed : Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Visible;
        // Hidden, not Collapsed, so the WebView2 keeps its size and state under the panel.
        Web.Visibility = Visibility.Hidden;
    }

    private void HideError()
    {
        // Skipping when already hidden avoids re-showing a web view that something else hid.
        if (ErrorPanel.Visibility != Visibility.Visible) return;
        ErrorPanel.Visibility = Visibility.Collapsed;
        Web.Visibility = Visibility.Visible;
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => errorAction?.Invoke();

    internal void Reload()
    {
        if (Core is null) return;
        // The offline panel covers the page, so reloading underneath it would look like a no-op.
        if (ErrorPanel.Visibility == Visibility.Visible && lastFailedUri is { } uri)
        {
            HideError();
            Core.Navigate(uri.AbsoluteUri);
        }
        else
        {
            Core.Reload();
        }
    }

    private static void RestartApp()
    {
        // The single-instance lock is released first, otherwise the new process would see this one
        // and just forward its arguments to it.
        SingleInstance.Release();
        var exe = Environment.ProcessPath;
        if (exe is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false });
        System.Windows.Application.Current.Shutdown();
    }

    // ------------------------------------------------------------------ full screen & shortcuts

    internal void SetFullScreen(bool on)
    {
        // Ignores repeat requests, so the saved state is taken only once and never overwritten by
        // the full-screen state.
        if (on == (fullScreen is not null)) return;
        if (on)
        {
            // The original state, style and resize mode are saved so leaving full screen restores
            // exactly what was there.
            fullScreen = new FullScreenState(WindowState, WindowStyle, ResizeMode);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Dropping to Normal first makes Maximized re-apply with the borderless style; staying
            // Maximized would keep the old bounds.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            var state = fullScreen!;
            fullScreen = null;
            WindowStyle = state.Style;
            ResizeMode = state.Resize;
            WindowState = state.State;
        }
    }

    private sealed record FullScreenState(WindowState State, WindowStyle Style, ResizeMode Resize);

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports the real key in SystemKey, so both fields are checked.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+Enter arrives as SystemKey
        var modifiers = Keyboard.Modifiers;
        // Modifiers must match exactly, so Ctrl+F11 or Shift+F1 are left for the page.
        if (key == Key.F11 && modifiers == ModifierKeys.None)
        {
            SetFullScreen(fullScreen is null);
            e.Handled = true;
        }
        else if (key == Key.K && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            GoLiveWithStreamKey();
            e.Handled = true;
        }
        else if (key == Key.F1 && modifiers == ModifierKeys.None)
        {
            ExternalLauncher.Open(AppConfig.HelpUrl);
            e.Handled = true;
        }
    }
}
