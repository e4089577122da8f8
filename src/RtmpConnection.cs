using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;

namespace WeldeRix;

/// <summary>The RTMP chunk stream over TCP (rtmp://) or TLS (rtmps://): the handshake, chunking of outgoing
/// messages, reassembly of incoming ones, and the protocol bookkeeping the server expects answered.</summary>
internal sealed class RtmpConnection : IDisposable
{
    /// <summary>Announced right after the handshake; 128 bytes per chunk would cost a header every 128 bytes of video.</summary>
    private const int OutgoingChunkSize = 4096;
    private const int ControlChunkStream = 2;
    private const int HandshakeSize = 1536;

    private readonly TcpClient client;
    private Stream stream = Stream.Null;
    private readonly MemoryStream output = new();
    private readonly Dictionary<int, ChunkStream> chunkStreams = [];
    private readonly byte[] header = new byte[11];
    private int outChunkSize = 128;
    private int inChunkSize = 128;
    private long bytesSent;
    private long received;
    private long acknowledged;
    private uint window;
    private volatile bool disposed;

    private RtmpConnection(TcpClient client) => this.client = client;

    /// <summary>Bytes written to the network, handshake and chunk headers included.</summary>
    public long BytesSent => Interlocked.Read(ref bytesSent);

    /// <summary>Connects, secures rtmps:// with TLS for the URL's host, handshakes and announces the outgoing chunk size.</summary>
    public static async Task<RtmpConnection> OpenAsync(Uri url, CancellationToken token)
    {
        bool secure = url.Scheme switch
        {
            "rtmp" => false,
            "rtmps" => true,
            _ => throw new NotSupportedException($"{url.Scheme}:// is not an RTMP address"),
        };
        var client = new TcpClient { NoDelay = true };
        var connection = new RtmpConnection(client);
        try
        {
            await client.ConnectAsync(url.IdnHost, url.Port > 0 ? url.Port : secure ? 443 : 1935, token);
            connection.stream = client.GetStream();
            if (secure)
            {
                var tls = new SslStream(connection.stream);
                connection.stream = tls;
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = url.IdnHost }, token);
            }
            await connection.HandshakeAsync(token);
            connection.Send(ControlChunkStream, 1, 0, 0, UInt32(OutgoingChunkSize));
            connection.outChunkSize = OutgoingChunkSize;
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>The simple handshake: C0 and C1 (time, zeros, random), then C2 echoing S1 once S0 and S1 are in.</summary>
    private async Task HandshakeAsync(CancellationToken token)
    {
        var c0c1 = new byte[1 + HandshakeSize];
        c0c1[0] = 3;
        BinaryPrimitives.WriteUInt32BigEndian(c0c1.AsSpan(1), (uint)Environment.TickCount);
        Random.Shared.NextBytes(c0c1.AsSpan(9));
        Write(c0c1);
        var s0s1 = new byte[1 + HandshakeSize];
        await ReadExactlyAsync(s0s1, token);
        if (s0s1[0] != 3) throw new IOException($"The server speaks RTMP version {s0s1[0]}, not 3");
        Write(s0s1[1..]);
        await ReadExactlyAsync(new byte[HandshakeSize], token);
    }

    /// <summary>Sends one message: a type 0 chunk, then type 3 chunks carrying the rest. Callers use chunk
    /// streams below 64, so every basic header is one byte. Whole messages go out under one lock, so
    /// chunks of messages sent from different threads never interleave.</summary>
    public void Send(int chunkStream, byte type, uint timestamp, uint streamId, byte[] payload)
    {
        bool extended = timestamp >= 0xFFFFFF;
        Span<byte> first = stackalloc byte[16];
        first[0] = (byte)chunkStream;
        WriteUInt24(first[1..], Math.Min(timestamp, 0xFFFFFF));
        WriteUInt24(first[4..], (uint)payload.Length);
        first[7] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(first[8..], streamId);
        // An extended timestamp follows every chunk header of the message, the type 3 ones included.
        BinaryPrimitives.WriteUInt32BigEndian(first[12..], timestamp);
        lock (output)
        {
            output.SetLength(0);
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += outChunkSize)
            {
                if (offset == 0) output.Write(first[..12]);
                else output.WriteByte((byte)(0xC0 | chunkStream));
                if (extended) output.Write(first[12..]);
                output.Write(payload, offset, Math.Min(outChunkSize, payload.Length - offset));
            }
            Write(output.GetBuffer().AsSpan(0, (int)output.Length));
        }
    }

    private void Write(ReadOnlySpan<byte> data)
    {
        lock (output)
        {
            // After Dispose nothing is sent: a write it cut off, or one that comes later, ends quietly.
            try { stream.Write(data); }
            catch (Exception) when (disposed) { return; }
            Interlocked.Add(ref bytesSent, data.Length);
        }
    }

    /// <summary>Reads chunks until a message is whole and returns it, every type included. Set Chunk Size,
    /// Window Acknowledgement Size and ping requests are acted on here before the message is returned.
    /// One reader at a time.</summary>
    public async Task<RtmpMessage> ReadAsync(CancellationToken token)
    {
        while (true)
        {
            await ReadExactlyAsync(header.AsMemory(0, 1), token);
            int format = header[0] >> 6, id = header[0] & 0x3F;
            if (id < 2)
            {
                await ReadExactlyAsync(header.AsMemory(0, id + 1), token);
                id = 64 + header[0] + (id == 1 ? header[1] << 8 : 0);
            }
            if (!chunkStreams.TryGetValue(id, out var chunk)) chunkStreams[id] = chunk = new ChunkStream();
            await ReadExactlyAsync(header.AsMemory(0, format switch { 0 => 11, 1 => 7, 2 => 3, _ => 0 }), token);
            uint stamp = 0;
            if (format < 3)
            {
                stamp = ReadUInt24(header);
                chunk.Extended = stamp == 0xFFFFFF;
                if (format < 2)
                {
                    chunk.Length = (int)ReadUInt24(header.AsSpan(3));
                    chunk.Type = header[6];
                }
                if (format == 0) chunk.StreamId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(7));
            }
            if (chunk.Extended)
            {
                await ReadExactlyAsync(header.AsMemory(0, 4), token);
                if (format < 3) stamp = BinaryPrimitives.ReadUInt32BigEndian(header);
            }
            // Type 0 carries the timestamp itself, types 1 and 2 a delta; a type 3 chunk that starts a
            // message repeats the last delta (after a type 0, its timestamp).
            if (format == 0) chunk.Timestamp = chunk.Delta = stamp;
            else if (format < 3) chunk.Timestamp += chunk.Delta = stamp;
            else if (chunk.Payload == null) chunk.Timestamp += chunk.Delta;
            if (format < 3 || chunk.Payload == null)
            {
                chunk.Payload = new byte[chunk.Length];
                chunk.Received = 0;
            }

            int take = Math.Min(inChunkSize, chunk.Length - chunk.Received);
            await ReadExactlyAsync(chunk.Payload.AsMemory(chunk.Received, take), token);
            chunk.Received += take;
            if (window > 0 && received - acknowledged >= window)
            {
                acknowledged = received;
                Send(ControlChunkStream, 3, 0, 0, UInt32((uint)received));
            }
            if (chunk.Received < chunk.Length) continue;

            var message = new RtmpMessage(chunk.Type, chunk.Timestamp, chunk.StreamId, chunk.Payload);
            chunk.Payload = null;
            switch (message.Type)
            {
                case 1:
                    inChunkSize = (int)(BinaryPrimitives.ReadUInt32BigEndian(message.Payload) & 0x7FFFFFFF);
                    break;
                case 5:
                    window = BinaryPrimitives.ReadUInt32BigEndian(message.Payload);
                    break;
                case 4 when BinaryPrimitives.ReadUInt16BigEndian(message.Payload) == 6:
                    // Ping request: the response (event 7) carries the request's timestamp back.
                    Send(ControlChunkStream, 4, 0, 0, [0, 7, .. message.Payload.AsSpan(2, 4)]);
                    break;
            }
            return message;
        }
    }

    private async Task ReadExactlyAsync(Memory<byte> buffer, CancellationToken token)
    {
        await stream.ReadExactlyAsync(buffer, token);
        received += buffer.Length;
    }

    private static uint ReadUInt24(ReadOnlySpan<byte> data) => (uint)(data[0] << 16 | data[1] << 8 | data[2]);

    private static void WriteUInt24(Span<byte> data, uint value)
    {
        data[0] = (byte)(value >> 16);
        data[1] = (byte)(value >> 8);
        data[2] = (byte)value;
    }

    private static byte[] UInt32(uint value)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(data, value);
        return data;
    }

    public void Dispose()
    {
        disposed = true;
        stream.Dispose();
        client.Dispose();
    }

    /// <summary>What the last header on one chunk stream said, and the message being reassembled on it.</summary>
    private sealed class ChunkStream
    {
        public uint Timestamp, Delta, StreamId;
        public int Length, Received;
        public byte Type;
        public bool Extended;
        public byte[]? Payload;
    }
}
