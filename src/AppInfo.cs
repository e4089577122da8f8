using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// What this copy of the program is, for the log, the user agent and the web app.
/// </summary>
internal static class AppInfo
{
    // Read from the file's version fields rather than the assembly's attributes, which would load WPF's
    // attribute types with them.
    private static readonly FileVersionInfo Self = FileVersionInfo.GetVersionInfo(typeof(AppInfo).Assembly.Location);

    /// <summary>The release version, without the source revision the SDK appends after a '+'.</summary>
    public static string Version { get; } =
        (Self.ProductVersion ?? "0.0.0").Split('+')[0];

    /// <summary>The build number: the assembly's file version.</summary>
    public static string Build { get; } = Self.FileVersion ?? "0";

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
