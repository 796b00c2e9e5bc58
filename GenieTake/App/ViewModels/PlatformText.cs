namespace GenieTake.App.ViewModels;

/// <summary>
/// The words Settings prints where the platform has its own name for a thing: the
/// login item, the tray. Pure, so a test reads them for whichever machine it runs on.
/// </summary>
public static class PlatformText
{
    /// <summary>The machine this build runs on.</summary>
    public static readonly bool Mac = OperatingSystem.IsMacOS();

    /// <summary>A checkbox's words where "with Windows" cannot read.</summary>
    public static string StartAtLogin(bool mac) => mac ? "Open at login" : "Start with Windows";

    /// <summary>A comment's words for when that checkbox runs: "with Windows at sign-in" does not scan.</summary>
    public static string StartWhen(bool mac) => mac ? "at login" : "with Windows";

    /// <summary>Both platforms' notification areas.</summary>
    public static string Tray(bool mac) => mac ? "menu bar" : "tray";

    /// <summary>The checkbox that keeps the app running when its window is closed.</summary>
    public static string KeepRunning(bool mac) => $"Keep running in the {Tray(mac)} when the window is closed";

    /// <summary>Why it is on: shown instead of the checkbox while closing really would quit.</summary>
    public static string KeepRunningNote(bool mac) =>
        $"Always on for now: closing the window keeps GenieTake in the {Tray(mac)}, so meeting apps keep receiving the Output Feed. Quit from the {Tray(mac)} menu, or below, to stop it.";

    /// <summary>What a login item that names another copy means for this one.</summary>
    public static string PointsElsewhere(bool mac) =>
        $"The {StartAtLogin(mac)} entry starts another copy of GenieTake. Turn this off and on again to start this copy instead.";

    /// <summary>How a shortcut's three modifiers are named, as the Mac keys that write them.</summary>
    private static string Three(bool mac) => mac ? "⌥, ⇧ and ⌘" : "Ctrl, Alt and Shift";

    /// <summary>A shortcut whose holds cannot start the gesture at all.</summary>
    public static string HoldReason(bool mac) => $"Hold two or more of {Three(mac)}, then let go.";

    /// <summary>A wheel shortcut's holds.</summary>
    public static string WheelReason(bool mac) => $"Hold one or more of {Three(mac)}, then let go: they work with the mouse wheel.";

    /// <summary>A press: two of ⌃ ⌥ ⇧ ⌘ or an F key, so typing and shortcuts the host writes are never taken.</summary>
    public static string PressReason(bool mac, bool altAllowed) =>
        mac
            ? "Use two of ⌃, ⌥, ⇧ and ⌘ (or an F key), so typing and shortcuts like ⌘V are never taken."
            : (altAllowed ? "Use Alt, or " : "Use ") + "two of Ctrl, Alt and Shift (or an F key), so typing and shortcuts like Ctrl+V are never taken.";

    /// <summary>The Photo tab's empty state, with the paste keys written for the platform.</summary>
    public static string PhotoEmpty(bool mac) => PlatformShortcuts.Text("Open a picture, drop one here, or paste one with Ctrl+V.", mac);
}
