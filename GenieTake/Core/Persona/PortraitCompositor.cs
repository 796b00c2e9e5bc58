/*
 * Blends an enhanced square face crop, given as three float RGB planes, back into an NV12 frame
 * whose background is built once from the framed photo. The constructor converts that background
 * and composes the canvas-to-crop mapping. It then samples the crop mask into 0..256 weights per
 * frame pixel and keeps the even-aligned box and the per-row-pair column spans that carry weight.
 * Each render first turns the network output into padded luma and interleaved chroma textures.
 * Then, for each pair of luma rows, it blends two luma rows and one chroma row inside that box by
 * bilinear sampling of those textures. The AVX2 path handles whole groups of 8 luma or 16 chroma
 * bytes and hands the remaining columns to the scalar routines, which also serve as the full
 * fallback.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace GenieTake.Core.Persona;

/// <summary>
/// Takes the enhanced crop back to the NV12 frame.
///
/// The background frame is rendered once from the framed photo, so each
/// render only touches the weighted rectangle.
/// </summary>
public sealed class PortraitCompositor
{
    /// <summary>
    /// Weight scale: 256 means the crop replaces the background and 0 leaves it, so every blend
    /// divides by 256 with a shift by 8; e.g. w = 256 gives (p * 256 + 128) &gt;&gt; 8 = p exactly,
    /// and w = 0 gives the background byte exactly.
    /// </summary>
    internal const int MaxWeight = 256;

    /// <summary>
    /// Side length of the square crop, of the mask and of each network output plane.
    /// </summary>
    private readonly int _cropSize;
    /// <summary>
    /// Full NV12 frame of the framed photo, filled once in the constructor; blending and
    /// CopyBackground read from it, never from the caller's buffer.
    /// </summary>
    private readonly byte[] _background = new byte[PeopleModel.FrameBytes];
    /// <summary>
    /// Weights for Rect, row-major with Rect.Width per row; stays empty when the constructor
    /// returns early, which is why both render paths stop when Rect.Width is zero.
    /// </summary>
    private readonly ushort[] _weights = [];
    /// <summary>
    /// Two entries per luma row pair: the even start and even exclusive end column, relative to
    /// Rect.X, of the columns where either row has weight; 0 and 0 for a pair with none.
    /// </summary>
    private readonly int[] _spans = [];
    /// <summary>
    /// Texture row length in texels: the crop width plus one padding texel on each side.
    /// </summary>
    private readonly int _pitch;
    /// <summary>
    /// Padded luma texture, one byte per texel; the four spare bytes keep a 4-byte gather that
    /// starts near the end of the last padded row inside the array.
    /// </summary>
    private readonly byte[] _lumaTexture;
    /// <summary>
    /// Padded chroma texture with u and v interleaved, two bytes per texel, so texel (i, j) starts
    /// at byte 2 * (i * pitch + j).
    /// </summary>
    private readonly byte[] _chromaTexture;

    /// <summary>
    /// The full background frame converted from the framed photo, in the same NV12 layout as the
    /// render target.
    /// </summary>
    public ReadOnlySpan<byte> Background => _background;

    /// <summary>The weighted destination bounding box, even-aligned.</summary>
    public PixelRect Rect { get; }

    /// <summary>
    /// Bounding box of pixels with non-zero weight before even alignment.
    /// </summary>
    internal PixelRect WeightBounds { get; }

    /// <summary>
    /// Maps a frame pixel (x, y), with pixel centres at integers, to crop coordinates; the
    /// constructor samples the mask with it in double, and every render samples the textures with
    /// it in float.
    /// </summary>
    internal Affine2x3 CanvasToCrop { get; }

    public PortraitCompositor(
        ReadOnlyBgraImage photo,
        FaceBox face,
        Affine2x3 photoToCrop,
        ReadOnlySpan<float> mask,
        int cropSize = 512)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(cropSize, 2);
        if (mask.Length != cropSize * cropSize)
        {
            throw new ArgumentException($"Mask must be {cropSize}x{cropSize}.", nameof(mask));
        }

        _cropSize = cropSize;
        _pitch = cropSize + 2;
        _lumaTexture = new byte[_pitch * _pitch + 4];
        _chromaTexture = new byte[2 * _pitch * _pitch + 4];

        // PortraitFraming lays the photo out on a canvas of the model's frame size; the NV12
        // conversion of that canvas becomes the fixed background.
        var framing = new PortraitFraming(photo, face, PeopleModel.Width, PeopleModel.Height);
        Nv12.FromBgra32(framing.Canvas, PeopleModel.Stride, _background);

        // Canvas pixel -> photo pixel -> crop. The frame area that can be
        // covered is bounded by the crop's four corners mapped back.
        var band = framing.BandSource;
        // Photo columns per band column and photo rows per canvas row.
        var bandScale = (double)band.Width / framing.BandWidth;
        var rowScale = (double)band.Height / PeopleModel.Height;
        // Pixel-centre mapping: canvas column x goes to band.X + (x - BandLeft + 0.5) * bandScale
        // - 0.5, so with bandScale 2 the centre of column BandLeft lands at band.X + 0.5, between
        // the two photo columns it covers; rows work the same from row 0.
        var canvasToFrame = new Affine2x3(
            bandScale, 0, band.X + ((0.5 - framing.BandLeft) * bandScale) - 0.5,
            0, rowScale, band.Y + (0.5 * rowScale) - 0.5);
        // Compose applies canvasToFrame first and photoToCrop second, giving canvas to crop in one
        // matrix.
        CanvasToCrop = Compose(photoToCrop, canvasToFrame);

        var frameToCrop = CanvasToCrop.Invert();

        (int X, int Y)[] corners = [((-1), (-1)), (cropSize, (-1)), (cropSize, cropSize), ((-1), cropSize)];
        // The corners at -1 and cropSize sit one texel past each crop edge, because the bilinear
        // mask, which reads zero outside the crop, still gives non-zero weight up to one texel
        // beyond it; their images under frameToCrop bound the frame area.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var (x, y) in corners)
        {
            var p = frameToCrop.Transform(new Vector2(x, y));
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }

        // A margin around the mapped corners, clipped to the band and the
        // frame height.
        var left = framing.BandLeft;
        var right = framing.BandLeft + framing.BandWidth;
        // Floor - 1 and Ceiling + 2 widen the box, the +2 because the end is exclusive; clipping
        // keeps columns in BandLeft up to BandLeft + BandWidth and rows in 0 up to Height.
        var x0 = Clip(Math.Floor(minX) - 1, left, right);
        var x1 = Clip(Math.Ceiling(maxX) + 2, left, right);
        var y0 = Clip(Math.Floor(minY) - 1, 0, PeopleModel.Height);
        var y1 = Clip(Math.Ceiling(maxY) + 2, 0, PeopleModel.Height);
        // An empty box or an all-zero mapping leaves Rect empty and the weight arrays empty, so
        // render does nothing.
        if (x1 <= x0 || y1 <= y0 || CanvasToCrop == default)
        {
            return;
        }

        // raw covers the clipped box, row-major with x1 - x0 per row.
        var raw = new ushort[(x1 - x0) * (y1 - y0)];
        var minWx = int.MaxValue;
        var minWy = int.MaxValue;
        var maxWx = int.MinValue;
        var maxWy = int.MinValue;
        for (var y = y0; y < y1; y++)
        {
            for (var x = x0; x < x1; x++)
            {
                var sx = (CanvasToCrop.M00 * x) + (CanvasToCrop.M01 * y) + CanvasToCrop.M02;
                var sy = (CanvasToCrop.M10 * x) + (CanvasToCrop.M11 * y) + CanvasToCrop.M12;
                // Mask sampled bilinearly in crop space, clamped to 0..1 and scaled to
                // 0..MaxWeight; e.g. a mask value 0.5 gives 128, and 1.2 clamps to 256.
                var weight = (ushort)Math.Round(Math.Clamp(MaskAt(mask, cropSize, sx, sy), 0, 1) * MaxWeight);
                raw[((y - y0) * (x1 - x0)) + x - x0] = weight;

                if (weight != 0)
                {
                    // Bounds track only non-zero weights; the max values are exclusive ends.
                    minWx = Math.Min(minWx, x);
                    maxWx = Math.Max(maxWx, x + 1);
                    minWy = Math.Min(minWy, y);
                    maxWy = Math.Max(maxWy, y + 1);
                }
            }
        }

        // No pixel got weight, so Rect stays empty.
        if (maxWx <= minWx)
        {
            return;
        }

        WeightBounds = new PixelRect(minWx, minWy, maxWx - minWx, maxWy - minWy);

        // Both axes even, so nothing is chroma sampled across the band edge.
        var rx = minWx & ~1;
        var ry = minWy & ~1;
        var endX = (maxWx + 1) & ~1;
        var endY = (maxWy + 1) & ~1;
        Rect = new PixelRect(rx, ry, endX - rx, endY - ry);

        // Copies raw into Rect; cells added by even rounding that fall outside the clipped box get
        // weight 0.
        _weights = new ushort[Rect.Width * Rect.Height];
        _spans = new int[Rect.Height];
        for (var y = 0; y < Rect.Height; y++)
        {
            for (var x = 0; x < Rect.Width; x++)
            {
                var mx = Rect.X + x;
                var my = Rect.Y + y;
                var inRaw = mx >= x0 && mx < x1 && my >= y0 && my < y1;
                _weights[(y * Rect.Width) + x] = inRaw ? raw[((my - y0) * (x1 - x0)) + mx - x0] : (ushort)0;
            }
        }

        // Per row pair, the even-aligned columns that carry any weight.
        // Columns outside it keep the background.
        for (var pair = 0; pair < Rect.Height / 2; pair++)
        {
            // min starts high and max at 0, so a pair without weight ends with min >= max.
            var min = int.MaxValue;
            var max = 0;
            for (var x = 0; x < Rect.Width; x++)
            {
                // A column counts if either row of the pair has weight, since the chroma sample
                // over it mixes both rows.
                if (_weights[2 * pair * Rect.Width + x] == 0 && _weights[(2 * pair + 1) * Rect.Width + x] == 0)
                {
                    continue;
                }

                min = Math.Min(min, x);
                max = x + 1;
            }

            ref var spanLeft = ref _spans[2 * pair];
            ref var spanRight = ref _spans[(2 * pair) + 1];

            // Empty pair: both ends 0, so Render only copies background for it.
            if (min >= max)
            {
                spanLeft = 0;
                spanRight = 0;
                continue;
            }

            // Rounded to even like Rect, so the chroma loops starting here stay on whole u/v
            // pairs; e.g. min 3 and max 8 give span 2..8.
            var start = min & ~1;

            var end = (max + 1) & ~1;

            spanLeft = start;
            spanRight = end;
        }
    }

    /// <summary>Weight of frame pixel (x, y); zero outside <see cref="Rect"/>.</summary>
    internal int Weight(int x, int y)
    {
        // Frame coordinates outside Rect, which is every coordinate when Rect is empty, report
        // zero.
        if (x < Rect.X || x >= Rect.X + Rect.Width || y < Rect.Y || y >= Rect.Y + Rect.Height)
        {
            return 0;
        }

        return _weights[((y - Rect.Y) * Rect.Width) + x - Rect.X];
    }

    /// <summary>Renders with AVX2 where available, otherwise scalar.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Render(ReadOnlySpan<float> rgbPlanes, Span<byte> nv12)
    {
        // Validation runs before anything else, so a short buffer throws even when there is
        // nothing to blend.
        Validate(rgbPlanes, nv12);
        if (!Avx2.IsSupported)
        {
            RenderScalar(rgbPlanes, nv12);
            return;
        }

        if (Rect.Width == 0)
        {
            return;
        }

        // Textures must be rebuilt before any row, since the vector loops and the scalar tails
        // both read them.
        Textures(rgbPlanes, vector: true);
        for (var pair = 0; pair < Rect.Height / 2; pair++)
        {
            var first = _spans[2 * pair];
            var last = _spans[(2 * pair) + 1];
            // Copies background across the whole Rect width of both luma rows and the chroma row,
            // so columns outside the span, which blending skips, hold background; inside the span
            // the blend rewrites them from _background.
            CopyBackground(pair, nv12);
            if (first != last)
            {
                // Each vector routine returns the first column it did not handle and the scalar
                // routine finishes up to the span end; e.g. for span 2..22 luma vectors do 2..17
                // and scalar 18..21, while chroma's 16-byte step does 2..17 and scalar the pairs
                // at 18 and 20.
                LumaScalar(2 * pair, LumaVector(2 * pair, first, last, nv12), last, nv12);
                LumaScalar((2 * pair) + 1, LumaVector((2 * pair) + 1, first, last, nv12), last, nv12);
                ChromaScalar(pair, ChromaVector(pair, first, last, nv12), last, nv12);
            }
        }
    }

    /// <summary>Scalar path, kept separate so it can be checked without AVX2.</summary>
    internal void RenderScalar(ReadOnlySpan<float> rgbPlanes, Span<byte> nv12)
    {
        Validate(rgbPlanes, nv12);
        if (Rect.Width == 0)
        {
            return;
        }

        Textures(rgbPlanes, vector: false);
        // Blends the whole Rect width of every row without a background copy; weight 0 returns the
        // background byte exactly, so the result matches Render outside the spans.
        for (var pair = 0; pair < Rect.Height / 2; pair++)
        {
            LumaScalar(2 * pair, 0, Rect.Width, nv12);
            LumaScalar((2 * pair) + 1, 0, Rect.Width, nv12);
            ChromaScalar(pair, 0, Rect.Width, nv12);
        }
    }

    /// <summary>
    /// Both buffers may be longer than needed; only their leading parts are read or written.
    /// </summary>
    private void Validate(ReadOnlySpan<float> rgbPlanes, Span<byte> nv12)
    {
        if (rgbPlanes.Length < 3 * _cropSize * _cropSize)
        {
            throw new ArgumentException($"The network output needs {3 * _cropSize * _cropSize} floats.", nameof(rgbPlanes));
        }

        if (nv12.Length < PeopleModel.FrameBytes)
        {
            throw new ArgumentException($"NV12 frame must be {PeopleModel.FrameBytes} bytes.", nameof(nv12));
        }
    }

    /// <summary>
    /// NV12 with row stride Width: luma rows first, then one interleaved u/v row per two luma rows
    /// after Height luma rows. top is even because Rect.Y is, so top / 2 is the exact chroma row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CopyBackground(int pair, Span<byte> nv12)
    {
        // Restore the background under this row pair before blending over it.
        var top = Rect.Y + 2 * pair;
        var x = Rect.X;
        var width = Rect.Width;
        _background.AsSpan(top * PeopleModel.Width + x, width)
            .CopyTo(nv12.Slice(top * PeopleModel.Width + x, width));
        _background.AsSpan((top + 1) * PeopleModel.Width + x, width)
            .CopyTo(nv12.Slice((top + 1) * PeopleModel.Width + x, width));
        _background.AsSpan(PeopleModel.Width * PeopleModel.Height + (top / 2) * PeopleModel.Width + x, width)
            .CopyTo(nv12.Slice(PeopleModel.Width * PeopleModel.Height + (top / 2) * PeopleModel.Width + x, width));
    }

    /// <summary>
    /// Converts the R, G and B float planes into YUV textures with crop pixel (i, j) at padded
    /// texel (i + 1, j + 1), then fills the padding so every border texel repeats its nearest crop
    /// texel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void Textures(ReadOnlySpan<float> rgbPlanes, bool vector)
    {
        var n = _cropSize;
        var pix = n * n;
        var pitch = _pitch;
        fixed (float* input = rgbPlanes)
        fixed (byte* luma = _lumaTexture)
        fixed (byte* chroma = _chromaTexture)
        {
            var planeG = input + pix;
            var planeB = input + (2 * pix);
            var max255 = Vector256.Create(255f);
            var half = Vector256.Create(128);
            for (var row = 0; row < n; row++)
            {
                var src = row * n;
                var dst = ((row + 1) * pitch) + 1;
                var col = 0;
                if (vector)
                {
                    for (; col + 8 <= n; col += 8)
                    {
                        var r = ToByte(Avx.LoadVector256(input + src + col), max255);
                        var g = ToByte(Avx.LoadVector256(planeG + src + col), max255);
                        var b = ToByte(Avx.LoadVector256(planeB + src + col), max255);

                        // Integer BT.601 studio-range conversion; e.g. white, R = G = B = 255,
                        // gives Y = ((220 * 255 + 128) >> 8) + 16 = 219 + 16 = 235 and U = V =
                        // 128, since each chroma row's coefficients sum to zero.
                        var y = (((r * 66) + (g * 129) + (b * 25) + half) >> 8) + Vector256.Create(16);
                        // The shift on signed lanes is arithmetic, so negative sums floor before
                        // the 128 offset; e.g. R = G = 255, B = 0 gives -28432 >> 8 = -112, so U =
                        // 16.
                        var u = (((r * -38) + (g * -74) + (b * 112) + half) >> 8) + half;
                        var v = (((r * 112) + (g * -94) + (b * -18) + half) >> 8) + half;

                        // Each lane holds a single byte; narrowing keeps
                        // the low bytes.
                        Unsafe.WriteUnaligned(luma + dst + col, Bytes(y.AsUInt32()));
                        // u sits in bits 0..7 and v in bits 8..15 of each lane, so narrowing to
                        // 16-bit lanes yields 16 bytes u, v, u, v... for 8 texels at twice the
                        // luma offset.
                        var packed = (u | (v << 8)).AsUInt32();
                        Unsafe.WriteUnaligned(chroma + (2 * (dst + col)),
                            Vector128.Narrow(packed.GetLower(), packed.GetUpper()));
                    }
                }

                // Scalar tail for the last columns when n is not a multiple of 8, and for every
                // column when vector is false.
                for (; col < n; col++)
                {
                    var r = Channel(input[src + col]);
                    var g = Channel(planeG[src + col]);
                    var b = Channel(planeB[src + col]);
                    luma[dst + col] = Nv12.Luma(r, g, b);
                    chroma[2 * (dst + col)] = Nv12.ChromaU(r, g, b);
                    chroma[(2 * (dst + col)) + 1] = Nv12.ChromaV(r, g, b);
                }

                // Pad the row by repeating its edge pixels on both sides.
                luma[dst - 1] = luma[dst];
                luma[dst + n] = luma[dst + n - 1];
                *(ushort*)(chroma + (2 * (dst - 1))) = *(ushort*)(chroma + (2 * dst));
                *(ushort*)(chroma + (2 * (dst + n))) = *(ushort*)(chroma + (2 * (dst + n - 1)));
            }

            // The top padding row copies crop row 0 and the bottom one copies crop row n - 1;
            // those rows already carry padded ends, so the corners repeat the crop corners too.
            // Chroma rows are 2 * pitch bytes.
            Buffer.MemoryCopy(luma + pitch, luma, pitch, pitch);
            Buffer.MemoryCopy(luma + (n * pitch), luma + ((n + 1) * pitch), pitch, pitch);
            Buffer.MemoryCopy(chroma + (2 * pitch), chroma, 2 * pitch, 2 * pitch);
            Buffer.MemoryCopy(chroma + (2 * n * pitch), chroma + (2 * (n + 1) * pitch), 2 * pitch, 2 * pitch);
        }
    }

    /// <summary>
    /// Clamps an output value to 0..1 and scales it to the byte range for the scalar conversions.
    /// </summary>
    private static int Channel(float v) =>
        AffineWarp.ToByte(Math.Clamp(v, 0f, 1f) * 255f);

    /// <summary>Clamps to 0..1, scales by <paramref name="max"/> and rounds.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> ToByte(Vector256<float> v, Vector256<float> max) =>
        Vector256.ConvertToInt32(
            Vector256.Round(Vector256.Min(Vector256.Max(v, Vector256<float>.Zero), Vector256<float>.One) * max));

    /// <summary>
    /// One output byte per lane of <paramref name="v"/>, in order. Callers
    /// use a single 64-bit store rather than eight byte stores.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong Bytes(Vector256<uint> v)
    {
        // Both narrowings keep only low bits, so each lane must already hold 0..255; the upper
        // eight bytes are zero and the low 64 bits hold the eight results.
        var narrow = Vector128.Narrow(v.GetLower(), v.GetUpper());
        var bytes = Vector128.Narrow(narrow, Vector128<ushort>.Zero);
        return Vector128.ToScalar(Vector128.AsUInt64(bytes));
    }

    /// <summary>
    /// Blends 8 pixels of Rect row y per step, from column x up to the last full group before end,
    /// and returns where it stopped for LumaScalar to finish. The row terms of CanvasToCrop are
    /// folded into x0 and y0 once, so each lane only adds its column times M00 or M10.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe int LumaVector(int y, int x, int end, Span<byte> nv12)
    {
        var m = CanvasToCrop;
        var cy = Rect.Y + y;
        var x0 = (float)((m.M01 * cy) + m.M02);
        var y0 = (float)((m.M11 * cy) + m.M12);
        var xc = (float)m.M00;
        var yc = (float)m.M10;
        var lowest = Vector256.Create(-1);
        var last = Vector256.Create(_cropSize - 1);
        var pitch = Vector256.Create(_pitch);
        var mask255 = Vector256.Create(255);
        var weightMax = Vector256.Create(MaxWeight);
        var half = Vector256.Create(128);

        fixed (byte* texture = _lumaTexture)
        fixed (ushort* weights = _weights)
        fixed (byte* background = _background)
        fixed (byte* dst = &nv12.GetPinnableReference())
        {
            var rowBase = cy * PeopleModel.Width;
            var at = rowBase + Rect.X;
            for (; x + 8 <= end; x += 8)
            {
                // Iota gives the 8 consecutive frame columns of this step.
                var cx = Iota + Vector256.Create((float)(Rect.X + x));
                var sx = Vector256.Create(x0) + (Vector256.Create(xc) * cx);
                var sy = Vector256.Create(y0) + (Vector256.Create(yc) * cx);

                // Bilinear over the texture: each gather reads two adjacent
                // texels from one row. The texture is padded by one texel,
                // so index (i + 1, j + 1) holds crop(i, j).
                var index = Sample(sx, sy, lowest, last, pitch, out var fx, out var fy);
                // Scale 1 makes the index a byte offset; on little-endian x86 each 32-bit lane
                // holds the texel at index in its low byte and its right neighbour in the next.
                var top = Avx2.GatherVector256((int*)texture, index, 1);
                var bottom = Avx2.GatherVector256((int*)texture, index + pitch, 1);

                var present = Lerp(
                    top & mask255, (top >>> 8) & mask255,
                    bottom & mask255, (bottom >>> 8) & mask255, fx, fy);

                // Eight weights and eight background bytes, zero-extended to 32-bit lanes; with
                // weights summing to 256 the blend stays within 0..255.
                var w = Avx2.ConvertToVector256Int32(weights + (y * Rect.Width) + x);
                var bg = Avx2.ConvertToVector256Int32(background + at + x);
                var value = ((present * w) + (bg * (weightMax - w)) + half) >> 8;
                Unsafe.WriteUnaligned(dst + at + x, Bytes(value.AsUInt32()));
            }
        }

        return x;
    }

    /// <summary>
    /// Texture index of the texel at or above and left of (sx, sy), and
    /// the fractions. Coordinates are clamped to the padded texture.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> Sample(
        Vector256<float> sx, Vector256<float> sy,
        Vector256<int> lowest, Vector256<int> last, Vector256<int> pitch,
        out Vector256<float> fx, out Vector256<float> fy)
    {
        // Fractions come from the unclamped floor, so past an edge they only mix two equal padding
        // texels; e.g. with a 512 crop, sx = 600.4 clamps to column 511 and reads texture columns
        // 512 and 513, both crop column 511.
        var floorX = Vector256.Floor(sx);
        var floorY = Vector256.Floor(sy);
        fx = sx - floorX;
        fy = sy - floorY;
        var col = Vector256.Min(Vector256.Max(Vector256.ConvertToInt32(floorX), lowest), last);
        var row = Vector256.Min(Vector256.Max(Vector256.ConvertToInt32(floorY), lowest), last);
        // Adding one per axis skips the padding row and column.
        return ((row + Vector256<int>.One) * pitch) + col + Vector256<int>.One;
    }

    /// <summary>
    /// Bilinear blend of four texels, first across x on each row, then across y, rounded to an
    /// integer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> Lerp(
        Vector256<int> p00, Vector256<int> p01, Vector256<int> p10, Vector256<int> p11,
        Vector256<float> fx, Vector256<float> fy)
    {
        var f00 = Vector256.ConvertToSingle(p00);
        var f01 = Vector256.ConvertToSingle(p01);
        var f10 = Vector256.ConvertToSingle(p10);
        var f11 = Vector256.ConvertToSingle(p11);
        var top = f00 + fx * (f01 - f00);
        var bottom = f10 + fx * (f11 - f10);
        return Vector256.ConvertToInt32(Vector256.Round(top + fy * (bottom - top)));
    }

    /// <summary>
    /// Per-pixel form of LumaVector over columns x to end of Rect row y, used for vector tails and
    /// the scalar path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void LumaScalar(int y, int x, int end, Span<byte> nv12)
    {
        var m = CanvasToCrop;
        var cy = Rect.Y + y;
        var x0 = (float)((m.M01 * cy) + m.M02);
        var y0 = (float)((m.M11 * cy) + m.M12);
        var xc = (float)m.M00;
        var yc = (float)m.M10;
        var rowBase = cy * PeopleModel.Width;
        var texture = _lumaTexture;

        for (; x < end; x++)
        {
            var p = Rect.X + x;
            var index = Sample(x0 + (xc * p), y0 + (yc * p), out var fx, out var fy);
            var present = Lerp(
                texture[index], texture[index + 1],
                texture[index + _pitch], texture[index + _pitch + 1],
                fx, fy);
            var w = _weights[(y * Rect.Width) + x];
            var at = rowBase + Rect.X + x;
            // The shift applies to the whole sum, since + binds tighter than >>.
            nv12[at] = (byte)((present * w) + (_background[at] * (MaxWeight - w)) + 128 >> 8);
        }
    }

    /// <summary>
    /// Top-left texture index for crop coordinate (sx, sy), and the
    /// fractional part.
    /// </summary>
    private int Sample(float sx, float sy, out float fx, out float fy)
    {
        var floorX = MathF.Floor(sx);
        var floorY = MathF.Floor(sy);
        fx = sx - floorX;
        fy = sy - floorY;

        // Coordinates outside -1 .. cropSize-1 would land on the padding,
        // which already holds the clamped value, so clamping is harmless.
        var col = Math.Clamp((int)floorX, -1, _cropSize - 1);
        var row = Math.Clamp((int)floorY, -1, _cropSize - 1);
        // Byte index into the luma texture; chroma callers double it for two bytes per texel.
        return ((row + 1) * _pitch) + col + 1;
    }

    private static int Lerp(float p00, float p01, float p10, float p11, float fx, float fy)
    {
        var top = p00 + (fx * (p01 - p00));
        var bottom = p10 + (fx * (p11 - p10));
        return (int)MathF.Round(top + (fy * (bottom - top)));
    }

    /// <summary>
    /// Blends 8 chroma samples per step, 16 interleaved bytes covering 16 frame columns, from even
    /// column x, and returns where it stopped for ChromaScalar.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe int ChromaVector(int pair, int x, int end, Span<byte> nv12)
    {
        var m = CanvasToCrop;

        // Chroma row `pair` covers luma rows 2*pair and 2*pair+1 and is
        // sampled at their centre.
        var cy = Rect.Y + (2 * pair) + 0.5;
        var x0 = (float)((m.M01 * cy) + m.M02);
        var y0 = (float)((m.M11 * cy) + m.M12);
        var xc = (float)m.M00;
        var yc = (float)m.M10;
        var lowest = Vector256.Create(-1);
        var last = Vector256.Create(_cropSize - 1);
        var pitch = Vector256.Create(_pitch);
        var mask255 = Vector256.Create(255);
        var weightMax = Vector256.Create(MaxWeight);
        var half = Vector256.Create(128);
        var two = Vector256.Create(2);
        var one16 = Vector256.Create((short)1);

        // Select u or v from each interleaved pair.
        var zeroPad = Vector256.Create((short)1, (short)0, (short)1, (short)0, (short)1, (short)0, (short)1, (short)0,
                                       (short)1, (short)0, (short)1, (short)0, (short)1, (short)0, (short)1, (short)0);
        var onePad = Vector256.Create((short)0, (short)1, (short)0, (short)1, (short)0, (short)1, (short)0, (short)1,
                                      (short)0, (short)1, (short)0, (short)1, (short)0, (short)1, (short)0, (short)1);

        fixed (byte* texture = _chromaTexture)
        fixed (ushort* weights = _weights)
        fixed (byte* background = _background)
        fixed (byte* dst = &nv12.GetPinnableReference())
        {
            // The chroma plane starts after Height luma rows; Rect.Y is even, so its chroma rows
            // start at Rect.Y / 2.
            var rowBase = (PeopleModel.Height + (Rect.Y / 2) + pair) * PeopleModel.Width;
            var at = rowBase + Rect.X;
            for (; x + 16 <= end; x += 16)
            {
                // 16 bytes starting at `at + x` are 8 (u, v) pairs, one per
                // even source column.
                var cx = EvenIota + Vector256.Create(Rect.X + x + 0.5f);
                var sx = Vector256.Create(x0) + (Vector256.Create(xc) * cx);
                var sy = Vector256.Create(y0) + (Vector256.Create(yc) * cx);

                // Doubled for two bytes per texel; the bottom texel row is two pitches of bytes
                // further.
                var index = Sample(sx, sy, lowest, last, pitch, out var fx, out var fy) * 2;
                var top = Avx2.GatherVector256((int*)texture, index, 1);
                var bottom = Avx2.GatherVector256((int*)texture, index + pitch + pitch, 1);

                // Each gather lane holds u, v of the left texel, then u, v of the right one, low
                // byte first.
                var u = Lerp((top & mask255), ((top >>> 16) & mask255), (bottom & mask255), (bottom >>> 16) & mask255, fx, fy);
                var v = Lerp((top >>> 8) & mask255, top >>> 24,
                             (bottom >>> 8) & mask255, bottom >>> 24, fx, fy);

                // Rounded mean of the 2x2 weights under each chroma sample.
                var start = ((2 * pair) * Rect.Width) + x;
                var maskPair = Avx.LoadVector256((short*)(weights + start)) +
                               Avx.LoadVector256((short*)(weights + start + Rect.Width));
                // Adding both rows gives 16 column sums of at most 512; multiply-adding with ones
                // folds them into 8 sums of four weights, and + 2 >> 2 rounds the mean; e.g. 256,
                // 256, 256, 0 give (768 + 2) >> 2 = 192.
                var w = Avx2.MultiplyAddAdjacent(maskPair, one16) + two >> 2;

                // 16 background bytes widened to 16-bit lanes u, v, u, v...; multiply-adding with
                // the 1, 0 or 0, 1 pattern picks u or v of each pair into one 32-bit lane.
                var bgPair = Avx2.ConvertToVector256Int16(background + at + x);
                var bgU = Avx2.MultiplyAddAdjacent(bgPair, zeroPad);
                var bgV = Avx2.MultiplyAddAdjacent(bgPair, onePad);

                var valueU = ((u * w) + (bgU * (weightMax - w)) + half) >> 8;
                var valueV = ((v * w) + (bgV * (weightMax - w)) + half) >> 8;

                // Each lane holds u in its low byte and v in the next;
                // narrowing keeps both.
                var packed = (valueU | (valueV << 8)).AsUInt32();
                var out16 = Vector128.Narrow(packed.GetLower(), packed.GetUpper());
                Unsafe.WriteUnaligned(dst + at + x, out16);
            }
        }

        return x;
    }

    /// <summary>
    /// Per-sample form of ChromaVector, stepping two frame columns per u/v pair; x must be even,
    /// which Rect, the spans and the vector return value keep.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ChromaScalar(int pair, int x, int end, Span<byte> nv12)
    {
        var m = CanvasToCrop;
        var cy = Rect.Y + (2 * pair) + 0.5;
        var x0 = (float)((m.M01 * cy) + m.M02);
        var y0 = (float)((m.M11 * cy) + m.M12);
        var xc = (float)m.M00;
        var yc = (float)m.M10;
        var rowBase = (PeopleModel.Height + (Rect.Y / 2) + pair) * PeopleModel.Width;
        var texture = _chromaTexture;

        for (; x < end; x += 2)
        {
            var p = Rect.X + x + 0.5f;
            var index = 2 * Sample(x0 + (xc * p), y0 + (yc * p), out var fx, out var fy);
            var row = index + (2 * _pitch);
            // Neighbouring texels are two bytes apart, so u uses offsets 0 and 2 and v offsets 1
            // and 3.
            var u = Lerp(texture[index], texture[index + 2], texture[row], texture[row + 2], fx, fy);
            var v = Lerp(texture[index + 1], texture[index + 3], texture[row + 1], texture[row + 3], fx, fy);

            var start = (2 * pair * Rect.Width) + x;
            var below = start + Rect.Width;
            // Rounded mean of the four weights under this sample; the shift applies after the
            // whole sum.
            var w = _weights[start] + _weights[start + 1] + _weights[below] + _weights[below + 1] + 2 >> 2;

            var at = rowBase + Rect.X + x;
            nv12[at] = (byte)((u * w) + (_background[at] * (MaxWeight - w)) + 128 >> 8);
            nv12[at + 1] = (byte)((v * w) + (_background[at + 1] * (MaxWeight - w)) + 128 >> 8);
        }
    }

    /// <summary>
    /// Bilinear mask lookup at a crop coordinate; here p10 is the right neighbour and p01 the one
    /// below, and cells outside read 0, so the weight fades to 0 one texel past the edge.
    /// </summary>
    private static double MaskAt(ReadOnlySpan<float> mask, int size, double sx, double sy)
    {
        var x = AffineWarp.Floor(sx);
        var y = AffineWarp.Floor(sy);
        var fx = (float)(sx - x);
        var fy = (float)(sy - y);
        var p00 = At(mask, size, x, y);
        var p10 = At(mask, size, x + 1, y);
        var p01 = At(mask, size, x, y + 1);
        var p11 = At(mask, size, x + 1, y + 1);
        var top = p00 + (fx * (p10 - p00));
        var bottom = p01 + (fx * (p11 - p01));
        return top + (fy * (bottom - top));
    }

    /// <summary>
    /// The unsigned casts turn negative coordinates into large values, so one comparison per axis
    /// rejects both sides.
    /// </summary>
    private static float At(ReadOnlySpan<float> mask, int size, int x, int y) =>
        (uint)x >= (uint)size || (uint)y >= (uint)size ? 0 : mask[(y * size) + x];

    /// <summary>
    /// Returns the mapping that applies inner first and outer second: the product of the two 3x3
    /// matrices with implicit last row 0, 0, 1.
    /// </summary>
    private static Affine2x3 Compose(Affine2x3 outer, Affine2x3 inner) => new(
        (outer.M00 * inner.M00) + (outer.M01 * inner.M10),
        (outer.M00 * inner.M01) + (outer.M01 * inner.M11),
        (outer.M00 * inner.M02) + (outer.M01 * inner.M12) + outer.M02,
        (outer.M10 * inner.M00) + (outer.M11 * inner.M10),
        (outer.M10 * inner.M01) + (outer.M11 * inner.M11),
        (outer.M10 * inner.M02) + (outer.M11 * inner.M12) + outer.M12);

    /// <summary>
    /// Callers pass whole values from Floor or Ceiling, so the int cast after clamping loses
    /// nothing.
    /// </summary>
    private static int Clip(double v, int min, int max) => (int)Math.Clamp(v, min, max);

    /// <summary>
    /// Lane offsets added to a base column: consecutive columns for luma, every second column for
    /// chroma pairs.
    /// </summary>
    private static readonly Vector256<float> Iota = Vector256.Create(0f, 1, 2, 3, 4, 5, 6, 7);
    private static readonly Vector256<float> EvenIota = Vector256.Create(0f, 2, 4, 6, 8, 10, 12, 14);
}
