namespace GenieTake.App.ViewModels;

/// <summary>The window's appearance choices, as the Settings window edits them and the session host
/// applies them; Valid() keeps a hand-edited settings file from naming a style this build does not
/// have.</summary>
public sealed record AppearanceSettings(
    AppearanceStyle Style = AppearanceStyle.Solid,
    AppearanceMode Mode = AppearanceMode.System)
{
    /// <summary>Project the stored values onto the enums: anything else falls back to the default.</summary>
    public AppearanceSettings Valid() => this with
    {
        Style = Enum.IsDefined(Style) ? Style : AppearanceStyle.Solid,
        Mode = Enum.IsDefined(Mode) ? Mode : AppearanceMode.System,
    };
}
