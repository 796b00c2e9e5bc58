using GenieTake.Core;

namespace GenieTake.Engine;

/// <summary>The size every live source delivers and every frame of the pipeline has.</summary>
internal static class SourceSize
{
    public const int Width = GenieConstants.FrameWidth;
    public const int Height = GenieConstants.FrameHeight;
}
