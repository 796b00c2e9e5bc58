using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>The Settings page's hotkey table, by action.</summary>
public sealed record HotkeySettings(IReadOnlyDictionary<string, Hotkey>? Keys = null)
{
    /// <summary>
    /// Picks the table for the platform this runs on; the overload below takes the platform
    /// explicitly.
    /// </summary>
    public static Hotkey Default(HotkeyAction action) => Default(action, PlatformText.Mac);

    /// <summary>
    /// Actions the Mac table leaves out, such as FadingDraw and the two wheels, fall through to the
    /// Windows combo. A key of 0 means modifiers only.
    /// </summary>
    public static Hotkey Default(HotkeyAction action, bool mac) => !mac ? WindowsDefault(action) : action switch
    {
        HotkeyAction.RecordScreen      => new Hotkey(MacTrio, 0x52 /* R */),
        HotkeyAction.Draw              => new Hotkey(MacTrio, 0x44 /* D */),
        HotkeyAction.Whiteboard        => new Hotkey(MacTrio, 0x42 /* B */),
        HotkeyAction.ClickWave         => new Hotkey(MacTrio, 0x43 /* C */),
        HotkeyAction.WriteText         => new Hotkey(MacTrio, 0x54 /* T */),
        HotkeyAction.Fade              => new Hotkey(MacTrio, 0x46 /* F */),
        HotkeyAction.CaptureText       => new Hotkey(MacTrio, 0x45 /* E */),
        HotkeyAction.Snapshot          => new Hotkey(MacTrio, 0x57 /* W */),
        HotkeyAction.StopMarkup        => new Hotkey(MacTrio, 0x58 /* X */),
        HotkeyAction.NextText          => new Hotkey(MacTrio, 0x4E /* N */),
        >= HotkeyAction.Text1 and <= HotkeyAction.Text9 =>
            new Hotkey(MacTrio | Shift, 0x31 + ((int)action - (int)HotkeyAction.Text1)),
        HotkeyAction.Text10            => new Hotkey(MacTrio | Shift, 0x30),
        HotkeyAction.Switch            => new Hotkey(MacTrio, 0x53 /* S */),
        >= HotkeyAction.Preset1 and <= HotkeyAction.Preset4 =>
            new Hotkey(MacTrio, 0x31 + ((int)action - (int)HotkeyAction.Preset1)),
        _ => WindowsDefault(action),
    };

    public const string OffInTestMode = "Off in test mode";
    /// <summary>
    /// Flags combine with |. MacTrio is 11, so it already holds the Alt and Ctrl bits plus 8.
    /// </summary>
    private const int Alt = 1, Ctrl = 2, Shift = 4, MacTrio = 11;

    /// <summary>
    /// Text1 to Text9 map to digit keys by their offset from Text1, so Text3 gets 0x31 + 2 = 0x33.
    /// Text10 takes 0x30. This relies on those members being consecutive in the enum, as the Preset
    /// ranges do.
    /// </summary>
    private static Hotkey WindowsDefault(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordScreen      => new Hotkey(Ctrl | Shift, 0x52 /* Ctrl+Shift+R */),
        HotkeyAction.Draw              => new Hotkey(Ctrl | Alt, 0x44 /* Ctrl+Alt+D */),
        HotkeyAction.FadingDraw        => new Hotkey(Ctrl | Alt, 0),
        HotkeyAction.Whiteboard        => new Hotkey(Ctrl | Alt, 0x42 /* B */),
        HotkeyAction.ClickWave         => new Hotkey(Ctrl | Alt, 0x43 /* C */),
        HotkeyAction.WriteText         => new Hotkey(Alt, 0x54 /* T */),
        HotkeyAction.Fade              => new Hotkey(Ctrl | Alt, 0x46 /* F */),
        HotkeyAction.ColorWheel        => new Hotkey(Alt, 0),
        HotkeyAction.SizeWheel         => new Hotkey(Ctrl, 0),
        HotkeyAction.CaptureText       => new Hotkey(Ctrl | Alt, 0x52 /* Ctrl+Alt+R */),
        HotkeyAction.Snapshot          => new Hotkey(Ctrl | Alt, 0x57 /* Ctrl+Alt+W */),
        HotkeyAction.StopMarkup        => new Hotkey(Ctrl | Alt, 0x58 /* Ctrl+Alt+X */),
        HotkeyAction.NextText          => new Hotkey(Ctrl | Alt, 0x4E /* N */),
        >= HotkeyAction.Text1 and <= HotkeyAction.Text9 =>
            new Hotkey(Ctrl | Shift, 0x31 + ((int)action - (int)HotkeyAction.Text1)),
        HotkeyAction.Text10            => new Hotkey(Ctrl | Shift, 0x30),
        HotkeyAction.Switch            => new Hotkey(Ctrl | Alt, 0x53 /* Ctrl+Alt+S */),
        >= HotkeyAction.Preset1 and <= HotkeyAction.Preset4 =>
            new Hotkey(Ctrl | Shift | Alt, 0x31 + ((int)action - (int)HotkeyAction.Preset1)),
        _ => Hotkey.None,
    };

    /// <summary>The fixed hotkeys always do their job, whatever's in the file.</summary>
    public static bool IsFixed(HotkeyAction action) => action >= HotkeyAction.Switch;

    /// <summary>The fade animation draws with modifiers held down — nothing is pressed while
    /// it's held, so it has no key to take.</summary>
    public static bool IsHold(HotkeyAction action) => action is HotkeyAction.FadingDraw;

    /// <summary>The wheels are different: held down, they're worn all the time the Actions
    /// are on, so they can't carry the action's modifiers too.</summary>
    public static bool IsWheel(HotkeyAction action) =>
        action is HotkeyAction.ColorWheel or HotkeyAction.SizeWheel;

    public static bool IsModifiersOnly(HotkeyAction action) => IsHold(action) || IsWheel(action);

    public static bool IsValidFor(HotkeyAction action, Hotkey hotkey) =>
        IsValidFor(action, hotkey, PlatformText.Mac);

    /// <summary>
    /// Having no hotkey is allowed except for fixed actions. On Windows, WriteText also accepts any
    /// combo that passes IsValidAltPress; its default there is Alt+T.
    /// </summary>
    public static bool IsValidFor(HotkeyAction action, Hotkey hotkey, bool mac) =>
        hotkey.IsNone() ? !IsFixed(action)
        : IsHold(action) ? hotkey.IsValidHold()
        : IsWheel(action) ? hotkey.IsValidWheel()
        : hotkey.IsValidPress(mac) || (action == HotkeyAction.WriteText && !mac && hotkey.IsValidAltPress());

    public Hotkey Get(HotkeyAction action)
    {
        // Fixed actions always get their default. A saved entry is looked up by the enum member's
        // name and used only if it is valid on this platform, so renaming a member drops its saved
        // key.
        if (!IsFixed(action) && Keys is not null && Keys.TryGetValue(action.ToString(), out var hotkey) &&
            IsValidFor(action, hotkey))
            return hotkey;

        return Default(action);
    }

    public HotkeySettings With(HotkeyAction action, Hotkey hotkey)
    {
        // Fixed actions are ignored, and the same instance comes back.
        if (IsFixed(action)) return this;

        // Copies the dictionary so the original record's keys stay as they were. Nothing is
        // validated here; Get falls back to the default for an invalid combo.
        var keys = new Dictionary<string, Hotkey>(Keys ?? new Dictionary<string, Hotkey>())
        {
            [action.ToString()] = hotkey,
        };

        return this with { Keys = keys };
    }

    /// <summary>The action whose hotkey collides with this combo — the out-of-action half of
    /// RecordingState's exclusivity. Modifiers-only combos are kept apart from real combos too
    /// (a held hotkey and a pressed one can't be told apart if they collided).</summary>
    public HotkeyAction? ConflictWith(HotkeyAction action, Hotkey hotkey) =>
        hotkey.IsNone()
            ? null
            : Enum.GetValues<HotkeyAction>()
                .Where(other => other != action && IsWheel(other) == IsWheel(action) && Get(other) == hotkey)
                .Select(other => (HotkeyAction?)other)
                .FirstOrDefault();

    /// <summary>Cleans what the file gave us: every action's own hotkey; a fixed one dropped;
    /// and one an action already took falls back to the default — which is itself unless
    /// another still holds it back, in which case the action has no hotkey at all rather than
    /// one of the reserved combos, which would switch that other action on.</summary>
    public HotkeySettings Valid()
    {
        var keys = new Dictionary<string, Hotkey>(Keys ?? new Dictionary<string, Hotkey>());
        // The key includes IsWheel, so a wheel action and a non-wheel action may share a combo.
        var taken = new HashSet<(bool, Hotkey)>(); // within its own keyboard: no shared hotkeys

        // Fixed ones claim their defaults first, so a hand-edited hotkeys.json can't take them.
        foreach (var action in Enum.GetValues<HotkeyAction>().OrderBy(a => IsFixed(a) ? 0 : Keys?.ContainsKey(a.ToString()) == true ? 1 : 2))
        {
            // Actions run in this order: fixed, then saved, then the rest. OrderBy is stable, so
            // enum order decides within each group, and the earlier action keeps a contested
            // combo.
            var hotkey = Get(action);

            // For example, Draw saved as Ctrl+Shift+R runs before an unsaved RecordScreen.
            // RecordScreen then finds both that combo and its own default taken, so it ends with
            // no hotkey. That None is stored explicitly because it differs from the default. The
            // second Add also claims the default.
            if (!hotkey.IsNone() && !taken.Add((IsWheel(action), hotkey)))
                hotkey = taken.Add((IsWheel(action), Default(action))) ? Default(action) : Hotkey.None;

            // Entries equal to the default are removed, so only real changes are kept.
            if (hotkey == Default(action)) keys.Remove(action.ToString());
            else keys[action.ToString()] = hotkey;
        }

        return this with { Keys = keys };
    }
}

public sealed class HotkeyRow : Observable
{
    public HotkeyRow(HotkeyAction action, string title, string header)
    {
        Action = action;
        Title = title;
        Header = header;
    }

    public HotkeyAction Action { get; }
    public string Title { get; }
    public string Header { get; }

    /// <summary>The fade row's combo is modifiers-only, which reads a touch differently.</summary>
    public bool IsHold => HotkeySettings.IsHold(Action);

    /// <summary>
    /// Matches With, which ignores fixed actions.
    /// </summary>
    public bool IsEditable => !HotkeySettings.IsFixed(Action);

    private string _comboText = "";
    public string ComboText { get => _comboText; internal set => Set(ref _comboText, value); }

    private string _status = "";
    public string Status { get => _status; internal set => Set(ref _status, value); }

    private bool _isCapturing;
    public bool IsCapturing { get => _isCapturing; internal set => Set(ref _isCapturing, value); }
}
