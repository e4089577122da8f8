/*
 * Sends raw video pictures to a hardware encoder session whose Encoded event, under the gate,
 * collects parameter sets and opens the fragment writer at the first usable keyframe. Audio chunks
 * arrive separately with their absolute output frame, wait in a short ring, and once the writer
 * exists are aligned to the first picture's time, converted to 16-bit PCM, AAC-encoded in
 * 1024-frame blocks and written. The first error is latched and stops further writing. Finish
 * stops the encoder, closes the writer, indexes the file and renames it from .part.mp4 to .mp4. A
 * static set of part paths keeps the background leftover pass away from files still being written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeRix;

// Writes a copy of what is aired to the owner's videos folder while the stream runs:
// H.265 (or H.264 where the machine has no HEVC encoder) and AAC, muxed as fragmented
// MP4. If WeldeRix dies before the finishing pass, WeldeRix finishes it on the next start.
sealed class LocalRecorder : IDisposable
{
    // WeldeRix never records onto a nearly full drive: the event out there comes first.
    const long MinimumFreeBytes = 3_000_000_000;
    /// <summary>
    /// Used both by the AAC encoder and in the writer's audio header, so the two agree.
    /// </summary>
    const int AudioBitrate = 192_000;

    /// <summary>
    /// Part paths in progress across all instances, locked on the set itself; compared
    /// case-insensitively against directory listings in the leftover pass.
    /// </summary>
    static readonly HashSet<string> Recording = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes encoder callbacks, audio pushes and Finish, which all touch the writer and the
    /// fields below.
    /// </summary>
    readonly object gate = new();
    readonly EncoderSession encoder;
    readonly AacEncoder aac = new(48000, 2, AudioBitrate);
    // The last few seconds of audio chunks by their first frame, oldest first.
    readonly List<(long At, float[] Stereo)> ring = [];
    readonly int width, height;
    /// <summary>
    /// One AAC frame of 1024 stereo samples; pcmFill counts frames collected so far and survives
    /// across chunks.
    /// </summary>
    readonly short[] pcm = new short[1024 * 2];

    Mp4FragmentWriter? writer;
    byte[]? vps, sps, pps;
    /// <summary>
    /// Seconds of the first written picture; NaN until the writer opens.
    /// </summary>
    double start = double.NaN;
    double? anchor;
    /// <summary>
    /// Absolute output frame of the next sample to encode; MaxValue means not yet aligned to the
    /// video start.
    /// </summary>
    long audioNext = long.MaxValue;
    int pcmFill;
    long droppedVideo;
    bool finishing;
    string? failure, result;

    public string FilePath { get; }
    public string PartPath { get; }
    public string FileName => Path.GetFileName(FilePath);

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "WeldeRix");

    LocalRecorder(string path, EncoderSession encoder, int width, int height)
    {
        FilePath = path;
        // Replaces the trailing ".mp4", so "a.mp4" becomes "a.part.mp4".
        PartPath = path[..^4] + ".part.mp4";
        lock (Recording) Recording.Add(PartPath);
        this.encoder = encoder;
        this.width = width;
        this.height = height;
        encoder.Encoded += OnEncoded;
        // Only the first failure is kept; later ones are ignored.
        encoder.Failed += reason => { lock (gate) failure ??= reason; };
    }

    public static async Task<(LocalRecorder? Recorder, string? Error)> StartAsync(
        string title, VideoCodec codec, int width, int height)
    {
        var folder = Folder;
        try
        {
            Directory.CreateDirectory(folder);
            if (new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace < MinimumFreeBytes)
                return (null, "Not recording a copy on this PC: less than 3 GB of free space.");

            // HEVC gets 10 or 6 Mbps, H.264 16 or 10 Mbps, the higher value for heights of 1080
            // and above.
            var h264Bitrate = height >= 1080 ? 16_000_000 : 10_000_000;
            var bitrate = codec == VideoCodec.Hevc ? height >= 1080 ? 10_000_000 : 6_000_000 : h264Bitrate;
            EncoderSession session;
            try
            {
                session = await EncoderSession.StartAsync(codec, width, height, 30, bitrate, codec == VideoCodec.H264);
            }
            catch (NotSupportedException) when (codec == VideoCodec.Hevc)
            {
                // An HEVC encoder that isn't supported falls back to H.264 at the H.264 bitrate;
                // other errors go to the outer catch.
                session = await EncoderSession.StartAsync(VideoCodec.H264, width, height, 30, h264Bitrate, true);
            }
            var path = Path.Combine(folder, $"{SafeTitle(title)} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.mp4");
            Log.Info($"Recording a copy: {Path.GetFileName(path)} ({session.Codec}, {session.Bitrate / 1_000_000} Mbps)");
            try
            {
                return (await Task.Run(() => new LocalRecorder(path, session, width, height)), null);
            }
            catch
            {
                // The session would otherwise stay open with no recorder to finish it.
                session.Dispose();
                throw;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't start the local copy: " + ex.Message);
            return (null, "Couldn't record a copy on this PC: " + ex.Message);
        }
    }

    public static string SafeTitle(string title)
    {
        // Characters not allowed in file names, and control characters, become hyphens; an empty
        // result falls back to "WeldeRix".
        var name = new string([.. title.Select(c => "/:\\?%*|\"<>".Contains(c) || char.IsControl(c) ? '-' : c)]).Trim();
        // Trimmed, cut to 80 characters and trimmed again; a title that is all spaces becomes
        // "WeldeRix".
        return (name.Length > 80 ? name[..80].Trim() : name) is { Length: > 0 } sane ? sane : "WeldeRix";
    }

    public void Video(byte[] nv12, double time)
    {
        // Runs outside the gate, so refused pictures are counted with Interlocked.
        if (!encoder.Encode(nv12, (long)Math.Round(time * MF.ReferenceTimePerSecond))) Interlocked.Increment(ref droppedVideo);
    }

    public void Audio(double audioAnchor, long first, float[] stereo)
    {
        lock (gate)
        {
            if (finishing || failure != null) return;
            anchor = audioAnchor;
            ring.Add((first, stereo));
            // Drops chunks that end more than 3 s (144000 frames) before the newest one starts, so
            // audio that precedes the first keyframe is still there when the writer opens.
            ring.RemoveAll(chunk => chunk.At + chunk.Stereo.Length / 2 < first - 48000 * 3);
            // Does nothing until the writer exists.
            Guard(FeedAudio);
        }
    }

    void OnEncoded(EncodedVideo picture)
    {
        lock (gate)
        {
            if (failure != null) return;
            Guard(() => Add(picture));
        }
    }

    void Add(EncodedVideo picture)
    {
        // Parameter sets are kept from any picture, so a keyframe can use ones sent earlier: types
        // 7 and 8 are H.264 SPS and PPS, 32 to 34 are HEVC VPS, SPS and PPS.
        var nals = NalUnits.Split(picture.AnnexB, picture.AnnexB.Length);
        var keyframe = false;
        foreach (var nal in nals)
        {
            var type = NalUnits.Type(encoder.Codec, nal);
            if (encoder.Codec == VideoCodec.H264)
            {
                if (type == 7) sps = nal.ToArray();
                else if (type == 8) pps = nal.ToArray();
            }
            else
            {
                if (type == 32) vps = nal.ToArray();
                else if (type == 33) sps = nal.ToArray();
                else if (type == 34) pps = nal.ToArray();
            }
            keyframe |= NalUnits.IsKeyframe(encoder.Codec, type);
        }

        if (writer == null)
        {
            // The file starts at the first keyframe whose parameter sets have been seen.
            if (!keyframe || sps == null || pps == null || (encoder.Codec == VideoCodec.Hevc && vps == null)) return;
            var config = encoder.Codec == VideoCodec.H264
                ? NalUnits.AvcConfiguration(sps, pps)
                : NalUnits.HevcConfiguration(vps!, sps, pps);
            writer = new Mp4FragmentWriter(PartPath, encoder.Codec, width, height, config,
                aac.AudioSpecificConfig, AudioBitrate);
            start = picture.Time / MF.ReferenceTimePerSecond;
            // Writes the audio already waiting in the ring up to this point.
            FeedAudio();
        }
        var lengthPrefixed = NalUnits.LengthPrefixed(encoder.Codec, nals);
        if (lengthPrefixed.Length > 0) writer.AddVideo(lengthPrefixed, picture.Time, keyframe);
    }

    void FeedAudio()
    {
        if (writer == null || anchor is not double audioAnchor) return;
        // Anchor is the time of output frame 0, so start 12.5 s and anchor 10 s give frame 120000
        // as the first one encoded.
        if (audioNext == long.MaxValue) audioNext = (long)Math.Round((start - audioAnchor) * 48000);
        foreach (var (at, stereo) in ring)
        {
            var frames = stereo.Length / 2;
            // Chunks already fully encoded are skipped.
            if (at + frames <= audioNext) continue;
            // Begins partway into a chunk that straddles audioNext; a gap before a later chunk is
            // skipped, not filled with silence.
            for (var i = (int)Math.Max(0, audioNext - at); i < frames; i++)
            {
                // Float samples scale to 16-bit with clamping, so 1.2 becomes 32767.
                pcm[pcmFill * 2] = (short)Math.Clamp(stereo[i * 2] * 32767f, short.MinValue, short.MaxValue);
                pcm[pcmFill * 2 + 1] = (short)Math.Clamp(stereo[i * 2 + 1] * 32767f, short.MinValue, short.MaxValue);
                if (++pcmFill == 1024)
                {
                    pcmFill = 0;
                    foreach (var packet in aac.Encode(pcm)) writer.AddAudio(packet);
                }
            }
            audioNext = at + frames;
        }
    }

    void Guard(Action step)
    {
        // Always called under the gate; any exception latches failure, which blocks later audio
        // and video.
        try { step(); }
        catch (Exception error) { failure = error.Message; Log.Warn("The local copy stopped: " + error.Message); }
    }

    public string? Finish()
    {
        lock (gate)
        {
            // A second call, such as Dispose after Finish, returns the first call's result.
            if (finishing) return result;
            finishing = true;
        }
        // The encoder stops before the writer is closed below.
        encoder.Dispose();
        long kept;
        bool indexed;
        lock (gate)
        {
            try { writer?.Dispose(); }
            catch (Exception error) { failure ??= error.Message; }
            aac.Dispose();
            kept = writer?.BytesWritten ?? 0;
            indexed = writer != null;
        }
        if (indexed) Index();
        lock (Recording) Recording.Remove(PartPath);
        Log.Info($"Recording {(failure == null && indexed ? "saved" : "failed")}: {FileName} {kept / 1048576.0:0.0} MB, dropped={Interlocked.Read(ref droppedVideo)}");
        // Null means saved; without a writer no keyframe ever arrived, which is reported as a
        // failure.
        return result = failure ?? (indexed ? null : "no video was recorded");
    }

    void Index()
    {
        var timer = Stopwatch.StartNew();
        try
        {
            var duration = Mp4Finalizer.Finish(PartPath);
            Log.Info($"Recording indexed: {duration:0.0} s of video in {timer.ElapsedMilliseconds} ms");
        }
        catch (Exception error)
        {
            Log.Warn("The copy couldn't be indexed (" + error.Message + "); WeldeRix tries again when it next starts");
        }
        // The rename happens even when indexing failed; the leftover pass checks every .mp4 with
        // NeedsFinishing, so the index is tried again.
        try { File.Move(PartPath, FilePath); }
        catch (Exception error) { Log.Warn("Couldn't rename the copy: " + error.Message); }
    }

    // A .part.mp4 left by a crash or a forced kill is still a usable fragmented file.
    // Five seconds after this is called, WeldeRix gives each such file that is not being
    // recorded an index and its real name.
    public static void FinishLeftoversInBackground() => _ = Task.Run(async () =>
    {
        await Task.Delay(5000);
        if (!Directory.Exists(Folder)) return;
        foreach (var path in Directory.GetFiles(Folder, "*.mp4"))
        {
            try
            {
                lock (Recording) if (Recording.Contains(path)) continue;
                // Files written within the last 30 seconds are left alone, as are ones that don't
                // need finishing.
                if (File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddSeconds(-30) || !Mp4Finalizer.NeedsFinishing(path)) continue;
                var duration = Mp4Finalizer.Finish(path);
                // "a.part.mp4" becomes "a.mp4", or "a (2).mp4", "a (3).mp4" when that name is
                // taken.
                var done = path.EndsWith(".part.mp4", StringComparison.OrdinalIgnoreCase) ? path[..^9] + ".mp4" : path;
                for (var n = 2; File.Exists(done) && done != path; n++) done = $"{path[..^9]} ({n}).mp4";
                if (done != path) File.Move(path, done);
                Log.Info($"Indexed a saved copy: {Path.GetFileName(done)} ({duration:0} s)");
            }
            catch (Exception error) { Log.Warn($"Couldn't index {Path.GetFileName(path)}: {error.Message}"); }
        }
    });

    public void Dispose() => Finish();
}
