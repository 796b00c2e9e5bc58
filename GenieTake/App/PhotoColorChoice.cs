using System;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;

namespace GenieTake.App;

/// <summary>
/// One opening of the shared colour editor: each colour picked is shown on the photo at once,
/// <see cref="Cancel"/> puts back the colour it opened with, and <see cref="Close"/> keeps the
/// last one picked among the photo's recent colours.
/// </summary>
internal sealed class PhotoColorChoice(PhotoViewModel photo, PhotoColor? opened, Action<PhotoColor?> apply)
{
    private PhotoColor? _chosen;

    /// <summary>Shows a picked colour.</summary>
    public void Choose(PhotoColor color)
    {
        _chosen = color;
        apply(color);
    }

    /// <summary>Puts the colour back the way it was when the editor opened.</summary>
    public void Cancel()
    {
        if (_chosen is null)
            return;
        _chosen = null;
        apply(opened);
    }

    /// <summary>Keeps the colour picked, if any, among the recent ones.</summary>
    public void Close()
    {
        if (_chosen is { } color)
            photo.RememberColor(color);
    }
}
