namespace GenieTake.Core;

/// <summary>
/// One encoded frame: which of the observed frames to write, when it falls on the
/// recording's timeline, and how long it stays on screen.
/// </summary>
/// <param name="Frame">
/// The index of the observed frame to present, starting at 1. The same index as
/// last time means the previous frame again.
/// </param>
/// <param name="SampleTime">
/// The frame's presentation time, in 100-nanosecond ticks counted from the
/// recording's origin.
/// </param>
/// <param name="Duration">
/// How long the frame stays, in ticks: one grid period.
/// </param>
/// <param name="IsNew">
/// Whether a frame the source captured since the previous one was written, rather
/// than the same image presented for another frame period.
/// </param>
public readonly record struct PacedFrame(long Frame, long SampleTime, long Duration, bool IsNew);

/// <summary>
/// Lays the frames a capture source produced in real time onto a fixed grid of
/// presentation times, repeating the latest one wherever the source did not have a
/// new one by its deadline.
///
/// The recording follows the wall clock rather than the source's irregular
/// delivery, so the encoder always gets a steady frame rate.
///
/// Pure timestamp math: when a tick fires, what it writes and for how long are
/// exact values a test can assert.
/// </summary>
public sealed class FramePacer
{
    private readonly long _period;
    /// <summary>
    /// Set together with Origin, both in the constructor and on the first arrival. Code past a null
    /// check on _clock can therefore rely on Origin having a value.
    /// </summary>
    private FrameClock? _clock;
    private long _captured;
    /// <summary>
    /// The value of _captured when the last frame was written. While the two are equal, no capture
    /// has arrived since.
    /// </summary>
    private long _lastWritten;
    private long _end;

    /// <param name="period">The grid interval, in ticks: one over the recording's rate.</param>
    /// <param name="origin">
    /// When the recording's clock starts, in ticks. Without it the clock starts at
    /// the first frame that arrives.
    /// </param>
    public FramePacer(long period, long origin) : this(period)
    {
        _clock = new FrameClock(origin, period);
        Origin = origin;
    }

    public FramePacer(long period)
    {
        // A zero period would also divide by zero when skipped ticks are counted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(period);
        _period = period;
    }

    /// <summary>
    /// When the recording's clock starts, as a timestamp in the same clock the
    /// observed frames are delivered in. <c>null</c> until it has been set by the
    /// constructor or the first frame's arrival.
    /// </summary>
    /// <remarks>
    /// A tick's deadline minus this is that frame's sample time in the file.
    /// </remarks>
    public long? Origin { get; private set; }

    /// <summary>
    /// The next moment a frame is due in the file, in the observed frames' clock,
    /// or <c>null</c> before the grid has started.
    /// </summary>
    public long? NextDeadline => _clock?.NextDeadline;

    /// <summary>The frames written. A recording that wrote none is one with nothing in it.</summary>
    public long Written { get; private set; }

    /// <summary>Written frames that repeated the previous one rather than presenting a new capture.</summary>
    public long Repeated { get; private set; }

    /// <summary>Captured frames that were replaced before a tick reached them, because the source ran ahead of the file.</summary>
    public long Superseded { get; private set; }

    /// <summary>
    /// Grid periods the clock moved past its expected deadline between written
    /// frames, counted once the file has begun.
    /// </summary>
    public long SkippedTicks { get; private set; }

    /// <summary>The file's duration: the end of the last written frame.</summary>
    public TimeSpan Duration => TimeSpan.FromTicks(_end);

    /// <summary>
    /// Records a frame that is now available to be written at the next tick.
    /// Only for a pacer whose origin is already known; otherwise the first frame's
    /// arrival time is needed, through <see cref="FrameArrived(long)"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The pacer has no origin yet, so there is no clock to put this arrival on.
    /// </exception>
    public void FrameArrived()
    {
        if (Origin is null)
        {
            throw new InvalidOperationException("Without an origin the first frame's arrival time starts the clock; pass it.");
        }

        _captured++;
    }

    /// <summary>
    /// Records a frame that is now available to be written at the next tick, and
    /// starts the grid on the first one when the pacer has no origin yet.
    /// </summary>
    public void FrameArrived(long now)
    {
        // Counted before the origin check, so the frame that starts the clock is itself available
        // at the first tick.
        _captured++;
        if (Origin is null)
        {
            _clock = new FrameClock(now, _period);
            Origin = now;
        }
    }

    /// <summary>
    /// Writes the grid's frame due by <paramref name="now"/>, or returns
    /// <c>null</c> when nothing can be written — before the grid has started or
    /// before any frame has been captured.
    /// </summary>
    public PacedFrame? Tick(long now)
    {
        if (_clock is null)
        {
            return null;
        }

        // Read before Advance, so the skip count below compares against the deadline this tick was
        // expected to reach.
        var deadline = _clock.NextDeadline;
        // The clock advances even when nothing has been captured. Ticks before the first capture
        // still use up grid slots, so the first written frame need not have sample time 0.
        var relative = _clock.Advance(now) - Origin!.Value;

        // Nothing has been captured yet, so there is no image to present.
        if (_captured == 0)
        {
            return null;
        }

        // How many grid periods the clock moved past the deadline it was expected
        // to reach.
        if (Written > 0)
        {
            // relative + Origin is the advanced clock value. If it lands two periods past the
            // expected deadline, 2 is added. The division truncates, so a partial period counts as
            // none. Catch-up before the first write is not counted.
            SkippedTicks += (relative + Origin!.Value - deadline) / _period;
        }

        var isNew = _captured != _lastWritten;
        if (isNew)
        {
            // These are the captures between writes that no tick reached. Going from 4 to 7 counts
            // 5 and 6, so 2.
            Superseded += _captured - _lastWritten - 1;
        }
        else
        {
            Repeated++;
        }

        _lastWritten = _captured;
        Written++;

        // The end of this frame, which Duration reports, so the file ends one period after the
        // last sample time.
        _end = relative + _period;
        // Frame is the running capture count, so it is at least 1 here.
        return new PacedFrame(_captured, relative, _period, isNew);
    }
}
