/*
 * Holds one recording's options as a positional record whose defaults match those of
 * AppPreferences.
 */
using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>
/// When this record is serialized, a null Folder is left out.
/// </summary>
public sealed record ScreenRecordingSettings(
    bool Microphone = true,
    bool SystemSound = true,
    string? MicrophoneId = null,
    ScreenQuality Quality = ScreenQuality.Balanced,
    int FramesPerSecond = 30,
    bool ShowAudioLevel = true,
    ScreenTarget? Target = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Folder = null);
