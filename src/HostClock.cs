using System.Diagnostics;

namespace WeldeRix;

// Host time in seconds from the Stopwatch, as doubles.
static class HostClock
{
    /// <summary>
    /// Dividing the raw timestamp by Frequency gives seconds whatever tick rate the machine has.
    /// </summary>
    public static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>
    /// 10,000,000 units of 100 ns make one second.
    /// </summary>
    public static double FromHundredNanoseconds(long value) => value / 1e7;
}
