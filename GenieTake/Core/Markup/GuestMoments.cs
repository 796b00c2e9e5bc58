using System.Collections.Generic;

namespace GenieTake.Core.Markup;

/// <summary>
/// What ripples over an Act's picture each frame. Three effects, one bag.
/// </summary>
public sealed record GuestMoments(
    IReadOnlyList<GuestWave> Waves,
    IReadOnlyList<GuestStroke> Faded,
    IReadOnlyList<int> Cleared)
{
    /// <summary>True when the Act carries none of these effects.</summary>
    public bool IsEmpty => Waves.Count == 0 && Faded.Count == 0 && Cleared.Count == 0;
}
