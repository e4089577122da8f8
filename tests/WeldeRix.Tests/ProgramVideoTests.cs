/*
 * Drives ProgramVideo with synthetic cameras and with a source that can be made to fail, reading
 * the corner luma of each output picture to tell which camera is on air. Each test builds a Rig,
 * switches sources with SwitchTo, then polls with Until, because pictures and events arrive from
 * other threads. The tests cover cuts and dissolves, a switch whose target fails, stall reporting
 * for an on-air source that goes silent, and the sizes ProgramGeometry picks for each framing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

namespace WeldeRix.Tests;

public class ProgramVideoTests
{
    const int Width = 320, Height = 180;
    // Background luma of the two synthetic cameras.
    const byte First = 40, Second = 170;

    /// <summary>A program with what it raises recorded: the luma of a corner the moving box never reaches, and the events.</summary>
    sealed class Rig : IDisposable
    {
        public readonly ProgramVideo Program;
        /// <summary>
        /// These queues are filled from the program's threads and read by the polling test code,
        /// hence the concurrent collections.
        /// </summary>
        public readonly ConcurrentQueue<byte> Corners = new();
        public readonly ConcurrentQueue<IVideoSource> OnAir = new(), Released = new();

        public Rig(bool dissolve = false)
        {
            Program = new ProgramVideo(Width, Height) { Dissolve = dissolve };
            // The Y plane comes first in NV12, row by row, so this byte is the luma at row 4,
            // column 4.
            Program.Output += (nv12, _) => Corners.Enqueue(nv12[4 * Width + 4]);
            Program.WentOnAir += OnAir.Enqueue;
            Program.Released += Released.Enqueue;
        }

        public void Dispose() => Program.Dispose();
    }

    /// <summary>A source that never sends a picture and fails when told to.</summary>
    sealed class Breaking : IVideoSource
    {
        public string Id => "breaking";
        public string Name => "Breaking";
        public bool Letterbox => false;
        public bool Standby { get; set; }
        /// <summary>
        /// The accessors drop every handler, so this source never delivers a picture.
        /// </summary>
        public event Action<VideoFrame>? Frame { add { } remove { } }
        public event Action<string>? Failed;
        /// <summary>
        /// Failed is raised on the caller's thread, which lets the test decide exactly when the
        /// switch fails.
        /// </summary>
        public void Fail(string reason) => Failed?.Invoke(reason);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Indexes 0 and 1 pick the cameras whose corners the tests expect to read First and Second.
    /// </summary>
    static IVideoSource Camera(int index) => SyntheticCamera.Start(SyntheticCamera.Devices[index], Width, Height, Framing.Fill, false);

    static void Until(Func<bool> condition, double seconds = 5)
    {
        // Polls every 10 ms; once the limit passes, the assert inside the loop fails the test
        // instead of returning.
        for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(10))
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SwitchingCamerasPutsTheNewPictureOnAirAndHandsBackTheOld(bool dissolve)
    {
        using var rig = new Rig(dissolve);
        await using var first = Camera(0);
        await using var second = Camera(1);
        rig.Program.SwitchTo(first, warm: false);
        // LastOrDefault gives 0 on an empty queue, which differs from First, so this waits for a
        // real picture.
        Until(() => rig.Corners.LastOrDefault() == First);
        Assert.Equal(first.Id, rig.Program.OnAirId);

        // Cleared so that the scan below sees only pictures output after the switch.
        rig.Corners.Clear();
        rig.Program.SwitchTo(second, warm: true);
        Until(() => rig.Corners.Contains(Second));
        // WentOnAir has fired for both sources in turn, while Released has fired for the first one
        // only.
        Assert.Equal(new[] { first, second }, rig.OnAir);
        Assert.Equal(new[] { first }, rig.Released);
        Assert.Equal(second.Id, rig.Program.OnAirId);
        Assert.Null(rig.Program.SwitchingToId);
        // A cut goes straight from one picture to the other; a dissolve passes through mixes of both.
        var between = rig.Corners.TakeWhile(y => y != Second).Where(y => y != First).ToList();
        // The margin of 10 keeps values near either background from counting as a mix: with 40 and
        // 170, only values from 51 to 159 qualify.
        if (dissolve) Assert.Contains(between, y => y > First + 10 && y < Second - 10);
        else Assert.Empty(between);
    }

    [Fact]
    public async Task ASourceThatFailsWhileSwitchedToLeavesTheOldOneOnAir()
    {
        using var rig = new Rig();
        await using var first = Camera(0);
        var breaking = new Breaking();
        // TrySetResult keeps the first failure report and ignores any later one.
        var failed = new TaskCompletionSource<(IVideoSource?, string)>();
        rig.Program.SwitchFailed += (source, reason) => failed.TrySetResult((source, reason));
        rig.Program.SwitchTo(first, warm: false);
        Until(() => rig.Corners.LastOrDefault() == First);

        rig.Program.SwitchTo(breaking, warm: true);
        // The target sends no pictures, so the switch stays pending under its Id.
        Assert.Equal("breaking", rig.Program.SwitchingToId);
        breaking.Fail("unplugged");
        Assert.Equal(((IVideoSource?)breaking, "unplugged"), await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The failed source is also handed back through Released, not just reported through
        // SwitchFailed.
        Until(() => rig.Released.Contains(breaking));
        Assert.Equal(first.Id, rig.Program.OnAirId);
        Assert.Null(rig.Program.SwitchingToId);
        rig.Corners.Clear();
        // Three fresh pictures, all showing the first camera's background, show that the program
        // kept running on it.
        Until(() => rig.Corners.Count >= 3);
        Assert.All(rig.Corners, y => Assert.Equal(First, y));
    }

    [Fact]
    public async Task AnOnAirSourceThatStopsSendingIsReportedStalled()
    {
        using var rig = new Rig();
        // Not declared with using: the test disposes the camera itself to stop its pictures.
        var camera = Camera(0);
        var stalled = new TaskCompletionSource<IVideoSource>();
        rig.Program.OnAirStalled += source => stalled.TrySetResult(source);
        rig.Program.SwitchTo(camera, warm: false);
        Until(() => rig.Corners.LastOrDefault() == First);
        Assert.False(stalled.Task.IsCompleted);

        var stopped = Stopwatch.StartNew();
        await camera.DisposeAsync();
        Assert.Same(camera, await stalled.Task.WaitAsync(TimeSpan.FromSeconds(8)));
        // The stall is reported only after more than a second has passed since the source stopped.
        Assert.True(stopped.Elapsed.TotalSeconds > 1, "a pause shorter than the stall time counts");
        // Its last picture is held; it stays on air until something replaces it.
        Assert.Equal(camera.Id, rig.Program.OnAirId);
        Assert.Equal(First, rig.Corners.Last());
    }

    [Theory]
    [InlineData(640, 480, "Fill", false, 640, 360)]        // cropped to the program's shape, never enlarged
    [InlineData(640, 480, "Fit", false, 640, 480)]
    [InlineData(640, 480, "Fit", true, 1440, 1080)]        // fill: a clip takes the whole height
    [InlineData(3840, 2160, "Fit", false, 1920, 1080)]
    [InlineData(1440, 1080, "Automatic", false, 1440, 810)] // 4:3 keeps three quarters: filled
    [InlineData(1080, 1920, "Automatic", false, 608, 1080)] // portrait: shown whole, sides even
    public void SourceSizeFollowsTheFraming(int sourceWidth, int sourceHeight, string framing, bool fill, int width, int height)
    {
        // SourceSize needs no running program, so it is checked against a 1920x1080 program
        // directly; for example, 640x480 with Fill is cropped to 16:9 at its own width, 640 × 9 /
        // 16 = 360 rows.
        Assert.Equal((width, height), ProgramGeometry.SourceSize(sourceWidth, sourceHeight, 1920, 1080, Enum.Parse<Framing>(framing), fill));
    }
}
