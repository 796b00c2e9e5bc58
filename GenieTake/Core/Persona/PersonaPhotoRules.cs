using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// Limits on a chosen picture before any work starts: the largest side kept
/// after downscaling, and the smallest face accepted.
/// </summary>
public static class PersonaPhotoRules
{
    public const int MaxSide = 4096;
    public const int MinFaceSize = 64;

    /// <summary>
    /// Scales so the larger side is at most <paramref name="maxSide"/> (never
    /// up); the picture keeps its aspect because both sides take the one factor.
    /// Images that already fit pass through unchanged.
    /// </summary>
    public static (int Width, int Height) FitWithin(int width, int height, int maxSide = MaxSide)
    {
        int larger = Math.Max(width, height);
        // Never upscales.
        if (larger <= maxSide) return (width, height);
        double factor = (double)maxSide / larger;
        // 6000x4000 gives factor 0.6827 and 4096x2731. Max(1) keeps a very thin image from
        // rounding to zero.
        return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
    }
}
