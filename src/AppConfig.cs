namespace WeldeRix;

/// <summary>
/// Where the web app lives and where this program keeps its data.
/// </summary>
internal static class AppConfig
{
    /// <summary>The web app the program shows when no other base URL is given.</summary>
    public static Uri DefaultBaseUrl { get; } = new("https://broadcaster.welderix.pro/");

    /// <summary>The web app in use; Program sets it from the launch options before anything else reads it.</summary>
    public static Uri BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// The per-user data folder: logs, settings, the web view's profile. Kept beside Velopack's
    /// install folder rather than in it, so updates never touch it.
    /// </summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeRixData");

    /// <summary>A page or API path of the web app, resolved against the base URL.</summary>
    public static Uri WebAppUrl(string path) => new(BaseUrl, path);

    /// <summary>The help pages (F1).</summary>
    public static Uri HelpUrl => WebAppUrl("/help");

    /// <summary>Hosts whose pages stay in the window: the web app's own, and the base URL's when another is given.</summary>
    public static IReadOnlySet<string> InAppHosts => new HashSet<string> { DefaultBaseUrl.Host, BaseUrl.Host.ToLowerInvariant() };

    /// <summary>True for a host of the web app, whose pages may call the bridge and get permissions.</summary>
    public static bool IsWebAppHost(string host) => InAppHosts.Contains(host.ToLowerInvariant());

    /// <summary>
    /// The uninstall hook: removes the data folder. Runs before logging starts, so a failure (a file
    /// still open) is passed over silently and leaves the rest to the user.
    /// </summary>
    public static void DeleteUserData()
    {
        try { if (Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, recursive: true); }
        catch (Exception) { }
    }
}
