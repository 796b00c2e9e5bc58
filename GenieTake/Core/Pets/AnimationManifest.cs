namespace GenieTake.Core.Pets;

/// A looping clip held in <see cref="Pose"/>, with the times in
/// milliseconds at which it may be left.
public sealed record PetLoop(string Name, OverlayAnimation Clip, IReadOnlyList<double> ExitsMs, string Pose = "rest");

/// From <see cref="From"/>, play <see cref="Clip"/> while going to
/// <see cref="To"/>; <see cref="Interrupts"/> marks an action that may
/// cut into what is playing.
public sealed record PetAction(string Name, OverlayAnimation Clip, string From = "rest", string To = "rest", bool Interrupts = false);
