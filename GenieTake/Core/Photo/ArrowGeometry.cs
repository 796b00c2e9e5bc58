namespace GenieTake.Core.Photo;

/// <summary>The arrow gesture's shape: a gentle curve from where the press landed to where
/// it ended and a filled head there. Pure arithmetic, so the gesture and the saved picture
/// draw the same arrow, and both are checked on the core rather than through a drawing
/// surface.</summary>
public static class ArrowGeometry
{
    /// <summary>How far the middle bows off the chord: 0.15 of the length, sideways.</summary>
    public const double Bulge = 0.15;

    /// <summary>The middle control point of the curve. The curve's control point sits twice
    /// this far off the middle, so the curve passes through it.</summary>
    public static (double X, double Y) CurveControl((double X, double Y) start, (double X, double Y) end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = 2 * Bulge;
        // The perpendicular is (dy, -dx). From (0,0) to (100,0) the control point is (50,-30), and
        // the curve's midpoint is (50,-15), which is 0.15 of the length.
        return ((start.X + end.X) / 2 + dy * length, (start.Y + end.Y) / 2 - dx * length);
    }

    /// <summary>The point on the curve at <paramref name="t"/> between its ends.</summary>
    public static (double X, double Y) CurveAt(
        (double X, double Y) start, (double X, double Y) control, (double X, double Y) end, double t)
    {
        double u = 1 - t;
        return (u * u * start.X + 2 * u * t * control.X + t * t * end.X,
            u * u * start.Y + 2 * u * t * control.Y + t * t * end.Y);
    }

    /// <summary>The way the arrow points where it ends, following the curve's own ending when
    /// <paramref name="curved"/>, so the head lines up with the line as it arrives; right when
    /// the points coincide and there is no direction.</summary>
    public static (double X, double Y) EndDirection(
        (double X, double Y) start, (double X, double Y) end, bool curved)
    {
        var control = curved ? CurveControl(start, end) : start;
        double dx = end.X - control.X;
        double dy = end.Y - control.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Coincident points, or a control point on the end, have no direction, so the arrow points
        // right.
        return length < 1e-9 ? (1, 0) : (dx / length, dy / length);
    }

    /// <summary>The corners of a band from <paramref name="start"/> to <paramref name="end"/>,
    /// <paramref name="startWidth"/> wide at the start and <paramref name="endWidth"/> at the
    /// end, in order around it.</summary>
    public static (double X, double Y)[] Taper(
        (double X, double Y) start, (double X, double Y) end,
        double startWidth, double endWidth)
    {
        var (dx, dy) = EndDirection(start, end, curved: false);
        // This is the direction turned a quarter turn. With coincident points it is (0,-1), so the
        // band stands vertical.
        double px = dy;
        double py = -dx;
        double half = startWidth / 2, narrow = endWidth / 2;
        return [
            (start.X + px * half, start.Y + py * half),
            (end.X + px * narrow, end.Y + py * narrow),
            (end.X - px * narrow, end.Y - py * narrow),
            (start.X - px * half, start.Y - py * half)];
    }
}
