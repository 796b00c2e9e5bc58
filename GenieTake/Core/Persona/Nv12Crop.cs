/*
 * Renders a square crop of an NV12 frame into three planar float channels (red, then green, then
 * blue), each scaled to [0,1]. Each output pixel is mapped through the crop-to-frame affine, and
 * the four frame pixels around that point are blended bilinearly. ToRgbPlanes pins the planes and
 * the tensor, then walks the output rows. On AVX2 hardware it tries eight pixels at once with
 * Eight, and uses One for all eight if any of them lies near the frame edge. Pixels left over
 * after the eight-wide blocks always go through One, and both paths convert each tap to RGB before
 * interpolating.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace GenieTake.Core.Persona;

internal static class Nv12Crop
{
    /// <summary>
    /// Carries the pinned plane pointers, strides and size to the helpers. The pointers are valid
    /// only inside the fixed block of ToRgbPlanes, so a Frame must not outlive that call.
    /// </summary>
    private readonly struct Frame
    {
        public readonly unsafe byte* Luma, Chroma;
        public readonly int LumaStride, ChromaStride, Width, Height;
        public unsafe Frame(byte* luma, int lumaStride, byte* chroma, int chromaStride, int width, int height)
        { Luma = luma; Chroma = chroma; LumaStride = lumaStride; ChromaStride = chromaStride; Width = width; Height = height; }
    }

    /// <summary>Bilinear sampling of an NV12 crop into [0,1] planes, red plane
    /// first, then green and blue. Taps outside the frame read as black.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void ToRgbPlanes(
        ReadOnlyNv12Image frame, Affine2x3 cropToFrame, int size, Span<float> tensor)
    {
        // Channel planes lie size*size floats apart and are written through raw pointers with no
        // bounds check, so tensor must hold at least 3*size*size floats.
        int plane = size * size;
        fixed (byte* ly = frame.Luma)
        fixed (byte* ch = frame.Chroma)
        fixed (float* red0 = tensor)
        {
            var img = new Frame(ly, frame.LumaStride, ch, frame.ChromaStride, frame.Width, frame.Height);
            for (int oy = 0; oy < size; oy++)
            {
                // The row term of the affine (M01*oy and M11*oy) is the same along the whole row.
                // It is computed once here, and each pixel adds only its x term.
                double fy = cropToFrame.M01 * oy, gy = cropToFrame.M11 * oy;
                int row = oy * size, x = 0;
                // Height >= 4 keeps the unsigned bound f.Height - 3 in Eight at least 1. When
                // Eight returns false, some lane was near the edge, and all eight pixels are
                // redone by One, which handles edges.
                if (Avx2.IsSupported && img.Height >= 4)
                    for (; x + 8 <= size; x += 8)
                        if (!Eight(img, cropToFrame, fy, gy, x, red0 + row + x, plane))
                            for (int t = 0; t < 8; t++) One(img, cropToFrame, fy, gy, x + t, red0 + row + x + t, plane);
                for (; x < size; x++) One(img, cropToFrame, fy, gy, x, red0 + row + x, plane);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void One(in Frame f, Affine2x3 m,
        double my, double ny, int x, float* red, int plane)
    {
        double s = m.M00 * x + my + m.M02;
        double t = m.M10 * x + ny + m.M12;
        int x0 = AffineWarp.Floor(s), y0 = AffineWarp.Floor(t);
        float fx = (float)(s - x0), fy = (float)(t - y0);
        // x0 and y0 may be -1 because the +1 taps then still land in the frame, and Pixel returns
        // black for the taps outside it. For example, s=10.25 and t=-0.5 give x0=10, y0=-1,
        // fx=0.25 and fy=0.5. The top two taps are black, so each channel is half of the lower
        // row's blend.
        if (x0 >= f.Width || y0 >= f.Height || x0 < -1 || y0 < -1) { red[0] = red[plane] = red[2 * plane] = 0f; return; }

        Pixel(f, x0, y0, out int b00, out int g00, out int r00);
        Pixel(f, x0 + 1, y0, out int b01, out int g01, out int r01);
        Pixel(f, x0, y0 + 1, out int b10, out int g10, out int r10);
        Pixel(f, x0 + 1, y0 + 1, out int b11, out int g11, out int r11);
        red[0] = AffineWarp.ToByte(Lerp(r00, r01, r10, r11, fx, fy)) / 255f;
        red[plane] = AffineWarp.ToByte(Lerp(g00, g01, g10, g11, fx, fy)) / 255f;
        red[2 * plane] = AffineWarp.ToByte(Lerp(b00, b01, b10, b11, fx, fy)) / 255f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Pixel(in Frame f, int x, int y, out int b, out int g, out int r)
    {
        // Casting to unsigned rejects negative and too-large coordinates in one comparison.
        if ((uint)x >= (uint)f.Width || (uint)y >= (uint)f.Height) { b = g = r = 0; return; }
        // Chroma holds one interleaved U,V byte pair per 2x2 block of luma. The row is y/2, and x
        // rounded down to even points at U, with V in the next byte.
        byte* uv = f.Chroma + (y >> 1) * f.ChromaStride + (x & ~1);
        Nv12.ToBgr(f.Luma[y * f.LumaStride + x], uv[0], uv[1], out b, out g, out r);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Lerp(float p00, float p01, float p10, float p11, float fx, float fy)
    { float t = p00 + fx * (p01 - p00), b = p10 + fx * (p11 - p10); return t + fy * (b - t); }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe bool Eight(in Frame f, Affine2x3 m, double my, double ny, int x, float* red, int plane)
    {
        // A 256-bit vector holds four doubles, so lanes 0-3 use xs (x..x+3) and lanes 4-7 use xs1
        // (x+4..x+7).
        var xs = Iota4 + Vector256.Create((double)x); var xs1 = xs + Vector256.Create(4.0);
        var m00 = Vector256.Create(m.M00); var m10 = Vector256.Create(m.M10);
        var vy = Vector256.Create(my); var vn = Vector256.Create(ny);
        var m02 = Vector256.Create(m.M02); var m12 = Vector256.Create(m.M12);
        var s = m00 * xs + vy + m02; var s1 = m00 * xs1 + vy + m02;
        var t = m10 * xs + vn + m12; var t1 = m10 * xs1 + vn + m12;
        var ix = Floor(s); var ix1 = Floor(s1); var iy = Floor(t); var iy1 = Floor(t1);
        // Because Floor has already run, truncation gives the exact floored integer. The two
        // four-lane halves are then joined into one eight-lane int vector.
        var x0 = Vector256.Create(Avx.ConvertToVector128Int32WithTruncation(ix), Avx.ConvertToVector128Int32WithTruncation(ix1));
        var y0 = Vector256.Create(Avx.ConvertToVector128Int32WithTruncation(iy), Avx.ConvertToVector128Int32WithTruncation(iy1));
        // Every lane must satisfy 0 <= x0 <= Width-2 and 0 <= y0 <= Height-4, and the unsigned
        // cast makes negative values fail. If any of the eight mask bits is clear, the caller
        // handles the whole block with One.
        if ((Vector256.ExtractMostSignificantBits(
                Vector256.LessThan(x0.AsUInt32(), Vector256.Create((uint)(f.Width - 1))) &
                Vector256.LessThan(y0.AsUInt32(), Vector256.Create((uint)(f.Height - 3)))) & 0xFFu) != 0xFFu)
            return false;

        var fx = Vector256.Create(Avx.ConvertToVector128Single(s - ix), Avx.ConvertToVector128Single(s1 - ix1));
        var fy = Vector256.Create(Avx.ConvertToVector128Single(t - iy), Avx.ConvertToVector128Single(t1 - iy1));
        var bytes = Vector256.Create(0xFF);
        var idx = y0 * f.LumaStride + x0;
        // Each gather reads a 32-bit word at a byte offset (scale 1), so byte 0 is the tap at x0
        // and byte 1 the tap at x0+1. p01 is the same read one luma row lower.
        var p00 = Avx2.GatherVector256((int*)f.Luma, idx, 1);
        var p01 = Avx2.GatherVector256((int*)f.Luma, idx + Vector256.Create(f.LumaStride), 1);
        var cx0 = x0 & Vector256.Create(~1);
        // p10 and p11 hold U,V,U,V from chroma rows y0/2 and (y0+1)/2, starting at the even column
        // at or left of x0.
        var p10 = Avx2.GatherVector256((int*)f.Chroma, (y0 >> 1) * f.ChromaStride + cx0, 1);
        var p11 = Avx2.GatherVector256((int*)f.Chroma, (y0 + Vector256<int>.One >> 1) * f.ChromaStride + cx0, 1);
        // For odd x0, the right tap falls in the next chroma pair, bytes 2 and 3, while for even
        // x0 both taps share bytes 0 and 1. For example, x0=5 reads from column 4, using bytes 0-1
        // for pixel 5 and bytes 2-3 for pixel 6.
        var odd = Vector256.Equals(x0 & Vector256<int>.One, Vector256<int>.One);
        ToBgr(p00 & bytes, p10 & bytes, (p10 >>> 8) & bytes, out var b00, out var g00, out var r00);
        ToBgr((p00 >>> 8) & bytes, Vector256.ConditionalSelect(odd, (p10 >>> 16) & bytes, p10 & bytes),
                                   Vector256.ConditionalSelect(odd, p10 >>> 24, (p10 >>> 8) & bytes), out var b01, out var g01, out var r01);
        ToBgr(p01 & bytes, p11 & bytes, (p11 >>> 8) & bytes, out var b10, out var g10, out var r10);
        ToBgr((p01 >>> 8) & bytes, Vector256.ConditionalSelect(odd, (p11 >>> 16) & bytes, p11 & bytes),
                                   Vector256.ConditionalSelect(odd, p11 >>> 24, (p11 >>> 8) & bytes), out var b11, out var g11, out var r11);

        Avx.Store(red, Channel(r00, r01, r10, r11, fx, fy));
        Avx.Store(red + plane, Channel(g00, g01, g10, g11, fx, fy));
        Avx.Store(red + 2 * plane, Channel(b00, b01, b10, b11, fx, fy));
        return true;
    }

    // Clamped before flooring so that truncation to int32 cannot overflow.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Floor(Vector256<double> v) => Vector256.Floor(
        Vector256.Min(Vector256.Max(v, Vector256.Create(-1e8)), Vector256.Create(1e8)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ToBgr(Vector256<int> luma, Vector256<int> u, Vector256<int> v,
        out Vector256<float> b, out Vector256<float> g, out Vector256<float> r)
    {
        u -= Vector256.Create(128); v -= Vector256.Create(128);
        // The conversion works in fixed point with 20 fractional bits. Luma below 16 is clamped to
        // 0, and adding 1<<19 before the >>20 shifts makes them round to nearest.
        var t = Vector256.Max(luma - Vector256.Create(16), Vector256<int>.Zero) * 1220542 + Vector256.Create(1 << 19);
        b = Vector256.ConvertToSingle(Clamp((t + u * 2116026) >> 20));
        g = Vector256.ConvertToSingle(Clamp((t + v * -852492 + u * -409993) >> 20));
        r = Vector256.ConvertToSingle(Clamp((t + v * 1673527) >> 20));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> Clamp(Vector256<int> v) => Vector256.Min(Vector256.Max(v, Vector256<int>.Zero), Vector256.Create(255));
    /// <summary>
    /// Blends horizontally and then vertically, rounds, clamps to 0..255 and divides by 255, which
    /// gives the same [0,1] range as the scalar path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Channel(Vector256<float> p00, Vector256<float> p01, Vector256<float> p10, Vector256<float> p11, Vector256<float> fx, Vector256<float> fy)
    { var t = p00 + fx * (p01 - p00); var b = p10 + fx * (p11 - p10); return Vector256.Min(Vector256.Max(Vector256.Round(t + fy * (b - t)), Vector256<float>.Zero), Vector256.Create(255f)) / Vector256.Create(255f); }
    /// <summary>
    /// Lane offsets that are added to the first x of each eight-pixel block.
    /// </summary>
    private static readonly Vector256<double> Iota4 = Vector256.Create(0.0, 1, 2, 3);
}
