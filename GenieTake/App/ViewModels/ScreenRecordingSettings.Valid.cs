using System.Text.Json;
using System.Text.Json.Serialization;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>What to record with — the user's last choice in the Screen Recording dialog.
/// <see cref="Folder"/> is an absolute path the clip is saved into
/// (it's dropped if it isn't absolute).</summary>
public sealed record ScreenRecordingSettings(
    bool Microphone = true,
    bool SystemSound = true,
    string? MicrophoneId = null,
    ScreenQuality Quality = ScreenQuality.Balanced,
    int FramesPerSecond = 30,
    bool ShowAudioLevel = true,
    ScreenTarget? Target = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Folder = null) {
    /// <summary>
    /// Frame rate is either 60 or 30, so 45 becomes 30. A blank or relative folder such as "clips"
    /// becomes null and is then left out when written to JSON.
    /// </summary>
    public ScreenRecordingSettings Valid() => this with {
        Quality = Enum.IsDefined(Quality) ? Quality : ScreenQuality.Balanced,
        FramesPerSecond = FramesPerSecond == 60 ? 60 : 30,
        Target = Target?.Valid(),
        Folder = !string.IsNullOrWhiteSpace(Folder) && Path.IsPathFullyQualified(Folder) ? Folder : null,
    };
}
