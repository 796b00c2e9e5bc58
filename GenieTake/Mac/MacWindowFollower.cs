/*
 * Polls a native window every 100 ms on a timer thread, reading its frame and the windows above it
 * to decide whether it is covered. A reading is passed to the callback only when it differs from
 * the previous one, so an unchanged window costs no callback. An interlocked flag drops polls that
 * would overlap a slow one, and a lock serialises reporting with Dispose so no callback starts
 * once Dispose has set the stop flag. Failures are logged once until a poll succeeds again.
 */
using GenieTake.Core;
using GenieTake.Core.Markup;
using GenieTake.App;

namespace GenieTake.Mac;

/// <summary>
/// Keeps a floating window glued to another: a timer polls the tracked
/// window's frame and the windows above it, and hands each new reading back
/// once.
/// </summary>
internal sealed class MacWindowFollower : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(100);
    private const int MaxAbove = 64;

    private readonly uint _window;
    private readonly Action<InkRect?, bool> _follow;
    private readonly Timer _timer;
    private readonly Lock _reporting = new();
    private int _busy;
    /// <summary>
    /// Null until the first reading, so the first poll always reports.
    /// </summary>
    private (InkRect? Frame, bool Covered)? _last;
    private bool _stopped;
    private bool _failed;

    public MacWindowFollower(uint window, Action<InkRect?, bool> follow)
    {
        _window = window;
        _follow = follow;
        // A zero due time starts the first poll immediately on a pool thread.
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, Every);
    }

    public void Dispose()
    {
        // Cancels the callback that could still be queued behind a poll.
        lock (_reporting) _stopped = true;
        _timer.Dispose();
    }

    private unsafe void Poll()
    {
        // A poll slower than the period would let the next tick run alongside it; that tick
        // returns here instead.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var reading = Read();
            lock (_reporting)
            {
                if (reading == _last || _stopped) return;
                // Logs only when a window with a known frame becomes covered, not on every covered
                // reading.
                if (reading.Covered && reading.Frame is not null
                    && _last is not { Covered: true })
                    App.App.Log("Markup: the shared window is minimised, covered or on another Space; Guests' Markup is hidden.");
                _last = reading;
                _follow(reading.Frame, reading.Covered);
            }
            // Cleared on success, so the next failure is logged again.
            _failed = false;
        }
        catch (Exception e)
        {
            // Detection is best-effort; the window still sits where it was.
            if (!_failed) App.App.Log($"Markup: following the shared window failed (retrying, logged once): {e.Message}");
            _failed = true;
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private unsafe (InkRect? Frame, bool Covered) Read()
    {
        var frame = stackalloc double[4];
        var found = Native.WindowingWindowFrame(_window, frame);
        // A zero result means no frame was found; it is reported as no frame and covered.
        if (found == 0) return (null, true);
        var rect = new InkRect((float)frame[0], (float)frame[1], (float)frame[2], (float)frame[3]);
        // Any result other than 0 or 1 keeps the frame but counts as covered without checking the
        // windows above.
        if (found != 1) return (rect, true);
        var above = stackalloc double[MaxAbove * 4];
        // Clamped to the buffer, since the native count may exceed what was read.
        var count = Math.Min(MaxAbove, Native.WindowingWindowsAbove(_window, above, MaxAbove));
        var overlays = new List<InkRect>(count);
        for (var i = 0; i < count; i++)
            overlays.Add(new InkRect((float)above[i * 4], (float)above[i * 4 + 1], (float)above[i * 4 + 2], (float)above[i * 4 + 3]));
        // Each window above takes four consecutive doubles, in the same order as the tracked
        // frame.
        return (rect, SharedWindow.Covered(rect, overlays));
    }
}
