using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// Only Small and High map to their own codec quality. Balanced, and any undefined value, becomes
/// Balanced, so the codec always gets a defined quality.
/// </summary>
public static class ScreenQualities {
    /// <summary>Maps the user's quality pick onto the codec's quality.</summary>
    public static RecordingQuality ToRecordingQuality(this ScreenQuality quality)
        => quality switch { ScreenQuality.Small => RecordingQuality.Small, ScreenQuality.High => RecordingQuality.High, _ => RecordingQuality.Balanced };
}

/// <param name="MicrophoneId">Which microphone to record (see <see cref="Microphone"/>), or <c>null</c>
/// for the system one.</param>
public sealed record ScreenRecordingChoice(int FramesPerSecond, ScreenQuality Quality, bool Microphone, bool SystemSound, string? MicrophoneId, string? Folder = null);

/// <summary>A microphone that can be recorded — its id (<c>null</c> for the system one) and name.</summary>
public sealed record Microphone(string? Id, string Name);
