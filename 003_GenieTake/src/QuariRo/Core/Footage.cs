namespace GenieTake.Core;

/// <summary>One clip on the timeline.</summary>
/// <param name="Id">Timeline key.</param>
/// <param name="Path">Path of the source file.</param>
/// <param name="Kind">The kind of clip.</param>
/// <param name="Length">Duration.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="HasSound">Whether the source carries an audio stream.</param>
public sealed record Footage(string Id, string Path, FootageKind Kind, TimeSpan Length, int Width, int Height, bool HasSound);
