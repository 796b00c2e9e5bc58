using System;
using System.Numerics;
using System.Runtime.InteropServices;
using GenieTake.Core.Persona;

namespace GenieTake.Core;

/// <summary>
/// Cuts the caller out of the frame and lays the chosen background behind it.<br/>
/// The inference behind the matte runs slower than the frames — so the matte is the one
/// thing the caller owns: the last matte it produced stands until a fresh one arrives,
/// and the blur, the picture behind and every composited pixel keep up regardless.
/// </summary>
public sealed partial class BackgroundCompositor
{
    /// <summary>The model's matte grid — 256x160.</summary>
    public const int MaskWidth = 256, MaskHeight = 160;

    /// <summary>The frame every effect here works on.</summary>
    public const int Width = GenieConstants.FrameWidth, Height = GenieConstants.FrameHeight;

    /// <summary>An NV12 frame of that size: luma, then the interleaved chroma.</summary>
    public const int FrameBytes = Width * Height * 3 / 2;

    /// <summary>The matte's grid, one value per pixel.</summary>
    public const int ModelPixels = MaskWidth * MaskHeight;

    /// <summary>What the model reads — the matte's grid, CHW.</summary>
    public const int ModelInputLength = 3 * 256 * 160;

    /// <summary>The resampler the model is defined against.</summary>
    public static void ModelInput(ReadOnlyNv12Image frame, Span<float> input)
    {
        CheckFrame(frame);
        if (input.Length != ModelInputLength)
        {
            throw new ArgumentException($"The model input must be {ModelInputLength} floats.", nameof(input));
        }

        for (int my = 0; my < MaskHeight; my++)
        {
            // Pixel centres are mapped onto pixel centres. For the first mask row, 0.5 × 1080 /
            // 160 − 0.5 = 2.875, which reads source rows 2 and 3 with a weight of 0.875 on row 3.
            float sy = Math.Clamp((my + 0.5f) * Height / MaskHeight - 0.5f, 0, Height - 1);
            int y0 = (int)sy;
            int y1 = Math.Min(y0 + 1, Height - 1);
            float wy = sy - y0;
            ReadOnlySpan<byte> luma0 = frame.Luma.Slice(y0 * frame.LumaStride);
            ReadOnlySpan<byte> luma1 = frame.Luma.Slice(y1 * frame.LumaStride);
            // NV12 chroma has half the rows, so chroma row y0 / 2 serves both luma rows; chroma is
            // not interpolated vertically.
            ReadOnlySpan<byte> chroma = frame.Chroma.Slice((y0 / 2) * frame.ChromaStride);

            for (int mx = 0; mx < MaskWidth; mx++)
            {
                // Across the width, 1920 / 256 = 7.5, so the first mask column samples x = 3.25.
                float sx = Math.Clamp((mx + 0.5f) * Width / MaskWidth - 0.5f, 0, Width - 1);
                int x0 = (int)sx;
                int x1 = Math.Min(x0 + 1, Width - 1);
                float wx = sx - x0;

                float l0 = luma0[x0] + (luma0[x1] - luma0[x0]) * wx;
                float l1 = luma1[x0] + (luma1[x1] - luma1[x0]) * wx;
                // Rounded to the nearest integer luma before conversion, as a frame byte would be.
                int y = (int)(l0 + (l1 - l0) * wy + 0.5f);
                // Chroma bytes come in interleaved pairs, one pair for every two luma columns, so
                // the even offset at or below x0 starts the pair covering x0.
                int cx = x0 & ~1;
                Nv12.ToBgr(y, chroma[cx], chroma[cx + 1], out int b, out int g, out int r);

                // CHW: three planes of 256 × 160 = 40960 floats, in the order B, G, R.
                int at = my * MaskWidth + mx;
                // 0..255 maps onto −1..1: 0 gives −1, and 255 gives 1.
                input[at] = b / 127.5f - 1;
                input[MaskWidth * MaskHeight + at] = g / 127.5f - 1;
                input[2 * MaskWidth * MaskHeight + at] = r / 127.5f - 1;
            }
        }
    }

    private readonly float[] _state = new float[MaskWidth * MaskHeight];
    private readonly byte[] _lumaMask = new byte[MaskWidth * MaskHeight], _chromaMask = new byte[2 * MaskWidth * MaskHeight];
    private readonly byte[] _lumaAlpha = new byte[Width * Height], _chromaAlpha = new byte[Width * Height / 2];
    /// <summary>
    /// The small luma plane is 320 × 180 bytes and the interleaved small chroma plane is 320 × 90.
    /// One scratch buffer of the larger size serves both blurs.
    /// </summary>
    private readonly byte[] _smallLuma = new byte[320 * 180], _smallChroma = new byte[2 * 160 * 90], _scratch = new byte[320 * 180];
    /// <summary>From the matte's grid and from the blur's small frame up to the full luma and chroma planes.</summary>
    private readonly Upscaler _maskToLuma = new(MaskWidth, MaskHeight, 1, Width, Height);
    private readonly Upscaler _maskToChroma = new(MaskWidth, MaskHeight, 2, Width / 2, Height / 2);
    private readonly Upscaler _smallToLuma = new(320, 180, 1, Width, Height);
    private readonly Upscaler _smallToChroma = new(160, 90, 2, Width / 2, Height / 2);

    /// <summary>Whether there is a matte to use — a fresh one, or the last one still standing.</summary>
    public bool HasMask { get; private set; }

    /// <summary>Folds a new matte into the one standing, so its edge moves rather than jumps.</summary>
    /// <remarks>
    /// The first matte is taken as it comes: there is no previous one to smooth into, and
    /// a fade needs two things to fade between. The compositor starts with nothing, so
    /// "blend whatever is there" would open every call with the caller half faded out.
    /// </remarks>
    public void UpdateMask(ReadOnlySpan<float> alpha)
    {
        if (alpha.Length != _state.Length)
        {
            throw new ArgumentException($"The mask must be {MaskWidth}x{MaskHeight}.", nameof(alpha));
        }
        // At 0.5, a standing 0 moving toward a steady 1 reads 0.5, then 0.75, then 0.875.
        float blend = HasMask ? Smoothing : 1f;
        for (int i = 0; i < _state.Length; i++)
        {
            // A NaN counts as background. Other values are clamped into 0..1, so the state never
            // leaves that range.
            float to = float.IsNaN(alpha[i]) ? 0 : Math.Clamp(alpha[i], 0, 1);
            _state[i] += (to - _state[i]) * blend;
        }
        HasMask = true;
    }

    /// <summary>Drops the standing matte — for when the segmentation produced nothing this frame.</summary>
    public void ForgetMask()
    {
        // Cleared as well as flagged, so nothing of the old matte survives; the next UpdateMask
        // takes its matte whole anyway.
        Array.Clear(_state);
        HasMask = false;
    }

    /// <summary>How far each new matte moves the standing one.</summary>
    private const float Smoothing = 0.5f;

    /// <summary>How far the frame is shrunk on each side before it is blurred.</summary>
    private const int BlurScale = 6, SmallWidth = Width / BlurScale, SmallHeight = Height / BlurScale;

    private const int LumaRadius = 4, ChromaRadius = 2;
    private const int BlurPasses = 2;

    /// <summary>
    /// Writes the frame, blurred, into <paramref name="background"/>.<br/>
    /// <paramref name="strength"/> runs from 0, the frame as it is, to 100, fully blurred.
    /// </summary>
    public void Blur(ReadOnlyNv12Image frame, Span<byte> background, int strength = 100)
    {
        CheckFrame(frame);
        CheckFrameBuffer(background, nameof(background));
        ArgumentOutOfRangeException.ThrowIfNegative(strength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(strength, 100);

        // Weight 0 copies the frame unchanged into the background, skipping the shrink and blur.
        if (strength == 0)
        {
            Over(frame, background, 0);
            return;
        }

        // 1920 / 6 = 320 and 1080 / 6 = 180. Chroma is 160 × 90 UV pairs, a third of its 960 × 540
        // plane on each side.
        Shrink(frame.Luma, frame.LumaStride, 1, BlurScale, _smallLuma, SmallWidth, SmallHeight);
        Shrink(frame.Chroma, frame.ChromaStride, 2, BlurScale, _smallChroma, SmallWidth / 2, SmallHeight / 2);
        // Two box passes give a tent-shaped falloff, smoother than one box's hard edge.
        for (int pass = 0; pass < BlurPasses; pass++)
        {
            BoxBlur(_smallLuma, SmallWidth, SmallHeight, 1, LumaRadius, _scratch);
            BoxBlur(_smallChroma, SmallWidth / 2, SmallHeight / 2, 2, ChromaRadius, _scratch);
        }
        // The luma plane and then the chroma plane are written back to back, the same layout
        // Compose expects from a background.
        _smallToLuma.Scale(_smallLuma, background.Slice(0, Width * Height));
        _smallToChroma.Scale(_smallChroma, background.Slice(Width * Height, Width * Height / 2));

        if (strength < 100)
        {
            // Strength maps onto 0..256 with rounding: 50 gives 128, 1 gives 3 and 99 gives 253.
            // Higher strength leaves more of the blur.
            Over(frame, background, (strength * 256 + 50) / 100);
        }
    }

    /// <summary>
    /// Blends the frame into <paramref name="background"/> in place: a
    /// <paramref name="weight"/> of 0 leaves the frame, 256 leaves the background.
    /// </summary>
    private static void Over(ReadOnlyNv12Image frame, Span<byte> background, int weight)
    {
        for (int y = 0; y < Height; y++)
        {
            Span<byte> row = background.Slice(y * Width, Width);
            // The row is both the second input and the output, which is what makes the blend in
            // place.
            Nv12Blend.Blend(frame.Luma.Slice(y * frame.LumaStride, Width), row, weight, row);
        }
        for (int y = 0; y < Height / 2; y++)
        {
            Span<byte> row = background.Slice(Width * Height + y * Width, Width);
            // A chroma row is 960 UV pairs, so it is Width bytes long, the same as a luma row.
            Nv12Blend.Blend(frame.Chroma.Slice(y * frame.ChromaStride, Width), row, weight, row);
        }
    }

    /// <summary>
    /// Lays the background behind the standing matte.<br/>
    /// Nothing here waits for a new matte: the last one stands until the next arrives.
    /// With nothing standing the output is the background whole.
    /// </summary>
    /// <remarks>
    /// The matte is scaled up to the luma and chroma planes and blended in integer
    /// arithmetic. <paramref name="background"/> is whatever sits behind the caller:
    /// the blurred frame, or a picture.
    /// </remarks>
    public void Compose(ReadOnlyNv12Image frame, ReadOnlySpan<byte> background, Span<byte> output)
    {
        CheckFrame(frame);
        CheckFrameBuffer(background, nameof(background));
        CheckFrameBuffer(output, nameof(output));

        // No matte yet: the background alone, rather than the room the effect was
        // meant to hide.
        if (!HasMask)
        {
            // One copy and not a parameter: every caller hands a frame's own luma and
            // chroma back to back, which is this range whole.
            background[..(Width * Height * 3 / 2)].CopyTo(output);
            return;
        }

        for (int i = 0; i < _state.Length; i++)
        {
            // Rounded onto 0..255, so 0.5 gives 128. Chroma gets each value twice, once for U and
            // once for V, so the two-channel upscaler keeps the pair on one alpha.
            _lumaMask[i] = _chromaMask[2 * i] = _chromaMask[2 * i + 1] = (byte)(_state[i] * 255 + 0.5f);
        }
        // The 256 × 160 matte becomes 1920 × 1080 for luma and 960 × 540 pairs for chroma.
        _maskToLuma.Scale(_lumaMask, _lumaAlpha);
        _maskToChroma.Scale(_chromaMask, _chromaAlpha);

        for (int y = 0; y < Height; y++)
        {
            Mix(frame.Luma.Slice(y * frame.LumaStride, Width), background.Slice(y * Width, Width),
                _lumaAlpha.AsSpan(y * Width, Width), output.Slice(y * Width, Width));
        }
        for (int y = 0; y < Height / 2; y++)
        {
            Mix(frame.Chroma.Slice(y * frame.ChromaStride, Width), background.Slice(Width * Height + y * Width, Width),
                _chromaAlpha.AsSpan(y * Width, Width), output.Slice(Width * Height + y * Width, Width));
        }
    }

    private static void CheckFrame(ReadOnlyNv12Image frame)
    {
        if (frame.Width != Width || frame.Height != Height)
        {
            throw new ArgumentException($"Background effects need a {Width}x{Height} frame, got {frame.Width}x{frame.Height}.", nameof(frame));
        }
    }

    private static void CheckFrameBuffer(ReadOnlySpan<byte> buffer, string name)
    {
        // 1920 × 1080 × 3 / 2 = 3110400 bytes. Longer buffers pass, and only that prefix is read
        // or written.
        if (buffer.Length < Width * Height * 3 / 2)
        {
            throw new ArgumentException($"{name} must hold a {Width * Height * 3 / 2}-byte frame.", name);
        }
    }

    /// <summary>
    /// <paramref name="f"/> where <paramref name="alpha"/> says 255, <paramref name="b"/>
    /// where it says 0, rounded to a byte.
    /// </summary>
    private static void Mix(ReadOnlySpan<byte> f, ReadOnlySpan<byte> b, ReadOnlySpan<byte> alpha, Span<byte> dst)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // The same sums `(f * a + b * (256 - a) + 128) >> 8` in vector lanes:
            // the scalar version below is what the tail and a machine without the
            // instructions run, and a test holds them to the same picture.
            var fs = MemoryMarshal.Cast<byte, Vector<byte>>(f);
            var bs = MemoryMarshal.Cast<byte, Vector<byte>>(b);
            var alphas = MemoryMarshal.Cast<byte, Vector<byte>>(alpha);
            var outs = MemoryMarshal.Cast<byte, Vector<byte>>(dst);
            var full = new Vector<ushort>(256);
            var half = new Vector<ushort>(128);
            // Cast keeps only whole vectors. A 1920-byte row splits evenly into 16-, 32- or
            // 64-byte vectors, so frames here leave no tail.
            for (int n = 0; n < fs.Length; n++)
            {
                Vector.Widen(fs[n], out var f0, out var f1);
                Vector.Widen(bs[n], out var b0, out var b1);
                Vector.Widen(alphas[n], out var a0, out var a1);
                // a + (a >> 7) turns 255 into 256 and leaves 0 as 0, so full alpha returns f
                // exactly. The largest sum, 255 × 256 + 128 = 65408, still fits a ushort lane.
                a0 += Vector.ShiftRightLogical(a0, 7);
                a1 += Vector.ShiftRightLogical(a1, 7);
                var o0 = Vector.ShiftRightLogical(f0 * a0 + b0 * (full - a0) + half, 8);
                var o1 = Vector.ShiftRightLogical(f1 * a1 + b1 * (full - a1) + half, 8);
                outs[n] = Vector.Narrow(o0, o1);
            }
            // The scalar loop resumes after the last whole vector.
            i = fs.Length * Vector<byte>.Count;
        }
        for (; i < f.Length; i++)
        {
            int a = alpha[i] + (alpha[i] >> 7);
            dst[i] = (byte)((f[i] * a + b[i] * (256 - a) + 128) >> 8);
        }
    }

    /// <summary>
    /// Bilinear upscaling, run once across each source row into _rows and then blended between two
    /// of those rows for each output row. The taps are computed once for each size.
    /// </summary>
    private sealed class Upscaler
    {
        private readonly int _sourceWidth, _sourceHeight, _channels, _rowBytes, _height;
        private readonly int[] _x0, _x1, _wx, _y0, _y1, _wy;
        private readonly byte[] _rows;

        public Upscaler(int sourceWidth, int sourceHeight, int channels, int width, int height)
        {
            (_sourceWidth, _sourceHeight, _channels, _rowBytes, _height) = (sourceWidth, sourceHeight, channels, width * channels, height);
            (_x0, _x1, _wx) = Taps(sourceWidth, width);
            (_y0, _y1, _wy) = Taps(sourceHeight, height);
            // Holds every source row at full output width; the luma upscaler uses 160 rows of 1920
            // bytes.
            _rows = new byte[sourceHeight * _rowBytes];
        }

        /// <summary>Pixel centres mapped onto pixel centres, both clamped: destination d reads source (d+0.5)*source/destination - 0.5.</summary>
        private static (int[] A, int[] B, int[] Weight) Taps(int source, int destination)
        {
            int[] a = new int[destination], b = new int[destination], weight = new int[destination];
            for (int d = 0; d < destination; d++)
            {
                // For 256 to 1920, d = 0 gives 0.5 × 256 / 1920 − 0.5, which is below zero and is
                // clamped to source pixel 0.
                double s = Math.Clamp((d + 0.5) * source / destination - 0.5, 0, source - 1);
                a[d] = (int)s;
                b[d] = Math.Min(a[d] + 1, source - 1);
                // The weight, out of 256, falls on tap b: 0 reads only a.
                weight[d] = (int)Math.Round((s - a[d]) * 256);
            }
            return (a, b, weight);
        }

        public void Scale(ReadOnlySpan<byte> source, Span<byte> destination)
        {
            for (int y = 0; y < _sourceHeight; y++)
            {
                ReadOnlySpan<byte> row = source.Slice(y * _sourceWidth * _channels, _sourceWidth * _channels);
                Span<byte> blended = _rows.AsSpan(y * _rowBytes, _rowBytes);
                for (int dx = 0; dx < _x0.Length; dx++)
                {
                    int left = _x0[dx] * _channels, right = _x1[dx] * _channels, w = _wx[dx];
                    for (int c = 0; c < _channels; c++)
                    {
                        blended[dx * _channels + c] = (byte)((row[left + c] * (256 - w) + row[right + c] * w + 128) >> 8);
                    }
                }
            }
            for (int dy = 0; dy < _height; dy++)
            {
                // Uses the weight convention of Over, where 0 leaves the first row, the upper tap
                // y0.
                Nv12Blend.Blend(_rows.AsSpan(_y0[dy] * _rowBytes, _rowBytes), _rows.AsSpan(_y1[dy] * _rowBytes, _rowBytes), _wy[dy], destination.Slice(dy * _rowBytes, _rowBytes));
            }
        }
    }

    /// <summary>
    /// Shrinks a plane by <paramref name="factor"/> on each side, each small pixel the
    /// rounded average of its box.
    /// </summary>
    private static void Shrink(ReadOnlySpan<byte> source, int stride, int channels, int factor, Span<byte> small, int width, int height)
    {
        // Luma rows are 320 × 6 = 1920 bytes and chroma rows 160 × 6 × 2 = 1920. The sums hold at
        // most 6 × 255 = 1530, well within a ushort.
        int boxPixels = factor * factor, rowBytes = width * factor * channels;
        Span<ushort> sums = stackalloc ushort[rowBytes];
        for (int sy = 0; sy < height; sy++)
        {
            sums.Clear();
            for (int ly = 0; ly < factor; ly++)
            {
                // Only width × factor columns are read from each row; the stride steps over any
                // padding.
                AddWidened(source.Slice((sy * factor + ly) * stride, rowBytes), sums);
            }
            Span<byte> row = small.Slice(sy * width * channels, width * channels);
            for (int sx = 0; sx < width; sx++)
            {
                for (int c = 0; c < channels; c++)
                {
                    int total = 0;
                    // Steps by the channel count, so U and V are summed apart.
                    for (int i = sx * factor * channels + c; i < (sx + 1) * factor * channels; i += channels)
                    {
                        total += sums[i];
                    }
                    // Rounded division by 36 for a 6 × 6 box: adding 18 before dividing rounds
                    // halves up.
                    row[sx * channels + c] = (byte)((total + boxPixels / 2) / boxPixels);
                }
            }
        }
    }

    /// <summary>
    /// Adds a row's bytes into <paramref name="sums"/>, a vector at a time where the
    /// hardware allows.
    /// </summary>
    private static void AddWidened(ReadOnlySpan<byte> row, Span<ushort> sums)
    {
        int n = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // Only whole vectors are read here. Widening splits each one into two ushort vectors
            // of half the count, which cover sums[n..] in two halves.
            for (; n + Vector<byte>.Count <= row.Length; n += Vector<byte>.Count)
            {
                Vector.Widen(new Vector<byte>(row[n..]), out var lo, out var hi);
                Span<ushort> low = sums.Slice(n, Vector<ushort>.Count), high = sums.Slice(n + Vector<ushort>.Count, Vector<ushort>.Count);
                (new Vector<ushort>(low) + lo).CopyTo(low);
                (new Vector<ushort>(high) + hi).CopyTo(high);
            }
        }
        for (; n < row.Length; n++)
        {
            // Bytes past the last whole vector, plus the whole row where vectors are not
            // accelerated.
            sums[n] += row[n];
        }
    }

}
