namespace GenieTake.Core.Pets;

/// <summary>One custom art loop declared in pet.json.</summary>
/// <param name="Name">Loop name as declared in the export.</param>
/// <param name="File">Loop image file inside the package.</param>
/// <param name="DurationMs">Loop length in milliseconds.</param>
/// <param name="ExitsMs">Points (ms) at which the loop may be left.</param>
/// <param name="Pose">Pose the loop plays in; "rest" unless the export says otherwise.</param>
public sealed record PetLoopFile(string Name, string File, double DurationMs, IReadOnlyList<double> ExitsMs, string Pose = "rest");
