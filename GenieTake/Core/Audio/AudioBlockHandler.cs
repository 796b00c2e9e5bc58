namespace GenieTake.Core.Audio;

/// <summary>
/// Takes one mixed block and the Stopwatch tick its first sample is laid at. The block is
/// reused for the next one, so it is only valid during the call.
/// </summary>
public delegate void AudioBlockHandler(ReadOnlySpan<short> block, long startTick);
