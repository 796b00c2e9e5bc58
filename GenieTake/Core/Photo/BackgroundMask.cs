namespace GenieTake.Core.Photo;

/// <summary>The background model's side of the edit panel: the picture brought to the
/// model's input, and the model's matte put back on the picture.</summary>
/// <remarks>Pure pixel arithmetic, so the normalization and the resizes are checked without
/// running the model.</remarks>
public static class BackgroundMask
{
    /// <summary>The side the model takes and returns.</summary>
    public const int Size = 1024;

    /// <summary>The model's input: the picture resized to 1024x1024, each target pixel the
    /// average of the source pixels it covers, its channels written RGB, scaled by the
    /// picture's brightest value and normalized by a fixed mean and deviation per channel.</summary>
    public static void ModelInput(ReadOnlySpan<byte> bgra, int width, int height, Span<float> input)
    {
        CheckPicture(bgra.Length, width, height);
        if (input.Length != InputLength)
        {
            throw new ArgumentException($"The model input holds {InputLength} values.", nameof(input));
        }

        // Only red, green and blue count toward the brightest value; alpha is ignored. A picture
        // whose brightest value is 200 has 200 mapped to 1.0.
        int brightest = 0;
        for (int at = 0; at < bgra.Length; at += 4)
        {
            brightest = Math.Max(brightest, Math.Max(bgra[at], Math.Max(bgra[at + 1], bgra[at + 2])));
        }
        // The Max with 1 keeps an all-black picture from dividing by zero.
        float brightness = 1f / Math.Max(brightest, 1);

        for (int channel = 0; channel < 3; channel++) // red, green, blue; the picture is BGRA
        {
            // RGB plane 0 reads BGRA offset 2, plane 1 reads offset 1, and plane 2 reads offset 0.
            int source = 2 - channel;
            var plane = input.Slice(channel * Size * Size, Size * Size);
            for (int row = 0; row < Size; row++)
            {
                var (fromY, toY) = Span(row, height);
                for (int column = 0; column < Size; column++)
                {
                    var (fromX, toX) = Span(column, width);
                    int sum = 0;
                    for (int y = fromY; y < toY; y++)
                    {
                        for (int x = fromX; x < toX; x++)
                        {
                            sum += bgra[(y * width + x) * 4 + source];
                        }
                    }

                    float picture = sum * brightness / ((toY - fromY) * (toX - fromX));
                    // A value equal to the channel's mean becomes 0. The arrays are ordered red,
                    // green, blue to match the planes.
                    plane[row * Size + column] = (picture - Mean[channel]) / Deviation[channel];
                }
            }
        }
    }

    /// <summary>The picture span the <paramref name="i"/>th of 1024 output slots averages:
    /// <c>i*pictureSize/1024</c> through the next slot's, and at least one pixel, so a picture
    /// smaller than 1024 never leaves a slot empty.</summary>
    private static (int From, int To) Span(int i, int pictureSize)
    {
        int from = (int)((long)i * pictureSize / Size);
        return (from, Math.Max((int)((long)(i + 1) * pictureSize / Size), from + 1));
    }

    /// <summary>The model's mask: the logits through their sigmoid, the smallest value set to
    /// clear and the largest solid, resized to the picture by bilinear sampling; solid all
    /// over when the values are all alike.</summary>
    public static byte[] Alpha(ReadOnlySpan<float> output, int width, int height)
    {
        if (output.Length != Size * Size)
        {
            throw new ArgumentException($"The model output holds {Size * Size} values.", nameof(output));
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        var alpha = new float[output.Length];
        // The smallest and largest values are taken over the whole 1024 grid, before any resize.
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i < alpha.Length; i++)
        {
            // The sigmoid turns a logit of 0 into 0.5, and large negative or positive logits
            // toward 0 or 1.
            alpha[i] = 1 / (1 + MathF.Exp(-output[i]));
            low = Math.Min(low, alpha[i]);
            high = Math.Max(high, alpha[i]);
        }

        var picture = new byte[width * height];
        // Besides giving a solid mask, this keeps the normalization below from dividing by zero or
        // a near-zero range.
        if (high - low < 1e-6f)
        {
            Array.Fill(picture, (byte)255);
            return picture;
        }

        for (int y = 0; y < height; y++)
        {
            var (top, bottom, wy) = Sample(y, height);
            for (int x = 0; x < width; x++)
            {
                var (left, right, wx) = Sample(x, width);
                float upper = alpha[top * Size + left] + (alpha[top * Size + right] - alpha[top * Size + left]) * wx;
                float lower = alpha[bottom * Size + left] + (alpha[bottom * Size + right] - alpha[bottom * Size + left]) * wx;
                // This stretches the range so the grid's lowest value maps to 0 and its highest to
                // 255.
                float normalized = (upper + (lower - upper) * wy - low) / (high - low);
                picture[y * width + x] = (byte)Math.Clamp(MathF.Round(normalized * 255), 0, 255);
            }
        }
        return picture;
    }

    /// <summary>The two grid rows or columns to take a position from, and how far towards
    /// the second one it falls: the model samples pixel centers, as the picture's positions do.</summary>
    private static (int Back, int Ahead, float T) Sample(int i, int pictureSize)
    {
        // For a 2048-wide picture, pixel 0 maps to -0.25 and clamps to 0. For a 512-wide one it
        // maps to 0.5.
        float position = Math.Clamp((i + 0.5f) * Size / pictureSize - 0.5f, 0, Size - 1);
        int back = (int)position;
        return (back, Math.Min(back + 1, Size - 1), position - back);
    }

    /// <summary>A copy of the picture with its alpha multiplied by the mask, and the colors
    /// exactly as they were; the picture is left as it is.</summary>
    public static byte[] ApplyAlpha(ReadOnlySpan<byte> bgra, ReadOnlySpan<byte> alpha)
    {
        // Only the proportion is checked here, not the picture's width and height.
        if (bgra.Length != alpha.Length * 4)
        {
            throw new ArgumentException("The mask needs one value per pixel.", nameof(alpha));
        }

        var result = bgra.ToArray();
        for (int pixel = 0; pixel < alpha.Length; pixel++)
        {
            // This multiplies and rounds in whole numbers. Alpha 255 with mask 128 gives 32767 /
            // 255 = 128, mask 255 keeps 255, and mask 0 gives 0.
            result[pixel * 4 + 3] = (byte)((result[pixel * 4 + 3] * alpha[pixel] + 127) / 255);
        }
        return result;
    }

    private static void CheckPicture(int length, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        if (length != (long)width * height * 4)
        {
            throw new ArgumentException($"A {width}x{height} BGRA picture is {(long)width * height * 4} bytes.");
        }
    }

    /// <summary>The model input's length: three planes of 1024x1024.</summary>
    public const int InputLength = Size * Size * 3;

    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Deviation = [0.229f, 0.224f, 0.225f];
}
