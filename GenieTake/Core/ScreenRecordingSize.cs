namespace GenieTake.Core;

/// <summary>
/// A pixel size. A plain value so the conversion path can be tested without a GPU.
/// </summary>
public readonly record struct PixelSize(int Width, int Height);

/// <summary>
/// Turns a source area into the size a recording is actually encoded at, and
/// works out where a source goes inside that size.
///
/// It is integer math so the same answer comes out on every machine.
/// </summary>
public static class ScreenRecordingSize
{
    /// <summary>
    /// The bound on either side the recording is taken down to.
    /// </summary>
    public const int MaxSide = 4096;

    /// <summary>
    /// The largest size no wider or taller than <see cref="MaxSide"/> that keeps
    /// the source's proportions, rounded to an even size each way.
    ///
    /// An even size for the same reason codecs want one: H.264 works in
    /// macroblocks and the encoder rounds odd sizes itself.
    /// </summary>
    public static Result<PixelSize> Fit(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return Result<PixelSize>.Fail($"Cannot record a source of size {width}x{height}.");
        }

        // Capped at 1 so a source inside the limit keeps its size and is never scaled up. A
        // 5120x2880 source gives min(0.8, 1.42) = 0.8, so 4096x2304.
        var scale = Math.Min(1, Math.Min(MaxSide / (double)width, MaxSide / (double)height));
        // Even rounds each side down to even and never below 2. A 1-pixel side comes out as 2, and
        // a 1921-wide side within the limit comes out as 1920.
        return Result<PixelSize>.Success(new PixelSize(Even(width * scale), Even(height * scale)));
    }

    /// <summary>
    /// Where a source of the given size goes in a recording's size: the largest
    /// area that keeps the source's proportions, centred, so the picture is
    /// neither stretched nor cut off.
    ///
    /// <c>null</c> when the source has no area.
    ///
    /// Which axis the source fills is read from the cross-multiplied
    /// comparison rather than a division, so a boundary case cannot land on
    /// either side from a rounding difference alone.
    /// </summary>
    public static PixelRect? Letterbox(PixelSize source, PixelSize target)
    {
        if (source.Width <= 0 || source.Height <= 0)
        {
            return null;
        }

        int fittedWidth;
        int fittedHeight;
        // Widened to long so the product of two int sides cannot overflow. Equal proportions take
        // this branch.
        if ((long)source.Width * target.Height >= (long)source.Height * target.Width)
        {
            // At least as wide as the recording: the full width is kept, and the
            // height that keeps the proportions is taken from it.
            fittedWidth = target.Width;
            // For 1920x1080 into 1280x1024, this is 1080 * 1280 / 1920 = 720, which leaves 304
            // rows spare.
            fittedHeight = Math.Min(target.Height, Even((double)source.Height * target.Width / source.Width));
        }
        else
        {
            fittedHeight = target.Height;
            fittedWidth = Math.Min(target.Width, Even((double)source.Width * target.Height / source.Height));
        }

        // Half the spare space on each side, rounded down to an even offset.
        var x = (target.Width - fittedWidth) / 4 * 2;
        // With 304 spare rows this gives 304 / 4 * 2 = 152 above and 152 below. Dividing by 4
        // before doubling keeps the offset even. Spare space that is not a multiple of 4 puts the
        // extra rows on the far side.
        var y = (target.Height - fittedHeight) / 4 * 2;

        return new PixelRect(x, y, fittedWidth, fittedHeight);
    }

    /// <summary>
    /// The part of a content to keep: the requested rectangle clipped to the
    /// content's edges, with its width and height rounded down to even numbers.
    ///
    /// No rectangle means the whole content, from 0,0 at its own size.
    /// <c>null</c> when nothing of the rectangle lies inside the content.
    /// </summary>
    public static PixelRect? Crop(PixelRect? part, PixelSize content)
    {
        if (part is not { } rectangle)
        {
            return new PixelRect(0, 0, content.Width, content.Height);
        }

        var x = Math.Max(0, rectangle.X);
        var y = Math.Max(0, rectangle.Y);
        // Clearing the low bit rounds a positive span down to even. A 1-pixel overlap therefore
        // becomes 0 and is rejected below. A negative X or Y is clipped to 0, and the span shrinks
        // by the same amount.
        var width = (Math.Min(content.Width, rectangle.X + rectangle.Width) - x) & ~1;
        var height = (Math.Min(content.Height, rectangle.Y + rectangle.Height) - y) & ~1;

        // A part that starts past an edge of the content contributes nothing,
        // and runs to the content's edge when it asks for more than is there.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        return new PixelRect(x, y, width, height);
    }

    /// <summary>
    /// The truncated value rounded down to an even number, and never below 2.
    /// </summary>
    /// <remarks>
    /// Truncating rather than rounding to nearest keeps this on the right side of
    /// the boundary value: the image is never larger than the requested limit.
    /// </remarks>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value, MidpointRounding.ToZero) & ~1);
}
