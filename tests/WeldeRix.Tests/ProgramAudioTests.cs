using Xunit;

namespace WeldeRix.Tests;

public class ProgramAudioTests
{
    const int Rate = 48000;

    /// <summary>A program on a clock the test moves, ticked every 20 ms as StudioEngine's timer does; keeps the left channel it sends.</summary>
    sealed class Rig
    {
        public double Now = 100;
        public readonly ProgramAudio Audio;
        public readonly List<float> Left = [];

        public Rig()
        {
            Audio = new(() => Now);
            Audio.Output += (first, samples) =>
            {
                Assert.Equal(Left.Count, first);   // blocks follow one another without gaps
                for (var i = 0; i < samples.Length; i += 2) Left.Add(samples[i]);
            };
        }

        public void Run(double until, Action<double>? each = null)
        {
            for (; Now < until; Now += 0.02)
            {
                each?.Invoke(Now);
                Audio.Tick();
            }
        }

        /// <summary>What was sent for this host time.</summary>
        public float At(double time) => Left[(int)Math.Round((time - Audio.Anchor!.Value) * Rate)];
    }

    /// <summary>
    /// A microphone sending a steady level from one host time to another: 10 ms buffers, each once
    /// its last frame has passed, their timestamps a frame off either way as capture timestamps are.
    /// </summary>
    static Action<double> Microphone(ProgramAudio audio, double from, double until, float level)
    {
        var sent = from;
        var count = 0;
        return now =>
        {
            for (; sent + 0.01 <= Math.Min(now, until) + 1e-9; sent += 0.01, count++)
                audio.Place(sent + (count % 2 == 0 ? 1 : -1) / (double)Rate, Enumerable.Repeat(level, 960).ToArray());
        };
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlacedSoundComesOutAtItsTimeUnlessMuted(bool muted)
    {
        var rig = new Rig();
        var levels = new List<float>();
        rig.Audio.Level += (peak, _) => levels.Add(peak);
        rig.Audio.Muted = muted;
        rig.Audio.BeginSplice();
        rig.Run(100.5, Microphone(rig.Audio, 100.1, 100.3, 0.5f));

        Assert.Equal(0.5f, levels.Max());
        if (muted) { Assert.All(rig.Left, sample => Assert.Equal(0f, sample)); return; }
        Assert.Equal(0f, rig.At(100.099));
        Assert.InRange(rig.At(100.125), 0.2f, 0.3f);   // a new device fades in from silence
        // The buffers join up although their timestamps wobble.
        for (var time = 100.16; time < 100.299; time += 0.001) Assert.Equal(0.5f, rig.At(time));
        Assert.Equal(0f, rig.At(100.301));
    }

    [Fact]
    public void ClosingTheMicrophoneFaderFadesItOutFromItsTime()
    {
        var rig = new Rig();
        rig.Audio.Microphone.Set(false, 100.3);
        rig.Run(100.6, Microphone(rig.Audio, 100, 100.6, 0.5f));

        Assert.Equal(0.5f, rig.At(100.299));
        Assert.InRange(rig.At(100.325), 0.2f, 0.3f);
        Assert.Equal(0f, rig.At(100.351));
        Assert.False(rig.Audio.Microphone.IsOpen);
    }

    [Fact]
    public void MixedSoundIsHeardAndLevelFollowsThePeak()
    {
        var rig = new Rig();
        var levels = new List<float>();
        rig.Audio.Mix += (_, samples) => { for (var i = 0; i < samples.Length; i++) samples[i] += 0.25f; };
        rig.Audio.Level += (peak, _) => levels.Add(peak);

        rig.Run(100.3);
        Assert.Equal(0.25f, rig.At(100.1));
        Assert.Equal(0.25f, levels[^1]);
        rig.Run(100.8, Microphone(rig.Audio, 100.4, 100.5, 0.5f));
        Assert.Equal(0.75f, rig.At(100.47));
        Assert.Equal(0.75f, levels.Max());
        rig.Run(101);
        Assert.Equal(0.25f, levels[^1]);
    }

    [Fact]
    public void AMicrophoneThatStopsSendingIsReportedStalledOncePerDevice()
    {
        var rig = new Rig();
        var stalls = new List<double>();
        rig.Audio.Stalled += () => stalls.Add(rig.Now);
        rig.Audio.BeginSplice();
        rig.Run(103.5, Microphone(rig.Audio, 100, 100.5, 0.1f));
        Assert.InRange(Assert.Single(stalls), 102.45, 102.6);

        // The next device gets its own two seconds, even before it sends anything.
        rig.Audio.BeginSplice();
        rig.Run(105);
        Assert.Single(stalls);
        rig.Run(106);
        Assert.Equal(2, stalls.Count);
    }

    [Fact]
    public void AfterAStallLongerThanTheTimelineOldSoundIsNotReplayed()
    {
        var now = 100.0;
        var audio = new ProgramAudio(() => now);
        var peaks = new List<float>();
        audio.Level += (peak, _) => peaks.Add(peak);
        audio.Place(100, Enumerable.Repeat(0.5f, 9600).ToArray());
        now = 108;   // the PC slept: what was placed at 100 s is older than the four seconds the timeline holds
        audio.Tick();
        Assert.Equal(0f, Assert.Single(peaks));
    }

    [Fact]
    public void AFaderChangeLandsInsideTheBlockAndTheFadeCarriesOver()
    {
        var fader = new Fader(open: false);
        fader.Set(true, 0.01);   // frame 480 on a timeline anchored at 0
        var first = new float[960];
        var second = new float[960];
        var third = new float[2400];

        Assert.Equal(FaderState.Moving, fader.Fill(0, 0, first));
        Assert.All(first[..480], gain => Assert.Equal(0f, gain));
        Assert.True(first[480] > 0);
        Assert.Equal(FaderState.Moving, fader.Fill(0, 960, second));
        Assert.Equal(first[^1] + 1f / Fader.Samples, second[0], 4);
        Assert.Equal(FaderState.Moving, fader.Fill(0, 1920, third));
        Assert.Equal(1f, third[480 + Fader.Samples - 1920 - 1]);   // fully open one fade after the change
        Assert.Equal(FaderState.Open, fader.Fill(0, 4320, new float[960]));
    }

    [Theory]
    [InlineData(44100, 2)]
    [InlineData(24000, 1)]
    [InlineData(96000, 2)]
    public void ResamplingInBlocksJoinsAsOneBlockWould(int rate, int channels)
    {
        var input = Enumerable.Range(0, 1000 * channels).Select(i => (float)Math.Sin(i * 0.01)).ToArray();
        var whole = new LinearResampler(rate, Rate).Resample(input, channels);
        var blocks = new LinearResampler(rate, Rate);
        var split = blocks.Resample(input[..(337 * channels)], channels).Concat(blocks.Resample(input[(337 * channels)..], channels)).ToArray();

        Assert.Equal(whole.Length, split.Length);
        for (var i = 0; i < whole.Length; i++) Assert.Equal(whole[i], split[i], 4);
    }
}
