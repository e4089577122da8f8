using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace WeldeRix;

/// Parsing and packaging of H.264/HEVC access units.
internal static class NalUnits {
    /// Splits an Annex B access unit into its NAL units, without their start codes or the
    /// zero bytes trailing them.
    public static List<ArraySegment<byte>> Split(byte[] annexB, int length) {
        var units = new List<ArraySegment<byte>>();
        int start = -1;
        int i = 0;
        // Needs three bytes for a start code, so the last two bytes never start one.
        while (i + 3 <= length) {
            /// A start code is two zeroes and a one; a zero before it is trimmed from the
            /// unit it ends.
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1) {
                if (start >= 0) units.Add(Trimmed(annexB, start, i));
                i += 3;
                start = i;
            } else {
                i++;
            }
        }
        // The final unit runs to the end; a start code at the very end adds no empty unit.
        if (start >= 0 && start < length) units.Add(Trimmed(annexB, start, length));
        return units;
    }

    private static ArraySegment<byte> Trimmed(byte[] data, int start, int end) {
        while (end > start && data[end - 1] == 0) end--;
        return new ArraySegment<byte>(data, start, end - start);
    }

    public static int Type(VideoCodec codec, ArraySegment<byte> unit) =>
        codec == VideoCodec.H264
            ? unit[0] & 0x1F
            : (unit[0] >> 1) & 0x3F;

    /// Parameter sets are carried by the FLV sequence header, never in line.
    public static bool IsParameterSet(VideoCodec codec, int type) =>
        codec == VideoCodec.H264
            ? type is 7 or 8
            : type is 32 or 33 or 34;

    /// Access-unit delimiters carry no picture and are left out.
    public static bool IsAccessUnitDelimiter(VideoCodec codec, int type) =>
        codec == VideoCodec.H264
            ? type == 9
            : type == 35;

    public static bool IsKeyframe(VideoCodec codec, int type) =>
        codec == VideoCodec.H264
            ? type == 5
            : type is >= 16 and <= 21;

    public static byte[] LengthPrefixed(VideoCodec codec, IEnumerable<ArraySegment<byte>> units) {
        using var output = new MemoryStream();
        Span<byte> length = stackalloc byte[4];
        foreach (var unit in units) {
            int type = Type(codec, unit);
            if (IsParameterSet(codec, type) || IsAccessUnitDelimiter(codec, type)) continue;
            // Four-byte big-endian lengths, to match the length size of 4 the configuration
            // records declare.
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)unit.Count);
            output.Write(length);
            output.Write(unit);
        }
        return output.ToArray();
    }

    public static byte[] AvcConfiguration(ReadOnlySpan<byte> sps, ReadOnlySpan<byte> pps) {
        using var stream = new MemoryStream();
        /// Version, profile, compatibility and level carried over from the set itself.
        stream.Write(
            [1, sps[1], sps[2], sps[3], 0xFF, 0xE1]
        );
        WriteUnit(stream, sps);
        // One PPS follows.
        stream.WriteByte(1);
        WriteUnit(stream, pps);
        return stream.ToArray();
    }

    public static byte[] HevcConfiguration(
        ReadOnlySpan<byte> vps,
        ReadOnlySpan<byte> sps,
        ReadOnlySpan<byte> pps
    ) {
        /// The record's profile, tier and level must match the sequence's: a decoder sizes
        /// its resources from them and rejects a picture that doesn't fit.
        var profile = HevcSps.Parse(sps);

        using var stream = new MemoryStream();
        stream.WriteByte(1);
        stream.WriteByte((byte)((profile.ProfileSpace << 6)
            | (profile.Tier ? 0x20 : 0) | profile.ProfileIdc));
        Span<byte> compatibility = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(compatibility, profile.CompatibilityFlags);
        stream.Write(compatibility);
        stream.Write(profile.ConstraintFlags);
        stream.WriteByte(profile.LevelIdc);
        /// Minimum spatial segmentation: unknown, which is always valid.
        stream.Write([0xF0, 0x00]);
        // Reserved bits with parallelism type 0.
        stream.WriteByte(0xFC);
        /// Chroma format, bit depths: "Reserved" bits set as the spec asks.
        stream.WriteByte((byte)(0xFC | profile.ChromaFormat));
        stream.WriteByte((byte)(0xF8 | profile.BitDepthLumaMinus8));
        stream.WriteByte((byte)(0xF8 | profile.BitDepthChromaMinus8));
        /// Average frame rate, then temporal layers, nesting and length size, then the array count.
        stream.Write([0x00, 0x00]);
        stream.WriteByte((byte)((profile.MaxSubLayers << 3)
            | (profile.TemporalIdNesting ? 0x04 : 0) | 0x03));
        stream.WriteByte(3);

        foreach ((int type, byte[] nal) in new[] { (32, vps.ToArray()), (33, sps.ToArray()), (34, pps.ToArray()) }) {
            // 0x80 marks each array complete: every set of that type is in the record.
            stream.WriteByte((byte)(0x80 | type));
            stream.Write([0x00, 0x01]);
            WriteUnit(stream, nal);
        }
        return stream.ToArray();
    }
    private static void WriteUnit(MemoryStream output, ReadOnlySpan<byte> unit) {
        Span<byte> length = stackalloc byte[2];
        // Sets longer than 65535 bytes don't fit this 16-bit length.
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)unit.Length);
        output.Write(length);
        output.Write(unit);
    }
}
