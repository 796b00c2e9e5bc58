/*
 * Immutable records describing an animated overlay: frames with per-frame delays, plus named loops
 * and actions that each wrap their own OverlayImage, and a map from FaceCue to a name.
 */
using System.Numerics;
using GenieTake.Core.Pets;

namespace GenieTake.Engine;

public sealed record OverlayImage(
    OverlayBitmap[] Frames,
    int[] DelaysMs)
{
    /// <summary>
    /// Without an init value, a single exit at 0 ms is used.
    /// </summary>
    public IReadOnlyList<double> IdleExitsMs { get; init; } = [0];
    public string IdleName { get; init; } = "idle";
    public IReadOnlyList<PetLoopImage> Loops { get; init; } = [];
    public IReadOnlyList<PetActionImage> Actions { get; init; } = [];
    public IReadOnlyDictionary<FaceCue, string> Reactions { get; init; } = new Dictionary<FaceCue, string>();

    public Vector2? Feet { get; init; }
}

public sealed record PetLoopImage(
    string Name,
    OverlayImage Clip,
    IReadOnlyList<double> ExitsMs,
    string Pose);

public sealed record PetActionImage(
    string Name,
    OverlayImage Clip,
    string From,
    string To,
    bool Interrupts);
