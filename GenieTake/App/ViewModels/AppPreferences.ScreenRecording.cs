/*
 * Stores the recording defaults as an immutable record, where the property initializers give the
 * first-run values, such as Balanced quality at 30 frames per second.
 */
namespace GenieTake.App.ViewModels;

/// <summary>The user's preferences (the defaults for next time).</summary>
public sealed record AppPreferences
{
    public bool Microphone { get; init; } = true;
    public bool SystemSound { get; init; } = true;
    public string? MicrophoneId { get; init; }
    public ScreenQuality Quality { get; init; } = ScreenQuality.Balanced;
    public int FramesPerSecond { get; init; } = 30;
    public bool ShowAudioLevel { get; init; } = true;
    public ScreenTarget? Target { get; init; }
    public string? Folder { get; init; }

    /// <summary>
    /// The arguments are positional, so they must stay in the same order as the
    /// ScreenRecordingSettings constructor parameters.
    /// </summary>
    public ScreenRecordingSettings ToSettings()
        => new(Microphone, SystemSound, MicrophoneId, Quality, FramesPerSecond,
               ShowAudioLevel, Target, Folder);
}
