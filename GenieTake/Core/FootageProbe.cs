namespace GenieTake.Core;

/// <summary>
/// Everything GenieTake needs to know about a file before it will show it to anyone:
/// how long it runs, how big it is, and whether it has a sound at all.
/// </summary>
public sealed record FootageProbe(
    TimeSpan Length,
    int Width,
    int Height,
    bool HasSound,
    string? Refusal = null,
    string? Detail = null,
    string? Source = null,
    byte[]? Thumbnail = null)
{
    /// <summary>What is in the visual track.</summary>
    public FootageKind Kind => Width > 0 ? FootageKind.Video : FootageKind.Sound;

    /// <summary>Whether the file can be shown at all: true when there is no refusal.</summary>
    public bool Playable => Refusal is null;

    /// <summary>
    /// A refusal carries no length, no size and no sound, so its Kind reads as Sound and Playable
    /// is false.
    /// </summary>
    public static FootageProbe Refused(string reason, string? detail = null) => new(
        TimeSpan.Zero, Width: 0, Height: 0, HasSound: false, reason, detail);
}
