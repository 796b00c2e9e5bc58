namespace GenieTake.Core;

/// <summary>What the user asked to shrink for, before it's weighed against what actually fits.</summary>
public readonly record struct ShrinkOptions(
    ShrinkResolution Resolution,
    ShrinkQuality Quality,
    double? FitUnderMb = null);
