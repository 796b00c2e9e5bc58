namespace GenieTake.Core;

/// <summary>
/// A global hotkey: any modifiers plus one key, or nothing at all (the default,
/// both zero, is the "no hotkey" state). The platform seam registers it and
/// reports presses; this type only describes the chord.
/// </summary>
public readonly record struct Hotkey(int Modifiers, int Key)
{
    /// <summary>RegisterHotKey modifier bits.</summary>
    public const int Alt = 0x0001, Ctrl = 0x0002, Shift = 0x0004;
    public const int MacControl = 0x0008;
    /// <summary>
    /// MacControl is outside this mask, so holds and wheel combos reject it, and only
    /// IsValidPress(mac: true) admits it.
    /// </summary>
    const int AllModifiers = Alt | Ctrl | Shift;
    /// <summary>
    /// The F-key codes run contiguously, so F&lt;n&gt; is Key - F1 + 1: 0x73 gives F4.
    /// </summary>
    const int F1 = 0x70, F24 = 0x87;

    public static Hotkey None => default;

    /// <summary>
    /// Modifiers with no key is a hold or wheel chord, not None.
    /// </summary>
    public bool IsNone() => Modifiers == 0 && Key == 0;

    /// <summary>
    /// Whether this chord may be registered for a press: an F-key with any of the
    /// modifiers, or a digit or letter with at least two of them, and never a chord
    /// Windows itself reserves (<see cref="IsWindowsKey"/>).
    /// </summary>
    public bool IsValidPress() => IsValidPress(mac: false);

    /// <summary>On a Mac, <see cref="MacControl"/> is allowed as a modifier too.</summary>
    public bool IsValidPress(bool mac)
    {
        // Either way only bits outside the allowed set are rejected; on a Mac that set is the
        // three standard bits plus MacControl.
        var windows = mac ? MacControl | (Modifiers & AllModifiers) : AllModifiers;
        // Only uppercase letters match. PopCount counts MacControl too, so on a Mac ⌃ can be one
        // of the two modifiers a letter needs.
        return (Modifiers & ~windows) == 0
               && !IsWindowsKey()
               && (IsFKey(Key)
                   || ((Key is >= '0' and <= '9' or >= 'A' and <= 'Z') && System.Numerics.BitOperations.PopCount((uint)Modifiers) >= 2));
    }

    /// <summary>Alt+F4 and Shift+F10 belong to Windows: closing a window and opening the context menu.</summary>
    public bool IsWindowsKey() => this == new Hotkey(Alt, 0x73) || this == new Hotkey(Shift, 0x79);

    /// <summary>
    /// A hold is modifiers alone — no key — and at least two of them: a single bare
    /// modifier is part of too many ordinary chords to serve as a switch.
    /// </summary>
    public bool IsValidHold() => Key == 0 && (Modifiers & ~AllModifiers) == 0 && System.Numerics.BitOperations.PopCount((uint)Modifiers) >= 2;

    /// <summary>
    /// A scroll combo is modifiers alone and at least one of them: every key with a
    /// character already does something on a keypress.
    /// </summary>
    public bool IsValidWheel() => Key == 0 && Modifiers != 0 && (Modifiers & ~AllModifiers) == 0;

    /// <summary>
    /// The alt-combo is alt alone plus exactly one digit or letter.
    /// </summary>
    public bool IsValidAltPress() => Modifiers == Alt && Key is >= '0' and <= '9' or >= 'A' and <= 'Z';

    /// <summary>
    /// Whether exactly a hold's modifiers are down, and nothing else: a chord that
    /// merely contains them as a subset does not count.
    /// </summary>
    public static bool IsHeld(Hotkey hold, int downModifiers) => hold.IsValidHold() && downModifiers == hold.Modifiers;

    /// <summary>
    /// As <see cref="IsHeld(Hotkey, int)"/>, except that while right alt is down a hold
    /// that needs alt is not held: right alt is AltGr on many layouts.
    /// </summary>
    public static bool IsHeld(Hotkey hold, int downModifiers, bool rightAltDown) =>
        (!rightAltDown || (hold.Modifiers & Alt) == 0) && IsHeld(hold, downModifiers);

    /// <summary>Human-readable form for labels, CLI output, and help text.</summary>
    public string Describe() => Describe(mac: false);

    /// <remarks>On a Mac a chord is written with the symbols Apple's menus use, ⌘ standing for Ctrl.</remarks>
    public string Describe(bool mac)
    {
        if (mac)
        {
            // Modifiers are written in the order ⌃⌥⇧⌘ with no separators.
            return ((Modifiers & MacControl) != 0 ? "⌃" : "")
                 + ((Modifiers & Alt) != 0 ? "⌥" : "") + ((Modifiers & Shift) != 0 ? "⇧" : "")
                 + ((Modifiers & Ctrl) != 0 ? "⌘" : "")
                 + (Key == 0 ? "" : IsFKey(Key) ? $"F{Key - F1 + 1}" : ((char)Key).ToString());
        }

        // The MacControl bit has no text in this form.
        var parts = ((Modifiers & Ctrl) != 0 ? "Ctrl+" : "")
                  + ((Modifiers & Alt) != 0 ? "Alt+" : "")
                  + ((Modifiers & Shift) != 0 ? "Shift+" : "");
        // With no key the trailing '+' is trimmed, so Ctrl and Alt alone read "Ctrl+Alt".
        return Key == 0 ? parts.TrimEnd('+') : parts + (IsFKey(Key) ? $"F{Key - F1 + 1}" : ((char)Key).ToString());
    }

    /// <summary>
    /// F13 to F24 count as F-keys as well.
    /// </summary>
    static bool IsFKey(int key) => key is >= F1 and <= F24;
}
