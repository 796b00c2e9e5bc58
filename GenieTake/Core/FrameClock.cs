namespace GenieTake.Core;

/// <summary>
/// Where the next frame is due, measured in ticks of the clock that timed it.
///
/// The deadline is counted from the start and the period, never taken from where the
/// wait ended up, so a late wake does not shift the schedule.
///
/// Returned deadlines are cumulative, not clamped to the wake time: when the wake runs
/// less than a period behind, the next wait already finishes early; a stall of a whole
/// period or more skips the frames it lost.
///
/// Pure arithmetic over counts the caller read from the clock, so the upkeep thread's
/// scheduling can be tested here without waiting, which is not possible over a real
/// clock.
/// </summary>
public sealed class FrameClock(long startTime, long period)
{
    /// <summary>Ticks per frame, fixed here: the rate cannot move under the schedule.</summary>
    public long Period { get; } = period;

    /// <summary>The deadline of the frame that has not been read yet.</summary>
    public long NextDeadline => startTime + _tick * Period;

    /// <summary>
    /// Takes the count the loop woke at and returns the frame's nominal time and counts the loop.
    ///
    /// The returned time is the planned deadline, which is what the image's timestamp
    /// wants: two writes an upkeep cycle apart have to read a whole period apart, and a
    /// wake that ran late proves nothing about the time the picture belongs to.
    /// </summary>
    public long Advance(long now)
    {
        // With start 0, period 10 and _tick 0, a wake at 35 is 35 behind: three frames are
        // skipped, 30 is returned and the next deadline becomes 40.
        var behind = now - NextDeadline;
        // An early wake, or one less than a period late, skips nothing.
        if (behind >= Period)
        {
            _tick += behind / Period; // whole frames lost to the stall are skipped
        }

        var deadline = NextDeadline;
        _tick++;
        return deadline;
    }

    /// <summary>
    /// Frames read plus frames skipped; at zero the first deadline is the start itself.
    /// </summary>
    long _tick;
}
