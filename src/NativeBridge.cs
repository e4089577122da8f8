using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRix;

/// <summary>
/// The JavaScript bridge injected into the web app.
/// Bridge messages are only accepted from the web app's own hosts, and every action is
/// re-validated here.
/// </summary>
internal sealed class NativeBridge(MainWindow window)
{
    // The embedded script with the app's info and the allowed hosts substituted.
    public static string InjectedScript { get; } = BuildScript();

    private static string BuildScript()
    {
        using var stream = typeof(NativeBridge).Assembly.GetManifestResourceStream("WeldeRix.bridge.js")
            ?? throw new InvalidOperationException("bridge.js is missing");
        using var reader = new StreamReader(stream);
        // Substituted as JSON so the script receives real object and array literals.
        var info = JsonSerializer.Serialize(new
        {
            nativeHost = true, version = AppInfo.Version, build = AppInfo.Build,
            platform = "windows", canOpenStudio = true,
        });
        var hosts = JsonSerializer.Serialize(
            new[] { "broadcaster.welderix.pro", AppConfig.BaseUrl.Host.ToLowerInvariant() }.Distinct());
        return reader.ReadToEnd().Replace("__INFO__", info).Replace("__HOSTS__", hosts);
    }

    /// <summary>
    /// Async void because it is an event handler; every failure is caught inside so nothing escapes
    /// to the dispatcher.
    /// </summary>
    public async void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only deserve a reply if the message arrived from the event app.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var origin) ||
            !AppConfig.IsWebAppHost(origin.Host))
        {
            // origin is null when the source doesn't parse, and the message still logs.
            Log.Warn($"Bridge call from unexpected origin {origin?.Host}");
            return;
        }

        JsonNode? request;
        long id;
        string type;
        try
        {
            request = JsonNode.Parse(e.WebMessageAsJson);
            // Anything other than a call, such as malformed JSON, a message that is no object or
            // fields of the wrong JSON type, gets no reply at all.
            if (request?["kind"]?.GetValue<string>() != "call") return;

            // A missing id replies to id 0, so the page can only match replies to calls it gave an id.
            id = request["id"]?.GetValue<long>() ?? 0;
            type = request["type"]?.GetValue<string>() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return; }
        var payload = request["payload"] as JsonObject ?? new JsonObject();

        object? result = null;
        string? error = null;
        // BridgeException codes go back to the page as is; any other failure is logged and
        // reported only as "failed".
        try { result = await HandleAsync(type, payload); }
        catch (BridgeException ex) { error = ex.Code; }
        catch (Exception ex) { Log.Error($"Bridge {type} failed", ex); error = "failed"; }

        Post(new { kind = "reply", id, result, error });
    }

    private async Task<object?> HandleAsync(string type, JsonObject payload)
    {
        switch (type)
        {
            case "getInfo":
                // Listing devices is not free, so it is done only when asked for.
                var cameras = await Windows.Devices.Enumeration.DeviceInformation
                    .FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
                var microphones = await Windows.Devices.Enumeration.DeviceInformation
                    .FindAllAsync(Windows.Devices.Enumeration.DeviceClass.AudioCapture);
                return new
                {
                    version = AppInfo.Version, build = AppInfo.Build, system = AppInfo.SystemDescription,
                    cameraCount = cameras.Count, microphoneCount = microphones.Count, nativeHost = true,
                };

            case "openExternal":
                // A missing url gives a null target, which fails TryCreate, so it ends in
                // invalid_url.
                if (payload["url"]?.GetValue<string>() is var target &&
                    Uri.TryCreate(target, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "http" or "https" or "mailto")
                {
                    window.OpenOutside(uri);
                    return new { ok = true };
                }
                throw new BridgeException("invalid_url");

            case "openStudio":
                if (StudioEvent.FromPayload(payload) is not { } ev) throw new BridgeException("invalid_event");
                // A null result from OpenStudio is reported to the page as another_welderix.
                if (window.OpenStudio(ev) is null) throw new BridgeException("another_welderix");
                return new { opened = true };

            // The user edited the event inside the web app; the open studio follows it when it
            // is showing that same event.
            case "updateStudioEvent":
                var streamKey = payload["streamKey"]?.GetValue<string>() ?? payload["stream_key"]?.GetValue<string>();
                var openStudio = StudioWindow.Current;
                // A missing key never matches, so an update without one changes nothing but is
                // still answered ok.
                if (openStudio is not null && streamKey == openStudio.Engine.Event.StreamKey)
                    openStudio.Engine.UpdateEvent(payload);
                return new { ok = true };

            case "getStudioState":
                var ownStudio = StudioWindow.Current;
                return ownStudio is null
                    ? new { active = false }
                    : (object)new
                    {
                        active = true,
                        streamKey = ownStudio.Engine.Event.StreamKey,
                        status = StatusName(ownStudio.Engine.Status),
                    };

            default:
                throw new BridgeException("unknown_type");
        }
    }

    /// <summary>
    /// The studio pushes its own state changes, so the web app does not have to poll.
    /// </summary>
    public void Watch(StudioWindow studio)
    {
        // The key is captured now, so later events carry the key the studio was opened with.
        var key = studio.Engine.Event.StreamKey;
        studio.Engine.StatusChanged += status =>
            window.Dispatcher.BeginInvoke(() =>
                Emit("studioStatus", key, new Dictionary<string, object?> { ["status"] = StatusName(status) }));
        studio.StudioClosed += (_, wentLive) =>
            window.Dispatcher.BeginInvoke(() =>
                Emit("studioClosed", key, new Dictionary<string, object?> { ["wentLive"] = wentLive }));
    }

    /// <summary>
    /// Sent into the page as an event tagged with its type and the stream key.
    /// </summary>
    public void Emit(string type, string streamKey, IReadOnlyDictionary<string, object?>? extra = null)
        => Post(new
        {
            kind = "event",
            data = new Dictionary<string, object?>(extra ?? new Dictionary<string, object?>())
            {
                ["type"] = type,
                ["streamKey"] = streamKey,
            },
        });

    /// <summary>
    /// The studio status in lower case, as the web app reads it.
    /// </summary>
    public static string StatusName(StudioStatus status) => status.ToString().ToLowerInvariant();

    private void Post(object message)
    {
        try
        {
            // A window with no page yet has nothing to send to.
            window.Core?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception ex) { Log.Warn($"Bridge message not delivered: {ex.Message}"); }
    }
}

/// <summary>
/// Its message is the code sent back to the page as the reply's error.
/// </summary>
internal sealed class BridgeException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
