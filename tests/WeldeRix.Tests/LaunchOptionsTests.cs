using Xunit;

namespace WeldeRix.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void ReadsEveryFlagAndTheLink()
    {
        var options = LaunchOptions.Parse([
            "--base-url", "http://localhost:3000/", "--studio", "ABC-123", "--register-protocol", "--devtools",
            "--no-lookup", "--rtmp", "rtmp://127.0.0.1/live", "--snapshots", "shots", "welderix://streamFor?streamKey=K1",
        ]);

        // A flag's value is never taken for the link, even when it is a web address.
        Assert.Equal(new Uri("welderix://streamFor?streamKey=K1"), options.Link);
        // Another web app, like skipping the lookup, is honoured in a Debug build only.
        Assert.Equal(AppInfo.IsDebugBuild ? new Uri("http://localhost:3000/") : null, options.BaseUrl);
        Assert.Equal("ABC-123", options.OpenStudioKey);
        Assert.True(options.RegisterProtocol);
        Assert.True(options.DevTools);
        Assert.Equal("rtmp://127.0.0.1/live", options.RtmpServerOverride);
        Assert.Equal("shots", options.SnapshotDirectory);
        Assert.False(options.SyntheticSources);
        Assert.Null(options.DebugScenarioKey);
        // Skipping the event lookup (and its purchase check) is for Debug builds only.
        Assert.Equal(AppInfo.IsDebugBuild, options.OpenStudioWithoutLookup);
    }

    [Fact]
    public void TheDebugScenarioRunsOnSyntheticSources()
    {
        var options = LaunchOptions.Parse(["--debug-scenario", "TEST-1"]);
        Assert.Equal("TEST-1", options.DebugScenarioKey);
        Assert.True(options.SyntheticSources);
    }

    [Theory]
    [InlineData("--base-url", "ftp://example.com/")]     // not a web app address
    [InlineData("--base-url")]                           // the value is missing
    [InlineData("C:\\Videos\\clip.mp4")]                 // a path is no link
    [InlineData("--unknown", "mailto:someone@example.com")]
    public void IgnoresWhatIsNoOption(params string[] args)
    {
        var options = LaunchOptions.Parse(args);
        Assert.Null(options.BaseUrl);
        Assert.Null(options.Link);
    }

    [Fact]
    public void TakesTheFirstLinkOnly()
    {
        var options = LaunchOptions.Parse(["https://broadcaster.welderix.pro/events", "welderix://events"]);
        Assert.Equal(new Uri("https://broadcaster.welderix.pro/events"), options.Link);
    }
}
