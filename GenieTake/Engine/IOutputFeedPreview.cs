using GenieTake.Core;

// Declared in the view models' namespace, which both of its users (the Mac engine and the
// main window's preview) import.
namespace GenieTake.App.ViewModels;

/// <summary>The engine's finished output read in process, for the window's preview and the Bubble.</summary>
public interface IOutputFeedPreview
{
    /// <summary>Copies the latest output frame (1920×1080 NV12) into <paramref name="destination"/>.</summary>
    FrameReadStatus ReadOutputFeed(Span<byte> destination);

    /// <summary>Whether the live picture is kept for <see cref="ReadLivePreview"/> on every frame.</summary>
    bool LivePreviewWanted { get; set; }

    /// <summary>Copies the latest live picture, before the Clip and the overlays; false when there is
    /// none or it is not wanted.</summary>
    bool ReadLivePreview(Span<byte> destination);
}
