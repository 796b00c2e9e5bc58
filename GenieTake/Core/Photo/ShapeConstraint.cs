namespace GenieTake.Core.Photo;

using System;

/// <summary>
/// The shift-drag rules shared by the live-square picture selection and the filled-square
/// graphic shape, so both rubber bands constrain the same way.
/// </summary>
public static class ShapeConstraint
{
    /// <summary>
    /// tan 22.5° = √2 − 1 ≈ 0.414.
    /// </summary>
    private static readonly double Tan22_5 = Math.Sqrt(2) - 1;

    /// <summary>
    /// Lock the drag into one of eight directions: an axis if the drag is within 22.5° of it,
    /// else a 45° diagonal.
    /// </summary>
    /// <remarks>
    /// The diagonal's length along each axis is the mean of the two drag components.
    /// </remarks>
    public static (double X, double Y) Snap45((double X, double Y) start, (double X, double Y) end)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double absX = Math.Abs(dx), absY = Math.Abs(dy);

        // Example: a drag of (10, 3) has 3 < 4.14, so it locks horizontal.
        if (absY < absX * Tan22_5) return (end.X, start.Y);
        if (absX < absY * Tan22_5) return (start.X, end.Y);

        // Example: (10, −6) gives length 8, ending at (+8, −8) from start. A zero drag returns
        // start.
        double length = (absX + absY) / 2;
        return (start.X + (dx < 0 ? -length : length), start.Y + (dy < 0 ? -length : length));
    }

    /// <summary>The drag's bounding square: longer axis sets the side, direction preserved.</summary>
    public static (double X, double Y) Square((double X, double Y) start, (double X, double Y) end)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        // Example: a drag of (−30, 10) becomes (−30, 30).
        double side = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return (start.X + (dx < 0 ? -side : side), start.Y + (dy < 0 ? -side : side));
    }
}
