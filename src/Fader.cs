using System;

namespace WeldeRix;

/// <summary>
/// The gain moves one Step per sample, so a full fade from closed to open or back takes Samples
/// frames, 2400 frames or 50 ms.
/// </summary>
sealed class Fader(bool open)
{
    public const int Samples = 2400; // 50 ms at 48 kHz
    const float Step = 1f / Samples;

    readonly object gate = new();
    bool target = open, before = open;
    double changeAt = double.NegativeInfinity;
    float value = open ? 1 : 0;

    public bool IsOpen { get { lock (gate) return target; } }

    public void Set(bool open, double at)
    {
        lock (gate)
        {
            if (open == target) return;
            before = target;
            target = open;
            changeAt = at;
        }
    }

    // One block starting at this absolute output frame. Every sample carries its own
    // time: a command that lands between two 10 ms blocks must open the gate mid-block,
    // or the buffered lead-in plays straight through it and the listener hears it later.
    public FaderState Fill(double anchor, long first, Span<float> gains)
    {
        lock (gate)
        {
            var time = anchor + first / 48000.0;
            // Once the block starts at or after the change, the old state no longer applies to any
            // of its samples.
            if (time >= changeAt) before = target;
            if (before == target && value == (target ? 1f : 0f)) return target ? FaderState.Open : FaderState.Closed;

            for (var i = 0; i < gains.Length; i++)
            {
                // Samples before changeAt keep heading toward the old state; samples from changeAt
                // onward head toward the new one.
                var wanted = before == target || time + i / 48000.0 >= changeAt ? target : before;
                value = wanted ? value + Step : value - Step;
                // Snaps to exactly 0 or 1 near the ends, so float drift cannot stop the
                // steady-state check above from matching.
                value = value > 1 - Step / 2 ? 1 : value < Step / 2 ? 0 : value;
                gains[i] = value;
            }
            // Clears the pending change once this block has reached it, so the next block is not
            // split again.
            if (time + gains.Length / 48000.0 >= changeAt) before = target;
            return FaderState.Moving;
        }
    }
}
