namespace GenieTake.Core;

/// <summary>
/// A hotkey is stored as a Windows virtual-key code with Windows modifier bits. macOS registers hotkeys by a hardware key code and
/// a separate modifier mask, so this table translates one into the other.
/// </summary>
public static class MacKeyCodes
{
    // Carbon modifier masks, as RegisterEventHotKey takes them.
    private const int CmdKey = 256;
    private const int ShiftKey = 512;
    private const int OptionKey = 2048;
    private const int ControlKey = 4096;

    // Windows hotkey modifier bits.
    private const int ModAlt = 1;
    private const int ModControl = 2;
    private const int ModShift = 4;
    private const int ModWin = 8;

    /// <summary>
    /// Letter codes equal uppercase ASCII, and 0x70 to 0x83 are F1 to F20. Any other key, including
    /// lowercase character values, gives null.
    /// </summary>
    public static int? KeyCode(int virtualKey) =>
        virtualKey switch
        {
            >= 'A' and <= 'Z' => Letters[virtualKey - 'A'],
            >= '0' and <= '9' => Digits[virtualKey - '0'],
            >= 0x70 and <= 0x83 => FKeys[virtualKey - 0x70],
            _ => null,
        };

    /// <summary>
    /// Windows Control becomes Cmd and Win becomes Control, so a Ctrl hotkey turns into the usual
    /// Mac Cmd form. Bits other than these four are dropped.
    /// </summary>
    public static int Modifiers(int modifiers) =>
        ((modifiers & ModWin) != 0 ? ControlKey : 0)
        | ((modifiers & ModControl) != 0 ? CmdKey : 0)
        | ((modifiers & ModAlt) != 0 ? OptionKey : 0)
        | ((modifiers & ModShift) != 0 ? ShiftKey : 0);

    // Apple's Carbon key codes: the ANSI layout indices, which are key positions and do not move with the layout's legends.
    private static readonly int[] Letters =
    [
        0, 11, 8, 2, 14, 3, 5, 4, 34, 38, 40, 37, 46, 45, 31, 35, 12, 15, 1, 17, 32, 9, 13, 7, 16, 6,
    ];

    /// <summary>
    /// Ten entries in '0' to '9' order, indexed by virtualKey - '0'.
    /// </summary>
    private static readonly int[] Digits =
    [
        29, 18, 19, 20, 21, 23, 22, 26, 28, 25,
    ];

    /// <summary>
    /// Twenty entries for F1 to F20. The range test in KeyCode relies on this length.
    /// </summary>
    private static readonly int[] FKeys =
    [
        122, 120, 99, 118, 96, 97, 98, 100, 101, 109, 103, 111, 105, 107, 113, 106, 64, 79, 80, 90,
    ];
}
