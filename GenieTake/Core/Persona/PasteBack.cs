using System;
using System.Numerics;

namespace GenieTake.Core.Persona;

/// <summary>
/// Warps a generated crop back onto the photo, through the feathered mask.
///
/// <para>
/// The crop stage hands us the photo-to-crop matrix; its inverse places the
/// crop's corners in the photo, and the bounds of those corners, clipped to
/// the photo, are the region the paste touches. Only pixels the mask covers
/// are blended; everything else is <b>the photo, byte-exact</b>.
/// </para>
///
/// <para>
/// Blending happens on 8-bit channels: the sampled crop is rounded to bytes
/// before it is mixed with the photo.
/// </para>
/// </summary>
public sealed class PasteBack
{
    /// <summary>
    /// Maps region-local pixel coordinates to crop coordinates, so Paste samples without offsetting
    /// by the region origin.
    /// </summary>
    private readonly Affine2x3 _regionToCrop;
    private readonly int _photoWidth, _photoHeight;

    /// <summary>
    /// Plans the paste for a photo of the given size, from the photo-to-crop
    /// matrix and the crop's feathered mask.
    /// </summary>
    public PasteBack(int photoWidth, int photoHeight, Affine2x3 photoToCrop, ReadOnlySpan<float> mask, int cropSize = 512)
    {
        if (mask.Length != cropSize * cropSize)
            throw new ArgumentException($"Mask must be {cropSize}x{cropSize}.", nameof(mask));
        _photoWidth = photoWidth;
        _photoHeight = photoHeight;
        var cropToPhoto = photoToCrop.Invert();

        // Where the crop lands in the photo is where its own corners land:
        // bound that, clipped to the photo.
        var corners = new (int X, int Y)[] { (0, 0), (cropSize, 0), (cropSize, cropSize), (0, cropSize) };
        // Bounds start at the extremes so the first corner sets them.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (cx, cy) in corners)
        {
            var p = cropToPhoto.Transform(new Vector2(cx, cy));
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }
        // Floor and ceiling before clipping so partly covered edge pixels are included. Corners
        // spanning x -3.4..120.2 on a 100-wide photo give x0 = 0, x1 = 100.
        int x0 = Clip(Math.Floor(minX), photoWidth), y0 = Clip(Math.Floor(minY), photoHeight);
        int x1 = Clip(Math.Ceiling(maxX), photoWidth), y1 = Clip(Math.Ceiling(maxY), photoHeight);
        // The crop misses the photo: Region is never assigned and Alpha stays empty.
        if (x1 <= x0 || y1 <= y0)
            return;

        Region = new PixelRect(x0, y0, x1 - x0, y1 - y0);
        // The same map, seen from inside the region instead of the photo.
        // Shifting the translation by the region origin: a crop pixel landing at photo (x0+5,
        // y0+2) lands at region (5, 2).
        var local = cropToPhoto with { M02 = cropToPhoto.M02 - x0, M12 = cropToPhoto.M12 - y0 };
        var localInverse = local.Invert();
        _regionToCrop = localInverse;

        _alpha = new float[Region.Width * Region.Height];
        // One mask weight per region pixel, in region space.
        AffineWarp.Warp(mask, cropSize, cropSize, local, _alpha, Region.Width, Region.Height);
        _inverseAlpha = new float[_alpha.Length];
        for (int i = 0; i < _alpha.Length; i++)
        {
            // Resampling can overshoot the mask's own range.
            _alpha[i] = Math.Clamp(_alpha[i], 0f, 1f);
            // Stored once here so each Paste reads it instead of recomputing it.
            _inverseAlpha[i] = 1f - _alpha[i];
        }
    }

    private readonly float[] _alpha = Array.Empty<float>();
    private readonly float[] _inverseAlpha = Array.Empty<float>();

    /// <summary>The photo-space rectangle the paste touches.</summary>
    public PixelRect Region { get; }

    /// <summary>The feathered weight of every region pixel, row-major.</summary>
    internal ReadOnlySpan<float> Alpha => _alpha;

    /// <summary>
    /// Composites the crop onto the photo. Each pixel's source bytes are read
    /// before its output bytes are written, so <paramref name="output"/> may be
    /// the photo's own storage.
    /// </summary>
    public void Paste(ReadOnlyBgraImage crop, ReadOnlyBgraImage photo, BgraImage output)
    {
        // Region and the alpha map were planned for this photo size.
        if (photo.Width != _photoWidth || photo.Height != _photoHeight ||
            output.Width != _photoWidth || output.Height != _photoHeight)
            throw new ArgumentException($"Photo and output must be {_photoWidth}x{_photoHeight}.");

        var regionToCrop = _regionToCrop;
        for (int ry = 0; ry < Region.Height; ry++)
        {
            // Only region pixels are written; output outside Region keeps whatever it held, so a
            // separate output buffer needs the rest of the photo copied in by the caller.
            var source = photo.Row(Region.Y + ry).Slice(Region.X * 4, Region.Width * 4);
            var destination = output.Row(Region.Y + ry).Slice(Region.X * 4, Region.Width * 4);
            for (int rx = 0; rx < Region.Width; rx++)
            {
                int i = ry * Region.Width + rx;
                float a = _alpha[i];
                // Zero weight copies all four photo bytes, alpha included, without sampling or
                // rounding.
                if (a == 0f)
                {
                    // Outside the mask: the photo, unchanged.
                    source.Slice(rx * 4, 4).CopyTo(destination.Slice(rx * 4, 4));
                    continue;
                }
                // Sample the crop where this region pixel maps to.
                AffineWarp.Sample(crop, regionToCrop.M00 * rx + regionToCrop.M01 * ry + regionToCrop.M02,
                    regionToCrop.M10 * rx + regionToCrop.M11 * ry + regionToCrop.M12, WarpBorder.Replicate,
                    out float cb, out float cg, out float cr);
                float inverseA = _inverseAlpha[i];
                // a + inverseA is 1 up to rounding; the epsilon keeps the divisor from ever being
                // zero.
                float weight = a + inverseA + 1e-5f;
                // With a = 0.25, crop 200, photo 100: (200*0.25 + 100*0.75) / 1.00001 gives about
                // 125.
                destination[rx * 4] = AffineWarp.ToByte((AffineWarp.ToByte(cb) * a + source[rx * 4] * inverseA) / weight);
                destination[rx * 4 + 1] = AffineWarp.ToByte((AffineWarp.ToByte(cg) * a + source[rx * 4 + 1] * inverseA) / weight);
                destination[rx * 4 + 2] = AffineWarp.ToByte((AffineWarp.ToByte(cr) * a + source[rx * 4 + 2] * inverseA) / weight);
                // Any pixel the mask touches comes out opaque, whatever the photo's alpha was.
                destination[rx * 4 + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Clamping before the cast keeps far-off coordinates inside 0..max.
    /// </summary>
    private static int Clip(double v, int max) => (int)Math.Clamp(v, 0, max);
}
