using System.Numerics;

namespace GenieTake.Core.Pets;

/// The `face` contour is five points, the two eyes first and the nose
/// third. Yaw is the nose's offset from the midpoint between the eyes,
/// taken along the eye line, as a fraction of the eye distance. A shake
/// is a run of turns back and forth inside <see cref="WindowMs"/>, each
/// swinging at least <see cref="SwingYaw"/>.
public sealed class HeadShake
{
    public const double WindowMs = 1200;
    public const double SwingYaw = 0.25;
    public const double GapMs = 400;
    public const double RefractoryMs = 3000; // no window after a window: the recoil is the shake another way
    public const double LeadInYaw = 0.125;   // the first extreme counts only if the head turned to get there

    public const int Extremes = 3;

    // Times of recent opposite extremes, pruned to the window below.
    private readonly List<double> _confirmed = [];
    private double? _lastAt;
    private int _direction; // +1/-1 while swinging, 0 between
    private double _peak, _peakAt, _first, _min, _minAt, _max, _maxAt;
    private double _quietUntil = double.NegativeInfinity;

    public static double? Yaw(ReadOnlySpan<Vector2> five)
    {
        if (five.Length != 5) return null;
        var width = Vector2.Distance(five[0], five[1]);
        if (width <= 1e-3f) return null; // the face has folded into itself
        // The nose offset is projected onto the eye line and divided by the eye distance squared.
        // Eyes at (0,0) and (10,0) with the nose at (6,3) give 10/100 = 0.1.
        var yaw = Vector2.Dot(five[2] - (five[0] + five[1]) / 2, five[1] - five[0]) / ((double)width * width);
        return double.IsFinite(yaw) ? yaw : null; // overflow in the fit
    }

    /// Reads true once for each finished shake.
    public bool Sample(double timeMs, double? yaw)
    {
        // Clearing the last time makes the next good frame start over.
        if (yaw is not { } y || !double.IsFinite(y)) { _lastAt = null; return false; }
        // Every frame inside the refractory time also starts over, so nothing builds up until it
        // ends.
        var restart = _lastAt is not { } last || timeMs - last > GapMs || timeMs < last || timeMs < _quietUntil;
        _lastAt = timeMs;
        if (restart) Restart(timeMs, y);
        else if (_direction == 0)
        {
            // Between turns: track the extremes, and judge which way it heads once
            // one swings off the other by a real threshold.
            if (y < _min) (_min, _minAt) = (y, timeMs);
            if (y > _max) (_max, _maxAt) = (y, timeMs);
            // Rising SwingYaw off the lowest value makes that low an extreme. It counts only if
            // the head fell LeadInYaw from the first value to reach it. First 0, low -0.2 and now
            // 0.05 count.
            if (y - _min >= SwingYaw) Turn(_minAt, +1, y, timeMs, _first - _min >= LeadInYaw);
            else if (_max - y >= SwingYaw) Turn(_maxAt, -1, y, timeMs, _max - _first >= LeadInYaw);
        }
        else if ((y - _peak) * _direction >= 0) (_peak, _peakAt) = (y, timeMs); // still heading the same way: this is the turn
        else if ((_peak - y) * _direction >= SwingYaw) Turn(_peakAt, -_direction, y, timeMs); // real turn back: one more extreme, new turn
        // Drop extremes older than WindowMs.
        _confirmed.RemoveAll(at => at < timeMs - WindowMs);
        // The swing under way stands in for the last extreme, so two kept extremes plus a current
        // turn are enough to fire.
        if (_direction == 0 || _confirmed.Count + 1 < Extremes) return false;
        _quietUntil = timeMs + RefractoryMs;
        Restart(timeMs, y);
        return true;
    }

    /// <summary>
    /// Only the first extreme reached from a standstill can go uncounted.
    /// </summary>
    private void Turn(double extremeAt, int direction, double y, double timeMs, bool counts = true)
    {
        if (counts) _confirmed.Add(extremeAt);
        (_direction, _peak, _peakAt) = (direction, y, timeMs);
    }

    private void Restart(double timeMs, double y)
    {
        _confirmed.Clear();
        _direction = 0;
        (_first, _min, _minAt, _max, _maxAt) = (y, y, timeMs, y, timeMs);
    }
}
