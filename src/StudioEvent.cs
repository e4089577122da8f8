using System.Text.Json.Nodes;

namespace WeldeRix;

/// <summary>
/// The event a Studio streams to, as the API and the web app describe it.
/// </summary>
/// <param name="StreamKey">the key the stream is published under; it identifies the event.</param>
/// <param name="Title">the event's name, shown in the Studio's title row.</param>
/// <param name="IsTest">a free test stream rather than the purchased event.</param>
/// <param name="Id">the event's id in the web app.</param>
/// <param name="StartsAt">when the event is scheduled, as the API writes it.</param>
/// <param name="WatchUrl">where viewers watch; the Event Link button shares it.</param>
/// <param name="LiveViewers">how many are watching now.</param>
/// <param name="RtmpServer">the ingest address the stream is published to.</param>
/// <param name="LogUploadToken">lets the session log be uploaded when the Studio closes.</param>
internal sealed record StudioEvent(string StreamKey, string Title, bool IsTest, string? Id, string? StartsAt, string? WatchUrl,
    int LiveViewers, string RtmpServer, string? LogUploadToken)
{
    /// <summary>
    /// The event in a payload, each field under its camel-case name (the web app's) or its snake-case one (the API's);
    /// null when the stream key, the title or the ingest address is missing, so the payload isn't an event.
    /// </summary>
    public static StudioEvent? FromPayload(JsonObject payload) => Read(payload, null);

    /// <summary>This event with a partial update applied: every field the update names wins, the rest is kept.</summary>
    public StudioEvent Merge(JsonObject update) => Read(update, this)!;

    private static StudioEvent? Read(JsonObject json, StudioEvent? kept)
    {
        // A field named with a null or wrongly typed value counts as named; a required one then keeps what it had.
        bool Named(string name, out JsonNode? node) =>
            json.TryGetPropertyValue(name, out node) ||
            json.TryGetPropertyValue(string.Concat(name.Select(c => char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : c.ToString())), out node);
        string? Text(string name, string? old) =>
            Named(name, out var node) ? (node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null) : old;

        var key = Text("streamKey", null) ?? kept?.StreamKey;
        var title = Text("title", null) ?? kept?.Title;
        var server = Text("rtmpServer", null) ?? kept?.RtmpServer;
        if (key is null || title is null || server is null) return null;
        var isTest = Named("isTest", out var test) ? test is JsonValue t && t.TryGetValue(out bool flag) && flag : kept?.IsTest ?? false;
        var viewers = Named("liveViewers", out var count) ? (count is JsonValue c && c.TryGetValue(out int number) ? number : 0) : kept?.LiveViewers ?? 0;
        return new StudioEvent(key, title, isTest, Text("id", kept?.Id), Text("startsAt", kept?.StartsAt), Text("watchUrl", kept?.WatchUrl),
            viewers, server, Text("logUploadToken", kept?.LogUploadToken));
    }
}
