namespace GenieTake.Core;

/// <summary>One measurement of the process: private bytes, handle count and, where known, GPU bytes.</summary>
public readonly record struct LeakSample(double Seconds, long PrivateBytes, long Handles, long? GpuBytes);

/// <summary>One leak verdict: name, measured slope per hour, growth projected over the measured window, and the limit it is held to.</summary>
public readonly record struct MetricTrend(string Name, bool Measured, double SlopePerHour, double Growth, double Limit, bool Leaking);

/// <summary>
/// Per-metric least-squares fit over the samples from <c>warmupSeconds</c> on, in ascending time. The fitted slope is multiplied
/// by the time the window spans, and the metric is flagged if that growth exceeds its limit. Samples taken before the warm-up
/// ends are outside the fit.
/// </summary>
public static class LeakTrend
{
    /// <summary>
    /// Returns three verdicts in a fixed order: private, handles, gpu. It fails, rather than
    /// throws, on samples out of time order, too few samples after warm-up, or a window that spans
    /// no time.
    /// </summary>
    public static Result<IReadOnlyList<MetricTrend>> Analyze(
        IReadOnlyList<LeakSample> samples, double warmupSeconds, LeakLimits limits, int minWindowSamples = 3)
    {
        for (var i = 1; i < samples.Count; i++)
        {
            // Equal timestamps are allowed. Only a step back in time is rejected.
            if (samples[i].Seconds < samples[i - 1].Seconds)
            {
                return Result<IReadOnlyList<MetricTrend>>.Fail($"Samples are out of time order at {i}.");
            }
        }

        var window = samples.Where(s => s.Seconds >= warmupSeconds).ToList();
        // A minWindowSamples below 3 is raised to 3.
        if (window.Count < Math.Max(3, minWindowSamples))
        {
            return Result<IReadOnlyList<MetricTrend>>.Fail(
                $"Only {window.Count} samples after the {warmupSeconds:F0} s warm-up; need at least {Math.Max(3, minWindowSamples)} to see a small per-cycle leak.");
        }

        var span = window[^1].Seconds - window[0].Seconds;
        // The window holds at least two samples, so a span above zero guarantees two distinct
        // times. That keeps the variance below above zero and the division defined.
        if (span <= 0)
        {
            return Result<IReadOnlyList<MetricTrend>>.Fail("The samples after warm-up span no time.");
        }

        return Result<IReadOnlyList<MetricTrend>>.Success(
        [
            Fit("private", s => s.PrivateBytes, limits.PrivateBytes),
            Fit("handles", s => s.Handles, limits.Handles),
            Fit("gpu", s => s.GpuBytes, limits.GpuBytes),
        ]);

        MetricTrend Fit(string name, Func<LeakSample, long?> value, long limit)
        {
            // One missing value marks the whole metric as not measured, and an unmeasured metric
            // is never reported as leaking. This is how absent GPU bytes are reported.
            if (window.Any(s => value(s) is null))
            {
                return new MetricTrend(name, false, 0, 0, limit, Leaking: false);
            }

            // Ordinary least squares on values centred around their means.
            var timeMean = window.Average(s => s.Seconds);
            var valueMean = window.Average(s => (double)value(s)!.Value);
            var covariance = 0.0;
            var variance = 0.0;
            foreach (var s in window)
            {
                covariance += (s.Seconds - timeMean) * ((double)value(s)!.Value - valueMean);
                variance += (s.Seconds - timeMean) * (s.Seconds - timeMean);
            }

            // This is the slope in metric units per second.
            var secondsPerSecond = covariance / variance;
            // Example: a slope of 0.5 bytes/s over a 7,200 s span gives a growth of 3,600 bytes
            // and a SlopePerHour of 1,800. Growth equal to the limit does not count as leaking.
            var growth = secondsPerSecond * span;

            return new MetricTrend(name, true, secondsPerSecond * 3600.0, growth, limit, Leaking: growth > limit);
        }
    }
}

/// <summary>Per-metric maxima against which <see cref="LeakTrend"/> compares the projected growth.</summary>
public sealed record LeakLimits(long PrivateBytes, long Handles, long GpuBytes);
