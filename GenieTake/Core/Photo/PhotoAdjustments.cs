using System.Runtime.CompilerServices;

namespace GenieTake.Core.Photo;

/// <summary>
/// The colour controls under a photo, applied to its pixels as one pass.
/// </summary>
///
/// <param name="Brightness">-100…100, scaled to ±127 levels below.</param>
/// <param name="Contrast">-100…100, applied around the 127.5 midpoint.</param>
/// <param name="Saturation">-100…100; -100 takes color out entirely.</param>
/// <param name="Sharpen">0…100 unsharp amount against the average of the pixel and its
/// non-transparent neighbours.</param>
/// <param name="Grayscale">Luma rather than an average of the channels, so the result
/// reads as light rather than as flat.</param>
public readonly record struct PhotoAdjustments(
    int Brightness = 0, int Contrast = 0, int Saturation = 0,
    int Sharpen = 0, bool Grayscale = false)
{
    /// <summary>
    /// The record's defaults are all zero and false, so only an untouched set of controls counts as
    /// neutral.
    /// </summary>
    public bool IsNeutral => this == default;

    /// <summary>
    /// Tone, contrast, saturation and the one-pixel unsharp, computed from the
    /// unadjusted source. Every read samples <paramref name="source"/> and every write
    /// goes to the result, so the sharpening never feeds on its own output.
    /// </summary>
    public PhotoPixels Apply(PhotoPixels source)
    {
        // The caller gets the same instance back rather than a copy, and nothing is cached for it.
        if (IsNeutral) return source;

        // The last picture this exact adjustment produced stands in for recomputing it.
        if (Last.TryGetValue(source, out var kept) && kept.Adjustments == this)
            return kept.Result;

        // Brightness shifts every level by the same amount, so the tone curve collapses
        // into a 256-entry table and the expensive parts of this run per byte instead of
        // per pixel.
        double offset = Math.Clamp(Brightness, -100, 100) * 1.275; // ±127.5
        // The contrast gain runs from 0 at -100 to 4 at +100. For example, 50 gives 1 + 50 × 0.03
        // = 2.5. A gain of 0 flattens every level to 127.5 plus the brightness offset.
        int c = Math.Clamp(Contrast, -100, 100);
        double gain = c >= 0 ? 1 + c * 0.03 : 1 + c / 100.0;       // 4x at the top end, flat at the bottom

        var lut = new byte[256];
        for (int level = 0; level < 256; level++)
            lut[level] = ToByte((level - 127.5) * gain + 127.5 + offset);

        // Grayscale forces saturation to 0, which leaves only luma, so the Saturation value is
        // ignored while it is set.
        double saturation = Grayscale ? 0 : 1 + Math.Clamp(Saturation, -100, 100) / 100.0;
        // The sharpen amount runs from 0 to 2. For example, Sharpen 100 gives amount 2.
        double amount = Math.Clamp(Sharpen, 0, 100) / 50.0;

        int w = source.Width;
        int h = source.Height;
        var src = source.Bgra;
        var dst = new byte[src.Length];

        // Each row reads only src and writes only its own bytes of dst, so the parallel rows never
        // touch each other's output.
        Parallel.For(0, h, y =>
        {
            // Scratch space on the stack, so the pixel loop allocates nothing.
            Span<double> v = stackalloc double[3];
            Span<double> sum = stackalloc double[3];

            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                for (int ch = 0; ch < 3; ch++) v[ch] = src[i + ch];

                if (amount > 0)
                {
                    sum.Clear();
                    int n = 0;
                    for (int dy = Math.Max(0, y - 1); dy <= Math.Min(h - 1, y + 1); dy++)
                        for (int dx = Math.Max(0, x - 1); dx <= Math.Min(w - 1, x + 1); dx++)
                        {
                            int j = (dy * w + dx) * 4;
                            // Fully transparent neighbours carry no colour worth sharpening against.
                            if (src[j + 3] == 0 && j != i) continue;
                            for (int ch = 0; ch < 3; ch++) sum[ch] += src[j + ch];
                            n++;
                        }

                    // This can push a value below 0 or above 255. ToByte clamps it before it
                    // indexes the table.
                    for (int ch = 0; ch < 3; ch++) v[ch] += amount * (v[ch] - sum[ch] / n);
                }

                for (int ch = 0; ch < 3; ch++) v[ch] = lut[ToByte(v[ch])];

                if (saturation != 1)
                {
                    // The pixels are stored as BGRA, so v[0] is blue. The weights are applied to
                    // the values after the tone curve.
                    double luma = 0.114 * v[0] + 0.587 * v[1] + 0.299 * v[2];
                    for (int ch = 0; ch < 3; ch++) v[ch] = luma + (v[ch] - luma) * saturation;
                }

                for (int ch = 0; ch < 3; ch++) dst[i + ch] = ToByte(v[ch]);
                dst[i + 3] = src[i + 3]; // alpha passes through unchanged
            }
        });

        var result = source with { Bgra = dst };
        // This replaces any earlier entry for the same source, so at most one result per picture
        // is kept.
        Last.AddOrUpdate(source, new Adjusted(this, result));
        return result;
    }

    // One remembered adjustment per source picture. ConditionalWeakTable also lets go
    // of a picture the moment nothing else holds it.
    private static readonly ConditionalWeakTable<PhotoPixels, Adjusted> Last = new();

    // ConditionalWeakTable holds reference types only, so the two-field pair is a small record.
    private sealed record Adjusted(PhotoAdjustments Adjustments, PhotoPixels Result);

    /// <summary>
    /// Math.Round rounds halves to the even neighbour by default.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
