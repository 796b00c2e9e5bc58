namespace GenieTake.Core.Audio;

/// <summary>
/// How far camera frames are delayed, and how far system sound arrives ahead of them, so the
/// mouth and the sound stay in step.
/// </summary>
public static class LipSync
{
    /// <summary>
    /// System sound leads by 6 ms more than the camera path is delayed.
    /// </summary>
    public static readonly TimeSpan CameraPathDelay = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan SystemSoundLead = TimeSpan.FromMilliseconds(106);
}
