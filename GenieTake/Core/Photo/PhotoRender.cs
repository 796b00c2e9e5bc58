namespace GenieTake.Core.Photo;

using System;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The on-screen and export image are the same pixels at different sizes.
/// A crop maps through the frame to source pixels, averaging a footprint of sub-samples
/// when zoomed out so minification stays smooth.
/// </summary>
public static class PhotoRender
{
    /// <summary>
    /// Resample a crop window to a pixel buffer. The backdrop is drawn behind every layer,
    /// and each pasted layer is one source-over composite, sampled through its own transform.
    /// With <paramref name="adjustShown"/>, adjustments are applied to the rendered backdrop
    /// instead of the full-size source.
    /// </summary>
    public static PhotoPixels Render(
        PhotoState state,
        PhotoRect area,
        int width,
        int height,
        int maxSamples = 4,
        bool adjustShown = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1, nameof(width));
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1, nameof(height));

        // Adjusting the rendered backdrop costs only the output size. Pasted layers are then drawn
        // over it unadjusted, and the inner call renders with no layers and default adjustments.
        PhotoPixels? shown = adjustShown && !state.Adjustments.IsNeutral
            ? state.Adjustments.Apply(Render(state with { Pasted = [], Adjustments = default }, area, width, height, maxSamples))
            : null;

        // With no layers, the adjusted backdrop is already the result.
        if (shown is not null && state.Pasted.Count == 0)
            return shown;

        // When shown exists, the backdrop never reads source, so unadjusted pixels are passed
        // through.
        PhotoPixels source = shown is null ? state.Adjustments.Apply(state.Pixels) : state.Pixels;
        PhotoFrame frame = state.Frame;
        var output = new byte[width * height * 4];
        // Sub-samples per axis follow the downscale ratio. A 4000-wide area drawn 1000 wide gives
        // 4, so 16 per pixel, and zooming in gives 1.
        int samples = Math.Clamp((int)Math.Round(Math.Max(area.Width / width, area.Height / height)), 1, Math.Max(1, maxSamples));

        double stepX = area.Width / width / samples;
        double stepY = area.Height / height / samples;
        // Centre of the first sub-sample and its neighbours one sub-sample right and down. Their
        // differences are the per-sub-sample steps.
        var (originX, originY) = frame.ToSource(area.X + stepX / 2, area.Y + stepY / 2);
        var (rightX, rightY) = frame.ToSource(area.X + stepX * 1.5, area.Y + stepY / 2);
        var (downX, downY) = frame.ToSource(area.X + stepX / 2, area.Y + stepY * 1.5);

        // Source-space step per sub-sample, per axis, so a rotated or non-uniform frame maps exactly.
        double unitX = rightX - originX;
        double unitY = rightY - originY;
        double downUnitX = downX - originX;
        double downUnitY = downY - originY;
        (double vy, double vx) = (downUnitY, downUnitX);
        (double uy, double ux) = (unitY, unitX);

        int count = samples * samples;
        Mapping[] layers = state.Pasted.Select((p) => Mapping.Of(p, originX, originY, ux, uy, vx, vy, samples, maxSamples)).ToArray();
        // Rows run in parallel. Each writes only its own row's bytes of output, with its own
        // scratch spans.
        Parallel.For(0, height, (int v) =>
        {
            Span<double> sum = stackalloc double[4];
            Span<double> top = stackalloc double[4];
            for (int u = 0; u < width; u++)
            {
                int offset = (v * width + u) * 4;
                bool hasBackdrop = false;
                // Fast paths copy bytes straight through: the shown pixel at the same offset, or,
                // with one sub-sample, a point landing exactly on a source pixel centre. Otherwise
                // null forces bilinear sampling.
                var (pixels, pixelOffset) = shown is not null
                    ? (shown, offset)
                    : count == 1 && ExactPixel(source, originX + u * ux + v * vx, originY + u * uy + v * vy) is int fast
                        ? (source, fast)
                        : ((PhotoPixels?)null, 0);
                if (pixels is not null)
                {
                    hasBackdrop = true;
                    pixels.Bgra.AsSpan(pixelOffset, 4).CopyTo(output.AsSpan(offset, 4));
                    if (layers.Length == 0) continue;

                    // Turn the copied pixel into premultiplied sums so layers composite as on the
                    // sampled path.
                    byte alpha = output[offset + 3];
                    for (int c = 0; c < 3; c++)
                        sum[c] = output[offset + c] * alpha;
                    sum[3] = alpha;
                }
                else
                {
                    sum.Clear();
                    for (int row = 0; row < samples; row++)
                        for (int col = 0; col < samples; col++)
                        {
                            double x = u * samples + col, y = v * samples + row;
                            Sample(source, originX + x * ux + y * vx, originY + x * uy + y * vy, sum);
                        }

                    // Mean over all sub-samples. Colour stays premultiplied by alpha, with alpha
                    // in 0–255.
                    for (int c = 0; c < 4; c++) sum[c] /= count;
                }

                bool foreground = false;
                foreach (Mapping layer in layers)
                    if (layer.Draw(u, v, top))
                    {
                        foreground = true;
                        // top is premultiplied too, so source-over is top + sum × (1 − top alpha).
                        double under = 1 - top[3] / 255.0;
                        for (int c = 0; c < 4; c++)
                            sum[c] = top[c] + sum[c] * under;
                    }

                if (hasBackdrop && !foreground) continue; // the copied backdrop pixel stays as it is
                // Fully transparent pixels stay zero, as the array was allocated.
                if (sum[3] <= 0) continue;
                // Dividing by alpha un-premultiplies.
                output[offset] = ToByte(sum[0] / sum[3]);
                output[offset + 1] = ToByte(sum[1] / sum[3]);
                output[offset + 2] = ToByte(sum[2] / sum[3]);
                output[offset + 3] = ToByte(sum[3]);
            }
        });

        return new PhotoPixels(output, width, height);
    }

    /// <summary>One pasted layer, mapped from output pixels into its own local coordinates.</summary>
    private sealed class Mapping
    {
        private readonly PastedImage _image;
        private readonly double _ox;
        private readonly double _oy;
        private readonly double _ux;
        private readonly double _uy;
        private readonly double _vx;
        private readonly double _vy;
        private readonly int _samples;

        public Mapping(PastedImage image, double ox, double oy, double ux, double uy, double vx, double vy, int samples)
        {
            _image = image;
            _ox = ox;
            _oy = oy;
            _ux = ux;
            _uy = uy;
            _vx = vx;
            _vy = vy;
            _samples = samples;
        }

        /// <summary>
        /// Maps the corners of one whole output pixel, so the returned steps span a pixel rather
        /// than a sub-sample. Origin minus half a step on each axis is the pixel's corner.
        /// </summary>
        public static Mapping Of(PastedImage image, double ox, double oy, double ux, double uy, double vx, double vy, int pictureSamples, int maxSamples)
        {
            (double x, double y) = image.ToLocal(ox - (ux + vx) * 0.5, oy - (uy + vy) * 0.5);
            (double rightX, double rightY) = image.ToLocal(
                ox + ux * (pictureSamples - 0.5) - vx * 0.5,
                oy + uy * (pictureSamples - 0.5) - vy * 0.5);
            (double downX, double downY) = image.ToLocal(
                ox - ux * 0.5 + vx * (pictureSamples - 0.5),
                oy - uy * 0.5 + vy * (pictureSamples - 0.5));
            double layerUx = rightX - x, layerUy = rightY - y, layerVx = downX - x, layerVy = downY - y;

            // Enough sub-samples to cover the layer pixels one output pixel spans.
            var local = Math.Sqrt(layerUx * layerUx + layerUy * layerUy);
            var down = Math.Sqrt(layerVx * layerVx + layerVy * layerVy);
            // Example: a pixel spanning 3.4 layer pixels gets 3 sub-samples per axis.
            int n = Math.Clamp(
                (int)Math.Round(Math.Max(local, down)),
                1,
                Math.Max(1, maxSamples));
            return new Mapping(image, x, y, layerUx, layerUy, layerVx, layerVy, n);
        }

        public bool Draw(int u, int v, Span<double> top)
        {
            top.Clear();
            for (int row = 0; row < _samples; row++)
                for (int col = 0; col < _samples; col++)
                {
                    // Sub-sample centres inside output pixel (u, v), in output-pixel units.
                    double x = u + (col + 0.5) / _samples, y = v + (row + 0.5) / _samples;
                    Sample(_image.Pixels, _ox + x * _ux + y * _vx, _oy + x * _uy + y * _vy, top);
                }

            // No coverage skips the layer and leaves what lies below. Partial coverage averages in
            // zeros, giving soft edges.
            if (top[3] <= 0) return false;
            int count = _samples * _samples;
            for (int c = 0; c < 4; c++) top[c] /= count;
            return true;
        }
    }

    /// <summary>
    /// The colour at a canvas point with every layer composited and adjustments applied,
    /// or null off the canvas or where the result is fully transparent.
    /// </summary>
    public static PhotoColor? ColorAt(PhotoState state, double x, double y)
    {
        (double width, double height) = state.Frame.CanvasSize;
        if (x < 0 || y < 0 || x >= width || y >= height) return null;

        // At 1:1, the centre of this 3×3 window is pixel (floor x, floor y). Its bytes sit at
        // (1×3+1)×4 = 16 to 19, as B, G, R, A.
        byte[] bgra = Render(state, new PhotoRect(Math.Floor(x) - 1, Math.Floor(y) - 1, 3, 3), 3, 3, adjustShown: true).Bgra;
        return bgra[19] == 0 ? null : new PhotoColor(bgra[18], bgra[17], bgra[16]);
    }

    /// <summary>
    /// The crop at export size. JPEG has no alpha, so it is flattened onto white;
    /// other formats keep their alpha.
    /// </summary>
    public static PhotoPixels Flatten(PhotoState state, PhotoOutput output)
    {
        (int width, int height) = output.SizeFor(state.Frame.Crop);
        // Adjustments apply at full source size here, not to a shown render.
        PhotoPixels flattened = Render(state, state.Frame.Crop, width, height);
        return output.Format == PhotoFormat.Jpeg ? OnWhite(flattened) : flattened;
    }

    /// <summary>Whether any pixel is see-through.</summary>
    public static bool HasTransparency(PhotoPixels pixels)
    {
        for (int i = 3; i < pixels.Bgra.Length; i += 4)
            if (pixels.Bgra[i] != 255) return true;
        return false;
    }

    /// <summary>Source-over onto white, alpha 255.</summary>
    public static PhotoPixels OnWhite(PhotoPixels pixels)
    {
        // Cloned so the input buffer is left unchanged.
        var bgra = (byte[])pixels.Bgra.Clone();
        for (int i = 0; i < bgra.Length; i += 4)
        {
            double alpha = bgra[i + 3] / 255.0;
            for (int c = 0; c < 3; c++)
                bgra[i + c] = ToByte(bgra[i + c] * alpha + 255 * (1 - alpha));
            bgra[i + 3] = 255;
        }

        return pixels with { Bgra = bgra };
    }

    /// <summary>The canvas size scaled by scale × raster, never enlarged.</summary>
    public static (int Width, int Height) ShownSize(double canvasWidth, double canvasHeight, double scale, double raster)
    {
        // Example: scale 0.25 and raster 2 give 0.5, so 4000×3000 shows at 2000×1500.
        double factor = Math.Min(1, scale * raster);
        return (Math.Max(1, (int)Math.Round(canvasWidth * factor)), Math.Max(1, (int)Math.Round(canvasHeight * factor)));
    }

    /// <summary>
    /// Bilinear sample at half-pixel offsets: source pixel centres sample exactly,
    /// everything between blends. Points outside the source add nothing.
    /// </summary>
    private static void Sample(PhotoPixels source, double x, double y, Span<double> sum)
    {
        // Pixel centres sit at i + 0.5, hence the shift below. Points on the far edge still count,
        // and Add clamps the neighbour.
        if (x < 0 || y < 0 || x > source.Width || y > source.Height) return;

        // Snap float residue first — affine mapping returns 127.00000000000003
        // where the exact value is 127, and bilinear weighting would then pull in a neighbour.
        double sampleX = Snap(x - 0.5), sampleY = Snap(y - 0.5);
        int left = (int)Math.Floor(sampleX), top = (int)Math.Floor(sampleY);
        double fx = sampleX - left, fy = sampleY - top;

        Add(source, left, top, (1 - fx) * (1 - fy), sum);
        // Zero-weight neighbours are skipped, so an exact centre reads one pixel.
        if (fx > 0) Add(source, left + 1, top, fx * (1 - fy), sum);
        if (fy > 0) Add(source, left, top + 1, (1 - fx) * fy, sum);
        if (fx > 0 && fy > 0) Add(source, left + 1, top + 1, fx * fy, sum);
    }

    /// <summary>
    /// Byte offset of the pixel whose centre the point hits exactly, e.g. x 128.5 gives column 128.
    /// Null off-centre or out of bounds.
    /// </summary>
    private static int? ExactPixel(PhotoPixels source, double x, double y)
    {
        double sampleX = Snap(x - 0.5), sampleY = Snap(y - 0.5);
        return sampleX == Math.Floor(sampleX) && sampleY == Math.Floor(sampleY)
            && sampleX >= 0 && sampleY >= 0 && sampleX < source.Width && sampleY < source.Height
            ? ((int)sampleY * source.Width + (int)sampleX) * 4
            : null;
    }

    private static void Add(PhotoPixels source, int x, int y, double weight, Span<double> sum)
    {
        // Clamping repeats the border pixel, since a far-edge point asks for column Width.
        int sourceX = Math.Clamp(x, 0, source.Width - 1), sourceY = Math.Clamp(y, 0, source.Height - 1);
        int offset = (sourceY * source.Width + sourceX) * 4;
        byte[] bgra = source.Bgra;

        // Colour is weighted by its alpha, so transparent pixels don't drag edges dark.
        double alpha = bgra[offset + 3] * weight;
        sum[0] += bgra[offset] * alpha;
        sum[1] += bgra[offset + 1] * alpha;
        sum[2] += bgra[offset + 2] * alpha;
        sum[3] += alpha;
    }

    private static double Snap(double value)
    {
        double rounded = Math.Round(value);
        // Only residue below 1e-7 snaps, so real fractions stay.
        return Math.Abs(value - rounded) is < 1e-7 ? rounded : value;
    }

    /// <summary>
    /// Rounds, then clamps into 0–255 instead of wrapping.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
