using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// The image/tensor conversions the chain needs, all planar CHW float32 over
/// RGB normalized by 255 and none resizing:
///
/// <para>
/// <b><see cref="ToRgbPlanes"/></b> — a BGRA image to those planes, for an
/// image that is already the network's size.
/// </para>
/// <para>
/// <b><see cref="FromRgbPlanes"/></b> — those planes back to an opaque BGRA image.
/// </para>
/// <para>
/// <b><see cref="FromNv12Crop"/></b> — a camera frame's NV12 planes, cropped
/// straight into the tensor through the crop matrix.
/// </para>
/// </summary>
public static class PersonaTensor
{
    /// <summary>The points SCRFD gives for each face.</summary>
    public const int FivePointCount = 5;

    /// <param name="tensor">Three planes of <c>Width*Height</c> floats, R then G then B.</param>
    public static void ToRgbPlanes(ReadOnlyBgraImage image, Span<float> tensor)
    {
        int plane = image.Width * image.Height;
        if (tensor.Length < 3 * plane)
            throw new ArgumentException($"Tensor needs {3 * plane} floats.", nameof(tensor));
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            for (int x = 0; x < image.Width; x++)
            {
                // Planes sit Width*Height apart: in a 2x2 image, pixel (1,1) has R at 3, G at 7, B
                // at 11.
                int p = y * image.Width + x;
                // BGRA bytes put R at +2 and B at +0; alpha is dropped.
                tensor[p] = row[x * 4 + 2] / 255f;
                tensor[plane + p] = row[x * 4 + 1] / 255f;
                tensor[2 * plane + p] = row[x * 4] / 255f;
            }
        }
    }

    /// <summary>
    /// <paramref name="tensor"/> holds three planes of
    /// <c>image.Width*image.Height</c>
    /// floats, R then G then B. Each value is clamped to 0..1 and rounded to a
    /// byte; alpha is opaque.
    /// </summary>
    public static void FromRgbPlanes(ReadOnlySpan<float> tensor, BgraImage image)
    {
        int plane = image.Width * image.Height;
        if (tensor.Length < 3 * plane)
            throw new ArgumentException($"Tensor needs {3 * plane} floats.", nameof(tensor));
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            for (int x = 0; x < image.Width; x++)
            {
                int p = y * image.Width + x;
                // Planes back into BGRA byte order, B from the third plane.
                row[x * 4] = Channel(tensor[2 * plane + p]);
                row[x * 4 + 1] = Channel(tensor[plane + p]);
                row[x * 4 + 2] = Channel(tensor[p]);
                // The tensor carries no alpha, so output is always opaque.
                row[x * 4 + 3] = 255;
            }
        }
    }

    public static void FromNv12Crop(ReadOnlyNv12Image frame, Affine2x3 frameToCrop, int size, Span<float> tensor)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
        // Three planes of size*size floats.
        if (tensor.Length < 3 * size * size)
            throw new ArgumentException($"Tensor needs {3 * size * size} floats.", nameof(tensor));
        // Nv12Crop is given the crop-to-frame map, the inverse of frameToCrop.
        Nv12Crop.ToRgbPlanes(frame, frameToCrop.Invert(), size, tensor);
    }

    /// <summary>
    /// Clamping first keeps out-of-range network output in bytes: 1.2 becomes 255, -0.1 becomes 0.
    /// </summary>
    private static byte Channel(float v) => AffineWarp.ToByte(Math.Clamp(v, 0f, 1f) * 255f);
}
