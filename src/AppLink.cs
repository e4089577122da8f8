using System.Collections.Specialized;
using System.Net.Http;
using System.Text.Json;
using System.Web;

namespace WeldeRix;

/// <summary>
/// One link the app can act on, whatever shape it arrived in. Deep links (welderix:…) and
/// web links (https://…) both become an AppLink.
/// </summary>
internal abstract record AppLink
{
    // Short-link hosts of the link service, and hosts that serve the web app itself.
    private static readonly HashSet<string> BranchHosts = new()
    {
        "welderix.app.link",
        "welderix-alternate.app.link",
        "welderix.test-app.link",
        "welderix-alternate.test-app.link",
    };
    private static readonly HashSet<string> WebAppHosts = new() { "broadcaster.welderix.pro" };

    /// <summary>Reads whichever of the link shapes this is, or null.</summary>
    public static AppLink? Parse(Uri url)
    {
        switch (url.Scheme.ToLowerInvariant())
        {
            case "welderix":
                return Destination(SchemePath(url.OriginalString));
            case "http" or "https":
                var requestedHost = url.Host.ToLowerInvariant();
                var query = HttpUtility.ParseQueryString(url.Query);
                if (BranchHosts.Contains(requestedHost))
                {
                    // The marker lets the browser continue to the normal page without
                    // starting the app.
                    if (query["$web_only"] == "true") return null;
                    // A short link whose path is /streamFor with a key that passes the check opens
                    // the studio directly, with no lookup; any other path is resolved online.
                    if (url.AbsolutePath == "/streamFor")
                        if (KeyIn(query) is { } studioKey) return new Studio(studioKey);
                    return new Branch(url);
                }
                // Older links carried the stream key in the page's own URL.
                if (requestedHost == "live.welderix.pro" && url.AbsolutePath == "/stream")
                    return KeyIn(query) is { } key ? new Studio(key) : new Web(url);
                // Web links on any other host are left to the browser.
                return null;
            default:
                return null;
        }
    }

    /// <summary>Somewhere inside the app, given as its web path.</summary>
    public static AppLink Destination(string path)
    {
        // Paths from the link service may arrive with or without a leading slash; both give the
        // same Page.
        var p = path.StartsWith('/') ? path : "/" + path;
        var start = p.IndexOf('?');
        string pathName = start < 0 ? p : p[..start];
        // Only /streamFor with a checked key becomes a Studio; the path match ignores case, and
        // anything else keeps its query and becomes a Page.
        if (pathName.Equals("/streamFor", StringComparison.OrdinalIgnoreCase) &&
            KeyIn(HttpUtility.ParseQueryString(start < 0 ? "" : p[start..])) is { } key)
            return new Studio(key);
        return new Page(p);
    }

    /// <summary>
    /// Reads the data a short link carries: its deep-link path first, then the first usable
    /// web address among its desktop, canonical and fallback URLs.
    /// </summary>
    public static AppLink? Destination(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        // A non-empty deep-link path wins over every URL field, even when it names no known place.
        if (data.TryGetProperty("$deeplink_path", out var path) &&
            path.ValueKind == JsonValueKind.String &&
            path.GetString() is { Length: > 0 } p)
            return Destination(p);

        foreach (var key in new[] { "$desktop_url", "$canonical_url", "$fallback_url" })
        {
            if (!data.TryGetProperty(key, out var raw) || raw.ValueKind != JsonValueKind.String) continue;
            if (!Uri.TryCreate(raw.GetString(), UriKind.Absolute, out var target) ||
                target.Scheme is not ("http" or "https")) continue;
            var host = target.Host.ToLowerInvariant();
            // Addresses on the app's own hosts turn into in-app pages instead of opening in a
            // browser.
            if (WebAppHosts.Contains(host) || host == AppConfig.BaseUrl.Host.ToLowerInvariant())
                return Destination(target.PathAndQuery);
            // A URL that Parse would accept is skipped, so the result is never another short link
            // to resolve or an old studio link.
            if (Parse(target) is null) return new Web(target);
        }
        return null;
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The data a short link carries, read from the link service's API.
    /// </summary>
    public static async Task<AppLink?> ResolveAsync(Uri url, HttpClient? client = null)
    {
        // Links on the test hosts are looked up with the test key, all others with the live key.
        var branchKey = url.Host.EndsWith(".test-app.link", StringComparison.OrdinalIgnoreCase)
            ? "key_test_YOUR_BRANCH_KEY"
            : "key_live_YOUR_BRANCH_KEY";
        var api = $"https://api2.branch.io/v1/url?url={Uri.EscapeDataString(url.AbsoluteUri)}&branch_key={branchKey}";

        try
        {
            // The shared client gives up after ten seconds; a timeout shows up as
            // TaskCanceledException and yields null.
            using var response = await (client ?? Http).GetAsync(api);
            // An unknown link answers not-found, and that is where we stop.
            if (!response.IsSuccessStatusCode) return null;
            using var envelope = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!envelope.RootElement.TryGetProperty("data", out var data)) return null;
            // The data may arrive quoted inside a string or as an object.
            if (data.ValueKind == JsonValueKind.String)
            {
                // A null string parses as an empty object, which has none of the fields read, so
                // the result is null.
                using var inner = JsonDocument.Parse(data.GetString() ?? "{}");
                return Destination(inner.RootElement);
            }
            return Destination(data);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn($"Couldn't read the Branch link: {ex.Message}");
            return null;
        }
    }

    private static string SchemePath(string raw)
    {
        // Drop the scheme and any host, drop a # fragment, then re-join the path segments
        // without empty ones.
        var rest = raw[(raw.IndexOf(':') + 1)..].TrimStart('/');
        var hash = rest.IndexOf('#');
        if (hash >= 0) rest = rest[..hash];
        var query = rest.IndexOf('?');
        var pathPart = query < 0 ? rest : rest[..query];
        var queryPart = query < 0 ? "" : rest[query..];
        return "/" + string.Join('/', pathPart.Split('/', StringSplitOptions.RemoveEmptyEntries))
            + (queryPart.Length > 1 ? queryPart : "");
    }

    private static string? KeyIn(NameValueCollection query)
    {
        // The camel-case name is tried before the snake-case one.
        var key = query["streamKey"] ?? query["stream_key"];
        return key is not null && StreamKeys.LooksValid(key) ? key : null;
    }

    /// <summary>Someone's live event; taken into this desktop's studio.</summary>
    public sealed record Studio(string StreamKey) : AppLink;

    /// <summary>A path inside the app's own web presence, relative to the base address.</summary>
    public sealed record Page(string Path) : AppLink;

    /// <summary>A short link on the link service's hosts, to be resolved online.</summary>
    public sealed record Branch(Uri Url) : AppLink;

    /// <summary>Any other page on the event web app, at its full address.</summary>
    public sealed record Web(Uri Url) : AppLink;
}
