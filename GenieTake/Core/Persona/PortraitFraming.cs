using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace GenieTake.Core.Persona;

/// <summary>
/// Frames a photo as a head-and-shoulders band, centred over a dimmed, blurred backdrop made from the
/// same photo.
/// </summary>
public sealed class PortraitFraming
{
    private readonly byte[] _canvas;
    private readonly Resampler _band;
    private readonly PixelRect _source;
    private readonly int _x0, _photoWidth, _photoHeight;

    public PortraitFraming(ReadOnlyBgraImage photo, FaceBox face, int outputWidth = 1920,
        int outputHeight = 1080)
    {
        // At 16, outputWidth / 8 and outputHeight / 8 are at least 2.
        ArgumentOutOfRangeException.ThrowIfLessThan(outputWidth, 16);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputHeight, 16);
        (OutputWidth, OutputHeight) = (outputWidth, outputHeight);
        (_photoWidth, _photoHeight) = (photo.Width, photo.Height);

        // Head to shoulders: a cap above the detector's box and room below the chin for the shoulders.
        var faceHeight = (double)face.Y2 - face.Y1;
        // Face Y1 200 and Y2 400 give top 110 and bottom 530, a 420-row band. Bottom is measured
        // from the clamped top, so the band keeps 2.1 face heights unless the photo ends.
        var top = (int)Math.Max(0, face.Y1 - .45 * faceHeight);
        var bottom = (int)Math.Min(photo.Height, top + 2.1 * faceHeight);
        // Written negated so that a NaN height is rejected too.
        if (!(faceHeight > 0) || bottom <= top)
            throw new ArgumentException($"Face box {face} gives no head-and-shoulders band in a " +
                $"{photo.Width}x{photo.Height} photo.", nameof(face));

        var cropHeight = bottom - top;
        // Horizontally, the usual portrait band: the output's aspect on the cropped row. When the
        // photo is too narrow for that, keep its full width - never invent pixels to widen it.
        var cropWidth = photo.Width;
        // This is the band's width at full output height. A 1000-wide photo with a 420-row crop
        // gives 2571 > 1920, so the crop narrows to round(420 * 1920 / 1080) = 747 columns.
        var target = (int)Math.Round((double)cropWidth * outputHeight / cropHeight);
        if (target > outputWidth)
        {
            cropWidth = Math.Max(1, (int)Math.Round((double)cropHeight * outputWidth / outputHeight));
            target = outputWidth;
        }
        // The band is centred on the face, kept inside the photo.
        var left = (int)Math.Round((face.X1 + face.X2) / 2.0 - cropWidth / 2.0);
        _source = new PixelRect(Math.Clamp(left, 0, photo.Width - cropWidth), top, cropWidth, cropHeight);
        // This is the margin that centres a narrower band, and it is 0 when the band fills the
        // width.
        _x0 = (outputWidth - target) / 2;

        _canvas = new byte[outputWidth * outputHeight * 4];

        // The backdrop: the band resampled down to an eighth of the canvas, blurred there, and
        // scaled back up.
        var width = outputWidth / 8;
        var height = outputHeight / 8;
        // The low image keeps the crop's aspect at outputWidth / 8 columns, and only its middle
        // rows are kept below, so the backdrop covers the whole canvas. A 747x420 crop on
        // 1920x1080 gives round(806400 / 747) = 1080, and 1080 / 8 = 135, which equals height. Max
        // never lets it be shorter than that slice.
        var full = Math.Max(height, (int)Math.Round((double)cropHeight * outputWidth / cropWidth) / 8);
        var low = new byte[width * full * 4];
        var lowImage = new BgraImage(low, width, full);
        new Resampler(cropWidth, cropHeight, width, full, ResizeFilter.Area)
            .Resize(Band(photo), lowImage);

        var backdrop = low.AsSpan(((full - height) / 2) * width * 4, width * height * 4).ToArray();
        // Sigma 6 at an eighth of the size spreads roughly 48 canvas pixels.
        GaussianBlur(backdrop, width, height, 6.0);
        new Resampler(width, height, outputWidth, outputHeight, ResizeFilter.Linear)
            .Resize(new ReadOnlyBgraImage(backdrop, width, height), new BgraImage(_canvas, outputWidth, outputHeight));
        // Dim the backdrop to six tenths.
        for (var i = 0; i < _canvas.Length; i++)
            if (i % 4 != 3) _canvas[i] = (byte)(_canvas[i] * .6);

        // Area is picked on horizontal shrink alone. The Resampler uses true area only if
        // cropHeight >= outputHeight as well, and otherwise uses its area-mode two-tap weights.
        _band = new Resampler(cropWidth, cropHeight, target, outputHeight,
            target < cropWidth ? ResizeFilter.Area : ResizeFilter.Linear);
        // This comes after the dim loop, so the band keeps full brightness. It overwrites the
        // backdrop in its columns, alpha included.
        _band.Resize(Band(photo), Destination());
    }

    public int OutputWidth { get; }
    public int OutputHeight { get; }
    internal PixelRect BandSource => _source;
    internal int BandLeft => _x0;
    internal int BandWidth => _band.DestinationWidth;
    public ReadOnlySpan<byte> Canvas => _canvas;

    /// <summary>
    /// Re-renders the canvas band for a picture that changed where <paramref name="changed"/> is, and
    /// returns the canvas rectangle that holds the new pixels - empty when the change missed the crop.
    /// </summary>
    /// <remarks>
    /// Only the band moves between captures (the backdrop is made once from the shot), and only where
    /// the change lands in the crop.
    /// </remarks>
    public PixelRect Update(ReadOnlyBgraImage picture, PixelRect changed)
    {
        // The crop rectangle was fixed from the first photo's size. The stride may differ, since
        // Band uses the picture's own.
        if (picture.Width != _photoWidth || picture.Height != _photoHeight)
            throw new ArgumentException($"Picture must be {_photoWidth}x{_photoHeight}.", nameof(picture));
        // This is the change intersected with the crop, in crop coordinates. A crop at (100, 110)
        // 747x420 and a change (50, 300, 100, 20) give left 0, right 50, top 190, bottom 210.
        var (left, top) = (Math.Max(changed.X, _source.X) - _source.X,
            Math.Max(changed.Y, _source.Y) - _source.Y);
        var (right, bottom) = (Math.Min(changed.X + changed.Width, _source.X + _source.Width) - _source.X,
            Math.Min(changed.Y + changed.Height, _source.Y + _source.Height) - _source.Y);
        if (right <= left || bottom <= top) return default;
        var dirty = _band.DestinationAffectedBy(new PixelRect(left, top, right - left, bottom - top));
        // Checking Width alone is enough, because DestinationAffectedBy returns default unless
        // both axes are non-empty. A change inside the crop can still reach nothing when it only
        // feeds zero weights.
        if (dirty.Width <= 0) return default;
        _band.Resize(Band(picture), Destination(), dirty);
        // Only X shifts into canvas coordinates, because the band spans the full canvas height.
        return dirty with { X = dirty.X + _x0 };
    }

    /// <summary>
    /// The view starts at the crop's top-left and keeps the photo's stride, so each row steps a
    /// full photo row.
    /// </summary>
    private ReadOnlyBgraImage Band(ReadOnlyBgraImage photo) =>
        new(photo.Pixels.Slice(_source.Y * photo.Stride + _source.X * 4), _source.Width, _source.Height,
            photo.Stride);

    /// <summary>
    /// This starts at column _x0 and uses the full canvas row as its stride.
    /// </summary>
    private BgraImage Destination() =>
        new(_canvas.AsSpan(_x0 * 4), _band.DestinationWidth, OutputHeight, OutputWidth * 4);

    // Separable Gaussian over BGR only - alpha is left as it is. Horizontal pass into a double
    // buffer first, then vertical, clamping to 0..255 only at the end.
    private static void GaussianBlur(byte[] bgra, int width, int height, double sigma)
    {
        // "radius" holds the kernel length, forced odd so it centres on a pixel. Sigma 6 gives
        // round(37) | 1 = 37 taps with half = 18, three sigma each side.
        var radius = (int)Math.Round(sigma * 3 * 2 + 1) | 1;
        var half = radius / 2;
        var kernel = new double[radius];
        for (var i = 0; i < radius; i++)
            kernel[i] = Math.Exp(-(i - half) * (i - half) / (2 * sigma * sigma));
        // Normalised so a flat area comes through both passes unchanged.
        var kernelSum = kernel.Sum();
        for (var i = 0; i < radius; i++) kernel[i] /= kernelSum;

        var temp = new double[bgra.Length];
        for (var y = 0; y < height; ++y)
            for (var x = 0; x < width; ++x)
                for (var c = 0; c < 3; ++c)
                {
                    var value = 0.0;
                    for (var k = 0; k < radius; ++k)
                        value += kernel[k] * bgra[(y * width + Reflect101(x + k - half, width)) * 4 + c];
                    temp[(y * width + x) * 4 + c] = value;
                }

        for (var y = 0; y < height; ++y)
            for (var x = 0; x < width; ++x)
                for (var c = 0; c < 3; ++c)
                {
                    var value = 0.0;
                    for (var k = 0; k < radius; ++k)
                        value += kernel[k] * temp[(Reflect101(y + k - half, height) * width + x) * 4 + c];
                    bgra[(y * width + x) * 4 + c] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
    }

    private static int Reflect101(int i, int n)
    {
        // With n == 1 the mirroring below would swap 1 and -1 forever. The loop repeats because
        // half (18 for sigma 6) can exceed a 2-pixel backdrop. The edge itself is not repeated: -1
        // maps to 1, and n maps to n - 2.
        if (n == 1) return 0;
        while (i < 0 || i >= n) i = i < 0 ? -i : 2 * n - 2 - i;
        return i;
    }
}

public sealed class Resampler
{
    private readonly Taps _x, _y;
    /// <summary>
    /// Per-instance scratch for the vertically filtered B,G,R of one output row, so a Resampler
    /// runs one Resize at a time.
    /// </summary>
    private readonly Vector128<float>[] _row;
    // Round half up instead of half to even: only for an exact 2:1 true-area downscale.
    private readonly bool _halfUp;

    public Resampler(int sourceWidth, int sourceHeight, int destinationWidth, int destinationHeight,
        ResizeFilter filter)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationHeight, 1);
        (SourceWidth, SourceHeight) = (sourceWidth, sourceHeight);
        (DestinationWidth, DestinationHeight) = (destinationWidth, destinationHeight);
        // True area only for an Area filter that downscales on both axes.
        var trueArea = filter == ResizeFilter.Area && sourceWidth >= destinationWidth
            && sourceHeight >= destinationHeight;
        _x = Taps.Build(destinationWidth, sourceWidth, filter, trueArea);
        _y = Taps.Build(destinationHeight, sourceHeight, filter, trueArea);
        _row = new Vector128<float>[sourceWidth];
        // At exact 2:1 each output averages four bytes, so exact .5 results occur. For example, (1
        // + 1 + 0 + 0) / 4 = .5 rounds to 0 by half to even, and to 1 here.
        _halfUp = trueArea && sourceWidth == 2 * destinationWidth && sourceHeight == 2 * destinationHeight;
    }

    public int SourceWidth { get; }
    public int SourceHeight { get; }

    public int DestinationWidth { get; }

    public int DestinationHeight { get; }

    public void Resize(ReadOnlyBgraImage source, BgraImage destination) =>
        Resize(source, destination, new PixelRect(0, 0, DestinationWidth, DestinationHeight));

    public void Resize(ReadOnlyBgraImage source, BgraImage destination, PixelRect region)
    {
        if (source.Width != SourceWidth || source.Height != SourceHeight ||
            destination.Width != DestinationWidth || destination.Height != DestinationHeight)
            throw new ArgumentException($"Expected {SourceWidth}x{SourceHeight} -> " +
                $"{DestinationWidth}x{DestinationHeight}.");

        var (x0, y0) = (Math.Max(region.X, 0), Math.Max(region.Y, 0));
        var (x1, y1) = (Math.Min(region.X + region.Width, DestinationWidth),
            Math.Min(region.Y + region.Height, DestinationHeight));
        if (x1 <= x0 || y1 <= y0) return;

        // Only the source columns the computed outputs touch.
        var (srcX0, srcX1) = _x.SourceSpan(x0, x1);
        var px = source.Pixels;
        for (var y = y0; y < y1; ++y)
        {
            var rows = _y.Index.AsSpan(y * _y.Count, _y.Count);
            var ws = _y.Weight.AsSpan(y * _y.Count, _y.Count);
            for (var x = srcX0; x <= srcX1; ++x)
            {
                var sum = Vector128<float>.Zero;
                for (var n = 0; n < rows.Length; ++n)
                    sum += Load(px, rows[n] * source.Stride + x * 4) * ws[n];
                _row[x] = sum;
            }
            var dst = destination.Row(y);
            for (var x = x0; x < x1; ++x)
            {
                var sum = Vector128<float>.Zero;
                for (var n = 0; n < _x.Count; ++n) sum += _row[_x.Index[x * _x.Count + n]] * _x.Weight[x * _x.Count + n];
                // Half to even by default, half up for the exact 2:1 area case; clamped to 0..255.
                var v = _halfUp ? Vector128.Floor(sum + Vector128.Create(.5f)) : Vector128.Round(sum);
                // Cubic weights go negative (-0.09375 at xf = .5), so sums can leave 0..255 and
                // are clamped before conversion.
                var iv = Vector128.ConvertToInt32(Vector128.Min(Vector128.Max(v, Vector128<float>.Zero),
                    Vector128.Create(255f)));
                dst[x * 4] = (byte)iv.GetElement(0);
                dst[x * 4 + 1] = (byte)iv.GetElement(1);
                dst[x * 4 + 2] = (byte)iv.GetElement(2);
                // Output is always opaque; Load zeroes the fourth lane, so source alpha is never
                // read.
                dst[x * 4 + 3] = 255;
            }
        }
    }

    /// <summary>
    /// The destination rectangle a change to <paramref name="sourceRect"/>'s pixels can reach -
    /// exact, by the footprints: each axis's affecting set is a run (output indices grow with
    /// source indices), so the rectangle is the two runs' hull, empty when nothing is reached.
    /// </summary>
    public PixelRect DestinationAffectedBy(PixelRect sourceRect)
    {
        var (x0, x1) = _x.Affected(sourceRect.X, sourceRect.X + sourceRect.Width);
        var (y0, y1) = _y.Affected(sourceRect.Y, sourceRect.Y + sourceRect.Height);
        return x1 > x0 && y1 > y0 ? new PixelRect(x0, y0, x1 - x0, y1 - y0) : default;
    }

    private static Vector128<float> Load(ReadOnlySpan<byte> px, int offset) =>
        Vector128.Create((float)px[offset], px[offset + 1], px[offset + 2], 0);

    // One-dimensional weight table: per destination index, `Count` source indices and their weights
    // (padded with (first index, 0) where an output has fewer; weights sum to 1 per row).
    internal sealed record Taps(int Count, int[] Index, float[] Weight)
    {
        public static Taps Build(int dst, int src, ResizeFilter filter, bool trueArea)
        {
            var scale = (double)src / dst;
            var lists = new List<(int, float)>[dst];
            for (var d = 0; d < dst; ++d)
                lists[d] = filter switch
                {
                    ResizeFilter.Area when trueArea => AreaTaps(d, src, scale),
                    ResizeFilter.Area => Linear(d, src, scale, true),
                    ResizeFilter.Cubic => CubicTaps(d, src, scale),
                    _ => Linear(d, src, scale, false),
                };
            // Every output gets Count entries, so both arrays are indexed as d * Count + n.
            var count = lists.Max(l => l.Count);
            var index = new int[dst * count];
            var weight = new float[dst * count];
            for (var d = 0; d < dst; ++d)
                for (var n = 0; n < count; ++n)
                {
                    ref var i = ref index[d * count + n];
                    ref var w = ref weight[d * count + n];
                    if (n < lists[d].Count) (i, w) = lists[d][n];
                    else (i, w) = (lists[d][0].Item1, 0);
                }
            return new Taps(count, index, weight);
        }

        // The first and last source index the taps of outputs d0..d1 touch.
        public (int First, int Last) SourceSpan(int d0, int d1)
        {
            var first = int.MaxValue;
            var last = int.MinValue;
            for (var i = d0 * Count; i < d1 * Count; ++i)
            {
                first = Math.Min(first, Index[i]);
                last = Math.Max(last, Index[i]);
            }
            return (first, last);
        }

        public (int First, int Last) Affected(int s0, int s1)
        {
            var first = int.MaxValue;
            var last = int.MinValue;
            for (var i = 0; i < Index.Length; ++i)
            {
                // Zero weights are skipped, so padding and vanishing taps (e.g. cubic at xf = 0)
                // mark nothing. Last is exclusive, and when nothing is hit (MaxValue, MinValue)
                // comes back.
                if (Index[i] < s0 || Index[i] >= s1 || Weight[i] == 0) continue;
                first = Math.Min(first, i / Count);
                last = Math.Max(last, i / Count + 1);
            }
            return (first, last);
        }

        // Source pixels overlapping output pixel d: fractional fringes, exact fill between.
        private static List<(int, float)> AreaTaps(int d, int src, double scale)
        {
            var l = new List<(int, float)>();
            // For 5 to 2 pixels (scale 2.5), output 0 weighs pixels 0..2 at .4, .4, .2 and output
            // 1 weighs pixels 2..4 at .2, .4, .4. The .001 margins drop slivers left by floating
            // error.
            var lo = d * scale;
            var hi = lo + scale;
            var extent = Math.Min(scale, src - lo);
            // At the last output hi == src, so pixel src - 1 takes the final fringe at full width
            // (the .4 above).
            var end = Math.Min((int)Math.Floor(hi), src - 1);
            var begin = Math.Min((int)Math.Ceiling(lo), end);
            if (begin - lo > .001) l.Add((begin - 1, (float)((begin - lo) / extent)));
            for (var i = begin; i < end; ++i) l.Add((i, (float)(1 / extent)));
            if (hi - end > .001) l.Add((end, (float)(Math.Min(Math.Min(hi - end, 1), extent) / extent)));
            return l;
        }

        // Two taps: bilinear around the pixel center, or a box-fringe weight in area mode.
        private static List<(int, float)> Linear(int d, int src, double scale, bool areaMode)
        {
            int x0;
            float xf;
            if (areaMode)
            {
                x0 = (int)Math.Floor(d * scale);
                // When upscaling 2 to 5 pixels (scale .4), outputs 0-1 copy pixel 0, output 2
                // mixes pixels 0 and 1 at .5 each, and outputs 3-4 copy pixel 1. An xf of 0 or
                // below means the output lies inside one source pixel.
                xf = (float)(d + 1 - (x0 + 1) / scale);
                xf = xf <= 0 ? 0 : xf - MathF.Floor(xf);
            }
            else
            {
                // Pixel centres are aligned: at scale 2, output 0 samples 0.5, which is half pixel
                // 0 and half pixel 1.
                var center = (float)((d + .5) * scale - .5);
                x0 = (int)MathF.Floor(center);
                xf = center - x0;
            }
            // Taps past either edge collapse onto the edge pixel with full weight.
            if (x0 < 0) (x0, xf) = (0, 0);
            if (x0 >= src - 1) (x0, xf) = (src - 1, 0);
            return new List<(int, float)> { (x0, 1 - xf), (Math.Min(x0 + 1, src - 1), xf) };
        }

        // Keys cubic kernel (A = -0.75) over the four taps around the pixel center; the last
        // weight makes them sum to 1.
        private static List<(int, float)> CubicTaps(int d, int src, double scale)
        {
            var center = (float)((d + .5) * scale - .5);
            var x0 = (int)MathF.Floor(center);
            var xf = center - x0;
            // At xf = 0 the weights are 0, 1, 0, 0, so the output copies one pixel; at xf = .5
            // they are -0.09375, 0.59375, 0.59375, -0.09375. Indices past the edges clamp to the
            // edge pixel.
            var w0 = ((-0.75f * (xf + 1) - -3.75f) * (xf + 1) + -6) * (xf + 1) - -3;
            var w1 = (1.25f * xf - 2.25f) * xf * xf + 1;
            var w2 = (1.25f * (1 - xf) - 2.25f) * (1 - xf) * (1 - xf) + 1;
            return new List<(int, float)> { (Math.Clamp(x0 - 1, 0, src - 1), w0),
                (Math.Clamp(x0, 0, src - 1), w1), (Math.Clamp(x0 + 1, 0, src - 1), w2),
                (Math.Clamp(x0 + 2, 0, src - 1), 1 - w0 - w1 - w2) };
        }
    }
}
