using System.Runtime.InteropServices;

namespace WeldeRix;

/// <summary>
/// Keeps the PC and its display from sleeping while the Studio is live: a sleeping PC drops the
/// stream, and a dark display stops what a shared screen shows.
/// </summary>
internal static class Power
{
    private const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;

    /// <summary>
    /// The request belongs to the calling thread (SetThreadExecutionState), so it is made and
    /// withdrawn on the same thread, the Studio's.
    /// </summary>
    public static void KeepAwake(bool on)
    {
        if (SetThreadExecutionState(on ? Continuous | SystemRequired | DisplayRequired : Continuous) == 0)
            Log.Warn("Windows refused to " + (on ? "keep the PC awake" : "let the PC sleep again"));
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
