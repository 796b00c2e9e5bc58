using System;
using System.Runtime.CompilerServices;

namespace GenieTake.Core.Persona;

/// <summary>
/// Bilinear resampling of BGRA images and float planes through a source-to-destination
/// affine transform.
/// </summary>
public static class AffineWarp
{
    /// <summary>
    /// Warps a BGRA image by the inverse of the given source-to-destination affine. Each
    /// destination pixel gets one bilinear sample of blue, green and red, and its alpha is
    /// set fully opaque.
    /// </summary>
    public static void Warp(ReadOnlyBgraImage source, Affine2x3 sourceToDestination, BgraImage destination, WarpBorder border)
    {
        // Walks the destination and maps each pixel back into the source, so every destination
        // pixel is written exactly once, with no holes.
        var back = sourceToDestination.Invert();
        for (var dy = 0; dy < destination.Height; dy++)
        {
            var row = destination.Row(dy);
            for (var dx = 0; dx < destination.Width; dx++)
            {
                float b, g, r;
                Sample(
                    source,
                    back.M00 * dx + back.M01 * dy + back.M02,
                    back.M10 * dx + back.M11 * dy + back.M12,
                    border,
                    out b,
                    out g,
                    out r);
                row[dx * 4] = ToByte(b);
                row[dx * 4 + 1] = ToByte(g);
                row[dx * 4 + 2] = ToByte(r);
                // Alpha is always set opaque; the source's alpha is never read.
                row[dx * 4 + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Overload for a single plane of floats. It uses the same mapping, with one value per
    /// pixel; samples outside the source read as 0.
    /// </summary>
    /// <exception cref="System.ArgumentException">
    /// source or destination is smaller than its size: the loop below reads/writes with no
    /// bounds check of its own.
    /// </exception>
    public static void Warp(
        System.ReadOnlySpan<float> source,
        int sourceWidth,
        int sourceHeight,
        Affine2x3 sourceToDestination,
        System.Span<float> destination,
        int destinationWidth,
        int destinationHeight)
    {
        // The per-pixel loop indexes both spans directly, so their lengths are checked once here.
        if (source.Length < sourceWidth * sourceHeight || destination.Length < destinationWidth * destinationHeight)
        {
            throw new System.ArgumentException("Source or destination is smaller than its size.");
        }

        var back = sourceToDestination.Invert();
        for (var dy = 0; dy < destinationHeight; dy++)
        {
            for (var dx = 0; dx < destinationWidth; dx++)
            {
                double sourceX = back.M00 * dx + back.M01 * dy + back.M02;
                double sourceY = back.M10 * dx + back.M11 * dy + back.M12;
                // Floor clamps far-off coordinates, so the x + 1 and y + 1 below cannot overflow.
                var x = Floor(sourceX);
                var y = Floor(sourceY);
                // fx and fy lie in [0, 1). For sourceX 2.25, x is 2 and fx is 0.25, so the value
                // is 0.75 of column 2 plus 0.25 of column 3.
                var fx = (float)(sourceX - x);
                var fy = (float)(sourceY - y);
                var valueAt0 = At(source, sourceWidth, sourceHeight, x, y);
                var valueAt1 = At(source, sourceWidth, sourceHeight, x + 1, y);
                var valueAt2 = At(source, sourceWidth, sourceHeight, x, y + 1);
                var valueAt3 = At(source, sourceWidth, sourceHeight, x + 1, y + 1);
                var top = valueAt0 + fx * (valueAt1 - valueAt0);
                var bottom = valueAt2 + fx * (valueAt3 - valueAt2);
                destination[dy * destinationWidth + dx] = top + fy * (bottom - top);
            }
        }
    }

    /// <summary>
    /// The bilinear blue, green and red of the source at (sx, sy). Pixel centres are at
    /// integer coordinates.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Sample(
        ReadOnlyBgraImage source,
        double sx,
        double sy,
        WarpBorder border,
        out float b,
        out float g,
        out float r)
    {
        var x = Floor(sx);
        var y = Floor(sy);
        var fx = (float)(sx - x);
        var fy = (float)(sy - y);
        var width = source.Width;
        var height = source.Height;
        // When x is -1, x + 1 still reaches column 0, so only x below -1 is wholly outside; the
        // same holds for y.
        if (border == WarpBorder.Transparent && (x >= width || y >= height || x < -1 || y < -1))
        {
            // Transparent: no pixel of the surface falls in the sample's neighbourhood,
            // so the whole sample is empty.
            b = g = r = 0;
            return;
        }

        var replicate = border == WarpBorder.Replicate;
        var o00 = Offset(source, x, y, replicate);
        var o01 = Offset(source, x + 1, y, replicate);
        var o10 = Offset(source, x, y + 1, replicate);
        var o11 = Offset(source, x + 1, y + 1, replicate);
        var pixels = source.Pixels;
        b = Lerp(pixels, o00, o01, o10, o11, channel: 0, fx, fy);
        g = Lerp(pixels, o00, o01, o10, o11, channel: 1, fx, fy);
        r = Lerp(pixels, o00, o01, o10, o11, channel: 2, fx, fy);
    }

    /// <summary>
    /// The byte offset of a source pixel. Replicate clamps the coordinate into the surface;
    /// otherwise a pixel outside the surface gives -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Offset(ReadOnlyBgraImage source, int x, int y, bool replicate)
    {
        if (replicate)
        {
            // Clamping each coordinate repeats the edge row or column for points outside the
            // surface.
            return Math.Clamp(y, 0, source.Height - 1) * source.Stride + Math.Clamp(x, 0, source.Width - 1) * 4;
        }

        // The uint cast turns a negative coordinate into a huge one, so a single comparison
        // rejects both sides.
        return (uint)x >= (uint)source.Width || (uint)y >= (uint)source.Height ? -1 : y * source.Stride + x * 4;
    }

    /// <summary>
    /// Bilinear over the four neighbours. A missing corner counts as zero; the other corners
    /// are not re-weighted.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Lerp(System.ReadOnlySpan<byte> px, int o00, int o01, int o10, int o11, int channel, float fx, float fy)
    {
        // A missing corner reads as 0, so samples near the edge fade toward black instead of
        // keeping the inside colour.
        float v00 = o00 < 0 ? 0 : px[o00 + channel];
        float v01 = o01 < 0 ? 0 : px[o01 + channel];
        float v10 = o10 < 0 ? 0 : px[o10 + channel];
        float v11 = o11 < 0 ? 0 : px[o11 + channel];
        var top = v00 + fx * (v01 - v00);
        var bottom = v10 + fx * (v11 - v10);
        return top + fy * (bottom - top);
    }

    /// <summary>
    /// One value of a single plane, or 0 outside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float At(System.ReadOnlySpan<float> source, int width, int height, int x, int y)
        => (uint)x >= (uint)width || (uint)y >= (uint)height ? 0 : source[y * width + x];

    /// <summary>
    /// MathF.Round rounds halves to even, so 2.5 gives 2. The clamp catches any value outside 0 to
    /// 255.
    /// </summary>
    internal static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v), 0, 255);

    /// <summary>
    /// Clamps first, because the mapping can go outside <c>int</c>'s range (for example, a
    /// point far off the surface), and casting such a value gives no meaningful result.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int Floor(double v) => (int)Math.Floor(Math.Clamp(v, -1e8, 1e8));
}
