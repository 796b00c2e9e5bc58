using System.Collections.Generic;
using System.Numerics;

namespace GenieTake.Core.Markup;

/// <summary>One ink polyline: its colour, width, opacity and points.</summary>
public sealed record SeenStroke(uint Argb, float Width, float Alpha, IReadOnlyList<InkPoint> Points);

public sealed record SeenText(uint Argb, InkPoint At, float Size, string Text);

public sealed record SeenWave(uint Argb, InkPoint At, float Radius, float Alpha);

public sealed record SeenPointer(uint Argb, string Name, InkPoint At);

/// <summary>What the guest's layer holds the moment the host asks: its strokes, texts,
/// waves and pointers.</summary>
public sealed record GuestScene(
    IReadOnlyList<SeenStroke> Strokes,
    IReadOnlyList<SeenText> Texts,
    IReadOnlyList<SeenWave> Waves,
    IReadOnlyList<SeenPointer> Pointers)
{
    /// <summary>
    /// One shared instance. Record equality compares these lists by reference, so another scene
    /// equals Empty only if it holds the same cached empty arrays, not merely empty lists.
    /// </summary>
    public static GuestScene Empty { get; } = new(
        System.Array.Empty<SeenStroke>(),
        System.Array.Empty<SeenText>(),
        System.Array.Empty<SeenWave>(),
        System.Array.Empty<SeenPointer>());
}
