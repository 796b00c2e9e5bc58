namespace GenieTake.Core;

/// <summary>One stroke the presenter drew: a colour, a width, and the points it passes through.</summary>
public sealed record DrawStroke(InkColor Color, float Width, IReadOnlyList<InkPoint> Points);
