/*
 * Runs a timed publish to an RTMP URL from generated content, with no camera or screen involved.
 * NV12 test frames and a stereo tone are fed to the video and AAC encoders on a wall-clock
 * schedule. Encoded pictures are packed into FLV tags, and all tags are queued on one publish
 * session. Run parses the command line and blocks until StreamAsync finishes, turning an exception
 * into exit code 1.
 */
using System.IO;

namespace WeldeRix;

/// <summary>
/// End-to-end streaming test against an RTMP receiver: synthetic test pattern and tone → encoders →
/// FLV packager → RTMP publish session. No account, camera or screen needed, which is what makes it
/// safe to run repeatedly while iterating on the client.
/// </summary>
internal static class StreamSelfTest
{
    private const int FrameRate = 30;
    private const int SampleRate = 48_000;
    private const int Channels = 2;
    /// <summary>
    /// Seven noise buffers, built on the first noisy frame and reused for every later one.
    /// </summary>
    private static byte[][]? noiseFrames;

    public static int Run(string[] args)
    {
        try
        {
            var target = new Uri(args[0]);
            var seconds = int.Parse(Arg("--seconds") ?? "20");
            var codec = (Arg("--codec") ?? "hevc").Equals("h264", StringComparison.OrdinalIgnoreCase) ? VideoCodec.H264 : VideoCodec.Hevc;
            var size = (Arg("--size") ?? "1920x1080").Split('x');
            var kbps = int.Parse(Arg("--kbps") ?? (codec == VideoCodec.Hevc ? "2800" : "4500"));
            var noise = args.Contains("--noise");
            var step = Arg("--bitrate-at")?.Split(':');
            var changeAt = step == null ? -1 : int.Parse(step[0]);
            var changeTo = step == null ? 0 : int.Parse(step[1]);
            // GetResult blocks until streaming ends and rethrows the task's exception unwrapped,
            // so the catch below sees it directly.
            Task.Run(() => StreamAsync(target, seconds, codec, int.Parse(size[0]), int.Parse(size[1]), kbps, noise, changeAt, changeTo)).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Stream self-test failed", ex);
            Console.Error.WriteLine(ex);
            return 1;
        }

        // Returns the value after a flag, or null when the flag is absent or is the last argument.
        string? Arg(string name) => Array.IndexOf(args, name) is >= 0 and var index && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static async Task StreamAsync(Uri target, int seconds, VideoCodec codec, int width, int height, int kbps, bool noise, int changeAt, int changeTo)
    {
        var path = target.AbsolutePath.TrimEnd('/');
        var key = path[(path.LastIndexOf('/') + 1)..];
        var server = target.Scheme + "://" + target.Authority + path[..path.LastIndexOf('/')];
        Log.Info($"Self-test: {codec} {width}×{height}@{FrameRate} {kbps} kbps for {seconds} s to {server}/{StreamKeys.Mask(key)}");

        using var video = await VideoEncoder.StartAsync(codec, width, height, FrameRate, kbps * 1000, allowSoftware: true);
        using var audio = new AacEncoder(SampleRate, Channels, 128_000);
        var metadata = new StreamMetadata(codec, width, height, FrameRate, kbps, 128, SampleRate, Channels);
        var session = await RtmpPublishSession.StartAsync(server, key, metadata, CancellationToken.None);
        var failure = "";
        // A failure reported by the session ends the loop below and is rethrown after the session
        // stops.
        session.Failed += reason => failure = reason;

        var packager = new VideoPackager(codec);
        long videoTags = 0, videoBytes = 0, keyframes = 0;
        video.Encoded += picture =>
        {
            // Picture times are 100 ns ticks, and dividing by 10,000 gives FLV milliseconds: frame
            // 30, at 10,000,000 ticks, becomes 1000.
            foreach (var tag in packager.Package(picture, (uint)(picture.Time / 10_000)))
            {
                session.Enqueue(tag);
                videoTags++;
                videoBytes += tag.Data.Length;
                if (tag.IsKeyframe && !tag.IsSequenceHeader) keyframes++;
            }
        };
        // The AAC sequence header goes out at time 0, ahead of any audio frame tag.
        session.Enqueue(new FlvTag(8, 0, Flv.AacSequenceHeader(audio.AudioSpecificConfig), IsKeyframe: false, IsSequenceHeader: true));

        var clock = System.Diagnostics.Stopwatch.StartNew();
        long frame = 0, sample = 0, aacFrames = 0;
        var tone = new short[2048];

        while (clock.Elapsed.TotalSeconds < seconds && failure == "")
        {
            if (clock.Elapsed.TotalSeconds >= frame / (double)FrameRate)
            {
                // Fires once, on the first frame of the chosen second; the default of -1 never
                // matches.
                if (frame == changeAt * FrameRate) { Log.Info($"Self-test: bitrate → {changeTo} kbps"); video.SetBitrate(changeTo * 1000); }
                var pattern = Pattern(frame, width, height);
                if (noise) AddNoise(pattern, width * height, frame);
                video.Encode(pattern, frame * 10_000_000 / FrameRate);
                frame++;
            }
            // Audio catches up in 1024-sample blocks, since the 2048-short buffer holds 1024
            // stereo samples.
            while (sample + 1024 <= clock.Elapsed.TotalSeconds * SampleRate)
            {
                Tone(sample, tone);
                foreach (var aac in audio.Encode(tone))
                {
                    // Timestamps follow the AAC frame count at 1024 samples each, so frame 47 is
                    // 47·1024·1000/48000 = 1002 ms after truncation.
                    session.Enqueue(new FlvTag(8, (uint)(aacFrames * 1024 * 1000 / SampleRate), Flv.AacFrame(aac), IsKeyframe: false, IsSequenceHeader: false));
                    aacFrames++;
                }
                sample += 1024;
            }
            Thread.Sleep(2);
        }

        video.Dispose();
        await session.StopAsync(TimeSpan.FromSeconds(3));
        if (failure != "") throw new IOException(failure);

        var elapsed = clock.Elapsed.TotalSeconds;
        Log.Info($"Self-test done: {frame} frames in, {videoTags} video tags ({keyframes} keyframes), {aacFrames} AAC frames, " +
                 $"video {videoBytes * 8L / elapsed / 1000:0} kbps, {session.BytesSent / 1024} KiB sent, {video.DroppedFrames} dropped, encoder {video.Name}");
    }

    /// <summary>A moving block over flat colours, so both intra and inter predicted frames are real.</summary>
    private static byte[] Pattern(long frame, int width, int height)
    {
        var nv12 = new byte[width * height * 3 / 2];
        // The first three of every 60 frames (two seconds) are flat bright luma without the block,
        // giving an abrupt full-picture change.
        var scene = frame % (FrameRate * 2) < 3;
        nv12.AsSpan(0, width * height).Fill(scene ? (byte)0xEB : (byte)0x28);
        nv12.AsSpan(width * height).Fill(128);
        if (!scene)
        {
            // The block moves 12 pixels a frame and wraps within the width minus its own 64
            // pixels; at 1920 wide, frame 100 sits at x 1200.
            var x = (int)(frame * 12 % (width - 64));
            for (var y = height / 3; y < height * 2 / 3; y++) nv12.AsSpan(y * width + x, 64).Fill(0xB4);
        }
        return nv12;
    }

    /// <summary>Per-frame camera grain: incompressible detail that defeats a rate controller's assumptions.</summary>
    private static void AddNoise(byte[] nv12, int lumaBytes, long frame)
    {
        noiseFrames ??= Enumerable.Range(0, 7).Select(seed => { var random = new Random(seed); var buffer = new byte[lumaBytes + 4096]; random.NextBytes(buffer); return buffer; }).ToArray();
        // Buffer frame % 7 and an offset below 4096 pick a window that stays inside each buffer's
        // extra 4096 bytes.
        var grain = noiseFrames[frame % 7].AsSpan((int)(frame * 13 % 4096), lumaBytes);
        var picture = nv12.AsSpan(0, lumaBytes);
        // Each byte shifts by -16 to +15, which keeps the pattern's levels 0x28, 0xB4 and 0xEB
        // within 0–255.
        for (var i = 0; i < lumaBytes; i++) picture[i] = (byte)(picture[i] + (grain[i] >> 3) - 16);
    }

    /// <summary>A short beep every two seconds, so the channel order and the audio track are identifiable in playback.</summary>
    private static void Tone(long start, short[] interleaved)
    {
        for (var i = 0; i < interleaved.Length / Channels; i++)
        {
            var phase = start + i;
            // Phase is the absolute sample index, so the sine continues across buffers: 1 kHz for
            // the first 4800 samples of every 96,000, silence otherwise, with the same value in
            // each channel.
            var amplitude = phase % (SampleRate * 2) < SampleRate / 10 ? (short)(12_000 * Math.Sin(2 * Math.PI * 1000 * phase / SampleRate)) : (short)0;
            for (var c = 0; c < Channels; c++) interleaved[i * Channels + c] = amplitude;
        }
    }
}
