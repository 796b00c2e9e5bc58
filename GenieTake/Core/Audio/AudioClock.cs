namespace GenieTake.Core.Audio;

/// <summary>
/// The clock that sound, and the mouth following it, are judged against. One, and a pure one,
/// so the offset in it is a number with a test rather than a guess spread across two processes.
/// </summary>
public static class AudioClock
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;

    const long StopwatchTicksPerSecond = 10_000_000;

    /// <summary>
    /// Scales by frequency over 10 000 000. At a frequency of 10 MHz the value comes back
    /// unchanged.
    /// </summary>
    public static long QpcToStopwatch(ulong qpc100ns, long frequency) =>
        Scale((Int128)qpc100ns, frequency, StopwatchTicksPerSecond);

    /// <summary>
    /// At a frequency of 10 000 000, 480 frames gives 100 000 ticks, ten milliseconds.
    /// </summary>
    public static long FramesToTicks(long frames, long frequency) => Scale(frames, frequency, SampleRate);
    public static long TicksToFrames(long ticks, long frequency) => Scale(ticks, SampleRate, frequency);

    /// <summary>
    /// The result is in 100-nanosecond units, with the delay added. A timestamp before the origin
    /// gives a negative time unless the delay outweighs it.
    /// </summary>
    public static long RecordingTime(long timestamp, long origin, TimeSpan delay, long frequency) =>
        Scale(timestamp - origin, StopwatchTicksPerSecond, frequency) + delay.Ticks;

    /// <summary>
    /// <paramref name="value"/> taken through a 128-bit product so no intermediate overflows, rounded to
    /// the nearest tick rather than truncated: per packet, truncation would accumulate into a
    /// visible offset over an hour's call.
    /// </summary>
    internal static long Scale(Int128 value, long multiply, long divide)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(divide);

        // Half a divisor either way, so the rounding is to nearest rather than always down.
        Int128 product = value * multiply;
        Int128 half = divide / 2;
        // Int128 division truncates towards zero, so adding or subtracting half rounds halves away
        // from zero: 7 / 2 gives 4, and -7 / 2 gives -4.
        return (long)((product >= 0 ? product + half : product - half) / divide);
    }
}
