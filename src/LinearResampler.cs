/*
 * Converts interleaved blocks of one or more channels into interleaved stereo at another rate by
 * linear interpolation, carrying the fractional read position and the last input frame from one
 * call to the next.
 */
using System;
using System.Collections.Generic;

namespace WeldeRix;

// Linear resampling to stereo. The previous frame is held across calls so consecutive
// blocks join without a click.
sealed class LinearResampler(int inputRate, int outputRate)
{
    /// <summary>
    /// Input frames advanced per output frame, such as 44100 to 48000 giving 0.91875.
    /// </summary>
    readonly double step = (double)inputRate / outputRate;
    double phase;
    float lastLeft, lastRight;

    public float[] Resample(float[] input, int channels)
    {
        var frames = input.Length / channels;
        if (frames == 0) return [];
        var output = new List<float>((int)(frames / step) * 2 + 4);
        while (phase <= frames - 1)
        {
            var index = (int)Math.Floor(phase);
            var fraction = (float)(phase - index);
            // A negative index reads the previous block's last frame, bridging the join.
            var (leftA, rightA) = index >= 0 ? At(input, channels, index) : (lastLeft, lastRight);
            var (leftB, rightB) = index + 1 < frames ? At(input, channels, index + 1) : (leftA, rightA);
            output.Add(leftA + (leftB - leftA) * fraction);
            output.Add(rightA + (rightB - rightA) * fraction);
            phase += step;
        }
        // Example: 4 frames, step 0.91875 gives phases 0, 0.91875, 1.8375, 2.75625, then leaves
        // -0.325 for the next block.
        phase -= frames;
        (lastLeft, lastRight) = At(input, channels, frames - 1);
        return output.ToArray();
    }

    /// <summary>
    /// Mono is duplicated to both sides; otherwise only the first two channels are read.
    /// </summary>
    static (float Left, float Right) At(float[] input, int channels, int index) => channels != 1
        ? (input[index * channels], input[index * channels + 1])
        : (input[index], input[index]);
}
