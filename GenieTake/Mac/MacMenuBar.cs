using System.Runtime.InteropServices;

using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>The menu bar item and submenu, so the app is reachable from the moment it is running
/// rather than only once a session adds the tray icon.</summary>
internal sealed partial class MacMenuBar
{
    /// <summary>The command ids, which travel as the items' tags.</summary>
    public const int CommandOpen = 1, CommandSwitch = 2, CommandQuit = 3, CommandStopInk = 4;

    public const int CommandRestartToUpdate = 5;

    /// <summary>The live instance's handler for each command, static for the method the action points
    /// to.</summary>
    private static Action<int>? _command;

    public event Action<int>? Command;

    public MacMenuBar()
    {
        // The static field keeps only the newest instance's handler; a second MacMenuBar takes the
        // commands from the first.
        _command = choice =>
        {
            Command?.Invoke(choice);
        };
    }

    /// <summary>
    /// While updating, Switch is shown disabled and there is no draw or update item.
    /// </summary>
    public void Update(string tooltip) =>
        Show(IndicatorKind.Updating, tooltip, "Switch to Stand-In", false, null, null);

    public void Update(MainViewModel vm)
    {
        string? draw = vm.ScreenInkMode switch
        {
            ScreenInkMode.Drawing => vm.DrawButtonText,
            ScreenInkMode.Whiteboard => vm.WhiteboardButtonText,
            _ => null,
        };

        Show(vm.Indicator, vm.TrayTooltip, vm.SwitchButtonText, vm.CanSwitch, draw, vm.UpdateTrayText);
    }

    public void Remove()
    {
        try
        {
            Native.RemoveMenuBar();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // A native library that predates the menu bar.
        }
    }

    /// <remarks>An <c>UnmanagedCallersOnly</c> must not throw: a command that raised would unwind
    /// into AppKit.</remarks>
    [UnmanagedCallersOnly]
    private static void OnCommand(int command)
    {
        try
        {
            // Null until a MacMenuBar is built; a command arriving before that is ignored.
            _command?.Invoke(command);
        }
        catch (Exception e)
        {
            // Logged and swallowed so the exception stops here.
            GenieTake.App.App.Log($"Menu bar command {command} failed: {e}");
        }
    }
}
