namespace GenieTake.Core;

/// <summary>Overlay planes that change over time, such as an animated picture or a pet.</summary>
public interface IOverlayFrames
{
    OverlayPlanes FrameAt(long ticks);

    IOverlayFrames MovedBy(int dx, int dy);
}
