using System.Reflection;
using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// What this copy of the program is, for the log, the user agent and the web app.
/// </summary>
internal static class AppInfo
{
    private static readonly Assembly Self = typeof(AppInfo).Assembly;

    /// <summary>The release version, without the source revision the SDK appends after a '+'.</summary>
    public static string Version { get; } =
        (Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0").Split('+')[0];

    /// <summary>The build number: the assembly's file version.</summary>
    public static string Build { get; } = Self.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0";

    /// <summary>True in Debug builds only; development shortcuts (no event lookup) depend on it.</summary>
    public static bool IsDebugBuild { get; } =
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>The system and runtime, in one line, for the log and support.</summary>
    public static string SystemDescription { get; } =
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {RuntimeInformation.FrameworkDescription}";
}
