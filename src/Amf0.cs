/*
 * Converts between .NET values and AMF0 bytes. Encode writes each argument in turn through Write,
 * which picks a type marker from the value's runtime type and recurses through WriteProperties for
 * objects and ECMA arrays and through itself for list elements. Decode runs Read until the span is
 * used up. One offset, passed by ref, is shared by Read, ReadString and ReadProperties, so each
 * helper leaves it just past what it consumed. All lengths and numbers are big-endian. Decoding
 * yields double, bool, string, Dictionary, EcmaArray, List or null.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WeldeRix;

internal static partial class Amf0 {
    /// <summary>
    /// Kept as its own type so Write can choose the ECMA array marker over the object marker, and
    /// so Decode can return 0x08 values in a form callers can tell apart from plain objects.
    /// </summary>
    public sealed class EcmaArray : Dictionary<string, object?>;

    /// <summary>
    /// Values are written back to back with no separator. For example, Encode("connect") gives
    /// 0x02, then 00 07, then the seven UTF-8 bytes: 10 bytes in all.
    /// </summary>
    public static byte[] Encode(params object?[] values) {
        using var stream = new MemoryStream();
        foreach (var value in values) Write(stream, value);
        return stream.ToArray();
    }

    /// Writes one value with its type marker: the kinds the session sends, and nothing else.
    private static void Write(MemoryStream stream, object? value) {
        switch (value) {
            case null:
                stream.WriteByte(0x05);
                break;
            // Only a boxed double matches this case. An int or long falls to the default case and
            // throws, so numbers must be passed as double.
            case double number: {
                // Nine bytes: the marker followed by the 8-byte IEEE 754 value. For example, 1.0
                // becomes 00 3F F0 00 00 00 00 00 00.
                Span<byte> buffer = stackalloc byte[9];
                buffer[0] = 0x00;
                BinaryPrimitives.WriteDoubleBigEndian(buffer[1..], number);
                stream.Write(buffer);
                break;
            }
            case bool flag:
                stream.Write([0x01, (byte)(flag ? 1 : 0)]);
                break;
            case string text: {
                // Strings past 65535 UTF-8 bytes don't fit the 16-bit length and go as long strings.
                var encoded = Encoding.UTF8.GetBytes(text);
                // The limit is measured in UTF-8 bytes, not characters. For example, 40000
                // two-byte characters make 80000 bytes and go out with marker 0x0C and a 4-byte
                // length.
                if (encoded.Length > ushort.MaxValue) {
                    stream.WriteByte(0x0C);
                    WriteUInt32(stream, (uint)encoded.Length);
                } else {
                    stream.WriteByte(0x02);
                    WriteUInt16(stream, (ushort)encoded.Length);
                }
                stream.Write(encoded);
                break;
            }
            case EcmaArray array:
                // Tested before the plain dictionary it derives from.
                stream.WriteByte(0x08);
                WriteUInt32(stream, (uint)array.Count);
                WriteProperties(stream, array);
                break;
            // Only Dictionary<string, object?> and types derived from it match. Other IDictionary
            // implementations reach the default case and throw.
            case Dictionary<string, object?> properties:
                stream.WriteByte(0x03);
                WriteProperties(stream, properties);
                break;
            // A strict array is a count followed by each element with its own marker, and it has
            // no end marker.
            case List<object?> items:
                stream.WriteByte(0x0A);
                WriteUInt32(stream, (uint)items.Count);
                foreach (var item in items) Write(stream, item);
                break;
            default:
                throw new ArgumentException($"AMF0 can't write a {value.GetType().Name}", nameof(value));
        }
    }

    private static void WriteProperties(
        MemoryStream stream,
        IDictionary<string, object?> properties
    ) {
        // Each name is written as a 16-bit length and UTF-8 bytes with no type marker, then the
        // value with its marker, in the dictionary's enumeration order.
        foreach (var (name, value) in properties) {
            var encoded = Encoding.UTF8.GetBytes(name);
            WriteUInt16(stream, (ushort)encoded.Length);
            stream.Write(encoded);
            Write(stream, value);
        }
        /// "0x00 0x00 0x09" marks the end of a property list.
        stream.Write([0, 0, 0x09]);
    }

    /// <summary>
    /// Empty input returns an empty list. A value cut short throws from the span reads, so no
    /// partial list is returned.
    /// </summary>
    public static List<object?> Decode(ReadOnlySpan<byte> data) {
        var values = new List<object?>();
        var offset = 0;
        while (offset < data.Length) values.Add(Read(data, ref offset));
        return values;
    }

    private static object? Read(ReadOnlySpan<byte> data, ref int offset) {
        var type = data[offset++];
        switch (type) {
            case 0x00:
                double number = BinaryPrimitives.ReadDoubleBigEndian(data[offset..]);
                offset += 8;
                return number;
            case 0x01:
                return data[offset++] != 0;
            case 0x02: {
                // The length is peeked without moving the offset. ReadString then skips the 2-byte
                // prefix. For 02 00 03 'a' 'b' 'c', the offset goes from 1 to 3 and then to 6.
                int length = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
                return ReadString(data, ref offset, length, 2);
            }
            case 0x0C: {
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
                return ReadString(data, ref offset, length, 4);
            }
            case 0x03:
                return ReadProperties(data, ref offset, new Dictionary<string, object?>());
            case 0x08:
                /// A length that counts the elements rather than the properties, which
                /// some servers send and ignoring it costs nothing.
                offset += 4;
                return ReadProperties(data, ref offset, new EcmaArray());
            case 0x0A: {
                uint declared = BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
                offset += 4;
                /// Every element takes at least one byte, so a count beyond the remaining
                /// data cannot be right.
                if (declared > (uint)(data.Length - offset))
                    throw new FormatException($"AMF0 strict array of {declared} elements exceeds the remaining data");
                // The check above bounds declared by the remaining byte count, so the value fits
                // in an int and also limits the list's initial capacity.
                int count = (int)declared;
                var values = new List<object?>(count);
                for (int i = 0; i < count; i++) values.Add(Read(data, ref offset));
                return values;
            }
            // Both null and undefined decode to null.
            case 0x05:
            case 0x06:
                return null;
            case 0x0B:
                /// Milliseconds since 1970 and a timezone we have no use for.
                offset += 10;
                return null;
            default:
                // An unknown marker stops the whole Decode call, and values already read are not
                // returned.
                throw new FormatException($"Unsupported AMF0 type 0x{type:X2}");
        }
    }

    private static string ReadString(
        ReadOnlySpan<byte> data,
        ref int offset,
        int length,
        int prefix
    ) {
        // Expects the offset at the start of the length prefix and leaves it just past the
        // string's bytes.
        offset += prefix;
        string value = Encoding.UTF8.GetString(data.Slice(offset, length));
        offset += length;
        return value;
    }

    private static Dictionary<string, object?> ReadProperties(
        ReadOnlySpan<byte> data,
        ref int offset,
        Dictionary<string, object?> into
    ) {
        // The loop stops at a zero-length name followed by 0x09, consuming those three bytes. If
        // fewer than three bytes remain, the properties read so far are returned without an end
        // marker.
        while (offset + 3 <= data.Length) {
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
            if (length == 0 && data[offset + 2] == 0x09) {
                offset += 3;
                break;
            }
            string name = ReadString(data, ref offset, length, 2);
            // A repeated name overwrites the earlier value.
            into[name] = Read(data, ref offset);
        }
        return into;
    }

    private static void WriteUInt16(MemoryStream stream, ushort value) {
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteUInt32(MemoryStream stream, uint value) {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }
}
