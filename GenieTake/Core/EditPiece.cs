namespace GenieTake.Core;

/// <summary>A placed piece of footage, as the editor keeps one on its timeline.</summary>
/// <param name="In">Where in the recording it begins.</param>
public sealed record EditPiece(
    string   Path,
    double   Start,
    double   In,
    double   Length,
    double   X = 0,
    double   Y = 0,
    double   Width = 0,
    double   Height = 0,
    double   Opacity  = 1,
    double   Volume  = 1);
