using System.IO;

using GenieTake.Core.Photo;

using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>Decode, rotate and encode one picture with SkiaSharp. BGRA in, BGRA out, with
/// unpremultiplied alpha, which is how the baked alpha survives a save.</summary>
internal static class MacPhotoCodec
{
    /// <exception cref="InvalidDataException">Not a picture.</exception>
    public static PhotoPixels Decode(string path) => Decode(File.ReadAllBytes(path));

    public static unsafe PhotoPixels Decode(byte[] bytes)
    {
        using SKData data = SKData.CreateCopy(bytes);
        using SKCodec codec = SKCodec.Create(data) ?? throw new InvalidDataException(
            "This is not a picture Photo can open.");
        int w = codec.Info.Width, h = codec.Info.Height;
        // Decoded straight to BGRA, unpremultiplied, sRGB, whatever the file stores.
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul, SKColorSpace.CreateSrgb());
        var pixels = new byte[w * h * 4];
        SKCodecResult result;
        fixed (byte* dst = pixels)
        {
            result = codec.GetPixels(info, (nint)dst);
        }

        // IncompleteInput is accepted, so a truncated file still opens instead of failing.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            throw new InvalidDataException($"The picture could not be read ({result}).");
        }

        return Orient(pixels, w, h, codec.EncodedOrigin);
    }

    /// <summary>The pixels as they were taken, in place where no work is needed, and rebuilt where
    /// the EXIF tag says they are sideways.</summary>
    internal static PhotoPixels Orient(byte[] stored, int w, int h, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return new PhotoPixels(stored, w, h);
        }
        // Origins 5 to 8 swap the axes. A 4000 × 3000 stored picture with RightTop comes out 3000
        // × 4000.
        bool rotated = origin >= SKEncodedOrigin.LeftTop;
        int outW = rotated ? h : w, outH = rotated ? w : h;
        // The byte count is the same either way, since only the axes trade places.
        var result = new byte[stored.Length];
        for (int y = 0; y < outH; y++)
        {
            for (int x = 0; x < outW; x++)
            {
                (int sx, int sy) = origin switch
                {
                    SKEncodedOrigin.TopRight => (w - 1 - x, y),
                    SKEncodedOrigin.BottomRight => (w - 1 - x, h - 1 - y),
                    SKEncodedOrigin.BottomLeft => (x, h - 1 - y),
                    SKEncodedOrigin.LeftTop => (y, x),
                    SKEncodedOrigin.RightTop => (y, h - 1 - x),
                    SKEncodedOrigin.RightBottom => (w - 1 - y, h - 1 - x),
                    _ => (w - 1 - y, x), // LeftBottom
                };
                // One 4-byte BGRA pixel per copy, taken from (sx, sy) in the stored picture.
                Buffer.BlockCopy(stored, (sy * w + sx) * 4, result, (y * outW + x) * 4, 4);
            }
        }
        return new PhotoPixels(result, outW, outH);
    }

    /// <summary>PNG keeps the alpha the mask baked into the pixels; JPEG has none, so its pixels
    /// are taken as opaque.</summary>
    public static byte[] Encode(PhotoPixels pixels, PhotoFormat format, int quality)
    {
        // Out-of-range qualities are pulled in: 0 becomes 1 and 150 becomes 100.
        quality = Math.Clamp(quality, 1, 100);
        // Only JPEG is marked opaque; WebP and PNG keep the unpremultiplied alpha.
        SKAlphaType alpha = format == PhotoFormat.Jpeg ? SKAlphaType.Opaque : SKAlphaType.Unpremul;
        using SKImage image = SKImage.FromPixelCopy(
            new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, alpha), pixels.Bgra)
            ?? throw new InvalidOperationException("SkiaSharp could not take the picture.");
        // Any format other than Jpeg or Webp is written as PNG.
        SKEncodedImageFormat skFormat = format switch
        {
            PhotoFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            PhotoFormat.Webp => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        using SKData data = image.Encode(skFormat, quality)
            ?? throw new InvalidOperationException($"SkiaSharp could not write the {format}.");
        return data.ToArray();
    }
}
