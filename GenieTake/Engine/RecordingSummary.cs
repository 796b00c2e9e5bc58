namespace GenieTake.Engine;

/// <summary>What a finished Clip recording wrote: its frames, how many of them repeated the
/// one before because the live source had no new picture in time, and how long it runs.</summary>
public sealed record RecordingSummary(int Frames, int RepeatedFrames, TimeSpan Duration);
