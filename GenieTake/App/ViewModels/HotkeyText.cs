using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>GUI rendering of a Hotkey, glyphs on Mac and words elsewhere.</summary>
public static class HotkeyText
{
    /// <summary>
    /// Extension form, so callers write hotkey.Text(); wording comes from Describe given
    /// PlatformText.Mac.
    /// </summary>
    public static string Text(this Hotkey hotkey) => hotkey.Describe(PlatformText.Mac);
}
