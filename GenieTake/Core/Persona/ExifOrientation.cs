using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// The EXIF <c>Orientation</c> transform, applied here so a portrait shot with
/// camera metadata displays upright whatever the decoder did with the tag.
/// Eight orientations; 1 is the identity and the tag's absent value.
/// </summary>
public static class ExifOrientation
{
    /// <summary>The displayed size of an image stored at <paramref name="width"/> x <paramref name="height"/>.</summary>
    public static (int Width, int Height) DisplaySize(int width, int height, int orientation) =>
        orientation is >= 5 and <= 8 ? (height, width) : (width, height);

    /// <summary>
    /// Writes <paramref name="stored"/> to <paramref name="displayed"/>, which
    /// must be sized for the orientation.
    /// </summary>
    public static void Apply(ReadOnlyBgraImage stored, int orientation, BgraImage displayed)
    {
        int w = stored.Width, h = stored.Height;
        var (dw, dh) = DisplaySize(w, h, orientation);
        if (displayed.Width != dw || displayed.Height != dh)
            throw new ArgumentException($"Orientation {orientation} of a {w}x{h} image needs a {DisplaySize(w, h, orientation)} destination.", nameof(displayed));
        for (int y = 0; y < displayed.Height; y++)
        {
            var destination = displayed.Row(y);
            for (int x = 0; x < displayed.Width; x++)
            {
                // Maps each displayed pixel back to its stored pixel. 5 to 8 swap axes;
                // orientation 6 of a 4x3 stored image reads stored (0, 2) for displayed (0, 0).
                // Values outside 2..8 copy straight, matching DisplaySize keeping the size.
                var (sx, sy) = orientation switch
                {
                    2 => (w - 1 - x, y),
                    3 => (w - 1 - x, h - 1 - y),
                    4 => (x, h - 1 - y),
                    5 => (y, x),
                    6 => (y, h - 1 - x),
                    7 => (w - 1 - y, h - 1 - x),
                    8 => (w - 1 - y, x),
                    _ => (x, y),
                };
                stored.Row(sy).Slice(sx * 4, 4).CopyTo(destination.Slice(x * 4, 4));
            }
        }
    }
}
