namespace GenieTake.Core.Pets;

/// <summary>
/// Two continuous facial signals read off a live capture: how much the user smiles and how far
/// the mouth is open.
/// </summary>
public readonly record struct FaceMetrics(double Smile, double Open);
