/*
 * Adapts shortcuts so the command modifier is the Windows key on macOS and Control elsewhere,
 * covering modifier checks, hotkey codes, shortcut text and keyboard accelerators.
 */
namespace GenieTake.App;

using Windows.System;

internal static class CommandKey
{
    private static readonly bool Mac = OperatingSystem.IsMacOS();

    public static VirtualKeyModifiers Modifier => Mac ? VirtualKeyModifiers.Windows : VirtualKeyModifiers.Control;

    public static bool IsDown(Func<VirtualKey, bool> down) =>
        Mac ? down(VirtualKey.LeftWindows) || down(VirtualKey.RightWindows) : down(VirtualKey.Control);

    /// <summary>
    /// On macOS, Control keys map to LeftWindows and Windows keys map to Control, so LeftControl
    /// yields the LeftWindows code; other keys and other platforms pass through.
    /// </summary>
    public static int HotkeyKey(VirtualKey key) => Mac
        ? key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl ? (int)VirtualKey.LeftWindows
        : key is VirtualKey.LeftWindows or VirtualKey.RightWindows ? (int)VirtualKey.Control
        : (int)key
        : (int)key;

    public static bool IsMacControlDown(Func<VirtualKey, bool> down) =>
        Mac && down(VirtualKey.Control);

    public static bool IsDown() => IsDown(key => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down));

    public static string Text(string windowsText) => GenieTake.App.ViewModels.PlatformShortcuts.Text(windowsText, Mac);

    public static void ForPlatform(IList<Microsoft.UI.Xaml.Input.KeyboardAccelerator> accelerators)
    {
        if (!Mac)
            return;
        // Only on macOS, Control is swapped for Windows and other flags are kept, so Control+Shift
        // becomes Windows+Shift.
        foreach (var accelerator in accelerators.Where(a => a.Modifiers.HasFlag(VirtualKeyModifiers.Control)))
            accelerator.Modifiers = (accelerator.Modifiers & ~VirtualKeyModifiers.Control) | VirtualKeyModifiers.Windows;
    }
}
