namespace GenieTake.Core;

/// <summary>One clip on the timeline.</summary>
/// <param name="Id">Timeline key.</param>
/// <param name="Path">Path of the source file.</param>
/// <param name="Kind">The kind of clip.</param>
/// <param name="Length">Duration.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="HasSound">Whether the source carries an audio stream.</param>
/// <param name="Source">Where the file came from, when the probe said.</param>
/// <param name="Thumbnail">A picture of the clip, kept in the project as a data URL.</param>
public sealed record Footage(string Id, string Path, FootageKind Kind, TimeSpan Length, int Width, int Height, bool HasSound,
    string? Source = null, string? Thumbnail = null);
