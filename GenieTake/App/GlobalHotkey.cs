using System.ComponentModel;
using System.Runtime.InteropServices;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;

namespace GenieTake.App;

/// <summary>
/// One system-wide hotkey registered with the Mac: a Windows virtual key and modifier bits, turned
/// into the Mac's key code and modifier mask. Its action runs on the host's event thread.
/// </summary>
internal sealed class GlobalHotkey : IDisposable
{
    // The action of each registered hotkey, by the id the host gave it.
    private static readonly Dictionary<int, Action> Actions = new();
    private int _id;

    private GlobalHotkey(int id, string description)
    {
        _id = id;
        Description = description;
    }

    /// <summary>The chord as the user reads it.</summary>
    public string Description { get; }

    public static unsafe Result<GlobalHotkey> Register(uint modifiers, uint key, Action onPressed)
    {
        var description = new Hotkey((int)modifiers, (int)key).Text();
        if (MacKeyCodes.KeyCode((int)key) is not { } code)
            return Result<GlobalHotkey>.Fail(description + " has no key on the Mac");
        var id = Native.RegisterHotkey(code, MacKeyCodes.Modifiers((int)modifiers), &OnPressed);
        if (id == Native.HotkeyTakenStatus())
            return Result<GlobalHotkey>.Fail(description + " is already used by another app");
        if (id <= 0)
            return Result<GlobalHotkey>.Fail($"{description} could not be registered ({id})");
        lock (Actions) Actions[id] = onPressed;
        return Result<GlobalHotkey>.Success(new GlobalHotkey(id, description));
    }

    [UnmanagedCallersOnly]
    private static void OnPressed(int id)
    {
        Action? action;
        lock (Actions) Actions.TryGetValue(id, out action);
        action?.Invoke();
    }

    /// <summary>Unregisters the hotkey; a second call does nothing.</summary>
    public void Dispose()
    {
        var id = _id;
        if (id == 0) return;
        _id = 0;
        lock (Actions) Actions.Remove(id);
        var status = Native.UnregisterHotkey(id);
        if (status != 0) throw new Win32Exception(status, $"{Description}: unregister answered {status}");
    }
}
