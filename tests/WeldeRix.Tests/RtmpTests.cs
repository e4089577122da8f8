/*
 * Tests the RTMP publish path and its pieces. One end-to-end test streams synthetic H.264 and AAC
 * through RtmpPublishSession into an ffmpeg RTMP listener, then probes the FLV file it writes. A
 * scripted in-process TCP server checks the session's chunk parsing and its rejection handling.
 * The rest cover AMF0 round-trips and when VideoPackager emits sequence headers. Receive, Chunks
 * and UInt32 are the scripted server's hand-rolled RTMP framing.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WeldeRix.Tests;

public class RtmpTests
{
    [Fact]
    public async Task PublishReachesAnRtmpServerIntact()
    {
        var units = Ffmpeg.AccessUnits(VideoCodec.H264, 640, 360, 30);
        var aac = Ffmpeg.AacFrames(47);
        int port = Ffmpeg.FreePort();
        var file = Path.Combine(Path.GetTempPath(), $"welderix-rtmp-{port}.flv");
        // ffmpeg waits for one publisher, copies the streams without re-encoding into the FLV
        // file, and exits when the publisher disconnects.
        using var server = Ffmpeg.Start("ffmpeg", $"-y -listen 1 -i rtmp://127.0.0.1:{port}/live/key -c copy {file}");
        try
        {
            var metadata = new StreamMetadata(VideoCodec.H264, 640, 360, 30, 500, 128, 48000, 2);
            RtmpPublishSession? session = null;
            // The listener takes a moment to open its port.
            for (var watch = Stopwatch.StartNew(); session == null; await Task.Delay(100))
            {
                // Connection refusals are retried every 100 ms for up to 10 seconds. After that,
                // the exception filter no longer matches and the SocketException fails the test.
                try { session = await RtmpPublishSession.StartAsync($"rtmp://127.0.0.1:{port}/live", "key", metadata, CancellationToken.None); }
                catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(10)) { }
            }
            // The AAC sequence header goes first so the server knows the audio config before the
            // first raw frame.
            session.Enqueue(new FlvTag(8, 0, Flv.AacSequenceHeader(Flv.AudioSpecificConfig(48000, 2)), false, true));
            var packager = new VideoPackager(VideoCodec.H264);
            int sent = 0;
            for (int i = 0; i < units.Count; i++)
            {
                // The video timestamp is in milliseconds at 30 fps: frame 1 is at 33 ms and frame
                // 2 at 66 ms.
                uint time = (uint)(i * 1000 / 30);
                // Each AAC frame holds 1024 samples at 48 kHz, about 21.3 ms. Every audio frame
                // stamped at or before the current video time is sent first, so tags go out in
                // timestamp order. At time 33, frames 0 (0 ms) and 1 (21 ms) go out, and frame 2
                // (42 ms) waits. 47 frames cover about one second, matching the 30 video frames.
                for (; sent < aac.Count && sent * 1024 * 1000 / 48000 <= time; sent++)
                    session.Enqueue(new FlvTag(8, (uint)(sent * 1024 * 1000 / 48000), Flv.AacFrame(aac[sent])));
                // The presentation time is i/30 seconds in units of 10^-7 s.
                foreach (var tag in packager.Package(new EncodedVideo(units[i], i * 10_000_000L / 30), time))
                    session.Enqueue(tag);
            }
            await session.StopAsync(TimeSpan.FromSeconds(5));
            Assert.True(server.WaitForExit(15_000), "the RTMP server did not finish");

            var streams = Ffmpeg.Probe(file).GetProperty("streams").EnumerateArray().ToList();
            var video = streams.Single(s => s.GetProperty("codec_type").GetString() == "video");
            var audio = streams.Single(s => s.GetProperty("codec_type").GetString() == "audio");
            Assert.Equal(("h264", 640, 360, "30"), (video.GetProperty("codec_name").GetString(), video.GetProperty("width").GetInt32(),
                video.GetProperty("height").GetInt32(), video.GetProperty("nb_read_frames").GetString()));
            Assert.Equal(("aac", "48000", 2), (audio.GetProperty("codec_name").GetString(),
                audio.GetProperty("sample_rate").GetString(), audio.GetProperty("channels").GetInt32()));
        }
        finally
        {
            // Kills the whole ffmpeg process tree if it is still running, for example after a
            // failed assert, so the port and output file are released.
            if (!server.HasExited) server.Kill(true);
            File.Delete(file);
        }
    }

    /// <summary>A scripted ingest: it sends its replies with extended timestamps, in 16-byte chunks, a ping
    /// interleaved with the connect reply and a 100-byte acknowledgement window, then refuses the publish
    /// or drops the connection.</summary>
    [Theory]
    [InlineData(true, "NetStream.Publish.BadName")]
    [InlineData(false, "NetStream.Publish.Rejected (connection closed)")]
    public async Task RefusedOrCutOffPublishEndsStartWithRejection(bool refuse, string code)
    {
        // Port 0 lets the OS pick a free port. The test reads it back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var types = new List<byte>();
        byte[]? pong = null;
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            // Handshake: reads C0 and C1 (1 + 1536 bytes), answers with S0 version 3 plus zeroed
            // S1 and S2, then reads C2.
            stream.ReadExactly(new byte[1537]);
            var s0s1s2 = new byte[1 + 2 * 1536];
            s0s1s2[0] = 3;
            stream.Write(s0s1s2);
            stream.ReadExactly(new byte[1536]);
            Receive(stream, types, ref pong);

            // The connect reply is sent in 16-byte chunks. Its first chunk is 32 bytes on the
            // wire: a 12-byte header, 4 bytes of extended timestamp and 16 bytes of payload.
            var reply = Chunks(3, 20, Amf0.Encode("_result", 1.0, null, null), 16);
            // Window Acknowledgement Size 100 and Set Chunk Size 16 go first, so the client reads
            // the following chunks at 16 bytes. Splitting reply at 32 puts a ping request (user
            // control event 6) between the connect reply's first and second chunks.
            stream.Write([.. Chunks(2, 5, UInt32(100), 128), .. Chunks(2, 1, UInt32(16), 128), .. reply[..32],
                .. Chunks(2, 4, [0, 6, 0x12, 0x34, 0x56, 0x78], 16), .. reply[32..]]);
            Receive(stream, types, ref pong);
            // The second command's reply carries stream id 1.0.
            stream.Write(Chunks(3, 20, Amf0.Encode("_result", 2.0, null, 1.0), 16));
            Receive(stream, types, ref pong);
            // Without a refusal, returning disposes the client, so the client sees the connection
            // close while it waits for the publish answer.
            if (!refuse) return;
            stream.Write(Chunks(5, 20, Amf0.Encode("onStatus", 0.0, null,
                new Dictionary<string, object?> { ["level"] = "error", ["code"] = code }), 16));
            // Stays open until the client hangs up, so the refusal isn't lost to a reset.
            try { while (stream.Read(new byte[256]) > 0) { } } catch (IOException) { }
        });

        var metadata = new StreamMetadata(VideoCodec.H264, 320, 240, 30, 500, 128, 48000, 2);
        var start = RtmpPublishSession.StartAsync($"rtmp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/live", "key",
            metadata, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        var rejected = await Assert.ThrowsAsync<RtmpRejectedException>(() => start);
        Assert.Equal(code, rejected.Code);
        await server.WaitAsync(TimeSpan.FromSeconds(5));
        // Set Chunk Size first, then an acknowledgement and the ping's answer before createStream.
        Assert.Equal(1, types[0]);
        Assert.Contains((byte)3, types);
        // The pong must be user control event 7 and echo the four timestamp bytes of the ping.
        Assert.Equal([0, 7, 0x12, 0x34, 0x56, 0x78], pong);
    }

    /// <summary>Reads the client's messages up to its next command. The client's messages are short enough
    /// to fit one chunk after it announced its chunk size.</summary>
    private static void Receive(Stream stream, List<byte> types, ref byte[]? pong)
    {
        // Accepts only type-0 chunk headers with no extended timestamp and a single chunk per
        // message. Any other framing from the client fails the assert or misreads the stream.
        while (true)
        {
            var header = new byte[12];
            stream.ReadExactly(header);
            Assert.Equal(0, header[0] >> 6);
            // The message length is the 24-bit big-endian field in bytes 4 to 6. The type id is
            // byte 7.
            var payload = new byte[header[4] << 16 | header[5] << 8 | header[6]];
            stream.ReadExactly(payload);
            types.Add(header[7]);
            if (header[7] == 4) pong = payload;
            if (header[7] == 20) return;
        }
    }

    /// <summary>One message as the server sends it: every chunk header carries an extended timestamp.</summary>
    private static byte[] Chunks(int chunkStream, byte type, byte[] payload, int size)
    {
        var data = new List<byte>();
        // The offset == 0 condition makes an empty payload still produce one header.
        for (int offset = 0; offset == 0 || offset < payload.Length; offset += size)
        {
            // Type-0 header: the 0xFFFFFF timestamp field says an extended timestamp follows, then
            // come the 24-bit length, the type and the little-endian message stream id 1.
            if (offset == 0)
                data.AddRange([(byte)chunkStream, 0xFF, 0xFF, 0xFF, (byte)(payload.Length >> 16), (byte)(payload.Length >> 8),
                    (byte)payload.Length, type, 1, 0, 0, 0]);
            else data.Add((byte)(0xC0 | chunkStream));
            // Every chunk, continuation (type 3) chunks included, repeats the extended timestamp,
            // which the client must expect after a type-0 header that used one.
            data.AddRange(UInt32(0x01000000));
            data.AddRange(payload.Skip(offset).Take(size));
        }
        return [.. data];
    }

    private static byte[] UInt32(uint value)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(data, value);
        return data;
    }

    [Fact]
    public void Amf0ReadsBackEveryKindOfValueTheSessionWrites()
    {
        // The 70,000-character string is longer than 65,535, so it needs AMF0's long-string
        // encoding.
        object?[] values =
        [
            "connect", 1.0, true, null, new string('x', 70_000),
            new Dictionary<string, object?> { ["app"] = "live", ["fourCcList"] = new List<object?> { "hvc1", 2.0 }, ["none"] = null },
            new Amf0.EcmaArray { ["width"] = 1920.0, ["stereo"] = false, ["encoder"] = "WeldeRix" },
        ];
        var decoded = Amf0.Decode(Amf0.Encode(values));
        // Strict equivalence compares every nested value. The two type checks then confirm that
        // anonymous objects and ECMA arrays come back as their distinct types.
        Assert.Equivalent(values, decoded, strict: true);
        Assert.IsType<Amf0.EcmaArray>(decoded[6]);
        Assert.IsType<Dictionary<string, object?>>(decoded[5]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SequenceHeaderLeadsAndRepeatsOnlyWhenParameterSetsChange(bool hevc)
    {
        var codec = hevc ? VideoCodec.Hevc : VideoCodec.H264;
        // Keyframes at 0, 15 and 30 of the first run (the first left out), then a second run at another
        // size: new parameter sets.
        var units = Ffmpeg.AccessUnits(codec, 160, 96, 35).Skip(1).Concat(Ffmpeg.AccessUnits(codec, 320, 192, 3)).ToList();
        var packager = new VideoPackager(codec);
        var tags = units.Select((unit, i) => packager.Package(new EncodedVideo(unit, i), (uint)i)).ToList();

        // H: sequence header, K: keyframe, p: other picture; nothing before the first header.
        var expected = units.Select((_, i) => i < 14 ? "" : i is 14 or 34 ? "HK" : i == 29 ? "K" : "p");
        Assert.Equal(expected, tags.Select(t => string.Concat(t.Select(tag => tag.IsSequenceHeader ? "H" : tag.IsKeyframe ? "K" : "p"))));
        Assert.NotEqual(tags[14][0].Data, tags[34][0].Data);
    }
}
