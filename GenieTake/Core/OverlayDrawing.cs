using GenieTake.Core.Photo;

namespace GenieTake.Core;

/// <summary>The BGRA raster for a set of still <em>Draw</em> overlays.
/// Each stroke is hard-edged and round-capped, rendered with anti-aliased
/// thick-stroke coverage and drawn straight onto the bitmap. A stroke owns its
/// colour, so a still carries several colours.</summary>
public static class OverlayDrawing
{
    /// <summary>The smallest side of the rendered rectangle, in pixels.</summary>
    public const int MinSize = 16;

    /// <summary>A point in the preview's displayed size, mapped into the
    /// 1920×1080 frame.</summary>
    public static InkPoint ToFrame(double x, double y, double previewWidth, double previewHeight) =>
        new((float)(x * GenieConstants.FrameWidth / previewWidth),
            (float)(y * GenieConstants.FrameHeight / previewHeight));

    /// <summary>The tight BGRA around a set of strokes and the frame rectangle it
    /// covers (stride = width × 4); null when no stroke has points or the
    /// rectangle falls outside the frame.</summary>
    public static (PhotoPixels Pixels, PixelRect Rect)? Render(IReadOnlyList<DrawStroke> strokes)
    {
        // Strokes without points are dropped first, since Bounds takes Min and Max over the
        // points, and those throw on an empty sequence.
        var list = strokes.Where(s => s.Points.Count > 0).ToList();
        if (list.Count == 0) return null;

        (int Left, int Top, int Right, int Bottom) first = Bounds(list[0]);
        int left = first.Left, top = first.Top, right = first.Right, bottom = first.Bottom;
        foreach (DrawStroke stroke in list.Skip(1))
        {
            var box = Bounds(stroke);
            left = Math.Min(left, box.Left); top = Math.Min(top, box.Top);
            right = Math.Max(right, box.Right); bottom = Math.Max(bottom, box.Bottom);
        }

        // Two-aligned, at least MinSize on each side, and clipped to the frame.
        left &= ~1; top &= ~1;
        // Left and top round down to even, and right and bottom round up, so a box from 3 to 101
        // becomes 2 to 102. Negative values round down too, because & ~1 clears the low bit of the
        // two's complement.
        right = (right + 1) & ~1; bottom = (bottom + 1) & ~1;
        // The minimum size is applied before clipping, so a rectangle at a frame edge can end up
        // narrower than MinSize.
        right = Math.Max(right, left + MinSize);
        bottom = Math.Max(bottom, top + MinSize);
        left = Math.Max(left, 0); top = Math.Max(top, 0);
        right = Math.Min(right, GenieConstants.FrameWidth);
        bottom = Math.Min(bottom, GenieConstants.FrameHeight);
        // Null here means every stroke lies wholly outside the frame.
        if (right <= left || bottom <= top) return null;

        PixelRect rect = new(left, top, right - left, bottom - top);
        // A new array is all zero, which is fully transparent. Strokes paint in list order, each
        // over the ones before it.
        byte[] pixels = new byte[rect.Width * rect.Height * 4];
        foreach (DrawStroke stroke in list) Paint(pixels, rect, stroke);
        return (new PhotoPixels(pixels, rect.Width, rect.Height), rect);
    }

    /// <summary>The same strokes after the overlay is dragged or resized: every
    /// point follows <c>from</c> to <c>to</c>, and the pen width scales by the
    /// geometric mean of the horizontal and vertical ratios.</summary>
    public static IReadOnlyList<DrawStroke> Rebase(IReadOnlyList<DrawStroke> strokes, PixelRect from, PixelRect to)
    {
        // A zero or negative source size would divide by zero below, so the strokes come back
        // unchanged, as the same list.
        if (from == to || from.Width <= 0 || from.Height <= 0) return strokes;
        // Example: going from 100×50 to 200×50 gives sx 2 and sy 1, so the pen width is multiplied
        // by √2 ≈ 1.41.
        float sx = (float)to.Width / from.Width, sy = (float)to.Height / from.Height;
        InkPoint Map(InkPoint p) =>
            new(to.X + (p.X - from.X) * sx, to.Y + (p.Y - from.Y) * sy);
        return [.. strokes.Select(s => s with
        {
            Width = s.Width * MathF.Sqrt(sx * sy),
            Points = [.. s.Points.Select(Map)]
        })];
    }

    /// <summary>Whether a stroke covers a point within the pen's own reach —
    /// the eraser's hit test, so what is drawn is what is erased.</summary>
    public static bool Touches(DrawStroke stroke, InkPoint at, float radius) =>
        stroke.Points.Count > 0 && ScreenInk.Distance(stroke.Points, at) <= radius + stroke.Width / 2f;

    /// <summary>Whether a stroke covers any bit of a path, sampled at steps no
    /// longer than the radius (at least one pixel) so a drag cannot step across
    /// a thin line.</summary>
    public static bool Touches(DrawStroke stroke, IReadOnlyList<InkPoint> path, float radius)
    {
        for (int index = 0; index < path.Count; index++)
        {
            // At index 0 the segment runs from the first point to itself, so a one-point path is
            // still tested once.
            InkPoint from = path[Math.Max(index - 1, 0)], to = path[index];
            // Example: a 50-pixel step with radius 4 gives ceil(12.5) = 13 steps, which is 14
            // samples. The 10,000 cap bounds the work for a huge jump.
            int steps = (int)Math.Min(10_000f, MathF.Ceiling(MathF.Sqrt((to.X - from.X) * (to.X - from.X) +
                                                    (to.Y - from.Y) * (to.Y - from.Y)) / Math.Max(radius, 1f)));
            for (int step = 0; step <= steps; step++)
            {
                float progress = steps == 0 ? 1 : (float)step / steps;
                if (Touches(stroke, new InkPoint(from.X + (to.X - from.X) * progress,
                                                 from.Y + (to.Y - from.Y) * progress), radius))
                    return true;
            }
        }
        return false;
    }

    /// <summary>The stroke's bounding box grown by half the pen width plus one
    /// pixel, in whole pixels.</summary>
    private static (int Left, int Top, int Right, int Bottom) Bounds(DrawStroke stroke)
    {
        // The extra pixel holds the anti-aliased fringe, which reaches zero half a pixel beyond
        // the pen's edge.
        float half = stroke.Width / 2f + 1f;
        float minX = stroke.Points.Min(p => p.X), minY = stroke.Points.Min(p => p.Y);
        float maxX = stroke.Points.Max(p => p.X), maxY = stroke.Points.Max(p => p.Y);
        return (Clamp(MathF.Floor(minX - half)), Clamp(MathF.Floor(minY - half)),
                Clamp(MathF.Ceiling(maxX + half)), Clamp(MathF.Ceiling(maxY + half)));
    }

    /// <summary>
    /// Coverage for the whole stroke is gathered first, keeping the highest value per pixel, and
    /// then blended once. This way the joints where segments overlap are not painted twice.
    /// </summary>
    private static void Paint(byte[] bgra, PixelRect at, DrawStroke stroke)
    {
        (int minX, int minY, int maxX, int maxY) = Bounds(stroke);

        int clippedLeft = Math.Max(minX, at.X), clippedTop = Math.Max(minY, at.Y);
        int clippedRight = Math.Min(maxX, at.X + at.Width), clippedBottom = Math.Min(maxY, at.Y + at.Height);
        if (clippedRight <= clippedLeft || clippedBottom <= clippedTop) return;
        int coverageWidth = clippedRight - clippedLeft;
        float[] coverage = new float[coverageWidth * (clippedBottom - clippedTop)];

        // Round-capped thick-stroke coverage, per pixel.
        float haloCut = stroke.Width / 2f;
        var points = stroke.Points;
        // A one-point stroke runs once with start equal to end, which draws a round dot.
        for (int index = 0; index < Math.Max(1, points.Count - 1); index++)
        {
            InkPoint start = points[index], end = points[Math.Min(index + 1, points.Count - 1)];
            float pad = haloCut + 1;
            int left = Math.Max(clippedLeft, Clamp(MathF.Floor(Math.Min(start.X, end.X) - pad)));
            int top = Math.Max(clippedTop, Clamp(MathF.Floor(Math.Min(start.Y, end.Y) - pad)));
            int right = Math.Min(clippedRight, Clamp(MathF.Ceiling(Math.Max(start.X, end.X) + pad)));
            int bottom = Math.Min(clippedBottom, Clamp(MathF.Ceiling(Math.Max(start.Y, end.Y) + pad)));
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    // Coverage ramps linearly across one pixel at the edge. Example: width 4 gives
                    // full coverage up to distance 1.5, half at 2, and none from 2.5.
                    float value = haloCut + 0.5f - ScreenInk.Distance(start, end, new InkPoint(x + 0.5f, y + 0.5f));
                    int cell = (y - clippedTop) * coverageWidth + (x - clippedLeft);
                    coverage[cell] = Math.Max(coverage[cell], Math.Clamp(value, 0, 1));
                }
            }
        }

        uint color = ScreenInk.Argb(stroke.Color);
        // Only the red, green and blue bytes are read; the pen's opacity comes from coverage
        // alone.
        float red = (byte)(color >> 16), green = (byte)(color >> 8), blue = (byte)color;
        for (int y = clippedTop; y < clippedBottom; y++)
        {
            for (int x = clippedLeft; x < clippedRight; x++)
            {
                float alpha = coverage[(y - clippedTop) * coverageWidth + (x - clippedLeft)];
                if (alpha <= 0) continue;
                int offset = ((y - at.Y) * at.Width + (x - at.X)) * 4;

                // The pen over what is there, straight alpha.
                float below = bgra[offset + 3] / 255f * (1 - alpha), alphaSum = alpha + below;
                // This is source-over in straight alpha: the result alpha is the pen's plus what
                // shows below it, and colours are weighted by those two shares. alphaSum is never
                // zero here because alpha is positive. Example: half coverage over an empty pixel
                // gives the pen colour at alpha 128.
                bgra[offset]     = (byte)MathF.Round((blue  * alpha + bgra[offset]     * below) / alphaSum);
                bgra[offset + 1] = (byte)MathF.Round((green * alpha + bgra[offset + 1] * below) / alphaSum);
                bgra[offset + 2] = (byte)MathF.Round((red   * alpha + bgra[offset + 2] * below) / alphaSum);
                bgra[offset + 3] = (byte)MathF.Round(alphaSum * 255);
            }
        }
    }

    /// <summary>
    /// Keeps the float-to-int conversion within range for far-off coordinates.
    /// </summary>
    private static int Clamp(float value) => (int)Math.Clamp(value, -1_000_000f, 1_000_000f);
}
