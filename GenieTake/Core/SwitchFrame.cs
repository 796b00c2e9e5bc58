namespace GenieTake.Core;

/// <summary>
/// What the switcher shows in one frame: its state and how much of the clip is drawn
/// over the live feed. <paramref name="ClipWeight"/> runs from 0, the live feed alone,
/// to 256, the clip alone.
/// </summary>
/// <remarks>
/// Weights rather than names: a fade shows both pictures for its whole length, while
/// the state may have moved on already.
/// </remarks>
public readonly record struct SwitchFrame(SwitchState State, int ClipWeight, bool StartClip)
{
    /// <summary>Whether the live feed reaches the screen this frame.</summary>
    public bool NeedsLive => ClipWeight < 256;

    /// <summary>Whether either clip is drawn this frame.</summary>
    public bool NeedsClip => ClipWeight > 0;
}
