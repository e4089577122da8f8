/*
 * Chooses between the two video codecs, H.264 and HEVC.
 */
namespace WeldeRix;

enum VideoCodec { H264, Hevc }
