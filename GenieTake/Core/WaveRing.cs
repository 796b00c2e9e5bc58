/*
 * Immutable radius and alpha pair; instances with equal fields compare equal.
 */
using System.Runtime.CompilerServices;

namespace GenieTake.Core;

public readonly record struct WaveRing(float Radius, float Alpha);
