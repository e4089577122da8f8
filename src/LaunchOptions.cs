namespace WeldeRix;

/// <summary>
/// What one start was asked to do, read from its command line: a link to open (as the protocol
/// handler and a later start pass it) and the flags for development and testing.
/// </summary>
internal sealed class LaunchOptions
{
    /// <summary>The first <c>welderix:</c> or web link among the arguments that isn't a flag's value.</summary>
    public Uri? Link { get; private set; }
    /// <summary><c>--studio KEY</c>: open the Studio for this stream key after the first page.</summary>
    public string? OpenStudioKey { get; private set; }
    /// <summary>
    /// <c>--base-url URL</c>: another web app (http or https), e.g. a local one. The event lookup and
    /// its purchase check ask that web app, so Debug builds only: a release build never sets it.
    /// </summary>
    public Uri? BaseUrl { get; private set; }
    /// <summary><c>--register-protocol</c>: register the welderix: scheme now.</summary>
    public bool RegisterProtocol { get; private set; }
    /// <summary><c>--devtools</c>: allow the web view's developer tools.</summary>
    public bool DevTools { get; private set; }
    /// <summary>
    /// <c>--no-lookup</c>: open a Studio without asking the API about the event, and so without its
    /// purchase check. Debug builds only: a release build never sets it.
    /// </summary>
    public bool OpenStudioWithoutLookup { get; private set; }
    /// <summary><c>--synthetic</c>: test pattern and tone in place of real devices.</summary>
    public bool SyntheticSources { get; private set; }
    /// <summary><c>--rtmp URL</c>: publish to this server instead of the event's.</summary>
    public string? RtmpServerOverride { get; private set; }
    /// <summary><c>--debug-scenario KEY</c>: the scripted Studio walk (<see cref="DebugScenario"/>) for this key, on synthetic sources.</summary>
    public string? DebugScenarioKey { get; private set; }
    /// <summary><c>--snapshots DIR</c>: where the scenario's snapshots go.</summary>
    public string? SnapshotDirectory { get; private set; }

    /// <summary>Reads the arguments; unknown ones are passed over, a flag missing its value counts as absent.</summary>
    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string? Value() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i])
            {
                case "--studio": options.OpenStudioKey = Value(); break;
                case "--base-url":
                    options.BaseUrl = Uri.TryCreate(Value(), UriKind.Absolute, out var baseUrl) && baseUrl.Scheme is "http" or "https" && AppInfo.IsDebugBuild ? baseUrl : null;
                    break;
                case "--register-protocol": options.RegisterProtocol = true; break;
                case "--devtools": options.DevTools = true; break;
                case "--no-lookup": options.OpenStudioWithoutLookup = AppInfo.IsDebugBuild; break;
                case "--synthetic": options.SyntheticSources = true; break;
                case "--rtmp": options.RtmpServerOverride = Value(); break;
                case "--debug-scenario":
                    options.DebugScenarioKey = Value();
                    options.SyntheticSources |= options.DebugScenarioKey is not null;
                    break;
                case "--snapshots": options.SnapshotDirectory = Value(); break;
                default:
                    if (options.Link is null && Uri.TryCreate(args[i], UriKind.Absolute, out var link) &&
                        link.Scheme is "welderix" or "http" or "https")
                        options.Link = link;
                    break;
            }
        }
        return options;
    }
}
