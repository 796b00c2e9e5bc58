using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// What a probe of a file found, with its frame rate and rotation.
/// </summary>
internal sealed record MacMedia(FootageProbe Probe, double Fps, int Rotation);
