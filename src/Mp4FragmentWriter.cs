/*
 * Writes a fragmented MP4 file with one video track (avc1 or hvc1) on a 90 kHz clock and one AAC
 * audio track on a 48 kHz clock. The constructor writes ftyp and a moov whose sample tables are
 * empty, so every sample reaches the file later inside moof/mdat pairs. AddVideo and AddAudio only
 * buffer. AddVideo flushes a fragment when a keyframe arrives at least two seconds after the first
 * buffered frame, and Dispose flushes whatever remains before closing the file. All boxes are
 * assembled in memory by the nested Boxes builder, which patches each box's size when the box is
 * closed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WeldeRix;

internal sealed partial class Mp4FragmentWriter : IDisposable
{
    private const int VideoTimescale = 90000;
    private const int AudioTimescale = 48000;
    private const uint VideoTrack = 1;
    private const uint AudioTrack = 2;
    private readonly FileStream file;
    /// <summary>
    /// Buffered video samples with their times already converted to 90 kHz ticks; Flush clears the
    /// list.
    /// </summary>
    private readonly List<(byte[] Data, long Time, bool Keyframe)> video = [];
    private readonly List<byte[]> audio = [];
    /// <summary>
    /// -1 means no video yet; set once from the first frame, so the first fragment's video decode
    /// time is 0.
    /// </summary>
    private long firstVideoTime = -1;
    /// <summary>
    /// Audio samples already flushed, counted as 1024 per frame; used as the next audio fragment's
    /// decode time.
    /// </summary>
    private long audioWritten;
    /// <summary>
    /// Fragment sequence number for mfhd, incremented before each fragment is built, so the first
    /// fragment is 1.
    /// </summary>
    private uint sequence;
    public long BytesWritten { get; private set; }

    public Mp4FragmentWriter(string path, VideoCodec codec, int width, int height,
        byte[] videoConfiguration, byte[] audioSpecificConfig, int audioBitrate)
    {
        // CreateNew throws if the file already exists; FileShare.Read lets readers open it while
        // it is being written.
        file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        var box = new Boxes();
        box.Begin("ftyp");
        // Major brand, then minor version 512, then the compatible brands, the last of which
        // follows the codec.
        box.Text("iso5");
        box.U32(512);
        foreach (var brand in new[] { "iso5", "iso6", "mp41", codec == VideoCodec.Hevc ? "hvc1" : "avc1" })
            box.Text(brand);
        box.End();
        box.Begin("moov");
        MovieHeader(box);
        VideoTrackBox(box, codec, width, height, videoConfiguration);
        AudioTrackBox(box, audioSpecificConfig, audioBitrate);
        // mvex marks the file as fragmented; each trex sets sample description index 1 and zero
        // default duration, size and flags, since every trun carries those per sample.
        box.Begin("mvex");
        foreach (var id in new[] { VideoTrack, AudioTrack })
        {
            box.Begin("trex", 0, 0);
            box.U32(id); box.U32(1); box.U32(0); box.U32(0); box.U32(0);
            box.End();
        }
        box.End();
        box.End();
        file.Write(box.ToArray());
        file.Flush();
        // BytesWritten is the file position after the header and after each flush.
        BytesWritten = file.Position;
    }

    public void AddVideo(byte[] lengthPrefixed, long time100ns, bool keyframe)
    {
        // Converts 100 ns units to 90 kHz ticks, rounding to nearest: 333667 gives (333667·90000 +
        // 5,000,000) / 10,000,000 = 3003.
        var at = (time100ns * VideoTimescale + 5_000_000) / 10_000_000;
        if (firstVideoTime < 0) firstVideoTime = at;
        // The keyframe that triggers the cut starts the next fragment, and its time ends the last
        // buffered frame. Audio buffered so far goes into the flushed fragment whatever its
        // timing.
        if (keyframe && video.Count > 0 && at - video[0].Time >= VideoTimescale * 2L) Flush(at);
        video.Add((lengthPrefixed, at, keyframe));
    }

    /// <summary>
    /// Each frame is later written as given and counted as 1024 samples.
    /// </summary>
    public void AddAudio(byte[] aacFrame) => audio.Add(aacFrame);

    /// <summary>
    /// Writes the buffered video and audio as one fragment, a moof and its mdat, the last video
    /// sample lasting until <paramref name="end"/> (90 kHz), then clears the buffers.
    /// </summary>
    private void Flush(long end)
    {
        // With nothing buffered no fragment is written and sequence is not advanced.
        if (video.Count == 0 && audio.Count == 0) return;
        sequence++;
        // The moof's size doesn't depend on the offsets it carries, so a first pass measures it.
        // Video data starts right after the mdat header, audio after the video.
        var moof = Fragment(end, 0);
        // The offset skips the moof and the 8-byte mdat header: with a 400-byte moof, video starts
        // at 408 from the moof's start and audio at 408 plus all video bytes.
        moof = Fragment(end, moof.Length + 8);
        var mdat = new Boxes();
        // The mdat size covers its own 8-byte header plus all video and audio payload.
        mdat.U32((uint)(8 + video.Sum(v => (long)v.Data.Length) + audio.Sum(a => (long)a.Length)));
        mdat.Text("mdat");
        file.Write(moof);
        file.Write(mdat.ToArray());
        foreach (var sample in video) file.Write(sample.Data);
        foreach (var frame in audio) file.Write(frame);
        file.Flush();
        // Advanced only after the data is written, so the next audio decode time continues where
        // this fragment ended.
        audioWritten += audio.Count * 1024L;
        video.Clear();
        audio.Clear();
        BytesWritten = file.Position;
    }

    private byte[] Fragment(long end, int dataOffset)
    {
        // Sample flags: a sync sample depends on no other (0x02000000); any other video sample
        // depends on others and is marked non-sync (0x01010000).
        const uint Sync = 0x0200_0000, NonSync = 0x0101_0000;
        var box = new Boxes();
        box.Begin("moof");
        box.Begin("mfhd", 0, 0); box.U32(sequence); box.End();
        // Each video duration is the gap to the next sample's time, and the last lasts until end:
        // times 0, 3003, 6006 with end 9009 give 3003 each.
        if (video.Count > 0)
            Run(box, VideoTrack, video[0].Time - firstVideoTime, dataOffset, video.Select((v, i) =>
                ((uint)((i + 1 < video.Count ? video[i + 1].Time : end) - v.Time), v.Data.Length, v.Keyframe ? Sync : NonSync)));
        // Audio data begins after all video bytes; every frame gets duration 1024 and sync flags.
        if (audio.Count > 0)
            Run(box, AudioTrack, audioWritten, dataOffset + video.Sum(v => v.Data.Length),
                audio.Select(a => (1024u, a.Length, Sync)));
        box.End();
        return box.ToArray();
    }

    /// <summary>
    /// Writes one traf holding tfhd, tfdt and trun for a track's samples in this fragment.
    /// </summary>
    private static void Run(Boxes box, uint track, long decodeTime, int dataOffset,
        IEnumerable<(uint Duration, int Size, uint Flags)> samples)
    {
        box.Begin("traf");
        // Default base is moof (0x020000): data offsets count from the start of the moof.
        box.Begin("tfhd", 0, 0x02_0000); box.U32(track); box.End();
        // Version 1 stores the decode time in 64 bits.
        box.Begin("tfdt", 1, 0); box.U64((ulong)decodeTime); box.End();
        // Data offset (0x1), then per sample a duration (0x100), size (0x200) and flags (0x400);
        // no composition offsets.
        box.Begin("trun", 0, 0x701);
        // The samples are enumerated twice, once to count and once to write; each adds 12 bytes to
        // the trun.
        box.U32((uint)samples.Count()); box.U32((uint)dataOffset);
        foreach (var (duration, size, flags) in samples)
        {
            box.U32(duration); box.U32((uint)size); box.U32(flags);
        }
        box.End();
        box.End();
    }

    private static void MovieHeader(Boxes box)
    {
        // Movie timescale 1000 and duration 0; the last field, 3, is the next track ID after
        // tracks 1 and 2.
        box.Begin("mvhd", 0, 0);
        box.U32(0); box.U32(0); box.U32(1000); box.U32(0);
        box.U32(0x00010000);
        box.U16(0x0100);
        box.Zeros(10);
        Matrix(box);
        box.Zeros(24);
        box.U32(3);
        box.End();
    }

    internal static void Matrix(Boxes box)
    {
        // The identity transformation in the fixed-point form used by mvhd and tkhd.
        foreach (var v in new uint[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 }) box.U32(v);
    }

    private static void TrackHeader(Boxes box, uint track, int width, int height, bool audio)
    {
        // Flags 7 and zero durations; audio gets alternate group 1 and volume 0x0100, and width
        // and height are stored in 16.16 fixed point, 0 for audio.
        box.Begin("tkhd", 0, 7);
        box.U32(0); box.U32(0); box.U32(track); box.U32(0); box.U32(0); box.Zeros(8);
        box.U16(0); box.U16((ushort)(audio ? 1 : 0)); box.U16((ushort)(audio ? 0x0100 : 0)); box.U16(0);
        Matrix(box);
        box.U32((uint)(width << 16)); box.U32((uint)(height << 16));
        box.End();
    }

    private static void MediaHeader(Boxes box, int timescale, string handler, string name)
    {
        // The timescale set here is the clock that this track's tfdt and trun durations count in.
        box.Begin("mdhd", 0, 0);
        box.U32(0); box.U32(0); box.U32((uint)timescale); box.U32(0);
        box.U16(0x55c4); box.U16(0);
        box.End();
        box.Begin("hdlr", 0, 0);
        // The handler name is written as ASCII with a terminating zero byte.
        box.U32(0); box.Text(handler); box.Zeros(12); box.Bytes(Encoding.ASCII.GetBytes(name + "\0"));
        box.End();
    }

    internal static void DataInformation(Boxes box)
    {
        box.Begin("dinf");
        box.Begin("dref", 0, 0);
        box.U32(1);
        // Flag 1 marks the data reference as self-contained: samples are in this same file.
        box.Begin("url ", 0, 1);
        box.End();
        box.End();
        box.End();
    }

    /// <summary>
    /// stbl requires these tables, but they hold zero entries because every sample lives in a
    /// fragment.
    /// </summary>
    private static void EmptySampleTables(Boxes box)
    {
        foreach (var name in new[] { "stts", "stsc", "stco" })
        {
            box.Begin(name, 0, 0); box.U32(0); box.End();
        }
        box.Begin("stsz", 0, 0); box.U32(0); box.U32(0); box.End();
    }

    private static void VideoTrackBox(Boxes box, VideoCodec codec, int width, int height, byte[] configuration)
    {
        box.Begin("trak");
        TrackHeader(box, VideoTrack, width, height, false);
        box.Begin("mdia");
        MediaHeader(box, VideoTimescale, "vide", "WeldeRix video");
        box.Begin("minf");
        box.Begin("vmhd", 0, 1); box.Zeros(8); box.End();
        DataInformation(box);
        box.Begin("stbl");
        box.Begin("stsd", 0, 0);
        box.U32(1);
        box.Begin(codec == VideoCodec.Hevc ? "hvc1" : "avc1");
        // Visual sample entry: data reference index 1, then size, 72 dpi resolution in 16.16,
        // frame count 1, an empty compressor name, depth 24 and -1.
        box.Zeros(6); box.U16(1); box.Zeros(16);
        box.U16((ushort)width); box.U16((ushort)height);
        box.U32(72 << 16); box.U32(72 << 16); box.U32(0);
        box.U16(1); box.Zeros(32); box.U16(24); box.U16(0xffff);
        box.Begin(codec == VideoCodec.Hevc ? "hvcC" : "avcC");
        // The codec configuration record is copied into the file unchanged.
        box.Bytes(configuration);
        box.End();
        box.End();
        box.End();
        EmptySampleTables(box);
        box.End();
        box.End();
        box.End();
        box.End();
    }

    private static void AudioTrackBox(Boxes box, byte[] audioSpecificConfig, int bitrate)
    {
        box.Begin("trak");
        TrackHeader(box, AudioTrack, 0, 0, true);
        box.Begin("mdia");
        MediaHeader(box, AudioTimescale, "soun", "WeldeRix audio");
        box.Begin("minf");
        box.Begin("smhd", 0, 0);
        box.U32(0);
        box.End();
        DataInformation(box);
        box.Begin("stbl");
        box.Begin("stsd", 0, 0);
        box.U32(1);
        box.Begin("mp4a");
        box.Zeros(6); box.U16(1); box.Zeros(8);
        // Channel count 2, sample size 16 and sample rate 48000 in 16.16 fixed point.
        box.U16(2); box.U16(16); box.U32(0); box.U32(48000u << 16);
        box.Begin("esds", 0, 0);
        // The esds descriptors are built inside out: the AudioSpecificConfig becomes the innermost
        // descriptor, is appended to the decoder descriptor after its type bytes, zero buffer size
        // and the bitrate written twice, then goes with an extra descriptor into the outer one,
        // whose body starts with ID 2.
        var decoderSpecificInfo = Descriptor(0x05, audioSpecificConfig);
        var decoder = new List<byte> { 0x40, 0x15, 0, 0, 0 };
        decoder.AddRange(BigEndian((uint)bitrate));
        decoder.AddRange(BigEndian((uint)bitrate));
        decoder.AddRange(decoderSpecificInfo);
        var config = Descriptor(0x04, decoder.ToArray());
        var es = new List<byte> { 0, 2, 0 };
        es.AddRange(config);
        es.AddRange(Descriptor(0x06, [2]));
        box.Bytes(Descriptor(0x03, es.ToArray()));
        box.End();
        box.End();
        box.End();
        EmptySampleTables(box);
        box.End();
        box.End();
        box.End();
        box.End();
    }

    private static byte[] Descriptor(byte tag, byte[] body)
    {
        // The length takes four bytes, three with only the continuation bit set and the length in
        // the last: a 2-byte body gives tag, 128, 128, 128, 2.
        var output = new List<byte> { tag, 128, 128, 128, (byte)body.Length };
        output.AddRange(body);
        return output.ToArray();
    }

    private static byte[] BigEndian(uint value)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(data, value);
        return data;
    }

    public void Dispose()
    {
        // The last video frame is given 3000 ticks, 1/30 s at 90 kHz; finally closes the file even
        // if this last flush throws.
        try { Flush(video.Count > 0 ? video[^1].Time + VideoTimescale / 30L : 0); }
        finally { file.Dispose(); }
    }

    /// <summary>
    /// Builds big-endian box bytes in memory; Begin and End must pair in nested order.
    /// </summary>
    internal sealed class Boxes
    {
        private readonly MemoryStream stream = new();
        private readonly Stack<long> open = new();
        public int Position => (int)stream.Position;

        public void Begin(string type)
        {
            // The start is remembered and a zero size written as a placeholder for End to patch.
            open.Push(stream.Position);
            U32(0);
            Text(type);
        }

        public void Begin(string type, byte version, uint flags)
        {
            Begin(type);
            // Full-box header: version in the top byte, flags in the low 24 bits.
            U32(((uint)version << 24) | flags);
        }

        public void End()
        {
            // Seeks back to the most recently opened box, writes its size counting its own header,
            // and returns to the end.
            var start = open.Pop();
            var end = stream.Position;
            stream.Position = start;
            U32((uint)(end - start));
            stream.Position = end;
        }

        public void U16(ushort value)
        {
            Span<byte> data = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(data, value);
            stream.Write(data);
        }

        public void U32(uint value)
        {
            Span<byte> data = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(data, value);
            stream.Write(data);
        }

        public void U64(ulong value)
        {
            Span<byte> data = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(data, value);
            stream.Write(data);
        }

        /// <summary>
        /// Writes the ASCII bytes as given, so box types must be passed as exactly four characters.
        /// </summary>
        public void Text(string fourCc) => stream.Write(Encoding.ASCII.GetBytes(fourCc));
        public void Zeros(int count) => stream.Write(new byte[count]);
        public void Bytes(byte[] bytes) => stream.Write(bytes);
        public byte[] ToArray() => stream.ToArray();
    }
}
