/*
 * Parses an HEVC sequence parameter set NAL unit into profile, tier, level, chroma format, bit
 * depth and picture size values. Parse drops the two-byte NAL header and removes
 * emulation-prevention bytes into a new array. It then reads the syntax in order with a BitReader,
 * skipping fields it does not keep. BitReader reads most-significant bit first and returns zeros
 * past the end instead of throwing.
 */
namespace WeldeRix;

internal readonly record struct HevcSps(
    int ProfileSpace,
    bool Tier,
    int ProfileIdc,
    uint CompatibilityFlags,
    byte[] ConstraintFlags,
    byte LevelIdc,
    int MaxSubLayers,
    bool TemporalIdNesting,
    int ChromaFormat,
    int BitDepthLumaMinus8,
    int BitDepthChromaMinus8,
    int Width,
    int Height)
{
    public static HevcSps Parse(ReadOnlySpan<byte> nal)
    {
        // Example: the bytes 00 00 03 01 become 00 00 01 before any bits are read.
        var reader = new BitReader(RemoveEmulationPrevention(nal[2..]));
        // Skips the 4-bit parameter set id that comes before the sub-layer count.
        reader.Skip(4);
        var maxSubLayersMinus1 = (int)reader.Read(3);
        var temporalIdNesting = reader.Read(1) == 1;
        var profileSpace = (int)reader.Read(2);
        var tier = reader.Read(1) == 1;
        var profileIdc = (int)reader.Read(5);
        var compatibilityFlags = (uint)reader.Read(32);
        var constraintFlags = new byte[6];

        for (var i = 0; i < 6; ++i)
            constraintFlags[i] = (byte)reader.Read(8);

        var levelIdc = (byte)reader.Read(8);
        var subLayerProfilePresentFlags = new bool[maxSubLayersMinus1];
        var subLayerLevelPresentFlags = new bool[maxSubLayersMinus1];

        for (var i = 0; i < maxSubLayersMinus1; ++i)
        {
            subLayerProfilePresentFlags[i] = reader.Read(1) == 1;
            subLayerLevelPresentFlags[i] = reader.Read(1) == 1;
        }

        // When there are sub-layers, reserved 2-bit slots pad the flag pairs out to eight entries.
        if (maxSubLayersMinus1 > 0)
            for (var i = maxSubLayersMinus1; i < 8; ++i)
                reader.Skip(2);

        for (var i = 0; i < maxSubLayersMinus1; ++i)
        {
            // Sub-layer profile data (88 bits) and level data (8 bits) are discarded, so only the
            // general values are returned.
            if (subLayerProfilePresentFlags[i])
                reader.Skip(88);

            if (subLayerLevelPresentFlags[i])
                reader.Skip(8);
        }

        // Reads and discards the parameter set id.
        reader.ReadExpGolomb();

        var chromaFormat = (int)reader.ReadExpGolomb();

        // Chroma format 3 carries one extra flag bit before the dimensions.
        if (chromaFormat == 3)
            reader.Skip(1);

        var width = (int)reader.ReadExpGolomb();
        var height = (int)reader.ReadExpGolomb();

        // The four conformance window offsets are read but not applied, so Width and Height are
        // the uncropped sizes.
        if (reader.Read(1) == 1)
            for (var i = 0; i < 4; ++i)
                reader.ReadExpGolomb();

        var bitDepthLumaMinus8 = (int)reader.ReadExpGolomb();
        var bitDepthChromaMinus8 = (int)reader.ReadExpGolomb();
        return new(
            profileSpace,
            tier,
            profileIdc,
            compatibilityFlags,
            constraintFlags,
            levelIdc,
            maxSubLayersMinus1 + 1,
            temporalIdNesting,
            chromaFormat,
            bitDepthLumaMinus8,
            bitDepthChromaMinus8,
            width,
            height);
    }

    private static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> data)
    {
        var result = new List<byte>(data.Length);
        var zeroes = 0;

        foreach (var value in data)
        {
            // A 03 byte after two or more zeros is dropped, and the zero count starts again.
            if (zeroes >= 2 && value == 3)
            {
                zeroes = 0;
                continue;
            }

            result.Add(value);
            zeroes = value == 0 ? zeroes + 1 : 0;
        }

        return result.ToArray();
    }
}

internal sealed class BitReader
{
    private readonly byte[] data;
    private int position;
    public BitReader(byte[] data) => this.data = data;

    public long Read(int count)
    {
        long result = 0;

        for (var i = 0; i < count; ++i)
        {
            // Bits past the end read as 0, and Skip moves the position without any bounds check.
            var bit = ((position >> 3) < data.Length
                ? data[position >> 3] >> (7 - (position & 7)) & 1
                : 0);

            result = (result << 1) | bit;
            ++position;
        }

        return result;
    }

    public void Skip(int count) => position += count;

    public long ReadExpGolomb()
    {
        var zeroes = 0;

        // Counts leading zeros up to a cap of 32, then adds that many further bits. For example,
        // bits 00101 give zeroes 2, then (4 - 1) + 1 = 4.
        while (Read(1) == 0 && zeroes < 32)
            ++zeroes;

        return ((1L << zeroes) - 1) + Read(zeroes);
    }
}
