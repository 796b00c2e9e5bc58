using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The on-disk preferences record. The JSON contract for this class lives in <see cref="AppJson"/>
/// (a source-generated <see cref="JsonSerializerContext"/>).
/// </summary>
internal sealed class AppPreferences
{
    /// <summary>
    /// Initializers double as fallbacks: a key missing from the file leaves the property at its
    /// initial value, so files from older builds still load with sensible defaults.
    /// </summary>
    public int Style { get; set; } = Default.Style;              // 0 = Ten-foot, 1 = Screen
    public bool Mode { get; set; } = Default.Mode;                   // false = EdgeRail, true = StageRail
    public bool LiveSource { get; set; } = Default.LiveSource;
    public bool StartupConfigured { get; set; } = Default.StartupConfigured;
    public bool PersonaPhoto { get; set; }
    public bool PersonaOn { get; set; }
    public bool ShowMeDuringStandIn { get; set; } = Default.ShowMeDuringStandIn;
    /// <summary>
    /// Stored as the bare number, so reordering or renumbering the enum would change what existing
    /// files mean.
    /// </summary>
    public int Background { get; set; }                         // BackgroundMode: 0 Default, 1 Color, 2 Image, 3 Blurred
    public string BackgroundImage { get; set; } = "";            // copied into the app's data folder; "" = none
    public int BlurStrength { get; set; } = Default.BlurStrength;
    public int Bubble { get; set; }                              // StageBackdropColor
    /// <summary>
    /// With no initializer, a file lacking this key reads as false, so the warning would show
    /// again.
    /// </summary>
    public bool ScreenHotkeyWarned { get; set; }                 // the one-time "something else wanted ctrl+shift+7" warning was shown
    public bool ScreenRecording { get; set; }                    // record what's playing on-screen (local only, never uploaded)
    public int Appearance { get; set; }                          // DarkMode: 0 Auto, 1 Light, 2 Dark
    public Hotkeys Hotkeys { get; set; } = Default.Hotkeys;
    public ScreenInk ScreenInk { get; set; } = Default.ScreenInk;
    public TextPreset Texts { get; set; } = TextPreset.Default;  // the saved welcome/away craft
    public int RailTab { get; set; }                             // remembered on purpose: where you last were is where you duck back to
    public int StandInBorder { get; set; }                       // StandInBorderStyle: 0 Plain, 1 Rounded, 2 Wavy
    public bool MirrorCamera { get; set; }
    public string EditProject { get; set; } = "";                // the photo hand-off
    public int MarkupTarget { get; set; }                        // AppTarget
    public string SnapshotFolder { get; set; } = "";             // "" = MyDocuments\GenieTake\Snapshots
    public string AddOnsChosen { get; set; } = "";               // the version the dialog last asked about; "" = never
}

/// <summary>Everything a <see cref="JsonSerializer"/> needs to (de)serialize a <see cref="GenieTake.App.ViewModels.AppPreferences"/>.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(AppPreferences))]
internal sealed partial class AppJson : JsonSerializerContext;
