namespace GenieTake.App.ViewModels;

/// <summary>The volume wave, as one pure function: a width x height bitmap renderable with
/// no window. Pixels are BGRA8 with premultiplied alpha.</summary>
/// <remarks>Three ribbons of varied brightness, each with a crisp core and a soft halo, tinted
/// by a hue that sweeps across the width. Every pixel is a pure function of
/// <c>(x, y, width, height, level, phase)</c>: the phase animates the ribbons and the
/// clamped level scales their amplitude, keeping every ribbon on the bitmap.</remarks>
public static class AudioWave
{
    /// <summary>(cycles, phase velocity, amplitude share, brightness) of each ribbon.</summary>
    private static readonly (double Cycles, double Velocity, double Share, double Brightness)[] Waves =
    {
        (2.5, 1.0, 1.0, 1.0),
        (3.7, -1.3, 0.7, 0.8),
        (1.6, 0.7, 0.55, 0.65),
    };

    public static void Render(Span<byte> bgra, int width, int height, double level, double phase)
    {
        if (width <= 0 || height <= 0) return;
        if (bgra.Length < width * height * 4)
            throw new ArgumentException($"A {width}x{height} waveform needs {width * height * 4} bytes.", nameof(bgra));

        // Math.Clamp passes NaN through, so NaN is mapped to silence first.
        level = double.IsNaN(level) ? 0 : Math.Clamp(level, 0, 1);
        double mid = height / 2.0;
        // At level 0 the wave is a flat line; at level 1 the widest ribbon reaches
        // 2.5 pixels from the edge.
        double amp = Math.Max(0, mid - 2.5);
        // This is twice the squared halo width, with sigma = max(1.5, height / 9). Height 90 gives
        // sigma 10 and waist 200. Below height 13.5, sigma stays 1.5 and waist is 4.5.
        double waist = 2 * Math.Pow(Math.Max(1.5, height / 9.0), 2);

        // Ribbon centres depend only on the column, so they are computed once per column.
        Span<double> center = stackalloc double[Waves.Length];
        for (int x = 0; x < width; x++)
        {
            double t = (x + 0.5) / width;
            // Sampling at pixel centres keeps t inside (0, 1). The envelope is zero at both ends,
            // so every ribbon meets the midline at the edges.
            double envelope = Math.Sin(Math.PI * t);
            for (int w = 0; w < Waves.Length; w++)
                center[w] = mid - amp * level * Waves[w].Share * envelope
                    * Math.Sin(2 * Math.PI * Waves[w].Cycles * t + phase * Waves[w].Velocity);
            // The hue sweeps across the width.
            double red = 180 * t;
            double green = 220 - 130 * t;
            for (int y = 0; y < height; y++)
            {
                double core = 0;
                double halo = 0;
                for (int w = 0; w < Waves.Length; w++)
                {
                    double distance = Math.Abs(y + 0.5 - center[w]);
                    core = Math.Max(core, Math.Clamp(1.6 - distance, 0, 1) * Waves[w].Brightness);
                    // Soft halo: a gaussian falloff around each ribbon, summed over ribbons.
                    halo += 0.45 * Waves[w].Brightness * Math.Exp(-distance * distance / waist);
                }
                // Where ribbons cross, summed halos can reach 0.45 × (1 + 0.8 + 0.65) ≈ 1.10, so
                // the sum is capped.
                double intensity = Math.Min(1, core + halo);
                double whiteness = 0.6 * core;
                Span<byte> pixel = bgra.Slice((y * width + x) * 4, 4);
                pixel[0] = Channel(255, whiteness, intensity);
                pixel[1] = Channel(green, whiteness, intensity);
                pixel[2] = Channel(red, whiteness, intensity);
                // The colour channels are already multiplied by intensity, so each stays at or
                // below alpha, as premultiplied alpha requires.
                pixel[3] = (byte)Math.Round(intensity * 255);
            }
        }
    }

    /// <summary>One first-order lag step from the shown level towards the measured level.</summary>
    /// <remarks>The rise is near-instant, the fall is slow and smooth.</remarks>
    public static double Follow(double shown, double level, double seconds)
    {
        level = double.IsNaN(level) ? 0 : Math.Clamp(level, 0, 1);
        double tau = level > shown ? WaveRise : WaveFall;
        // Each step shrinks the gap by exp(-seconds / tau). Falling from 1 to 0 over 0.35 s leaves
        // 0.37. Negative seconds leave the shown level unchanged.
        return level + (shown - level) * Math.Exp(-Math.Max(0, seconds) / tau);
    }

    /// <summary>Time constant of a rising level, in seconds.</summary>
    private const double WaveRise = 0.03;

    /// <summary>Time constant of a falling level, in seconds.</summary>
    private const double WaveFall = 0.35;

    private static byte Channel(double color, double white, double intensity)
        => (byte)Math.Round((color + (255 - color) * white) * intensity);
}
