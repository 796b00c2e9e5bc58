namespace GenieTake.Core;

public sealed partial class BackgroundCompositor
{
    /// <summary>
    /// Blurs a plane of interleaved <paramref name="channels"/> in place with a box of
    /// 2 × <paramref name="radius"/> + 1 pixels, across and then down; pixels past an edge
    /// repeat the edge pixel. <paramref name="scratch"/> holds the plane between the two passes.
    /// </summary>
    private static void BoxBlur(Span<byte> plane, int width, int height, int channels, int radius, Span<byte> scratch)
    {
        int window = 2 * radius + 1, rowBytes = width * channels;
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<byte> row = plane.Slice(y * rowBytes, rowBytes);
            Span<byte> into = scratch.Slice(y * rowBytes, rowBytes);
            for (int c = 0; c < channels; c++)
            {
                int sum = 0;
                for (int k = -radius; k <= radius; k++) sum += row[Math.Clamp(k, 0, width - 1) * channels + c];
                for (int x = 0; x < width; x++)
                {
                    // Rounded: adding half the window before dividing rounds halves up.
                    into[x * channels + c] = (byte)((sum + window / 2) / window);
                    sum += row[Math.Min(x + radius + 1, width - 1) * channels + c] - row[Math.Max(x - radius, 0) * channels + c];
                }
            }
        }
        for (int x = 0; x < rowBytes; x++)
        {
            int sum = 0;
            for (int k = -radius; k <= radius; k++) sum += scratch[Math.Clamp(k, 0, height - 1) * rowBytes + x];
            for (int y = 0; y < height; y++)
            {
                plane[y * rowBytes + x] = (byte)((sum + window / 2) / window);
                sum += scratch[Math.Min(y + radius + 1, height - 1) * rowBytes + x] - scratch[Math.Max(y - radius, 0) * rowBytes + x];
            }
        }
    }
}
