using System.Text.Json;
using System.Text.Json.Serialization;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The user's saved settings, round-tripped as JSON.
/// Kept outside the view so it can be unit-tested without touching the UI.
/// </summary>
/// <param name="LiveSource">Base URL of a running GenieServe.</param>
/// <param name="StartupConfigured">True once the first-run setup has been offered and dismissed.</param>
/// <param name="PersonaPhoto">The audience persona's photo.</param>
/// <param name="PersonaOn">Whether the shared audience look is on. Off by default.</param>
/// <param name="ShowMeDuringStandIn">Show the presenter's own camera in the audience view during stand-in. Off by default.</param>
/// <param name="Background">The background mode for the presenter.</param>
/// <param name="BackgroundImage">The shared background look's image.</param>
/// <param name="BlurStrength">Blur strength (100 = max), used when no background image is set.</param>
/// <param name="Bubble">Standing-bubble state: shape, size, position, crop, mirror, zoom and pan. Null until the bubble is first opened.</param>
/// <param name="ScreenHotkeyWarned">The one-time screen shortcut notice has been shown.</param>
/// <param name="ScreenRecording">Screen-recording settings. Null until the Record tab is first used.</param>
/// <param name="Appearance">Appearance settings.</param>
/// <param name="Hotkeys">Keyboard shortcut settings.</param>
/// <param name="ScreenInk">On-screen ink settings.</param>
/// <param name="Texts">The Record tab's saved text entries and panel pin state.</param>
/// <param name="RailTab">Which tab of the rail was open. Null on first launch.</param>
/// <param name="StandInBorder">Draw the presenter sizing guide around the camera.</param>
/// <param name="MirrorCamera">Mirror the live camera preview horizontally. Off by default.</param>
/// <param name="EditProject">The open Edit project's video path.</param>
/// <param name="MarkupTarget">Which display the Markup annotation layer draws on.</param>
/// <param name="SnapshotFolder">Where snapshot JPGs are written.</param>
/// <param name="AddOnsChosen">Whether the add-ons have been chosen.</param>
/// <param name="Photo">The audience persona's photo tool settings. Keys are not stored here.</param>
public sealed record AppPreferences(
    string? LiveSource,
    bool StartupConfigured,
    string? PersonaPhoto = null,
    bool PersonaOn = false,
    bool ShowMeDuringStandIn = false,
    BackgroundMode Background = default,
    string? BackgroundImage = null,
    int BlurStrength = 100,
    BubbleSettings? Bubble = null,
    bool ScreenHotkeyWarned = false,
    ScreenRecordingSettings? ScreenRecording = null,
    AppearanceSettings? Appearance = null,
    HotkeySettings? Hotkeys = null,
    ScreenInkSettings? ScreenInk = null,
    SavedTextSettings? Texts = null,
    string? RailTab = null,
    bool StandInBorder = false,
    bool MirrorCamera = false,
    string? EditProject = null,
    ScreenTarget? MarkupTarget = null,
    string? SnapshotFolder = null,
    bool AddOnsChosen = false,
    PhotoToolSettings? Photo = null);

/// <summary>
/// JSON source-generated context: no reflection serialization.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(AppPreferences))]
internal sealed partial class AppJson : JsonSerializerContext;
