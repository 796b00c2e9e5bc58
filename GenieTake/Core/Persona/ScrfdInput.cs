using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace GenieTake.Core.Persona;

/// <summary>
/// The SCRFD tensor: the frame fitted inside the input square, in the three planes a CHW
/// float tensor wants, normalised the way SCRFD was trained and with the margin filled.
///
/// The scale is the smaller ratio, so the whole frame fits the square; landscape frames,
/// the normal case, just stop short at the bottom.
/// </summary>
public sealed partial class ScrfdInput
{
    public ScrfdInput(int frameWidth, int frameHeight, int inputSize = 640)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inputSize, 32);
        InputSize = inputSize;
        // The smaller ratio wins so the whole frame fits: 1920x1080 at 640 gives Scale 1/3 and a
        // 640x360 image, leaving rows 360 to 639 as margin.
        Scale = (double)inputSize / Math.Max(frameWidth, frameHeight);
        // At least one pixel each way, so a very thin frame still gets a row or column.
        int width = Math.Max(1, (int)Math.Round(frameWidth * Scale));
        int height = Math.Max(1, (int)Math.Round(frameHeight * Scale));
        _resampler = new(frameWidth, frameHeight, width, height, ResizeFilter.Area);
        _small = new byte[width * height * 4];
        int fw = frameWidth, fh = frameHeight;
        _frameWidth = fw; _frameHeight = fh;

        // True only when neither axis grows.
        bool trueArea = frameWidth >= width && frameHeight >= height;
        _xTaps = Resampler.Taps.Build(width, frameWidth, ResizeFilter.Area, trueArea);
        _yTaps = Resampler.Taps.Build(height, frameHeight, ResizeFilter.Area, trueArea);
        _lumaRow = new float[frameWidth];
        _chromaRow = new float[frameWidth];

        // The taps transposed: for each output column, precomputed frame INDEXES
        // (not luma offsets) and their weights, so a row is one gather per tap
        // instead of per-pixel scalar work.
        _columnIndex = new int[_xTaps.Count * width];
        _columnWeight = new float[_xTaps.Count * width];
        for (int cc = 0; cc < width; cc++)
            for (int t = 0; t < _xTaps.Count; t++)
            {
                // The source is laid out by column then tap; this one is by tap then column, so
                // eight neighbouring columns of one tap are a single 256-bit load.
                _columnIndex[t * width + cc] = _xTaps.Index[cc * _xTaps.Count + t];
                _columnWeight[t * width + cc] = _xTaps.Weight[cc * _xTaps.Count + t];
            }
    }

    public int InputSize { get; }
    public double Scale { get; }

    /// <summary>NV12 in, tensor out; no BGRA in between and no allocation per frame.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe void Prepare(ReadOnlyNv12Image frame, Span<float> tensor)
    {
        // The taps and row buffers were sized for the constructor's frame, so any other size is
        // rejected.
        if (frame.Width != _frameWidth || frame.Height != _frameHeight)
            throw new ArgumentException($"Expected a {_frameWidth}x{_frameHeight} frame.", nameof(frame));

        int plane = InputSize * InputSize;
        // A longer tensor is accepted; floats past 3 * plane are left untouched.
        if (tensor.Length < 3 * plane)
            throw new ArgumentException($"Tensor needs {3 * plane} floats.", nameof(tensor));

        int width = _resampler.DestinationWidth;
        int height = _resampler.DestinationHeight;

        // The margin is -127.5/128: mean 127.5 and std 128, so (0 - 127.5) / 128.
        for (int channel = 0; channel < 3; channel++)
        {
            var stripe = tensor.Slice(channel * plane, plane);
            // Only the margin is filled, meaning the right strip of each image row and every row
            // below the image. The image area is fully overwritten below.
            for (int row = 0; row < height; row++)
                stripe.Slice(row * InputSize + width, InputSize - width).Fill(-0.99609375f);
            stripe.Slice(height * InputSize).Fill(-0.99609375f);
        }

        int taps = _xTaps.Count;
        for (int yy = 0; yy < height; yy++)
        {
            Rows(frame, yy);

            fixed (int* indices = _columnIndex)
            fixed (float* weights = _columnWeight)
            fixed (float* luma = _lumaRow)
            fixed (float* chroma = _chromaRow)
            fixed (float* output = &tensor.GetPinnableReference())
            {
                // Plane 0 takes the blue term (Cb * 2.018) and plane 2 the red (Cr * 1.596), so
                // the planes are B, G, R. This is the same order the BGRA path writes.
                float* g = output + plane;
                float* b = output + 2 * plane;
                int atRow = yy * InputSize;
                int x = 0;
                // Vectors cover whole groups of eight columns. The scalar loop finishes the rest,
                // or every column without AVX2: width 637 is 79 vectors plus 5 scalar columns.
                if (Avx2.IsSupported)
                {
                    for (; x + 8 <= width; x += 8)
                    {
                        var y = Vector256<float>.Zero;
                        var cb = y;
                        var cr = y;
                        for (int t = 0; t < taps; t++)
                        {
                            var index = Avx.LoadVector256(indices + t * width + x);
                            var weight = Avx.LoadVector256(weights + t * width + x);
                            // One gather per row buffer and tap: mask the low bit for the Cb/Cr pairs.
                            y += weight * Avx2.GatherVector256(luma, index, sizeof(float));
                            cb += weight * Avx2.GatherVector256(chroma, index & Vector256.Create(-2), sizeof(float));
                            cr += weight * Avx2.GatherVector256(chroma, index | Vector256.Create(1), sizeof(float));
                        }

                        // Limited-range luma: 16 maps to 0, and 235 maps to 219 * 1.164, about
                        // 255. Values under 16 stop at 0 instead of going negative.
                        y = Vector256.Max(y - Vector256.Create(16f), Vector256<float>.Zero) * 1.1639996f;
                        cb -= Vector256.Create(128f);
                        cr -= Vector256.Create(128f);
                        Avx.Store(output + atRow + x, Normalise(y + cb * 2.0179996f));
                        Avx.Store(g + atRow + x, Normalise(y + cr * -0.8129997f + cb * -0.3909998f));
                        Avx.Store(b + atRow + x, Normalise(y + cr * 1.5959997f));
                    }
                }
                for (; x < width; x++)
                {
                    float y = 0, cb = 0, cr = 0;
                    for (int t = 0; t < taps; t++)
                    {
                        int index = indices[t * width + x];
                        float weight = weights[t * width + x];
                        y += weight * luma[index];
                        // The chroma row is interleaved, with Cb at even and Cr at odd indexes, so
                        // both columns of a pair read the same two values.
                        cb += weight * chroma[index & ~1];
                        cr += weight * chroma[index | 1];
                    }

                    y = MathF.Max(0f, y - 16) * 1.1639996f;
                    cb -= 128;
                    cr -= 128;
                    // This must stay in step with Normalise, so both paths produce the same
                    // floats.
                    output[atRow + x] = (Math.Clamp(y + cb * 2.0179996f, 0, 255) - 127.5f) / 128;
                    g[atRow + x] = (Math.Clamp(y + cr * -0.8129997f + cb * -0.3909998f, 0, 255) - 127.5f) / 128;
                    b[atRow + x] = (Math.Clamp(y + cr * 1.5959997f, 0, 255) - 127.5f) / 128;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Normalise(Vector256<float> v)
    {
        // Saturate in float so a blow-out pixel cannot wrap to dark, then the shape SCRFD was trained on.
        return (Vector256.Min(Vector256.Max(v, Vector256<float>.Zero), Vector256.Create(255f)) - Vector256.Create(127.5f))
               / Vector256.Create(128f);
    }

    public void Prepare(ReadOnlyBgraImage frame, Span<float> tensor)
    {
        int plane = InputSize * InputSize;
        if (tensor.Length < 3 * plane)
            throw new ArgumentException($"Tensor needs {3 * plane} floats.", nameof(tensor));

        int width = _resampler.DestinationWidth;
        int height = _resampler.DestinationHeight;
        var small = new BgraImage(_small, width, height);
        // The resized image reuses _small, so this path allocates no pixel buffer per frame.
        _resampler.Resize(frame, small);

        // The margin is -127.5/128: mean 127.5 and std 128, so (0 - 127.5) / 128.
        tensor.Slice(0, 3 * plane).Fill(-0.99609375f);
        for (int y = 0; y < height; y++)
        {
            var row = small.Row(y);
            for (int x = 0; x < width; x++)
                for (int channel = 0; channel < 3; channel++)
                    tensor[channel * plane + y * InputSize + x] = (row[x * 4 + channel] - 127.5f) / 128;
        }
    }

    private readonly Resampler _resampler;
    private readonly byte[] _small;
    private readonly int _frameWidth;
    private readonly int _frameHeight;
    private readonly Resampler.Taps _xTaps;
    private readonly Resampler.Taps _yTaps;
    private readonly float[] _lumaRow;
    private readonly float[] _chromaRow;
    private readonly int[] _columnIndex;
    private readonly float[] _columnWeight;
}
