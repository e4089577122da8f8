/*
 * Checks StudioEvent.FromPayload and Merge against JSON payloads. They cover the snake_case fields
 * and the camelCase fields, null results for payloads lacking a usable stream key or RTMP server,
 * and merges where updated fields replace old values and null clears only optional fields.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace WeldeRix.Tests;

public class StudioEventTests
{
    private static JsonObject Json(string text) => (JsonObject)JsonNode.Parse(text)!;

    [Fact]
    public void FromPayloadReadsTheApisEventAfterMainWindowRenamesTheKey()
    {
        var payload = Json("""
            {"id": "ev_42", "stream_key": "abc123def", "title": "Spring Gala", "is_published": true, "is_test": false,
             "starts_at": "2026-05-01T18:00:00Z", "watch_url": "https://watch.example/spring-gala", "live_viewers": 17,
             "rtmp_server": "rtmps://ingest.example:443/live", "log_upload_token": "tok"}
            """);
        // The payload carries the key in both spellings. The remaining snake_case fields must
        // still be read, including id, start time and upload token.
        payload["streamKey"] = "abc123def";

        Assert.Equal(new StudioEvent("abc123def", "Spring Gala", false, "ev_42", "2026-05-01T18:00:00Z", "https://watch.example/spring-gala",
            17, "rtmps://ingest.example:443/live", "tok"), StudioEvent.FromPayload(payload));
    }

    [Fact]
    public void FromPayloadReadsThePagesEventAsItIs()
    {
        var payload = Json("""
            {"streamKey": "TEST-abc123", "title": "Rehearsal", "isTest": true, "watchUrl": "https://watch.example/r",
             "rtmpServer": "rtmps://ingest.example:443/live"}
            """);

        // Absent optional fields come back as null, and absent viewers as 0.
        Assert.Equal(new StudioEvent("TEST-abc123", "Rehearsal", true, null, null, "https://watch.example/r", 0, "rtmps://ingest.example:443/live", null),
            StudioEvent.FromPayload(payload));
    }

    [Theory]
    [InlineData("""{}""")]
    [InlineData("""{"error": "not_found"}""")]
    [InlineData("""{"title": "No key", "rtmpServer": "rtmps://ingest.example/live"}""")]
    [InlineData("""{"streamKey": "abc123def", "title": "No server"}""")]
    [InlineData("""{"streamKey": 123456, "title": "Key not text", "rtmpServer": "rtmps://ingest.example/live"}""")]
    public void FromPayloadGivesNullForWhatIsNotAnEvent(string payload)
    {
        // Each case lacks a text streamKey or an rtmpServer. A key given as a number counts as
        // missing.
        Assert.Null(StudioEvent.FromPayload(Json(payload)));
    }

    [Fact]
    public void MergeLetsTheUpdatesFieldsWinAndKeepsTheRest()
    {
        var original = new StudioEvent("abc123def", "Spring Gala", false, "ev_42", "2026-05-01T18:00:00Z", "https://watch.example/old",
            3, "rtmps://ingest.example:443/live", "tok");

        // The poller's API spelling and the page's both apply; a field named as null is cleared, but never a required one.
        var merged = original.Merge(Json("""{"live_viewers": 120, "watchUrl": null, "title": "Spring Gala 2026", "rtmpServer": null}"""));

        // rtmpServer named as null is ignored, so the required server URL survives, while the
        // optional watchUrl is cleared.
        Assert.Equal(original with { LiveViewers = 120, WatchUrl = null, Title = "Spring Gala 2026" }, merged);
    }
}
