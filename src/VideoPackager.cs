/*
 * Splits each access unit into NAL units and remembers the latest parameter sets: two kinds for
 * H.264, plus a third for HEVC. On a keyframe with a complete set, it emits a sequence-header tag
 * whenever the configuration built from them differs from the last one sent. Pictures are withheld
 * until a configuration has gone out, and Reset makes the next complete keyframe resend it.
 */
namespace WeldeRix;

/// <summary>Turns encoder output (Annex B access units) into FLV tags: sequence headers carrying
/// the parameter sets whenever they change, then the pictures themselves. Stateful because the
/// sequence header has to precede the frames it describes.</summary>
internal sealed class VideoPackager(VideoCodec codec)
{
    /// <summary>
    /// Parameter sets persist across calls, so a keyframe that omits them still uses the last ones
    /// seen.
    /// </summary>
    private byte[]? vps, sps, pps, sentConfiguration;

    public void Reset() => sentConfiguration = null;

    public List<FlvTag> Package(EncodedVideo picture, uint timestamp)
    {
        var tags = new List<FlvTag>(2);
        var units = NalUnits.Split(picture.AnnexB, picture.AnnexB.Length);
        bool keyframe = false;
        foreach (var unit in units)
        {
            int type = NalUnits.Type(codec, unit);
            if (codec == VideoCodec.H264)
            {
                if (type == 7) sps = unit.ToArray();
                else if (type == 8) pps = unit.ToArray();
            }
            else
            {
                if (type == 32) vps = unit.ToArray();
                else if (type == 33) sps = unit.ToArray();
                else if (type == 34) pps = unit.ToArray();
            }
            keyframe |= NalUnits.IsKeyframe(codec, type);
        }

        if (keyframe && sps != null && pps != null && (codec == VideoCodec.H264 || vps != null))
        {
            byte[] configuration = codec == VideoCodec.H264
                ? NalUnits.AvcConfiguration(sps, pps)
                : NalUnits.HevcConfiguration(vps!, sps, pps);
            // The byte comparison skips unchanged configurations. Example: the first keyframe
            // yields a header plus a frame (two tags), and a later keyframe with the same sets
            // yields one tag.
            if (sentConfiguration == null ||
                !configuration.AsSpan().SequenceEqual(sentConfiguration))
            {
                sentConfiguration = configuration;
                byte[] header = codec == VideoCodec.H264
                    ? Flv.AvcSequenceHeader(configuration)
                    : Flv.HevcSequenceHeader(configuration);
                tags.Add(new FlvTag(9, timestamp, header, true, true));
            }
        }
        // Until a configuration has been sent, pictures produce no tags, such as delta frames that
        // arrive before the first keyframe.
        if (sentConfiguration == null) return tags;

        var lengthPrefixed = NalUnits.LengthPrefixed(codec, units);
        // If nothing remains to length-prefix, only the sequence header is returned, if there was
        // one.
        if (lengthPrefixed.Length == 0) return tags;
        byte[] frame = codec == VideoCodec.H264
            ? Flv.AvcFrame(lengthPrefixed, keyframe)
            : Flv.HevcFrame(lengthPrefixed, keyframe);
        tags.Add(new FlvTag(9, timestamp, frame, keyframe, false));
        return tags;
    }
}
