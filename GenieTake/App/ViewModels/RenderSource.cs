using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

/// <summary>
/// What a photo canvas is to show: the state to draw and the file its picture came from, under a
/// key that stays the same object for as long as the picture shown would stay the same.
/// </summary>
public sealed record RenderSource(object Key, PhotoState Frame, string? SourcePath);

/// <summary>A drawing of the canvas that was overtaken before it finished: draw the current one instead.</summary>
public sealed class DecodeCancelled : Exception
{
    public DecodeCancelled() : base("The picture changed while it was being drawn.") { }
}
