namespace GenieTake.Core.Markup;

/// <summary>One colour a session shares: its index in the palette, its name, its argb,
/// whether it is held, and whether it is held by the caller.</summary>
public sealed record PaletteColour(int Index, string Name, uint Argb, bool Taken, bool Mine);
