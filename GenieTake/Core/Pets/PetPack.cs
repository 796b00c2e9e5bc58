using System.Numerics;

namespace GenieTake.Core.Pets;

/// <summary>What a pet is at a given moment: the loop it walks in and, when one is playing, the interaction.</summary>
public readonly record struct PetActivity(string Loop, string Pose, string? Action, long ActionStart, long ActionEnd);

/// <summary>One clip of a pet, as the manifest says it.</summary>
public sealed record PetClipFile(
    string Name,
    string File,
    double DurationMs,
    string From = "rest",
    string To = "rest",
    bool Interrupts = false);

/// <summary>One loop of a pet.</summary>
public sealed record PetLoopFile(
    string Name,
    string File,
    double DurationMs,
    IReadOnlyList<double> ExitsMs,
    string Pose = "rest");

/// <summary>Where a pet's feet stand, in its own artwork: the point the screen holds still while the pet changes loop or pose.</summary>
public readonly record struct PetFeet(double X, double Y);
