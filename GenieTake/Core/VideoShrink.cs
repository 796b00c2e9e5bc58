using System.Globalization;

namespace GenieTake.Core;

/// <summary>How a recording is made smaller, decided as numbers so it is checked without
/// Apple's encoder in the loop.</summary>
public static class VideoShrink
{
    /// <summary>
    /// Sizes are counted in binary megabytes: one MB here is 1,048,576 bytes, both in the targets
    /// and in the wording.
    /// </summary>
    private const double MB = 1048576;

    /// <summary>How many pixels the Quality settings were tuned at, 1920x1080.</summary>
    private const double ReferencePixels = 1920 * 1080;

    /// <summary>The sound track's bitrate; part of the file's size even when the picture
    /// bitrate is right, so the size target is aimed below.</summary>
    public const uint AudioBitsPerSecond = 128_000;

    /// <summary>The smallest bitrate the encoder is asked for.</summary>
    public const uint MinimumVideoBitrate = 100_000;

    /// <summary>What the container and a few frames add to the stream's average bitrate.</summary>
    private const double ContainerShare = 0.02;

    /// <summary>The picture's size after the resolution cap.</summary>
    public static PixelSize Size(int width, int height, ShrinkResolution resolution)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        int? target = resolution switch
        {
            ShrinkResolution.Original => null,
            ShrinkResolution.P1080 => 1080,
            ShrinkResolution.P720 => 720,
            ShrinkResolution.P480 => 480,
            _ => throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "Unknown shrink resolution.")
        };
        // The cap applies to the shorter side and never enlarges. A 3840x2160 recording at P720
        // scales by 720/2160 to 1280x720, and a 1080x1920 portrait one becomes 720x1280.
        double scale = target is { } cap ? Math.Min(1, (double)cap / Math.Min(width, height)) : 1;
        return new(Even(width * scale, width), Even(height * scale, height));
    }

    /// <summary>Even, because the H.264 encoder takes no other size. Never below two, so a
    /// sliver of a recording cannot make the encoder refuse it; and never more than the
    /// source, rounded down to even.</summary>
    private static int Even(double side, int source)
    {
        // For example, 721.5 gives 360.75, which rounds to 361 and so to 722. The source's size,
        // made even, then caps it, so a 1281-pixel side stays at 1280.
        int even = (int)Math.Round(side / 2, MidpointRounding.AwayFromZero) * 2;
        return Math.Max(2, Math.Min(even, source & ~1));
    }

    /// <summary>The Quality settings' bitrate for a picture of this size and rate. Quality
    /// was tuned at 1080p30, so a smaller picture scales from there, and one above 30 frames
    /// a second gets half as much again.</summary>
    public static uint QualityBitrate(ShrinkQuality quality, int width, int height, double fps)
    {
        double bits = quality switch
        {
            ShrinkQuality.High => 5_000_000,
            ShrinkQuality.Medium => 2_500_000,
            ShrinkQuality.Small => 1_200_000,
            _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, "Unknown shrink quality.")
        };
        // Medium at 1280x720 is 2,500,000 x 0.444 = 1,111,111 at 30 fps, and 1,666,667 at 60 fps.
        // The floor of 1 keeps a tiny picture from asking for zero.
        return (uint)Math.Max(1, Math.Round(
                bits * (width * (double)height / ReferencePixels) * (fps > 30 ? 1.5 : 1)));
    }

    /// <summary>The picture bitrate that makes the whole file about <paramref name="megabytes"/>
    /// MB: that many bytes, minus what the sound and the container take, spent over the
    /// recording's length, with some headroom below the target.</summary>
    public static uint FitBitrate(double megabytes, TimeSpan duration, bool hasSound)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(megabytes);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);

        // 10 MB over 60 s with sound gives 83,886,080 bits / 60 x 0.98 / 1.15 - 128,000, about
        // 1,063,425. A long recording or a small target can go negative, which the floor below
        // catches.
        double pictureBits = megabytes * MB * 8 / duration.TotalSeconds * (1 - ContainerShare) / 1.15
                             - (hasSound ? AudioBitsPerSecond : 0);
        return (uint)Math.Max(MinimumVideoBitrate, Math.Round(pictureBits));
    }

    /// <summary>What to write: the picture size, and the picture bitrate to request. The
    /// bitrate is never more than the original's own average bitrate, when that is known,
    /// since a re-encode would take more bits to say the same.</summary>
    public static ShrinkPlan Plan(ShrinkOptions options, int width, int height, double fps,
        TimeSpan duration, bool hasSound, long? sourceBytes = null)
    {
        PixelSize size = Size(width, height, options.Resolution);
        uint bitrate = options.FitUnderMb is { } fitUnder
            ? FitBitrate(fitUnder, duration, hasSound)
            : QualityBitrate(options.Quality, size.Width, size.Height, fps);
        // The duration check stops a division by zero, because the Quality path never validates
        // the duration.
        if (sourceBytes is { } bytes && duration > TimeSpan.Zero)
        {
            // The source's average caps both the Quality and the size-target rate, but the result
            // still never drops below the encoder's floor.
            bitrate = (uint)Math.Max(MinimumVideoBitrate,
                Math.Min(bitrate, Math.Round(bytes * 8.0 / duration.TotalSeconds)));
        }
        return new(size.Width, size.Height, bitrate);
    }

    /// <summary>One more pass at a lower bitrate, when the first overshot its target; null
    /// when there is no target, the target was met, or the floor was already reached. The
    /// estimate is not perfectly linear in the bitrate, so it is aimed below.</summary>
    public static uint? RetryBitrate(ShrinkOptions options, uint previous, long actualBytes)
    {
        if (options.FitUnderMb is not { } fitUnder
            || actualBytes <= fitUnder * MB
            || previous <= MinimumVideoBitrate)
        {
            return null;
        }
        // This scales by how far the pass overshot, then takes 15% more off. For example,
        // 1,000,000 b/s that landed at 12 MB for a 10 MB target gives 833,333, and 708,333 is
        // asked for.
        double estimated = previous * (fitUnder * MB / actualBytes);
        return (uint)Math.Max(MinimumVideoBitrate, Math.Round(estimated * 0.85));
    }

    /// <summary>A file's sibling that is not <paramref name="exists"/>: the first of
    /// "&lt;name&gt;-small.mp4", "&lt;name&gt;-small-2.mp4", ... in the original's folder.</summary>
    public static string OutputPath(string original, Func<string, bool> exists, string suffix = "-small")
    {
        // A path with no folder gives a bare file name here.
        string folder = Path.GetDirectoryName(original) ?? "";
        string stem = Path.GetFileNameWithoutExtension(original) + suffix;
        // The sequence is lazy, so names are only probed until the first free one. If every
        // candidate exists, First throws.
        return Enumerable.Range(1, int.MaxValue)
            .Select(n => Path.Combine(folder, n == 1 ? stem + ".mp4" : $"{stem}-{n}.mp4"))
            .First(p => !exists(p));
    }

    /// <summary>What to say after a shrink settled: the sizes and, where a size target was
    /// missed, that and where it landed.</summary>
    public static string Outcome(string fileName, long originalBytes, long newBytes, ShrinkOptions options)
    {
        long saved = originalBytes - newBytes;
        // When the new size is not negative, saved > 0 also means originalBytes > 0, so the
        // percentage never divides by zero. For example, 100 MB down to 40 MB reads "60.0 MB
        // smaller (60%)".
        string sizes = saved > 0
            ? $"{fileName} is {Mb(newBytes)}, {Mb(saved)} smaller ({Math.Round(saved * 100.0 / originalBytes):0}%)."
            : $"{fileName} is {Mb(newBytes)}, no smaller than the original ({Mb(originalBytes)}).";
        return sizes + Missed(newBytes, options);
    }

    /// <summary>The rest of an exported file's outcome line; for the result card, which
    /// shows the sizes itself.</summary>
    public static string Exported(string fileName, long newBytes, ShrinkOptions options)
        => $"Exported {fileName}: {Mb(newBytes)}." + Missed(newBytes, options);

    /// <summary>What a size target costs when the pass lands over it; empty when it is met
    /// or there is no target.</summary>
    public static string Missed(long newBytes, ShrinkOptions options)
    {
        if (options.FitUnderMb is not { } fitUnder || newBytes <= fitUnder * MB)
        {
            return "";
        }
        string at = options.Resolution == ShrinkResolution.Original
            ? "the original size"
            : options.Resolution.ToString()[1..] + "p";
        // The invariant culture keeps the decimal point as "." in any locale. "0.##" shows 9.5 as
        // "9.5" and 10 as "10".
        return $" It could not fit under {fitUnder.ToString("0.##", CultureInfo.InvariantCulture)}"
            + $" MB at {at}: it came out at {Mb(newBytes)}.";
    }

    /// <summary>Runs a pass, and one retry at the rate it asks for next; the task completes
    /// when the last pass has finished. A miss on the retry too is not an error: the file
    /// stays as the retry made it, and <see cref="Missed"/> says how far over it is.</summary>
    public static async Task EncodeAsync(ShrinkOptions options, ShrinkPlan plan, string path,
        Func<ShrinkPlan, Task> encode)
    {
        await encode(plan);
        // The size is read from path, so encode must have written there by now. The retry's own
        // result is never checked again.
        if (RetryBitrate(options, plan.VideoBitrate, new FileInfo(path).Length) is { } retry)
        {
            await encode(plan with { VideoBitrate = retry });
        }
    }

    private static string Mb(long bytes) => (bytes / MB).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
