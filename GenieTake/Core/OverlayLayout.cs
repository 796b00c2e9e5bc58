namespace GenieTake.Core;

/// <summary>
/// One overlay's pixel rectangle: its top-left corner and size.
/// </summary>
public record struct PixelRect(int X, int Y, int Width, int Height);

/// <summary>
/// Where a requested overlay rectangle lands: its edges snap outward to even coordinates,
/// so the rectangle only ever grows, and it is then clamped to the 1920 by 1080 virtual
/// screen.
/// </summary>
public static class OverlayLayout
{
    /// <summary>
    /// Where a requested rectangle lands, or null when either requested edge is not
    /// positive or nothing of it is left on the screen.
    /// </summary>
    public static PixelRect? Place(int x, int y, int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;

        // Longs keep x + width from overflowing Int32. x 3 with width 5 snaps to 2..8, a width of
        // 6, and x -3 floors to -4.
        long left = FloorEven(x), top = FloorEven(y);
        long right = CeilEven((long)x + width), bottom = CeilEven((long)y + height);

        // Clamping after snapping keeps every edge even, since 1920 and 1080 are even.
        left = Math.Max(left, 0);
        top = Math.Max(top, 0);
        right = Math.Min(right, GenieConstants.FrameWidth);
        bottom = Math.Min(bottom, GenieConstants.FrameHeight);

        // A rectangle lying off the screen is empty once clamped: there is nothing to place.
        if (right <= left || bottom <= top)
            return null;

        return new PixelRect((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }

    // The bit pattern clears the lowest bit, which is floor-to-even for any value,
    // negative included.
    private static long FloorEven(long value) => value & ~1L;

    // Adding one to an odd value reaches the next even one; clearing the bit leaves an
    // even value as it was.
    private static long CeilEven(long value) => value + 1 & ~1L;
}
