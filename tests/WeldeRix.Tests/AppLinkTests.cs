/*
 * Checks how AppLink turns a launch URL into a studio, page, short-link or web target, and how it
 * resolves a short link through a stubbed HTTP handler. The Parse rows go straight from a Uri to
 * an AppLink. The resolve tests give AppLink.ResolveAsync a canned status and body, then inspect
 * the request the handler recorded. Describe flattens each result to a string such as
 * "Studio:KEY-1", so one expected value per row covers both the type and its payload, with null
 * meaning no link.
 */
using System.Net;
using Xunit;

namespace WeldeRix.Tests;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these never overlap other
/// AppConfig tests.
/// </summary>
[Collection("AppConfig")]
public class AppLinkTests
{
    [Theory]
    [InlineData("welderix://streamFor?streamKey=KEY-1", "Studio:KEY-1")]
    [InlineData("welderix:///events//42/?tab=live#top", "Page:/events/42?tab=live")]
    [InlineData("welderix://STREAMFOR?streamKey=bad%20key", "Page:/STREAMFOR?streamKey=bad%20key")]
    [InlineData("https://welderix.app.link/AbCd", "Branch")]
    [InlineData("https://welderix-alternate.test-app.link/x", "Branch")]
    [InlineData("https://welderix.app.link/AbCd?$web_only=true", null)]
    [InlineData("https://welderix.app.link/streamFor?stream_key=KEY-2", "Studio:KEY-2")]
    [InlineData("https://live.welderix.pro/stream?stream_key=KEY-3", "Studio:KEY-3")]
    [InlineData("https://live.welderix.pro/stream", "Web")]
    [InlineData("https://example.com/streamFor?streamKey=KEY-4", null)]
    public void Parse(string url, string? expected)
    {
        Assert.Equal(expected, Describe(AppLink.Parse(new Uri(url))));
    }

    [Theory]
    // The data as an object, with a deep-link path that wins over the URLs.
    [InlineData("""{"data":{"$deeplink_path":"streamFor?streamKey=KEY-5","$desktop_url":"https://example.com/"}}""", "Studio:KEY-5")]
    // The data quoted inside a string.
    [InlineData("""{"data":"{\"$deeplink_path\":\"/events/7\"}"}""", "Page:/events/7")]
    // An address on the web app becomes a page; a short link among the URLs is skipped.
    [InlineData("""{"data":{"$desktop_url":"https://welderix.app.link/loop","$canonical_url":"https://broadcaster.welderix.pro/pricing?plan=pro"}}""", "Page:/pricing?plan=pro")]
    [InlineData("""{"data":{"$fallback_url":"https://example.com/about"}}""", "Web")]
    [InlineData("""{"data":{"$desktop_url":"ftp://example.com/"}}""", null)]
    [InlineData("""{"data":"not json"}""", null)]
    public async Task ResolveReadsTheLinkServiceData(string body, string? expected)
    {
        var handler = new FakeHandler(HttpStatusCode.OK, body);
        // The handler answers every request with the same status and body, so the URI it records
        // is the only trace of how the lookup was built.
        var link = await AppLink.ResolveAsync(new Uri("https://welderix.test-app.link/AbCd"), new HttpClient(handler));

        Assert.Equal(expected, Describe(link));
        // The test hosts are looked up with the test key.
        Assert.Contains("branch_key=key_test_", handler.Requested!.Query);
        // The short link itself travels in the query, escaped as a data string.
        Assert.Contains(Uri.EscapeDataString("https://welderix.test-app.link/AbCd"), handler.Requested.Query);
    }

    [Fact]
    public async Task ResolveGivesNothingForALinkTheServiceDoesNotKnow()
    {
        var handler = new FakeHandler(HttpStatusCode.NotFound, """{"error":"not found"}""");
        Assert.Null(await AppLink.ResolveAsync(new Uri("https://welderix.app.link/gone"), new HttpClient(handler)));
        // A non-test host is looked up with the live key, and a 404 answer yields null rather than
        // an exception.
        Assert.Contains("branch_key=key_live_", handler.Requested!.Query);
    }

    /// <summary>
    /// Any other AppLink type and a null link both map to null, so a null expectation cannot tell
    /// the two apart.
    /// </summary>
    private static string? Describe(AppLink? link) => link switch
    {
        AppLink.Studio studio => "Studio:" + studio.StreamKey,
        AppLink.Page page => "Page:" + page.Path,
        AppLink.Branch => "Branch",
        AppLink.Web => "Web",
        _ => null,
    };

    /// <summary>
    /// Requested holds the last request's URI and stays null until a request is sent, which is why
    /// the tests dereference it with the null-forgiving operator.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public Uri? Requested { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }
}
