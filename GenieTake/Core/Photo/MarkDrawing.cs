namespace GenieTake.Core.Photo;

/// <summary>
/// A mark rendered to a bitmap, where a WPF <c>Drawing</c> used to do the job, together
/// with the anchor its top-left corner is placed at on the photo.
/// </summary>
public sealed record MarkDrawing(PhotoPixels Pixels, double AnchorX, double AnchorY);
