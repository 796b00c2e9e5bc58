namespace GenieTake.Core;

/// <summary>
/// The encoder settings a shrink has worked out: the output picture size and the video bitrate.
/// </summary>
public readonly record struct ShrinkPlan(int Width, int Height, uint VideoBitrate);
