using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace WeldeRix.Tests;

/// <summary>Debian's ffmpeg and ffprobe as test peers: they make the input and check what the code wrote.</summary>
static class Ffmpeg
{
    public static Process Start(string tool, string arguments)
    {
        var info = new ProcessStartInfo(tool, "-hide_banner -loglevel error " + arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        return Process.Start(info)!;
    }

    /// <summary>Runs a tool to its end, bounded in time, and returns what it printed.</summary>
    public static string Run(string tool, string arguments, int seconds = 60)
    {
        using var process = Start(tool, arguments);
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(seconds * 1000))
        {
            process.Kill(true);
            throw new TimeoutException($"{tool} {arguments} did not end");
        }
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} {arguments} failed: {errors.Result}");
        return output.Result;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A test picture encoded with libx264 or libx265, as Annex B access units, each starting with its delimiter.</summary>
    public static List<byte[]> AccessUnits(VideoCodec codec, int width, int height, int frames)
    {
        var file = Path.GetTempFileName();
        try
        {
            var (encoder, format, filter) = codec == VideoCodec.H264
                ? ("libx264 -bf 0", "h264", "h264_metadata=aud=insert")
                : ("libx265 -x265-params bframes=0:log-level=error", "hevc", "hevc_metadata=aud=insert");
            Run("ffmpeg", $"-y -f lavfi -i testsrc=size={width}x{height}:rate=30 -frames:v {frames} -pix_fmt yuv420p -g 15 -c:v {encoder} -bsf:v {filter} -f {format} {file}");
            var data = File.ReadAllBytes(file);
            var starts = new List<int>();
            for (int i = 0; i + 4 < data.Length; i++)
            {
                if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
                int type = codec == VideoCodec.H264 ? data[i + 3] & 0x1F : (data[i + 3] >> 1) & 0x3F;
                if (type == (codec == VideoCodec.H264 ? 9 : 35)) starts.Add(i > 0 && data[i - 1] == 0 ? i - 1 : i);
            }
            starts.Add(data.Length);
            return [.. starts.Zip(starts.Skip(1), (from, to) => data[from..to])];
        }
        finally { File.Delete(file); }
    }

    /// <summary>A tone encoded as AAC-LC at 48 kHz stereo: the raw frames, their ADTS headers stripped.</summary>
    public static List<byte[]> AacFrames(int frames)
    {
        var file = Path.GetTempFileName();
        try
        {
            Run("ffmpeg", $"-y -f lavfi -i sine=frequency=440:sample_rate=48000 -ac 2 -frames:a {frames} -c:a aac -b:a 128k -f adts {file}");
            var data = File.ReadAllBytes(file);
            var result = new List<byte[]>();
            for (int at = 0; at + 7 <= data.Length;)
            {
                int length = ((data[at + 3] & 3) << 11) | (data[at + 4] << 3) | (data[at + 5] >> 5);
                int header = (data[at + 1] & 1) == 1 ? 7 : 9;
                result.Add(data[(at + header)..(at + length)]);
                at += length;
            }
            return result;
        }
        finally { File.Delete(file); }
    }

    /// <summary>ffprobe's view of a file: its streams with their decoded frame counts, and its format.</summary>
    public static JsonElement Probe(string file) =>
        JsonDocument.Parse(Run("ffprobe", $"-count_frames -show_streams -show_format -of json {file}")).RootElement;
}
