using GenieTake.Core;
using GenieTake.Core.Persona;

namespace GenieTake.App.ViewModels;

/// <summary>
/// Cuts a square of the take's NV12 webcam and shapes it a Bubble.
/// </summary>
/// <remarks>
/// Each output pixel takes its nearest source pixel; the output is premultiplied B8G8R8A8, with the
/// shape's edge antialiased in the alpha.
/// </remarks>
public static class BubbleImage
{
    /// <summary>Cuts <paramref name="crop"/> out of a 1920x1080 NV12 frame into a <paramref name="size"/>-square Bubble of that shape.</summary>
    /// <remarks>A rounded square's corner radius is 0.22 of its side.</remarks>
    public static void Render(
        ReadOnlySpan<byte> nv12, PixelRect crop, int size, bool mirror, BubbleShape shape, Span<byte> bgra)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1, nameof(size));
        // 1920×1080 luma bytes plus half as many interleaved CbCr bytes: 2073600 + 1036800.
        if (nv12.Length < GenieConstants.FrameBytes)
            throw new ArgumentException("An NV12 frame is 3110400 bytes.", nameof(nv12));
        if (bgra.Length < size * size * 4)
            throw new ArgumentException($"A {size}x{size} Bubble needs {size * size * 4} bytes.", nameof(bgra));

        var half = size / 2.0;
        // corner is 0 for a circle, so the distance is measured from the centre. At size 200 a
        // rounded square has radius 44 and corner 56.
        var radius = shape == BubbleShape.Circle ? half : size * 0.22;
        var corner = half - radius;

        // Up to 1024 ints (4 KB) go on the stack; larger sizes use the heap.
        Span<int> columns = size <= 1024 ? stackalloc int[size] : new int[size];
        for (var column = 0; column < size; column++)
            // Each output column's source column, clamped into the frame.
            columns[mirror ? size - 1 - column : column] = Math.Clamp(crop.X + (int)((column + 0.5) * crop.Width / size), 0, 1919);

        for (var y = 0; y < size; y++)
        {
            var sourceY = Math.Clamp(crop.Y + (int)((y + 0.5) * crop.Height / size), 0, 1079);
            var luma = nv12.Slice(sourceY * GenieConstants.FrameWidth, GenieConstants.FrameWidth);
            // The chroma plane starts after the 2073600 luma bytes. Two luma rows share one CbCr
            // row.
            var chroma = nv12.Slice(2073600 + sourceY / 2 * GenieConstants.FrameWidth, GenieConstants.FrameWidth);

            // The vertical part of the distance is the same for the whole row.
            var distance = Math.Abs(y + 0.5 - half) - corner;
            var row = bgra.Slice(y * size * 4, size * 4);
            for (var x = 0; x < size; x++)
            {
                var dx = Math.Abs(x + 0.5 - half) - corner;
                // Signed distance to the shape's edge; the alpha is zero outside it.
                var outside = Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) + Math.Max(distance, 0) * Math.Max(distance, 0))
                              + Math.Min(Math.Max(dx, distance), 0) - radius;
                // The alpha ramps across one pixel at the edge: 255 at half a pixel inside it, 0
                // at half a pixel outside.
                var alpha = (int)Math.Round(Math.Clamp(0.5 - outside, 0, 1) * 255);

                var pixel = row.Slice(x * 4, 4);
                // Fully transparent pixels skip the colour conversion.
                if (alpha == 0)
                {
                    pixel.Clear();
                    continue;
                }

                // BT.601 limited-range YUV to RGB, per pixel.
                var tap = columns[x];
                var y1 = luma[tap] - 16;
                // Two columns share a CbCr pair. The even byte is Cb and the odd byte is Cr.
                var cb = chroma[tap & ~1] - 128;
                var cr = chroma[tap | 1] - 128;
                // Fixed-point coefficients scaled by 256; the +128 rounds before the shift.
                pixel[0] = Premultiply((298 * y1 + 516 * cb + 128) >> 8, alpha);
                pixel[1] = Premultiply((298 * y1 - 100 * cb - 208 * cr + 128) >> 8, alpha);
                pixel[2] = Premultiply((298 * y1 + 409 * cr + 128) >> 8, alpha);
                pixel[3] = (byte)alpha;
            }
        }
    }

    /// <summary>
    /// The clamp holds the converted value within 0..255, and the +127 rounds the division by 255.
    /// </summary>
    private static byte Premultiply(int value, int alpha)
        => (byte)((Math.Clamp(value, 0, 255) * alpha + 127) / 255);
}
