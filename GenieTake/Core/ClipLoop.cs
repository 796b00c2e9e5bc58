namespace GenieTake.Core;

/// <summary>
/// Where delivery comes from for one input frame: one frame of the Clip,
/// except on the frames that cross a loop join.
///
/// On those, <see cref="Secondary"/> is a frame from the Clip's opening,
/// blended in with <see cref="SecondaryWeight"/> over 256ths.
/// </summary>
public readonly record struct ClipFramePlan(
    int Primary,
    int? Secondary,
    int SecondaryWeight);

/// <summary>
/// The frame schedule of a Stand-In Clip looped for a Live Stream.
///
/// The Clip's opening frames play once; after that each pass ends with
/// its last <see cref="Crossfade"/> frames blended into its first, so the
/// join shows no step.
/// </summary>
public sealed class ClipLoop
{
    public ClipLoop(int frameCount, int crossfade = 15)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(frameCount, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(crossfade);
        FrameCount = frameCount;
        // Capped so the head frames and the tail never overlap and Period ≥ Crossfade + 1. For
        // example, 20 frames with a requested 15 gives 9, a tail starting at 11, and Period 11. A
        // 1-frame Clip gets Crossfade 0 and Period 1.
        Crossfade = Math.Min(crossfade, (frameCount - 1) / 2);
    }

    public int FrameCount { get; }

    /// <summary>Frames the join is blended over: the Clip's last this-many
    /// frames are blended with its first this-many.</summary>
    public int Crossfade { get; }

    /// <summary>Input frames in one pass of the loop, seam included.</summary>
    public int Period => FrameCount - Crossfade;

    /// <summary>Frames of the Clip's opening the join needs, at least one.</summary>
    public int HeadFrames => Math.Min(FrameCount, Math.Max(Crossfade, 1));

    /// <summary>What to present for an input frame, counted from zero at the
    /// start of the first pass.  After the first pass the loop wraps every
    /// <see cref="Period"/> frames.</summary>
    public ClipFramePlan At(long position)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        int crossfade = Crossfade;
        // The opening frames play on their own only in the first pass; later
        // passes show them blended into the tail.
        int primary = position < crossfade ? (int)position : crossfade + (int)((position - crossfade) % Period);
        int tail = FrameCount - crossfade;

        // Without a crossfade this is a plain modulo loop.
        if (crossfade == 0 || primary < tail)
        {
            return new ClipFramePlan(primary, null, 0);
        }

        // Ranges from 0 to Crossfade − 1 across the tail.
        int head = primary - tail;
        // The opening's weight rises across the crossfade, rounded to the
        // nearest 256th.
        return new ClipFramePlan(primary, head, ((head + 1) * 256 + (crossfade + 1) / 2) / (crossfade + 1));
    }
}
