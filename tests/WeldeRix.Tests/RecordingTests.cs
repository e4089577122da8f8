using System.Buffers.Binary;
using System.Text.Json;
using Xunit;

namespace WeldeRix.Tests;

/// <summary>Local recording: Mp4FragmentWriter's fragments, finished in place by Mp4Finalizer, checked by ffprobe.</summary>
public sealed class RecordingTests : IDisposable
{
    // AudioSpecificConfig of AAC-LC, 48 kHz, stereo: what AacFrames encodes.
    static readonly byte[] AacLc48kStereo = [0x11, 0x90];
    readonly string folder = Directory.CreateTempSubdirectory("welderix-recording").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>What a recording holds: all samples, and the samples and bytes of its fragments before the last.</summary>
    record Recording(string Path, int Video, int Audio, int WholeVideo, int WholeAudio, long WholeBytes);

    /// <summary>Records 30 fps access units and the audio that goes with them, fed as LocalRecorder feeds the writer.</summary>
    Recording Record(VideoCodec codec, int width, int height, int frames)
    {
        var path = Path.Combine(folder, $"{codec}.part.mp4");
        var units = Ffmpeg.AccessUnits(codec, width, height, frames);
        // 1600 audio samples per video frame: enough 1024-sample frames to cover the video.
        var aac = Ffmpeg.AacFrames((frames * 1600 + 1023) / 1024);
        Mp4FragmentWriter? writer = null;
        byte[]? vps = null, sps = null, pps = null;
        int audio = 0, wholeVideo = 0, wholeAudio = 0;
        long wholeBytes = 0;
        for (int i = 0; i < units.Count; i++)
        {
            var nals = NalUnits.Split(units[i], units[i].Length);
            var keyframe = false;
            foreach (var nal in nals)
            {
                var type = NalUnits.Type(codec, nal);
                if (type == (codec == VideoCodec.H264 ? 7 : 33)) sps = nal.ToArray();
                else if (type == (codec == VideoCodec.H264 ? 8 : 34)) pps = nal.ToArray();
                else if (codec == VideoCodec.Hevc && type == 32) vps = nal.ToArray();
                keyframe |= NalUnits.IsKeyframe(codec, type);
            }
            writer ??= new Mp4FragmentWriter(path, codec, width, height,
                codec == VideoCodec.H264 ? NalUnits.AvcConfiguration(sps, pps) : NalUnits.HevcConfiguration(vps, sps, pps),
                AacLc48kStereo, 128_000);
            var written = writer.BytesWritten;
            writer.AddVideo(NalUnits.LengthPrefixed(codec, nals), (long)Math.Round(i * 1e7 / 30), keyframe);
            if (writer.BytesWritten != written) (wholeVideo, wholeAudio, wholeBytes) = (i, audio, writer.BytesWritten);
            for (; audio < aac.Count && audio * 1024L < (i + 1) * 1600L; audio++) writer.AddAudio(aac[audio]);
        }
        writer!.Dispose();
        Assert.True(wholeVideo > 0, "more than one fragment");
        return new(path, units.Count, aac.Count, wholeVideo, wholeAudio, wholeBytes);
    }

    static void AssertStreams(string path, string codec, int width, int height, int frames, int aacFrames)
    {
        var streams = Ffmpeg.Probe(path).GetProperty("streams").EnumerateArray().ToList();
        var video = streams.Single(s => s.GetProperty("codec_type").GetString() == "video");
        var audio = streams.Single(s => s.GetProperty("codec_type").GetString() == "audio");
        Assert.Equal(codec, video.GetProperty("codec_name").GetString());
        Assert.Equal((width, height), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32()));
        Assert.Equal(frames.ToString(), video.GetProperty("nb_read_frames").GetString());
        Assert.Equal("aac", audio.GetProperty("codec_name").GetString());
        Assert.Equal(aacFrames.ToString(), audio.GetProperty("nb_read_frames").GetString());
        Assert.Equal(frames / 30.0, Seconds(video), 2);
        Assert.Equal(aacFrames * 1024 / 48000.0, Seconds(audio), 2);
        // Only the keyframes (one every 15 frames) are sync samples.
        var flags = Ffmpeg.Run("ffprobe", $"-select_streams v -show_entries packet=flags -of csv=p=0 {path}");
        Assert.Equal((frames + 14) / 15, flags.Split('\n').Count(f => f.StartsWith('K')));
    }

    static double Seconds(JsonElement stream) => double.Parse(stream.GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture);

    [Theory]
    [InlineData("h264", 320, 240, 150)]
    // An odd size makes libx265 crop with a conformance window, which HevcSps reads past.
    [InlineData("hevc", 330, 186, 90)]
    public void RecordsAndFinishes(string name, int width, int height, int frames)
    {
        var recording = Record(name == "hevc" ? VideoCodec.Hevc : VideoCodec.H264, width, height, frames);
        Assert.Equal(frames, recording.Video);
        // The fragmented file is playable as it stands, as a crash would leave it.
        AssertStreams(recording.Path, name, width, height, recording.Video, recording.Audio);
        Assert.True(Mp4Finalizer.NeedsFinishing(recording.Path));

        var duration = Mp4Finalizer.Finish(recording.Path);

        Assert.Equal(Math.Max(frames / 30.0, recording.Audio * 1024 / 48000.0), duration, 3);
        AssertStreams(recording.Path, name, width, height, recording.Video, recording.Audio);
        Assert.False(Mp4Finalizer.NeedsFinishing(recording.Path));
    }

    [Fact]
    public void CutOffRecordingFinishesWithWholeFragments()
    {
        var recording = Record(VideoCodec.H264, 320, 240, 150);
        // Cut the file 16 bytes into the last fragment's media data, as a crash mid-write leaves it.
        var bytes = File.ReadAllBytes(recording.Path);
        var moofSize = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan((int)recording.WholeBytes));
        File.WriteAllBytes(recording.Path, bytes[..(int)(recording.WholeBytes + moofSize + 24)]);
        Assert.True(Mp4Finalizer.NeedsFinishing(recording.Path));

        var duration = Mp4Finalizer.Finish(recording.Path);

        // The cut fragment's moof stays, retyped to free; its partial mdat gives way to the new index.
        var finished = File.ReadAllBytes(recording.Path);
        Assert.Equal("free", System.Text.Encoding.ASCII.GetString(finished, (int)recording.WholeBytes + 4, 4));
        Assert.Equal("moov", System.Text.Encoding.ASCII.GetString(finished, (int)(recording.WholeBytes + moofSize) + 4, 4));
        Assert.Equal(Math.Max(recording.WholeVideo / 30.0, recording.WholeAudio * 1024 / 48000.0), duration, 3);
        AssertStreams(recording.Path, "h264", 320, 240, recording.WholeVideo, recording.WholeAudio);
        Assert.False(Mp4Finalizer.NeedsFinishing(recording.Path));
    }

    [Theory]
    [InlineData("-movflags frag_keyframe+empty_moov")]
    [InlineData("-movflags faststart")]
    public void LeavesOtherFilesAlone(string flags)
    {
        var path = Path.Combine(folder, "other.mp4");
        Ffmpeg.Run("ffmpeg", $"-y -f lavfi -i testsrc=size=160x120:rate=30 -frames:v 30 -c:v libx264 {flags} {path}");
        var before = File.ReadAllBytes(path);

        Assert.False(Mp4Finalizer.NeedsFinishing(path));
        Assert.Throws<InvalidDataException>(() => Mp4Finalizer.Finish(path));
        Assert.Equal(before, File.ReadAllBytes(path));
    }
}
