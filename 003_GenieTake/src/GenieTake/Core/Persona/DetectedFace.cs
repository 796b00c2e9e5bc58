using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace GenieTake.Core.Persona;

/// <summary>One detected head: probability, box and the 5 landmarks.</summary>
public readonly record struct DetectedFace(float Score, FaceBox Box, FivePoints Landmarks);
