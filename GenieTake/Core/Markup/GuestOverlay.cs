using System.Collections.Generic;

namespace GenieTake.Core.Markup;

/// <summary>
/// What to draw over an Act's picture each frame.
/// </summary>
public sealed record GuestOverlay(
    IReadOnlyList<GuestText> Texts,
    IReadOnlyList<GuestPointer> Pointers)
{
    /// <summary>What a Scene builds when its Act carries no overlay.</summary>
    public static GuestOverlay Empty { get; } = new(
        System.Array.Empty<GuestText>(),
        System.Array.Empty<GuestPointer>());
}
