using System.Numerics;

namespace GenieTake.Core.Pets;

/// <summary>
/// One keyframe: at this moment, this value, with this ease.
/// </summary>
public readonly record struct Key(double TimeMs, float Value, Ease Ease = Ease.InOut);

/// <summary>
/// How one part of the pet is posed at one instant: rotation, offset, scale and opacity.
/// <see cref="Rest"/> leaves the part as drawn.
/// </summary>
public readonly record struct PartPose(
    float RotationDegrees,
    Vector2 Offset,
    Vector2 Scale,
    float Opacity
)
{
    /// <summary>
    /// No turn, no shift, unit scale, fully opaque.
    /// </summary>
    public static readonly PartPose Rest = new(0, Vector2.Zero, Vector2.One, 1);
}
