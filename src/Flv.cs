using System;
using System.Collections.Generic;

namespace WeldeRix;

/// <param name="Type">The FLV tag type: 8 for audio, 9 for video.</param>
internal readonly record struct FlvTag(
    byte Type,
    uint Timestamp,
    byte[] Data,
    bool IsKeyframe = false,
    bool IsSequenceHeader = false
) {
    /// <summary>
    /// Audio tags are type 8; any other type reads as not video.
    /// </summary>
    public bool IsVideo => Type == 9;
}

/// FLV packaging for what capture produces: H.264 and HEVC video, AAC audio.
internal static class Flv {
    /// The codec identifier Enhanced FLV gives HEVC ("hvc1").
    public const double HevcCodecId = 1752589105;

    private static readonly byte[] Hvc1 = "hvc1"u8.ToArray();

    public static byte[] AvcSequenceHeader(byte[] configuration) {
        // 0x17 is key frame with codec 7 (AVC), then packet type 0 (sequence header) and a zero
        // composition time.
        var data = new List<byte> { 0x17, 0, 0, 0, 0 };
        data.AddRange(configuration);
        return [.. data];
    }

    public static byte[] AvcFrame(ReadOnlySpan<byte> lengthPrefixedNalus, bool keyframe) {
        // Packet type 1 is a coded frame; composition time stays zero, so pictures are sent in
        // presentation order.
        var data = new List<byte> { (byte)(keyframe ? 0x17 : 0x27), 0x01, 0, 0, 0 };
        foreach (var b in lengthPrefixedNalus) data.Add(b);
        return [.. data];
    }

    /// HEVC goes out as Enhanced FLV: the first byte carries the extended-header flag, the
    /// frame type and the packet type, followed by the codec's FourCC.
    public static byte[] HevcSequenceHeader(byte[] configuration) {
        byte header = 0x90; /// Enhanced FLV, key frame, sequence start.
        var data = new byte[1 + Hvc1.Length + configuration.Length];
        int offset = 0;
        data[offset++] = header;
        Hvc1.CopyTo(data, offset);
        offset += Hvc1.Length;
        configuration.CopyTo(data, offset);
        offset += configuration.Length;
        return data;
    }

    public static byte[] HevcFrame(ReadOnlySpan<byte> lengthPrefixedNalus, bool keyframe) {
        // 0x91 is a key frame with packet type 1; 0xA1 an inter frame with the same packet type.
        var data = new List<byte> { (byte)(keyframe ? 0x91 : 0xA1) };
        data.AddRange(Hvc1);
        // Composition time, three bytes of zero, which this packet type carries before the data.
        data.Add(0); data.Add(0); data.Add(0);
        foreach (var b in lengthPrefixedNalus) data.Add(b);
        return [.. data];
    }

    public static byte[] AacSequenceHeader(byte[] audioSpecificConfig) {
        // AAC, 44 kHz, 16-bit, stereo: FLV requires these fixed flags for AAC whatever the real
        // format.
        byte header = 0xAF;
        byte packetType = 0x00;
        var data = new byte[2 + audioSpecificConfig.Length];
        int offset = 0;
        data[offset++] = header;
        data[offset++] = packetType;
        audioSpecificConfig.CopyTo(data, offset);
        offset += audioSpecificConfig.Length;
        return data;
    }

    public static byte[] AacFrame(ReadOnlySpan<byte> rawFrame) {
        byte header = 0xAF;
        byte packetType = 0x01;
        var data = new byte[2 + rawFrame.Length];
        int offset = 0;
        data[offset++] = header;
        data[offset++] = packetType;
        rawFrame.CopyTo(data.AsSpan(offset));
        offset += rawFrame.Length;
        return data;
    }

    /// The two-byte AudioSpecificConfig of AAC-LC.
    public static byte[] AudioSpecificConfig(int sampleRate, int channels) {
        // The position in this table is the sampling-frequency index the config carries: 48,000 is
        // index 3.
        int[] rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];
        int rate = Array.IndexOf(rates, sampleRate);
        if (rate < 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        return [
            (byte)((2 /* LC */ << 3) | (rate >> 1)),
            (byte)(((rate & 1) << 7) | (channels << 3)),
        ];
    }
}
