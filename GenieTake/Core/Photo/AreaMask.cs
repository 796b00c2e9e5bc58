namespace GenieTake.Core.Photo;

/// <summary>The edit panel's area: a box inside the picture, and pixels painted inside it.</summary>
/// <param name="X">Left edge, in picture pixels.</param>
/// <param name="Y">Top edge, in picture pixels.</param>
public readonly record struct AreaBox(int X, int Y, int Width, int Height);

/// <summary>Where the area is, in the one form the edit panel, the model and the saved
/// picture all understand.</summary>
public static class AreaMask
{
    /// <summary>The side the LaMa model takes.</summary>
    public const int Size = 512;

    /// <summary>The square around every painted pixel, padded on each side by half its span
    /// and at least 32 pixels, centered on the painted span and kept inside
    /// <paramref name="width"/> by <paramref name="height"/>; null when nothing is painted.</summary>
    public static AreaBox? Box(ReadOnlySpan<byte> mask, int width, int height)
    {
        CheckMask(mask.Length, width, height);

        // These are sentinels: right stays -1 only when no row has a painted pixel.
        int left = width, right = -1, top = height, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            var row = mask.Slice((int)((long)y * width), width);
            int first = row.IndexOfAnyExcept((byte)0);
            if (first < 0)
            {
                continue;
            }
            left = Math.Min(left, first);
            right = Math.Max(right, row.LastIndexOfAnyExcept((byte)0));
            top = Math.Min(top, y);
            // Rows are scanned top down, so the last painted row seen is the lowest one.
            bottom = y;
        }
        if (right < 0)
        {
            return null;
        }

        // The longer of the two painted spans sets one side for both axes. A 40x20 dab gives 40 +
        // 2 x 32 = 104, and a 200-wide one gives 200 + 2 x 100 = 400.
        int span = Math.Max(right - left + 1, bottom - top + 1);
        int side = span + 2 * Math.Max(32, span / 2);
        // Each axis is fitted on its own, so the box is no longer square where the picture is
        // narrower than the side.
        var (x, w) = Fit(left, right, side, width);
        var (originY, h) = Fit(top, bottom, side, height);
        return new(x, originY, w, h);

        // The same for either axis: the side, at most the whole picture, centered on the
        // painted span and pulled back to stay inside when it reaches past an edge.
        static (int Origin, int Size) Fit(int from, int to, int side, int size)
        {
            // Clamp throws when its minimum exceeds its maximum, so fit must never exceed size.
            // This Min keeps size - fit at zero or above.
            int fit = Math.Min(side, size);
            // For example, a painted span 100..139 with side 104 in a 1000-wide picture centers at
            // 120 and starts at 68. Near the left edge it clamps to 0.
            return (Math.Clamp(from + (to - from + 1) / 2 - fit / 2, 0, size - fit), fit);
        }
    }

    /// <summary>Adds a solid elliptic dab centered at <paramref name="x"/>,
    /// <paramref name="y"/>; false and unchanged when it falls off the picture entirely.</summary>
    /// <remarks>Solid: an area model edits exactly what is masked.</remarks>
    public static bool Paint(Span<byte> mask, int width, int height,
        double x, double y, double radiusX, double radiusY)
    {
        CheckMask(mask.Length, width, height);

        // When the dab lies wholly off the picture, left > right or top > bottom. The loops then
        // never run and false comes back.
        int left = Math.Max(0, (int)Math.Floor(x - radiusX));
        int right = Math.Min(width - 1, (int)Math.Ceiling(x + radiusX));
        int top = Math.Max(0, (int)Math.Floor(y - radiusY));
        int bottom = Math.Min(height - 1, (int)Math.Ceiling(y + radiusY));
        bool any = false;
        for (int row = top; row <= bottom; row++)
        {
            // Distances are measured to pixel centers, so a pixel is painted only when its center
            // falls inside the ellipse.
            double dy = (row + 0.5 - y) / radiusY;
            for (int column = left; column <= right; column++)
            {
                double dx = (column + 0.5 - x) / radiusX;
                if (dx * dx + dy * dy <= 1)
                {
                    mask[row * width + column] = 255;
                    any = true;
                }
            }
        }
        return any;
    }

    /// <summary>The LaMa model's two inputs from the picture, the mask and the box: the
    /// picture under the box and its mask, each resampled to 512x512 with the sampling box
    /// averaged in; a mask slot is set when any pixel it covers is painted.</summary>
    public static void ModelInput(ReadOnlySpan<byte> bgra, int width, int height,
        ReadOnlySpan<byte> mask, AreaBox box, Span<float> image, Span<float> modelMask)
    {
        CheckPicture(bgra.Length, mask.Length, width, height, box);
        if (image.Length != Size * Size * 3 || modelMask.Length != Size * Size)
        {
            throw new ArgumentException(
                $"The model takes {Size * Size * 3} image values and {Size * Size} mask values.");
        }

        for (int row = 0; row < Size; row++)
        {
            var (fromY, toY) = Cover(row, box.Height);
            for (int column = 0; column < Size; column++)
            {
                var (fromX, toX) = Cover(column, box.Width);
                int blue = 0, green = 0, red = 0;
                bool painted = false;
                for (int y = box.Y + fromY; y < box.Y + toY; y++)
                {
                    for (int x = box.X + fromX; x < box.X + toX; x++)
                    {
                        int at = (y * width + x) * 4;
                        blue += bgra[at];
                        green += bgra[at + 1];
                        red += bgra[at + 2];
                        // A slot counts as painted if any one of its pixels is painted. Shrinking
                        // therefore grows the mask rather than losing thin strokes.
                        painted |= mask[y * width + x] != 0;
                    }
                }

                // 0..255 on the picture, 0..1 to the model, averaged over the slot.
                float perChannel = 1f / (255 * (toY - fromY) * (toX - fromX));
                int pixel = row * Size + column;
                // The planes are laid out planar in the order red, green, blue, while the picture
                // is interleaved BGRA.
                image[pixel] = red * perChannel;
                image[Size * Size + pixel] = green * perChannel;
                image[2 * Size * Size + pixel] = blue * perChannel;
                modelMask[pixel] = painted ? 1 : 0;
            }
        }
    }

    /// <summary>The picture span the <paramref name="i"/>th slot of the model's grid averages:
    /// from <c>i*boxSize/Size</c> to the next slot's, and at least one pixel, so a box smaller
    /// than the grid never leaves a slot empty.</summary>
    private static (int From, int To) Cover(int i, int boxSize)
    {
        // A 1024-wide box gives slot i pixels 2i..2i+2. A 300-wide box gives slot 0 pixels 0..1
        // and slot 511 pixels 299..300, so neighbouring slots can share a pixel.
        int from = (int)((long)i * boxSize / Size);
        return (from, Math.Max((int)((long)(i + 1) * boxSize / Size), from + 1));
    }

    /// <summary>The picture with the model's output over it, inside the mask only; copied
    /// as it is everywhere outside it. The output is sampled back up to the box's size, so the
    /// edge is cut along the mask.</summary>
    public static byte[] WriteBack(ReadOnlySpan<byte> bgra, int width, int height,
        ReadOnlySpan<byte> mask, AreaBox box, ReadOnlySpan<float> output)
    {
        CheckPicture(bgra.Length, mask.Length, width, height, box);
        if (output.Length != Size * Size * 3)
        {
            throw new ArgumentException($"The model output holds {Size * Size * 3} values.", nameof(output));
        }

        // The result is a copy, so the input picture is never written to.
        var result = bgra.ToArray();
        for (int y = box.Y; y < box.Y + box.Height; y++)
        {
            var (top, bottom, wy) = Sample(y - box.Y, box.Height);
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                // Unpainted pixels keep the picture's own color and are never resampled.
                if (mask[y * width + x] == 0)
                {
                    continue;
                }

                var (left, right, wx) = Sample(x - box.X, box.Width);
                int at = (y * width + x) * 4;
                // Red, green, blue from the model's own channel order (BGRA -> RGB -> BGRA).
                for (int channel = 0; channel < 3; channel++)
                {
                    var plane = output.Slice(channel * Size * Size, Size * Size);
                    float top0 = plane[top * Size + left] + (plane[top * Size + right] - plane[top * Size + left]) * wx;
                    float bottom0 = plane[bottom * Size + left] + (plane[bottom * Size + right] - plane[bottom * Size + left]) * wx;
                    // Channel 0 of the output is red, and it lands at offset 2 of the BGRA pixel.
                    result[at + 2 - channel] = (byte)Math.Clamp(
                        MathF.Round(top0 + (bottom0 - top0) * wy), 0, 255);
                }
            }
        }
        return result;
    }

    /// <summary>The two grid rows or columns a position in the box is taken from, and how far
    /// towards the second: the grid samples pixel centers, as the box's positions do.</summary>
    private static (int Back, int Ahead, float T) Sample(int i, int boxSize)
    {
        // For example, with a 256-wide box, position 0 maps to 0.5, halfway between grid slots 0
        // and 1. Positions before the first grid center clamp to it.
        float position = Math.Clamp((i + 0.5f) * Size / boxSize - 0.5f, 0, Size - 1);
        int back = (int)position;
        return (back, Math.Min(back + 1, Size - 1), position - back);
    }

    private static void CheckMask(int length, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // The product is taken as long, so a width times height beyond int's range is reported
        // rather than wrapping.
        if (length != (long)width * height)
        {
            throw new ArgumentException($"A {width}x{height} mask is {(long)width * height} bytes.");
        }
    }

    private static void CheckPicture(int pictureLength, int maskLength, int width, int height, AreaBox box)
    {
        CheckMask(maskLength, width, height);
        if (pictureLength != (long)width * height * 4)
        {
            throw new ArgumentException($"A {width}x{height} BGRA picture is {(long)width * height * 4} bytes.");
        }
        // The box must lie wholly inside the picture and be at least one pixel each way. The
        // resampling loops index the picture without further checks.
        if (box.X < 0 || box.Y < 0 || box.Width < 1 || box.Height < 1
            || box.X + box.Width > width || box.Y + box.Height > height)
        {
            throw new ArgumentOutOfRangeException(nameof(box), box, "The box must lie inside the picture.");
        }
    }
}
