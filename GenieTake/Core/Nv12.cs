using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GenieTake.Core;

/// <summary>
/// Converts, copies and mirrors 1080p NV12 frames. The Y plane of Height rows is followed by an
/// interleaved U/V plane of Height/2 rows.
/// </summary>
public static class Nv12
{
    private const int Width = GenieConstants.FrameWidth;
    private const int Height = GenieConstants.FrameHeight;
    private const int Stride = GenieConstants.FrameStride;
    private const long FrameBytes = GenieConstants.FrameBytes;
    private const int Rows = Height * 3 / 2; // 1,620: Y plane followed by UV plane
    private const int BgraRowBytes = Width * 4;

    /// <remarks>
    /// Overlapping inputs are outside this contract.
    /// </remarks>
    public static void CopyFrame(
        ReadOnlySpan<byte> frame,
        Span<byte> destination,
        int destinationPitch)
    {
        // A longer frame is accepted. Only its first FrameBytes bytes are used.
        if (frame.Length < FrameBytes)
        {
            throw new ArgumentException($"Frame must be {FrameBytes} bytes.", nameof(frame));
        }

        ValidateDestination(destination, destinationPitch);

        // Same pitch: one copy for the whole frame.
        if (destinationPitch == Stride)
        {
            frame[..(int)FrameBytes].CopyTo(destination);
            return;
        }

        // Per-row copy: source stride is fixed by frame layout (Stride), destination pitch may differ.
        for (var row = 0; row < Rows; row++)
        {
            // Only Stride bytes per row are written. Any padding between Stride and
            // destinationPitch keeps what it held.
            frame.Slice(row * Stride, Stride).CopyTo(destination.Slice(row * destinationPitch, Stride));
        }
    }

    /// <summary>
    /// Copies the frame flipped left to right. Chroma rows are reversed as U/V pairs, so each pair keeps its order.
    /// </summary>
    public static void Mirror(ReadOnlySpan<byte> frame, Span<byte> destination)
    {
        if (frame.Length < FrameBytes || destination.Length < FrameBytes)
        {
            throw new ArgumentException($"Frames must be {FrameBytes} bytes.");
        }

        // The copy comes first and is then reversed in place, so the source is never written.
        frame[..(int)FrameBytes].CopyTo(destination);

        for (var row = 0; row < Rows; row++)
        {
            var line = destination.Slice(row * Stride, Stride);
            if (row < Height)
            {
                // Luma rows reverse byte by byte.
                line.Reverse();
            }
            else
            {
                // Viewed as 16-bit units, U0 V0 U1 V1 becomes U1 V1 U0 V0, so U stays before V.
                MemoryMarshal.Cast<byte, ushort>(line).Reverse();
            }
        }
    }

    /// <summary>
    /// A buffer of an unuseable shape is a programming error, not a runtime condition, so these throw rather than reporting.
    /// </summary>
    internal static void ValidateDestination(
        Span<byte> destination, int destinationPitch)
    {
        if (destinationPitch < Stride)
        {
            throw new ArgumentException($"Pitch must be at least {Stride}.", nameof(destinationPitch));
        }

        // The last row needs only Stride bytes, not a full pitch. The long multiply keeps a large
        // pitch times 1,619 from overflowing int.
        if (destination.Length < destinationPitch * (Rows - 1L) + Stride)
        {
            throw new ArgumentException("Destination is too small for one frame at this pitch.", nameof(destination));
        }
    }

    /// <summary>Full-frame wrapper around <see cref="FromBgra32Region"/>.</summary>
    public static void FromBgra32(
        ReadOnlySpan<byte> bgra, int bgraStride, Span<byte> nv12) =>
        FromBgra32Region(bgra, bgraStride, new PixelRect(0, 0, Width, Height), nv12);

    /// <summary>
    /// Only the pixels in the region are converted, together with the chroma of the 2x2 blocks it touches, which is sampled from
    /// the full block. The rest of the NV12 frame keeps what it held.
    /// </summary>
    public static void FromBgra32Region(
        ReadOnlySpan<byte> bgra, int bgraStride, PixelRect region, Span<byte> nv12)
    {
        // Same last-row rule as ValidateDestination, in long arithmetic.
        if (bgraStride < BgraRowBytes || bgra.Length < bgraStride * (Height - 1L) + BgraRowBytes)
        {
            throw new ArgumentException("BGRA image is too small.", nameof(bgra));
        }

        if (nv12.Length < FrameBytes)
        {
            throw new ArgumentException($"NV12 frame must be {FrameBytes} bytes.", nameof(nv12));
        }

        // The region is clipped to the frame. One lying wholly outside it returns below with
        // nothing written.
        var left = Math.Max(region.X, 0);
        var top = Math.Max(region.Y, 0);
        var right = Math.Min(region.X + region.Width, Width);
        var bottom = Math.Min(region.Y + region.Height, Height);

        if (right <= left || bottom <= top)
        {
            return;
        }

        for (var y = top; y < bottom; y++)
        {
            var source = bgra.Slice(y * bgraStride, BgraRowBytes);
            var destination = nv12.Slice(y * Width, Width);

            for (var x = left; x < right; x++)
            {
                // BGRA keeps blue at +0, green at +1 and red at +2. Alpha is ignored.
                destination[x] = Luma(source[x * 4 + 2], source[x * 4 + 1], source[x * 4]);
            }
        }

        // Covers every row pair the region touches. For example, top 3 and bottom 6 give blocks 1
        // and 2, which read rows 2 to 5, so rows outside the region can be sampled.
        var firstBlock = top / 2;
        var stop = (bottom + 1) / 2;

        for (var block = firstBlock; block < stop; block++)
        {
            var topRow = bgra.Slice(2 * block * bgraStride, BgraRowBytes);
            var bottomRow = bgra.Slice((2 * block + 1) * bgraStride, BgraRowBytes);
            var uvLine = nv12.Slice(Width * Height + block * Width, Width);

            // Same widening for columns: left 3 and right 6 give columns 1 and 2, which read
            // pixels 2 to 5.
            for (var column = left / 2; column < (right + 1) / 2; column++)
            {
                var x = column * 2 * 4;
                var x1 = x + 4;

                // The +2 rounds the four-pixel mean to nearest. For example, 10, 11, 11, 11 gives
                // (43 + 2) / 4 = 11.
                var b = (topRow[x] + topRow[x1] + bottomRow[x] + bottomRow[x1] + 2) / 4;
                var g = (topRow[x + 1] + topRow[x1 + 1] + bottomRow[x + 1] + bottomRow[x1 + 1] + 2) / 4;
                var r = (topRow[x + 2] + topRow[x1 + 2] + bottomRow[x + 2] + bottomRow[x1 + 2] + 2) / 4;

                uvLine[column * 2] = ChromaU(r, g, b);
                uvLine[column * 2 + 1] = ChromaV(r, g, b);
            }
        }
    }

    /// <summary>The inverse of <see cref="FromBgra32"/>.</summary>
    public static void ToBgra32(ReadOnlySpan<byte> nv12, Span<byte> bgra, int bgraStride)
    {
        if (nv12.Length < FrameBytes)
        {
            throw new ArgumentException($"NV12 frame must be {FrameBytes} bytes.", nameof(nv12));
        }

        if (bgraStride < BgraRowBytes || bgra.Length < bgraStride * (Height - 1L) + BgraRowBytes)
        {
            throw new ArgumentException("BGRA image is too small.", nameof(bgra));
        }

        for (var y = 0; y < Height; y++)
        {
            var lumaLine = nv12.Slice(y * Width, Width);
            // Each chroma row serves two luma rows.
            var uvLine = nv12.Slice(Width * Height + (y / 2) * Width, Width);
            var pixels = bgra.Slice(y * bgraStride, BgraRowBytes);

            for (var x = 0; x < Width; x++)
            {
                // x & ~1 selects the pair's U and x | 1 its V, so pixels 4 and 5 both read bytes 4
                // and 5.
                ToBgr(lumaLine[x], uvLine[x & ~1], uvLine[x | 1], out var blue, out var green, out var red);
                pixels[x * 4] = (byte)blue;
                pixels[x * 4 + 1] = (byte)green;
                pixels[x * 4 + 2] = (byte)red;
                pixels[x * 4 + 3] = 255;
            }
        }
    }

    /// <remarks>
    /// Fixed-point BT.601 limited-range conversion with <see cref="ToBgrShift"/> fractional bits, rounded to nearest.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ToBgr(int luma, int u, int v, out int b, out int g, out int r)
    {
        u -= 128;
        v -= 128;

        // Luma below 16 is taken as black. The added 2^19 makes the shift round to nearest. The
        // largest sum stays near 5.6e8, below int's 2^31.
        var scaledLuma = Math.Max(0, luma - 16) * ToBgrY + (1 << (ToBgrShift - 1));

        // Limited-range input with extreme chroma can exceed 0 to 255, so each channel is clamped.
        b = Math.Clamp((scaledLuma + ToBgrUB * u) >> ToBgrShift, 0, 255);
        g = Math.Clamp((scaledLuma + ToBgrVG * v + ToBgrUG * u) >> ToBgrShift, 0, 255);
        r = Math.Clamp((scaledLuma + ToBgrVR * v) >> ToBgrShift, 0, 255);
    }

    /// <summary>
    /// Each coefficient is scaled by 2^20. For example, ToBgrY / 2^20 is about 1.164.
    /// </summary>
    internal const int ToBgrShift = 20;
    internal const int ToBgrY = 1220542;
    internal const int ToBgrUB = 2116026;
    internal const int ToBgrUG = -409993;
    internal const int ToBgrVG = -852492;
    internal const int ToBgrVR = 1673527;

    /// <summary>
    /// Integer BT.601 with 8 fractional bits, where +128 rounds to nearest. For inputs from 0 to
    /// 255 the result stays within 16 to 235.
    /// </summary>
    internal static byte Luma(int r, int g, int b) =>
        Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);

    /// <summary>
    /// The shift on a negative sum is arithmetic, so it rounds toward minus infinity before the 128
    /// offset is added.
    /// </summary>
    internal static byte ChromaU(int r, int g, int b) =>
        Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);

    internal static byte ChromaV(int r, int g, int b) =>
        Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
