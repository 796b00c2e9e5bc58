using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// One frame turned into a size a screen can show: the camera's 1920x1080 NV12 picture becomes a 960x540 BGRA one,
/// half the size each way.
/// </summary>
public static class PreviewImage
{
    public const int Width = 960;
    public const int Height = 540;
    public const int ByteCount = Width * Height * 4;

    private const int SourceWidth = GenieConstants.FrameWidth;
    private const int LumaBytes = SourceWidth * GenieConstants.FrameHeight;
    /// <summary>
    /// NV12 has a full-size luma plane followed by half-size interleaved color pairs: 1920 * 1080 *
    /// 3 / 2 = 3,110,400 bytes.
    /// </summary>
    private const int Nv12Bytes = LumaBytes * 3 / 2;

    /// <remarks>
    /// Each preview pixel is the rounded average of the four luma samples it covers, and the four share one color pair,
    /// so every color pair is read once. The coefficients are the usual integer ones for studio-range BT.601.
    /// </remarks>
    public static void FromNv12(ReadOnlySpan<byte> nv12, Span<byte> bgra)
    {
        // Only minimum sizes are checked; longer buffers are read or written only at the front.
        if (nv12.Length < Nv12Bytes) throw new ArgumentException($"An NV12 frame is {Nv12Bytes} bytes.", nameof(nv12));
        if (bgra.Length < ByteCount) throw new ArgumentException($"The preview needs {ByteCount} bytes.", nameof(bgra));

        for (int row = 0; row < Height; row++)
        {
            var evenPicture = nv12.Slice(2 * row * SourceWidth, SourceWidth);
            var oddPicture = nv12.Slice((2 * row + 1) * SourceWidth, SourceWidth);
            // The color plane has 540 rows of 1920 bytes, and each one covers two luma rows, so
            // preview row n uses color row n.
            var color = nv12.Slice(LumaBytes + row * SourceWidth, SourceWidth);
            var destination = bgra.Slice(row * Width * 4, Width * 4);
            for (int x = 0; x < Width; x++)
            {
                // Adding 2 rounds the average. Subtracting 16 makes studio black (16) zero.
                int luma = (evenPicture[2 * x] + evenPicture[2 * x + 1] + oddPicture[2 * x] + oddPicture[2 * x + 1] + 2) / 4 - 16;
                // In each pair, the blue difference comes first and the red second.
                int blue = color[2 * x] - 128;
                int red = color[2 * x + 1] - 128;
                // The coefficients are scaled by 256, and +128 rounds. White luma 235 gives (298 *
                // 219 + 128) >> 8 = 255.
                destination[4 * x] = Clamp((298 * luma + 516 * blue + 128) >> 8);
                destination[4 * x + 1] = Clamp((298 * luma - 100 * blue - 208 * red + 128) >> 8);
                destination[4 * x + 2] = Clamp((298 * luma + 409 * red + 128) >> 8);
                destination[4 * x + 3] = 255;
            }
        }
    }

    /// <summary>
    /// The sums can fall below 0 or pass 255 for colors outside the range.
    /// </summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
