namespace GenieTake.Core;

/// <summary>A click shown as a spreading ring: where it happened, its color, and when it started.</summary>
public sealed record ClickWave(InkPoint Center, InkColor Color, TimeSpan Started);
