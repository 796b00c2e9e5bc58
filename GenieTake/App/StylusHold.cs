using System.Collections.Generic;

namespace GenieTake.App;

/// <summary>
/// The pens and fingers over the photo's crop layer. While one of them is there, the layer keeps
/// its gestures from the scroll viewer, so a stroke draws instead of scrolling; a mouse never holds.
/// </summary>
internal sealed class StylusHold
{
    private readonly HashSet<uint> _held = [];

    /// <summary>A pointer came over the layer; only a pen or a finger holds it.</summary>
    public void Enter(uint id, bool isStylus)
    {
        if (isStylus)
            _held.Add(id);
        else
            _held.Remove(id);
    }

    /// <summary>A pointer left the layer, or lifted.</summary>
    public void Leave(uint id) => _held.Remove(id);

    /// <summary>Whether a pen or finger is over the layer.</summary>
    public bool KeepsFromViewer => _held.Count > 0;
}
