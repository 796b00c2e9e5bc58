namespace GenieTake.Core;

/// <summary>One lane of the timeline. <see cref="Id"/> is the stable "v0"/"a0"/"a1" key that
/// <see cref="Segment.TrackId"/> points at and that file-embedded lanes map onto.</summary>
public sealed record Track(string Id, TrackKind Kind, bool Muted = false);
