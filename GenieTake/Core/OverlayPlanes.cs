using System.Numerics;

namespace GenieTake.Core;

/// <summary>A still overlay's two compositing planes for an NV12 frame,
/// computed once so every frame only blends. <c>Create</c> pays the
/// unpremultiply, RGB→YCbCr and 2×2 chroma-average passes; <see cref="MovedBy"/>
/// re-places the planes at an even offset without recomputing them, and
/// <see cref="BlendOnto"/> blends them onto a frame in place.</summary>
public sealed class OverlayPlanes
{
    /// <summary>The two-aligned frame rectangle the planes cover.</summary>
    public PixelRect Rect { get; }

    /// <summary>Whether the planes hold the whole two-aligned bitmap
    /// rectangle, untruncated by the frame edges.</summary>
    private readonly bool _whole;

    /// <summary>
    /// MovedBy passes the same arrays to the new instance; nothing in this class writes them after
    /// Create.
    /// </summary>
    private OverlayPlanes(PixelRect rect, ushort[] lumaInverse, ushort[] lumaAdd,
                          ushort[] chromaInverse, ushort[] chromaAdd, bool whole)
    {
        Rect = rect;
        _whole = whole;
        _lumaInverse = lumaInverse;
        _lumaAdd = lumaAdd;
        _chromaInverse = chromaInverse;
        _chromaAdd = chromaAdd;
    }

    private readonly ushort[] _lumaInverse;
    private readonly ushort[] _lumaAdd;
    private readonly ushort[] _chromaInverse;
    private readonly ushort[] _chromaAdd;

    /// <summary>The planes for a premultiplied BGRA bitmap placed at (x, y) at
    /// the given opacity; null when the opacity is not positive, the bitmap
    /// cannot be placed in the frame, or no pixel ends up covered.</summary>
    public static OverlayPlanes? Create(ReadOnlySpan<byte> premultipliedBgra, int stride,
                                        int bitmapWidth, int bitmapHeight, int x, int y,
                                        double opacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bitmapWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(bitmapHeight, 1);
        // The last row needs only width × 4 bytes, not a whole stride. The long product keeps a
        // large stride from overflowing.
        if (stride < bitmapWidth * 4 || premultipliedBgra.Length < (long)stride * (bitmapHeight - 1) + bitmapWidth * 4)
        {
            throw new ArgumentException($"A {bitmapWidth}x{bitmapHeight} BGRA bitmap needs stride >= {bitmapWidth * 4} and enough bytes.",
                                        nameof(premultipliedBgra));
        }
        // Written as !(opacity > 0) so that NaN is rejected too.
        if (!(opacity > 0)) return null;
        opacity = Math.Min(opacity, 1);

        if (OverlayLayout.Place(x, y, bitmapWidth, bitmapHeight) is not { } rect) return null;
        int width = rect.Width, height = rect.Height;
        int[] coverage = new int[width * height];   // 0..256, scaled by opacity
        ushort[] luma = new ushort[width * height];
        ushort[] chromaCb = new ushort[width * height], chromaCr = new ushort[width * height];

        // Whether any pixel ended up with nonzero coverage; with none there is
        // nothing to blend.
        bool coveredPixel = false;
        for (int row = 0; row < height; row++)
        {
            int boundedY = rect.Y + row - y;
            for (int column = 0; column < width; column++)
            {
                int boundedX = rect.X + column - x;
                if (boundedX < 0 || boundedX >= bitmapWidth || boundedY < 0 || boundedY >= bitmapHeight)
                    continue;                            // pad: zero coverage, contributes nothing

                ReadOnlySpan<byte> pixel = premultipliedBgra.Slice(boundedY * stride + boundedX * 4, 4);
                int alpha = pixel[3];
                if (alpha == 0) continue;

                int index = row * width + column;
                // Coverage is scaled to 0..256, so full coverage makes the inverse 0 and replaces
                // the frame byte outright. Example: alpha 128 at opacity 0.5 gives round(64.25) =
                // 64.
                coverage[index] = (int)Math.Round(alpha * opacity * 256d / 255d);
                coveredPixel |= coverage[index] > 0;

                // The conversion works on straight colour, so the premultiplied channels are
                // divided back out first.
                int r = Unpremultiply(pixel[2], pixel[3]), g = Unpremultiply(pixel[1], pixel[3]), b = Unpremultiply(pixel[0], pixel[3]);
                // These are BT.601 studio-range integer coefficients: white maps to luma 235, and
                // Cb and Cr sit at 128 for any grey.
                luma[index]     = (ushort)Clamp((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
                chromaCb[index] = (ushort)Clamp((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
                chromaCr[index] = (ushort)Clamp((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);
            }
        }
        if (!coveredPixel) return null;

        var lumaInverse = new ushort[width * height];
        var lumaAdd = new ushort[width * height];
        for (int index = 0; index < coverage.Length; index++)
        {
            ushort c = (ushort)coverage[index];
            lumaInverse[index] = (ushort)(256 - c);
            // The product is at most 256 × 255 = 65280, which fits a ushort.
            lumaAdd[index] = (ushort)(c * luma[index]);
        }

        // One Cb/Cr pair per 2×2 block of the two-aligned rectangle.
        var chromaInverse = new ushort[(width * height) / 2];
        // There are width/2 pairs per row, two bytes each, over height/2 rows, giving width ×
        // height / 2. This relies on the rectangle being two-aligned.
        var chromaAdd = new ushort[(width * height) / 2];
        Span<int> block = stackalloc int[4];
        for (int pairY = 0; pairY < height / 2; pairY++)
        {
            for (int pairX = 0; pairX < width / 2; pairX++)
            {
                block[0] = (2 * pairY) * width + 2 * pairX;
                block[1] = (2 * pairY) * width + 2 * pairX + 1;
                block[2] = (2 * pairY + 1) * width + 2 * pairX;
                block[3] = (2 * pairY + 1) * width + 2 * pairX + 1;
                int sumCoverage = 0, sumCb = 0, sumCr = 0;
                foreach (int index in block)
                {
                    sumCoverage += coverage[index];
                    sumCb += coverage[index] * chromaCb[index];
                    sumCr += coverage[index] * chromaCr[index];
                }
                // Chroma is averaged weighted by coverage, so uncovered pixels with zero chroma do
                // not pull the mean down. The add term is that mean times roundedMean, rounded
                // half up. Example: coverages 256, 256, 0, 0 with Cb 200 give roundedMean 128 and
                // an add of 25600 = 128 × 200.
                int roundedMean = (sumCoverage + 2) / 4;                       // mean coverage 0..256
                int mapY = pairY * width + 2 * pairX;
                chromaInverse[mapY] = chromaInverse[mapY + 1] = (ushort)(256 - roundedMean);
                // Cb then Cr, the NV12 interleave.
                chromaAdd[mapY]     = sumCoverage == 0 ? (ushort)0 : (ushort)((((long)roundedMean * sumCb * 2 + sumCoverage) / (2 * sumCoverage)));
                chromaAdd[mapY + 1] = sumCoverage == 0 ? (ushort)0 : (ushort)((((long)roundedMean * sumCr * 2 + sumCoverage) / (2 * sumCoverage)));
            }
        }

        // Whole means the rectangle equals the bitmap's span rounded out to even edges: x 3 with
        // width 10 gives X 2 and width 12. Any other rectangle fails this test, and MovedBy then
        // refuses to move the planes.
        long placedX = x & ~1L, placedY = y & ~1L;
        bool whole = rect.X == placedX && rect.Y == placedY &&
                     rect.Width == (((long)x + bitmapWidth + 1L) & ~1L) - placedX &&
                     rect.Height == (((long)y + bitmapHeight + 1L) & ~1L) - placedY;
        return new OverlayPlanes(rect, lumaInverse, lumaAdd, chromaInverse, chromaAdd, whole);
    }

    /// <summary>The same planes at an even whole-pixel offset, without
    /// recomputing them. Null for an odd offset, for planes truncated by the
    /// frame edges, or when the moved rectangle would leave the frame.</summary>
    public OverlayPlanes? MovedBy(int dx, int dy)
    {
        // Only whole planes move, and only by even offsets so the chroma grid
        // stays aligned.
        if (((dx | dy) & 1) != 0 || !_whole) return null;
        // Long sums keep a large offset from wrapping past the range checks.
        long boundedX = (long)Rect.X + dx, boundedY = (long)Rect.Y + dy;
        if (boundedX < 0 || boundedY < 0 ||
            boundedX + Rect.Width > GenieConstants.FrameWidth ||
            boundedY + Rect.Height > GenieConstants.FrameHeight)
        {
            return null;                                     // off the frame: a new cache is needed
        }
        return new OverlayPlanes(Rect with { X = (int)boundedX, Y = (int)boundedY },
                                 _lumaInverse, _lumaAdd, _chromaInverse, _chromaAdd, _whole);
    }

    /// <summary>Blends the planes onto a 1920×1080 NV12 frame in place: each
    /// covered byte becomes <c>(byte × inverse + add + 128) >> 8</c>.</summary>
    public void BlendOnto(Span<byte> nv12Frame)
    {
        // The size is 1920 × 1080 luma bytes plus half as many interleaved chroma bytes: 2073600 +
        // 1036800.
        if (nv12Frame.Length != GenieConstants.FrameBytes)
            throw new ArgumentException($"Frame must be {GenieConstants.FrameBytes} bytes.", nameof(nv12Frame));

        int width = Rect.Width;

        // Y plane, one frame row per plane row.
        for (int row = 0; row < Rect.Height; row++)
        {
            int offset = (Rect.Y + row) * GenieConstants.FrameStride + Rect.X;
            BlendRow(nv12Frame.Slice(offset, width),
                     _lumaInverse.AsSpan(row * width, width),
                     _lumaAdd.AsSpan(row * width, width));
        }

        // UV plane: half as many rows, Cb/Cr pairs interleaved.
        for (int row = 0; row < Rect.Height / 2; row++)
        {
            // The UV plane starts after the 1080 luma rows. With a two-aligned rectangle Rect.Y /
            // 2 is exact. One Cb/Cr pair spans two pixels and two bytes, so the column offset
            // stays Rect.X.
            int offset = (GenieConstants.FrameHeight + Rect.Y / 2 + row) * GenieConstants.FrameStride + Rect.X;
            BlendRow(nv12Frame.Slice(offset, width),
                     _chromaInverse.AsSpan(row * width, width),
                     _chromaAdd.AsSpan(row * width, width));
        }
    }

    /// <summary>One row, vectorized where the hardware allows, with a scalar
    /// tail doing the same arithmetic. The sums stay below 2^16, so the
    /// widened ushorts lose nothing and the shifted results fit a byte.</summary>
    private static void BlendRow(Span<byte> pixels, ReadOnlySpan<ushort> inverse, ReadOnlySpan<ushort> add)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var rounding = new Vector<ushort>(128);
            // Each byte vector widens into two ushort vectors, hence the 2 × block and 2 × block +
            // 1 indices. Bytes left after the last whole vector go to the scalar loop.
            var bytes = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Vector<byte>>(pixels);
            var highs = System.Runtime.InteropServices.MemoryMarshal.Cast<ushort, Vector<ushort>>(inverse);
            var lows = System.Runtime.InteropServices.MemoryMarshal.Cast<ushort, Vector<ushort>>(add);
            for (int block = 0; block < bytes.Length; block++)
            {
                Vector.Widen(bytes[block], out Vector<ushort> early, out Vector<ushort> late);
                // The largest sum is 255 × (256 − c) + 255 × c + 128 = 65408, below 2^16, so the
                // ushort lanes do not wrap.
                early = Vector.ShiftRightLogical(early * highs[2 * block] + lows[2 * block] + rounding, 8);
                late = Vector.ShiftRightLogical(late * highs[2 * block + 1] + lows[2 * block + 1] + rounding, 8);
                bytes[block] = Vector.Narrow(early, late);
            }
            i = bytes.Length * Vector<byte>.Count;
        }

        for (; i < pixels.Length; i++)
            pixels[i] = (byte)((pixels[i] * inverse[i] + add[i] + 128) >> 8);
    }

    /// <summary>
    /// Rounds to nearest and caps at 255 for a channel above its alpha. Example: channel 64 at
    /// alpha 128 gives (16320 + 64) / 128 = 128.
    /// </summary>
    private static int Unpremultiply(byte channel, byte alpha) =>
        alpha == 255 ? channel : Math.Min(255, (channel * 255 + alpha / 2) / alpha);

    private static int Clamp(int value) => Math.Clamp(value, 0, 255);
}
