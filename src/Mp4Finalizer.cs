using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WeldeRix;

/// <summary>
/// Turns a fragmented MP4 recording into a regular one in place: a <c>moov</c> indexing the
/// samples of every fragment is appended, and the fragments and the old movie box are retyped to
/// <c>free</c>, so the media data itself is never moved.
///
/// Runs that reach past the end of the fragment area are dropped whole. Video isn't re-encoded,
/// and a file whose chunks lie beyond 4 GiB gets 64-bit chunk offsets.
/// </summary>
static class Mp4Finalizer
{
    const int MovieTimescale = 1000;

    /// <summary>
    /// True when <paramref name="path"/> is one of our fragmented recordings that still has
    /// fragments behind its movie header and either fragments left or no regular index at its end.
    /// </summary>
    public static bool NeedsFinishing(string path)
    {
        // Sharing for read and write lets a file that is still open for writing be checked.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite);
        var boxes = TopLevel(file);

        var movie = FragmentMovie(file, boxes);
        if (!movie.HasValue || !IsOurs(movie.Value.Movie))
            return false;
        // No fragments after the movie header: nothing to index.
        if (!boxes.Where(b => b.Offset > movie.Value.Box.Offset)
                  .Any(b => b.Type == "moof" ||
                            (b.Type == "free" && FirstChild(file, b) == "mfhd")))
            return false;

        // A file still needs work while any fragment keeps its moof type, while the fragmented
        // movie is still typed moov, or while the file doesn't end in an appended moov. Finish
        // clears the first two only after the new index is on disk.
        return boxes.Any(b => b.Type == "moof") ||
               movie.Value.Box.Type == "moov" || boxes[^1].Type != "moov";
    }

    /// <summary>
    /// Finish as above, returning the duration in seconds (of the longest track).
    /// </summary>
    public static double Finish(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
            FileShare.Read);

        var boxes = TopLevel(file);
        var movie = FragmentMovie(file, boxes) ??
            throw new InvalidDataException("no moov");
        if (!IsOurs(movie.Movie))
            throw new InvalidDataException("not an WeldeRix copy");
        var tracks = Tracks(movie.Movie);

        var fragments = new List<Box>();
        // By default the fragment area runs to the end of the last whole box. A moov found after
        // the fragment movie is an index appended by an earlier run, so it and everything behind
        // it are not fragment data.
        var end = boxes[^1].Offset + boxes[^1].Size;
        foreach (var box in boxes.SkipWhile(b => b.Offset <= movie.Box.Offset))
        {
            if (box.Type == "moov")
            {
                end = box.Offset;
                break;
            }
            if (box.Type == "moof" ||
                (box.Type == "free" && FirstChild(file, box) == "mfhd"))
                fragments.Add(box);
        }

        foreach (var f in fragments)
            Read(file, f, tracks, end);
        if (tracks.All(t => t.Sizes.Count == 0))
            throw new InvalidDataException("no samples");

        // Drop an index an earlier run appended, and anything behind it.
        file.SetLength(end);
        // Chunk offsets beyond 32 bits need a co64 table.
        var large = tracks.Any(t => t.Chunks.Count > 0 && t.Chunks[^1].Offset > uint.MaxValue);
        // The new index is written and flushed before anything is retyped. If this is interrupted,
        // the fragments and the old movie stay readable, and NeedsFinishing still reports the
        // file. The next run then truncates at the partial index and starts over.
        file.Position = end;
        file.Write(Movie(tracks, large));
        file.Flush(flushToDisk: true);
        // Retype each fragment and the old movie to free so only the new index is read, and
        // restamp ftyp to the brands the file now has.
        foreach (var fragment in fragments)
            Retype(file, fragment, "free");
        // Retyping keeps every box's size, so the top-level walk and all sample offsets computed
        // above stay valid.
        Retype(file, movie.Box, "free");
        RebrandFtyp(file, boxes[0]);
        file.Flush(flushToDisk: true);
        // The reported length is the longest track's, in seconds.
        return tracks.Max(t => (double)t.Duration / t.Timescale);
    }

    /// <summary>
    /// Top-level boxes, walking the size fields: a size of 1 reads the 64-bit size behind the
    /// type, a size of 0 runs to the end of the file, and the walk stops at a box that is too
    /// small or reaches past the end of a truncated file.
    /// </summary>
    static List<Box> TopLevel(FileStream file)
    {
        var boxes = new List<Box>();
        var length = file.Length;
        Span<byte> head = stackalloc byte[16];
        for (long at = 0; at + 8 <= length;)
        {
            file.Position = at;
            file.ReadExactly(head[..8]);
            // The 32-bit size is read into a long so that a 64-bit size can replace it below.
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head.Slice(4, 4));
            if (size == 1)
            {
                if (at + 16 > length)
                    break;
                file.ReadExactly(head.Slice(8, 8));
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.Slice(8));
            }
            else if (size == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                size = length - at;
            }
            // The walk stops at a bad or truncated box, so nothing behind it is listed.
            if (size < 8 || at + size > length)
                break;
            boxes.Add(new Box(at, size, type));
            at += size;
        }
        return boxes;
    }

    /// <summary>
    /// The first <c>moov</c> or <c>free</c> box among the first three, under 1 MiB, that starts
    /// with a movie header and holds an <c>mvex</c>, together with its bytes.
    /// </summary>
    static (Box Box, byte[] Movie)? FragmentMovie(FileStream file, List<Box> boxes)
    {
        foreach (var box in boxes.Take(3))
        {
            // Only a small box near the start is read whole. 1 << 20 is 1 MiB.
            if (box.Type is not ("moov" or "free") || box.Size >= 1 << 20 ||
                FirstChild(file, box) != "mvhd")
                continue;
            var movie = ReadBox(file, box);
            if (Child(movie, 8, movie.Length, "mvex").HasValue)
                return (box, movie);
        }
        return null;
    }

    /// <summary>True when a movie box is one this app wrote.</summary>
    static bool IsOurs(byte[] movie) =>
        Encoding.ASCII.GetString(movie).Contains($"{VideoHandlerName}\0", StringComparison.Ordinal);

    /// <summary>The handler name our video track carries.</summary>
    const string VideoHandlerName = "WeldeRix video";

    /// <summary>
    /// The tracks of a movie box that have a timescale and a sample description, found by
    /// walking its sub-boxes.
    /// </summary>
    static List<Track> Tracks(byte[] movie)
    {
        var tracks = new List<Track>();
        foreach (var (trakStart, trakEnd) in
            Children(movie, start: 8, end: movie.Length, "trak"))
        {
            var track = new Track();

            if (Child(movie, trakStart, trakEnd, "tkhd") is (int tk, int tkEnd))
            {
                // The track id follows the version, flags and times; width and height end the box.
                var v1 = movie[tk] == 1;
                // In version 1 the creation and modification times are 64-bit, so the id sits at
                // 20 instead of 12 after the version and flags.
                track.Id = BinaryPrimitives.ReadUInt32BigEndian(movie.AsSpan(tk + (v1 ? 20 : 12)));
                track.Width = BinaryPrimitives.ReadUInt32BigEndian(movie.AsSpan(tkEnd - 8));
                track.Height = BinaryPrimitives.ReadUInt32BigEndian(movie.AsSpan(tkEnd - 4));
            }

            if (Child(movie, trakStart, trakEnd, "mdia") is not (int mdStart, int mdEnd))
                continue;
            if (Child(movie, mdStart, mdEnd, "mdhd") is (int mdh, _))
                track.Timescale = (int)BinaryPrimitives.ReadUInt32BigEndian(
                    movie.AsSpan(mdh + (movie[mdh] == 1 ? 20 : 12)));
            if (Child(movie, mdStart, mdEnd, "hdlr") is (int hd, _))
                track.Handler = Encoding.ASCII.GetString(movie, hd + 8, 4);
            if (Child(movie, mdStart, mdEnd, "minf") is not (int minfStart, int minfEnd))
                continue;
            if (Child(movie, minfStart, minfEnd, "stbl") is not (int stbl, int stblEnd))
                continue;
            if (Child(movie, stbl, stblEnd, "stsd") is (int stsd, int stsdEnd))
                track.SampleDescription = movie[(stsd - 8)..stsdEnd];

            // A track without a timescale or sample description can't be indexed, and its
            // fragments' samples are skipped in Read.
            if (track.Timescale > 0 && track.SampleDescription.Length > 0)
                tracks.Add(track);
        }
        return tracks;
    }

    /// <summary>
    /// Adds one fragment's samples to their tracks, one chunk per run, with the data offset based
    /// at <paramref name="fragment"/>'s offset unless the tfhd gives an explicit base. Runs that
    /// reach past <paramref name="end"/> are dropped, and samples of tracks that are not ours are
    /// skipped.
    /// </summary>
    static void Read(FileStream file, Box fragment, List<Track> tracks, long end)
    {
        var data = ReadBox(file, fragment);
        foreach (var (traf, trafEnd) in
            Children(data, start: 8, end: data.Length, "traf"))
        {
            if (Child(data, traf, trafEnd, "tfhd") is not (int tfhd, _))
                continue;
            var flags = ReadFlags(data, tfhd);
            var id = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(tfhd + 4));
            if (tracks.FirstOrDefault(t => t.Id == id) is not { } track)
                continue;

            int at = tfhd + 8;
            // Without an explicit base, run data offsets count from the start of the fragment's
            // own box, which keeps its offset after being retyped to free.
            long basePos = fragment.Offset;
            // The tfhd optional fields follow the track id in flag order: base data offset (0x1),
            // sample description index (0x2, skipped), then the default duration (0x8), size
            // (0x10) and flags (0x20).
            if ((flags & 0x1) != 0) { basePos = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at)); at += 8; }
            if ((flags & 0x2) != 0) at += 4;
            uint defDuration = 0, defSize = 0, defFlags = 0;
            if ((flags & 0x8) != 0) { defDuration = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)); at += 4; }
            if ((flags & 0x10) != 0) { defSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)); at += 4; }
            if ((flags & 0x20) != 0) defFlags = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));

            // A run without a data offset follows the previous run's data, the first run the base.
            long next = basePos;
            foreach (var (run, _) in
                Children(data, start: traf, end: trafEnd, "trun"))
            {
                uint runFlags = ReadFlags(data, run);
                // Composition offsets would need a ctts table, which Movie doesn't write, so such
                // runs are refused rather than indexed with wrong timing.
                if ((runFlags & 0x800) != 0)
                    throw new NotSupportedException("composition offsets");

                int count = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(run + 4));
                int pos = run + 8;
                long samplePos = next;
                if ((runFlags & 0x1) != 0)
                {
                    // The data offset is signed and relative to the base, so it can point before
                    // the fragment. A negative absolute position drops the run below.
                    samplePos = basePos + BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
                    pos += 4;
                }
                uint? firstFlags = null;
                if ((runFlags & 0x4) != 0)
                {
                    firstFlags = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
                    pos += 4;
                }

                var sizes = new int[count];
                var durations = new uint[count];
                var syncs = new bool[count];
                long runBytes = 0;
                for (int i = 0; i < count; i++)
                {
                    uint sampleFlags = defFlags;
                    // The first-sample flags replace the default for sample 0 only. Per-sample
                    // flags (0x400) override both.
                    if (i == 0 && firstFlags is { } f0)
                        sampleFlags = f0;
                    uint duration = defDuration;
                    if ((runFlags & 0x100) != 0) { duration = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos)); pos += 4; }
                    uint size = defSize;
                    if ((runFlags & 0x200) != 0) { size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos)); pos += 4; }
                    if ((runFlags & 0x400) != 0) { sampleFlags = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos)); pos += 4; }

                    sizes[i] = (int)size;
                    durations[i] = duration;
                    // A video sample is sync unless its non-sync flag is set; audio always is.
                    syncs[i] = track.Handler != "vide" ||
                        (sampleFlags & 0x1_0000) == 0;
                    runBytes += size;
                }
                next = samplePos + runBytes;

                // Runs cut off at the end add nothing.
                if (count == 0 || samplePos < 0 || samplePos + runBytes > end)
                    continue;
                for (int i = 0; i < count; i++)
                {
                    track.Sizes.Add(sizes[i]);
                    track.Durations.Add(durations[i]);
                    track.Duration += durations[i];
                    if (syncs[i] && track.Handler == "vide")
                        track.Sync.Add((uint)track.Sizes.Count);
                }
                track.Chunks.Add((samplePos, count));
            }
        }
    }

    static uint ReadFlags(byte[] data, int fullBox) =>
        BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(fullBox)) & 0xFFFFFF;

    static byte[] ReadBox(FileStream file, Box box)
    {
        var data = new byte[box.Size];
        file.Position = box.Offset;
        file.ReadExactly(data);
        return data;
    }

    /// <summary>A box's first child's fourcc, for telling our index boxes apart.</summary>
    static string? FirstChild(FileStream file, Box box)
    {
        if (box.Size < 16)
            return null;
        Span<byte> head = stackalloc byte[4];
        // For a box with a 32-bit size, the first child's type lies 8 bytes into the box, after
        // the child's own size field.
        file.Position = box.Offset + 12;
        file.ReadExactly(head);
        return Encoding.ASCII.GetString(head);
    }

    /// <summary>Walks the boxes of a container: (content start,
    /// box end) for every direct child of the given type.</summary>
    static IEnumerable<(int Start, int End)> Children(byte[] data,
        int start, int end, string type)
    {
        for (int at = start; at + 8 <= end;)
        {
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            if (size < 8 || at + size > end)
                yield break;
            if (Encoding.ASCII.GetString(data, at + 4, 4) == type)
                yield return (at + 8, at + size);
            at += size;
        }
    }

    static (int Start, int End)? Child(byte[] data,
        int start, int end, string type)
    {
        foreach (var child in Children(data, start, end, type))
            return child;
        return null;
    }

    /// <summary>
    /// The regular movie box: a movie header sized to the longest track and, for every track with
    /// samples, its header, handler and sample tables. Sample descriptions are copied as-is from
    /// the fragmented movie; chunk offsets are 64-bit when <paramref name="large"/> is set.
    /// </summary>
    static byte[] Movie(List<Track> tracks, bool large)
    {
        // Track time converted to milliseconds: 900000 units at timescale 90000 give 10000.
        long Scaled(Track t) => t.Duration * MovieTimescale / t.Timescale;

        var boxes = new Mp4FragmentWriter.Boxes();
        // Zero creation and modification times, the timescale, the duration of the longest track,
        // unity rate and volume, reserved space, the identity matrix, pre-defined zeroes and the
        // next track id.
        boxes.Begin("moov");
        boxes.Begin("mvhd", 0, 0);
        boxes.U32(0); boxes.U32(0);
        boxes.U32(MovieTimescale);
        // The movie duration is the longest track's, so a shorter audio track doesn't cut the
        // video.
        boxes.U32((uint)tracks.Max(Scaled));
        boxes.U32(0x0001_0000);
        boxes.U16(0x0100);
        boxes.Zeros(10);
        Mp4FragmentWriter.Matrix(boxes);
        boxes.Zeros(24);
        // The next track id must exceed every id in use.
        boxes.U32(tracks.Max(t => t.Id) + 1);
        boxes.End();

        foreach (var track in tracks.Where(t => t.Sizes.Count > 0))
        {
            bool video = track.Handler == "vide";
            boxes.Begin("trak");
            // Enabled, in movie and in preview; audio gets alternate group 1 and unity volume,
            // video the identity matrix and the size from the fragmented header.
            boxes.Begin("tkhd", 0, 0x7);
            boxes.U32(0); boxes.U32(0); boxes.U32(track.Id); boxes.U32(0);
            boxes.U32((uint)Scaled(track));
            boxes.Zeros(8);
            boxes.U16(0);
            // Audio goes into alternate group 1 and gets unity volume. Video keeps group 0 and
            // zero volume.
            boxes.U16((ushort)(video ? 0 : 1));
            boxes.U16(video ? (ushort)0 : (ushort)0x0100);
            boxes.U16(0);
            Mp4FragmentWriter.Matrix(boxes);
            boxes.U32(track.Width);
            boxes.U32(track.Height);
            boxes.End();

            boxes.Begin("mdia");
            // Version 0 only holds a 32-bit duration, a longer recording widens it like co64 does
            // the offsets.
            bool wide = track.Duration > uint.MaxValue;
            // Version 1 widens the times to 64 bits, and with them the duration.
            boxes.Begin("mdhd", (byte)(wide ? 1 : 0), 0);
            if (wide)
            {
                boxes.U64(0); boxes.U64(0); boxes.U32((uint)track.Timescale);
                boxes.U64((ulong)track.Duration);
            }
            else
            {
                boxes.U32(0); boxes.U32(0); boxes.U32((uint)track.Timescale);
                boxes.U32((uint)track.Duration);
            }
            // 0x55C4 is the packed language code "und".
            boxes.U16(0x55C4); boxes.U16(0);
            boxes.End();
            boxes.Begin("hdlr", 0, 0);
            boxes.U32(0);
            boxes.Text(track.Handler);
            boxes.Zeros(12);
            boxes.Bytes(Encoding.ASCII.GetBytes((video ? "WeldeRix video" : "WeldeRix audio") + "\0"));
            boxes.End();

            boxes.Begin("minf");
            if (video)
            {
                boxes.Begin("vmhd", 0, 0x1);
                boxes.Zeros(8);
            }
            else
            {
                boxes.Begin("smhd", 0, 0);
                boxes.U32(0);
            }
            boxes.End();
            Mp4FragmentWriter.DataInformation(boxes);

            boxes.Begin("stbl");
            boxes.Bytes(track.SampleDescription);
            TimeToSample(boxes, track.Durations);
            if (video) // audio frames are all sync
            {
                boxes.Begin("stss", 0, 0);
                boxes.U32((uint)track.Sync.Count);
                foreach (var sample in track.Sync) boxes.U32(sample);
                boxes.End();
            }
            SampleToChunk(boxes, track.Chunks);
            boxes.Begin("stsz", 0, 0);
            boxes.U32(0); boxes.U32((uint)track.Sizes.Count);
            foreach (int size in track.Sizes) boxes.U32((uint)size);
            boxes.End();
            boxes.Begin(large ? "co64" : "stco", 0, 0);
            boxes.U32((uint)track.Chunks.Count);
            foreach (var (offset, _) in track.Chunks)
                if (large) boxes.U64((ulong)offset);
                else boxes.U32((uint)offset);
            boxes.End();
            boxes.End(); // stbl
            boxes.End(); // minf
            boxes.End(); // mdia
            boxes.End(); // trak
        }
        boxes.End(); // moov
        return boxes.ToArray();
    }

    /// <summary>Run-length encoded sample durations: consecutive samples with the same
    /// duration share one entry.</summary>
    static void TimeToSample(Mp4FragmentWriter.Boxes boxes, List<uint> durations)
    {
        var runs = new List<(uint Count, uint Delta)>();
        foreach (uint delta in durations)
        {
            if (runs.Count > 0 && runs[^1].Delta == delta)
                runs[^1] = (runs[^1].Count + 1, delta);
            else
                runs.Add((1, delta));
        }
        boxes.Begin("stts", 0, 0);
        boxes.U32((uint)runs.Count);
        foreach (var (count, delta) in runs) { boxes.U32(count); boxes.U32(delta); }
        boxes.End();
    }

    static void SampleToChunk(Mp4FragmentWriter.Boxes boxes, List<(long Offset, int Samples)> chunks)
    {
        var runs = new List<(uint FirstChunk, uint Samples)>();
        for (int i = 0; i < chunks.Count; i++)
            if (runs.Count == 0 || runs[^1].Samples != chunks[i].Samples)
                runs.Add(((uint)(i + 1), (uint)chunks[i].Samples));
        boxes.Begin("stsc", 0, 0);
        boxes.U32((uint)runs.Count);
        foreach (var (first, samples) in runs)
        {
            boxes.U32(first);
            boxes.U32(samples);
            // Every chunk uses the first and only sample description.
            boxes.U32(1);
        }
        boxes.End();
    }

    /// <summary>
    /// Overwrites a box's type in place, leaving its size and contents untouched.
    /// </summary>
    static void Retype(FileStream file, Box box, string type)
    {
        file.Position = box.Offset + 4;
        file.Write(Encoding.ASCII.GetBytes(type));
    }

    /// <summary>
    /// For a 32-byte <c>ftyp</c> with major brand <c>iso5</c>, stamps <c>isom</c> as the major
    /// brand and <c>isom</c>, <c>iso2</c> and <c>mp41</c> as the first three compatible brands;
    /// anything else is left untouched.
    /// </summary>
    static void RebrandFtyp(FileStream file, Box ftyp)
    {
        // Only a 32-byte ftyp whose major brand, at bytes 8 to 11, is iso5 is rebranded.
        if (ftyp.Type != "ftyp" || ftyp.Size != 32 || ReadBox(file, ftyp) is not
            [_, _, _, _, _, _, _, _, (byte)'i', (byte)'s', (byte)'o', (byte)'5', ..])
            return;

        file.Position = ftyp.Offset + 8;
        file.Write("isom"u8);
        file.Position = ftyp.Offset + 16;
        // Compatible brands start after the minor version at 16. The fourth brand of the 32-byte
        // box is left as it was.
        file.Write("isomiso2mp41"u8);
    }

    readonly record struct Box(long Offset, long Size, string Type);

    sealed class Track
    {
        public uint Id;
        public int Timescale;
        public uint Width, Height;
        public long Duration;
        public string Handler = "";
        public byte[] SampleDescription = [];
        public readonly List<int> Sizes = [];
        public readonly List<uint> Durations = [];
        public readonly List<uint> Sync = [];
        public readonly List<(long Offset, int Samples)> Chunks = [];
    }
}
