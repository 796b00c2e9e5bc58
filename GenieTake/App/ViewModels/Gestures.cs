namespace GenieTake.App.ViewModels;

/// <summary>An in-progress two-finger pinch: how far the fingers are apart against their starting distance, about where they sit now.</summary>
public readonly record struct Pinch(double Factor, double StartX, double StartY, double X, double Y);

/// <summary>Tracks two fingers from pointer input and reports the pinch between them.</summary>
public sealed class PinchGesture
{
    private readonly List<(uint Id, double X, double Y)> _down = [];
    private (uint First, uint Second, double Distance, double X, double Y)? _start;

    /// <summary>True once two fingers are down and moving.</summary>
    public bool IsPinching => _start is not null;

    /// <summary>True while this pointer is one of the ones being tracked.</summary>
    public bool Has(uint id) => _down.Exists(t => t.Id == id);

    /// <summary>How many fingers are down.</summary>
    public int Count => _down.Count;

    /// <summary>A pointer came down. True when it is the second finger: the fingers are now two and the gesture has begun.</summary>
    public bool Down(uint id, double x, double y)
    {
        // Dropping any earlier entry first means a repeated Down for the same id only moves that
        // finger and never counts it twice.
        _down.RemoveAll(t => t.Id == id);
        _down.Add((id, x, y));
        // A pinch starts only when a Down makes the count exactly two. A third finger is tracked
        // but never joins or replaces the pair.
        if (_start is not null || _down.Count != 2)
        {
            return false;
        }
        var first = _down[0];
        var second = _down[1];
        _start = (first.Id, second.Id, Distance(first, second), (first.X + second.X) / 2, (first.Y + second.Y) / 2);
        return true;
    }

    /// <summary>A pointer moved. Returns the pinch when the moving pointer is one of the pair being pinched.</summary>
    public Pinch? Move(uint id, double x, double y)
    {
        var index = _down.FindIndex(t => t.Id == id);
        if (index < 0)
        {
            return null;
        }
        _down[index] = (id, x, y);
        // Fingers outside the pair still have their positions updated, but they report no pinch.
        if (_start is not { } start || (id != start.First && id != start.Second))
        {
            return null;
        }
        var first = _down.Find(t => t.Id == start.First);
        var second = _down.Find(t => t.Id == start.Second);
        // The factor is the current distance over the start distance: fingers 100 apart at the
        // start and 150 now give 1.5. A start distance under one unit gives 1, so the division
        // never runs on a near-zero distance.
        return new(
            start.Distance < 1 ? 1 : Distance(first, second) / start.Distance,
            start.X, start.Y,
            (first.X + second.X) / 2, (first.Y + second.Y) / 2);
    }

    /// <summary>A pointer lifted. Lifting either gesture finger ends the pinch.</summary>
    public void Up(uint id)
    {
        _down.RemoveAll(t => t.Id == id);
        if (_start is { } start && (start.First == id || start.Second == id))
        {
            _start = null;
        }
    }

    private static double Distance((uint Id, double X, double Y) a, (uint Id, double X, double Y) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
