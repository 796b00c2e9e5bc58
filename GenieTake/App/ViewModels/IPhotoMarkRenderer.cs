using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

/// <summary>What a mark becomes as pixels.</summary>
public interface IPhotoMarkRenderer
{
    /// <summary>
    /// Renders one mark on its own. Other marks never enter the result.
    /// </summary>
    MarkDrawing Render(PhotoMark mark);
}
