namespace GenieTake.Core;

/// <summary>
/// A stable group of segments that edit together. Cutting, moving, trimming, or deleting one member moves every other member
/// along, which is what makes video and its audio feel like a single clip.
/// </summary>
/// <param name="Segments">The member segments, in no particular order.</param>
public sealed record Link(IReadOnlyList<string> Segments);
