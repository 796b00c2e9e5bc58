namespace GenieTake.Core.Audio;

/// <summary>
/// Lays a capturer's packets out along the shared mix. Pure, so the logic that decides each
/// packet's place, and which packets are dropped, is tested without a microphone.
/// </summary>
/// <param name="origin">
/// The Stopwatch tick of the instant the timeline starts: a host packet that instant coincides with.
/// </param>
public sealed class AudioTimeline(long origin, TimeSpan delay, long frequency)
{
    /// <summary>The last start placed: a packet must land after it.</summary>
    long _last = long.MinValue;

    /// <summary>Packets dropped for landing before the timeline's start or not after the last one placed.</summary>
    public long Dropped { get; private set; }

    /// <summary>Where a packet with this timestamp belongs, or <c>null</c> if it is dropped.</summary>
    public long? Place(long timestamp)
    {
        long start = AudioClock.RecordingTime(timestamp, origin, delay, frequency);
        // Starts must rise strictly, so a repeated timestamp is dropped. Since _last begins at
        // long.MinValue, the first packet at or after the start is always placed.
        if (start < 0 || start <= _last)
        {
            Dropped++;
            return null;
        }

        _last = start;
        return start;
    }
}
