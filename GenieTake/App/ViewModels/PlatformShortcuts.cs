using System.Text.RegularExpressions;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The prompt strings say shortcuts as Ctrl, Alt and Shift.
/// On a Mac those keys are the ⌥ ⇧ ⌘ modifiers, so a shortcut shown on Apple
/// is written the way the Mac user knows the keys, while the Windows text stays as it is.
/// Pure, so it is unit-tested whatever machine runs the suite.
/// </summary>
public static partial class PlatformShortcuts
{
    /// <summary>
    /// Writes Ctrl, Alt and Shift held with a last key in macOS terms
    /// ("Alt+Ctrl+Shift+minus" becomes "⌥⇧⌘−"). A last key written as a lower-case
    /// word is set off with a "-"; other keys are kept under their own names.
    /// </summary>
    public static string Text(string windowsText, bool mac)
    {
        ArgumentNullException.ThrowIfNull(windowsText);
        if (!mac)
        {
            return windowsText;
        }

        // The held keys, then the key they hold them with.
        var shortcut = Shortcut().Replace(windowsText, match =>
        {
            var held = match.Groups[1].Value;
            var key = match.Groups[2].Value;
            // The symbols always come out as ⌥⇧⌘, whatever order the text holds them in:
            // "Shift+Ctrl+Alt+K" becomes "⌥⇧⌘K".
            var modifiers = (held.Contains("Alt+") ? "⌥" : "")
                          + (held.Contains("Shift+") ? "⇧" : "")
                          + (held.Contains("Ctrl+") ? "⌘" : "");
            var name = key switch
            {
                "plus" => "+",
                "minus" => "−",
                _ when key.Length > 1 && key.All(char.IsLower) => "-" + key,
                _ => key,
            };
            return modifiers + name;
        });
        // A Ctrl left standing is not held with a key, and reads as the key
        // a Mac writes as ⌘.
        return LoneCtrl().Replace(shortcut, "⌘");
    }

    /// <summary>
    /// Group 1 is one or more modifiers, each followed by "+". Group 2 is the key, which ends at
    /// the first character that is not a word character.
    /// </summary>
    [GeneratedRegex(@"\b((?:(?:Ctrl|Alt|Shift)\+)+)(\w+)")]
    private static partial Regex Shortcut();

    [GeneratedRegex(@"\bCtrl\b")]
    private static partial Regex LoneCtrl();
}
