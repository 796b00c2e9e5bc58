namespace GenieTake.Core;

/// <summary>
/// An animated overlay's frames with their delays: which frame shows at an elapsed time,
/// and whether an animation fits the overlay cache budget.
/// </summary>
public sealed class OverlayAnimation : IOverlayFrames
{
    /// <summary>The default cache budget for an animation's frames: 128 MiB.</summary>
    public const long MaxBytes = 128 * 1024 * 1024;

    /// <summary>A larger cache budget of 320 MiB.</summary>
    public const long MaxPetBytes = 320L * 1024 * 1024;

    /// <summary>The bytes the budget counts for each pixel of each frame.</summary>
    public const int BytesPerPixel = 10;

    /// <summary>The most frames an animation may have.</summary>
    public const int MaxFrames = 1000;

    private readonly OverlayPlanes[] _frames;
    private readonly int[] _delaysMs;
    /// <summary>
    /// Each frame's cumulative end in ticks. Normalized delays are always above 10 ms, so the ends
    /// strictly increase and the total is positive, as the binary search and the modulo in IndexAt
    /// require. Delays of 50, 5 and 200 ms give ends at 50, 150 and 350 ms.
    /// </summary>
    private readonly long[] _ends;
    private readonly long _total;

    public OverlayAnimation(IReadOnlyList<OverlayPlanes> frames, IReadOnlyList<int> delaysMs)
    {
        if (frames.Count == 0 || frames.Count != delaysMs.Count)
            throw new ArgumentException(
                $"Need one delay per frame and at least one frame " +
                $"({frames.Count} frames, {delaysMs.Count} delays).");

        // Copies, so later changes to the caller's lists do not reach the animation.
        _frames = [.. frames];
        _delaysMs = [.. delaysMs];
        _ends = new long[frames.Count];
        // Checked: a total past Int64 throws OverflowException instead of wrapping.
        for (var i = 0; i < _ends.Length; i++)
            _ends[i] = _total = checked(_total + NormalizeDelay(delaysMs[i]) * TimeSpan.TicksPerMillisecond);
    }

    public int FrameCount => _frames.Length;

    public long DurationTicks => _total;

    /// <summary>
    /// The frame's delay, where 10 ms or less plays as 100 ms, as browsers do with old GIFs.
    /// </summary>
    public static int NormalizeDelay(int delayMs) => delayMs > 10 ? delayMs : 100;

    /// <summary>
    /// Whether an animation of these frames at this footprint fits the overlay cache
    /// budget — else why not, with the largest footprint that would fit.
    /// </summary>
    public static Result CheckBudget(int width, int height, int frames,
                                     long maxBytes = MaxBytes)
    {
        // A single frame is a still and always fits.
        if (frames < 1)
            return Result.Fail("This image has no frames.");
        if (frames == 1 || frames <= MaxFrames && Bytes(width, height, frames) <= maxBytes)
            return Result.Success;
        if (frames > MaxFrames)
            return Result.Fail(
                $"This animation has too many frames: {frames} frames (the limit is {MaxFrames}).");

        // The largest footprint of the same shape and frame count that fits:
        // bytes = width * height * frames * BytesPerPixel.
        var budgetPixels = maxBytes / (BytesPerPixel * (long)frames);
        // With a positive maxBytes, reaching here means the bytes exceed it, so width * height is
        // nonzero. For 1920x1080 with 200 frames at 128 MiB, budgetPixels is 67108 and scale about
        // 0.18, giving 345x194.
        var scale = Math.Sqrt(budgetPixels / ((double)width * height));
        int fitWidth = Math.Max(1, (int)(width * scale)),
            fitHeight = Math.Max(1, (int)(height * scale));
        // Truncation and floating-point rounding can still leave the area over budget. Trimming
        // the longer edge one pixel at a time keeps roughly the shape.
        while ((long)fitWidth * fitHeight > budgetPixels)
        {
            if (fitWidth >= fitHeight)
                fitWidth--;
            else
                fitHeight--;
        }
        return Result.Fail(
            $"This animation is too big: {width}x{height} with {frames} frames needs " +
            $"{Bytes(width, height, frames) / 1048576} MB " +
            $"(the limit is {maxBytes / 1048576} MB); the largest that fits is {fitWidth}x{fitHeight}.");

        // Longs: width * height * frames * BytesPerPixel overflows Int32 for large
        // footprints.
        static long Bytes(long width, long height, long frames) =>
            width * height * frames * BytesPerPixel;
    }

    /// <summary>
    /// The frame shown at an elapsed time: time wraps over the animation's total
    /// duration, frame 0 at time 0.
    /// </summary>
    public int IndexAt(long ticks)
    {
        if (_frames.Length == 1)
            return 0;

        // The remainder keeps the sign of ticks, so a negative time is shifted into range: -50 ms
        // over a 350 ms total becomes 300 ms.
        var phase = ticks % _total;
        if (phase < 0)
            phase += _total;

        // The first frame whose end is past the phase.
        var found = Array.BinarySearch(_ends, phase);
        // An exact hit means the phase sits on frame i's end, so frame i + 1 shows. That hit is
        // never the last end, since the phase is below the total. With ends 50, 150 and 350, phase
        // 150 gives frame 2 and phase 120 gives frame 1.
        return found >= 0 ? found + 1 : ~found;
    }

    /// <summary>The frame shown at an elapsed time.</summary>
    public OverlayPlanes FrameAt(long ticks) => _frames[IndexAt(ticks)];

    /// <summary>
    /// A copy with every frame moved by the given steps; null when a frame cannot be moved.
    /// </summary>
    public OverlayAnimation? MovedBy(int dx, int dy)
    {
        var moved = new OverlayPlanes[_frames.Length];
        for (var i = 0; i < _frames.Length; i++)
        {
            var frame = _frames[i];
            // A null frame stays null in the copy. A frame whose move returns null makes the whole
            // copy fail.
            if (frame is not null && (moved[i] = frame.MovedBy(dx, dy)) is null)
                return null;
        }
        // The raw delays go in again, so the copy's normalized timing matches this one's.
        return new OverlayAnimation(moved, _delaysMs);
    }

    IOverlayFrames IOverlayFrames.MovedBy(int dx, int dy) => MovedBy(dx, dy)!;
}
