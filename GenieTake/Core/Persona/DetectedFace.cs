using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace GenieTake.Core.Persona;

/// <summary>One detected head: probability, box and the 5 landmarks.</summary>
public readonly record struct DetectedFace(float Score, FaceBox Box, FivePoints Landmarks);

/// <summary>The five SCRFD points: both eyes, the nose tip and both mouth corners.</summary>
[InlineArray(PersonaTensor.FivePointCount)]
public struct FivePoints
{
    private Vector2 _point;
}
