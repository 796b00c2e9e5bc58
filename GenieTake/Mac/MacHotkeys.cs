using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Engine;

namespace GenieTake.Mac;

/// <summary>
/// The Mac's system-wide hotkeys. The markup, ink, fade and text hotkeys go through the shared
/// <see cref="HotkeyService"/>; the switch and pet hotkeys are registered as <see cref="GlobalHotkey"/>s,
/// whose presses are posted to the UI thread.
///
/// TEST MODE registers no switch or pet hotkey.
/// </summary>
internal sealed class MacHotkeys
{
    private readonly bool _testMode;
    private readonly Action<string> _log;
    private readonly Action<Action> _post;
    private HotkeyService? _service;
    private GlobalHotkey? _switch;
    private readonly List<GlobalHotkey> _pets = new();
    private MacTextPaster? _paster;
    private MainViewModel? _vm;
    private bool _closed;

    public MacHotkeys(bool testMode, Action<string> log, Action<Action> post)
    {
        _testMode = testMode;
        _log = log;
        _post = post;
    }

    /// <summary>Hooks the hotkeys up to the view model and registers them; the switch hotkey and the pet
    /// hotkeys are each registered only once.</summary>
    public void Start(MainViewModel vm, Action<ScreenInkCommand> ink)
    {
        _vm = vm;
        // A Start after Close keeps the view model but registers nothing.
        if (_closed) return;

        // Handlers read _vm when pressed, so a later Start with another view model redirects them,
        // although the service keeps its first handlers.
        Dictionary<HotkeyAction, Action> handlers = new()
        {
            [HotkeyAction.RecordScreen] = () => _post(() => _ = _vm?.StartOrStopScreenRecordingAsync()),
            [HotkeyAction.Draw] = () => _post(() => ink(ScreenInkCommand.Draw)),
            [HotkeyAction.ClearScreenInk] = () => _post(() => ink(ScreenInkCommand.ClearStrokes)),
            [HotkeyAction.UndoScreenInk] = () => _post(() => ink(ScreenInkCommand.UndoStroke)),
            [HotkeyAction.ScreenInkColor] = () => _post(() => ink(ScreenInkCommand.CycleColor)),
            [HotkeyAction.ScreenInkWidth] = () => _post(() => ink(ScreenInkCommand.CycleWidth)),
            [HotkeyAction.ScreenInkStraightLine] = () => _post(() => ink(ScreenInkCommand.ToggleStraightLine)),
            [HotkeyAction.Fade] = () => _post(() => _vm?.ToggleFade()),
            [HotkeyAction.Whiteboard] = () => _post(() => _vm?.ToggleWhiteboard()),
            [HotkeyAction.ClickWave] = () => _post(() => _vm?.ShowClickWave()),
            [HotkeyAction.WriteText] = () => _post(() => ink(ScreenInkCommand.WriteText)),
            [HotkeyAction.CaptureText] = () => _post(() => _vm?.GrabText()),
            [HotkeyAction.Snapshot] = () => _post(() => _vm?.TakeSnapshot()),
            [HotkeyAction.NextText] = () => PasteText(0),
            [HotkeyAction.StopMarkup] = () => _post(() => _vm?.StopMarkup()),
        };
        // Text1 to Text10 are taken as consecutive enum values.
        for (int number = 1; number <= 10; number++)
        {
            // The loop variable is copied so each handler keeps its own number.
            int captured = number;
            handlers[HotkeyAction.Text1 + (number - 1)] = () => PasteText(captured);
        }

        _service ??= new HotkeyService(handlers, _testMode,
            (action, registered) => _vm?.SetHotkeyStatus(action, registered), _log);
        vm.HotkeysChanged += _service.Apply;
        vm.HotkeyCaptureStarted += _service.Suspend;
        vm.HotkeyCaptureEnded += _service.Resume;
        _service.Start(vm.CurrentHotkeys);

        // The shared service still starts in test mode; only the switch and pet hotkeys are
        // skipped.
        if (_testMode)
        {
            vm.SetHotkey(Result<string>.Fail("off in test mode"));
            return;
        }

        // The switch hotkey is registered once; a later Start reports the one already held.
        if (_switch is null)
        {
            Result<GlobalHotkey> registered = Register(HotkeyAction.Switch, () => _post(() => _vm?.Switch()));
            if (registered.Ok) _switch = registered.Value;
            vm.SetHotkey(registered.Ok ? Result<string>.Success(registered.Value.Description) : Result<string>.Fail(registered.Error));
        }
        else vm.SetHotkey(Result<string>.Success(_switch.Description));

        List<string> unavailable = new();
        // Pet numbers 1 to 4 map onto Preset1 onward, and a later Start only tries the numbers
        // past those already held.
        for (int number = _pets.Count + 1; number <= 4; number++)
        {
            int captured = number;
            Result<GlobalHotkey> registered = Register(HotkeyAction.Preset1 + (number - 1), () => _post(() => _vm?.CommandPetByNumber(captured)));
            if (registered.Ok) _pets.Add(registered.Value);
            else
            {
                _log("Pet hotkey not available: " + registered.Error);
                // The message lists the default chord that failed.
                unavailable.Add(HotkeyText.Text(HotkeySettings.Default(HotkeyAction.Preset1 + (number - 1))));
            }
        }
        if (unavailable.Count > 0)
            vm.ShowError("Pet hotkeys " + string.Join(", ", unavailable) +
                         " could not be set up: another app may use them.");
    }

    /// <summary>Registers the action's default chord.</summary>
    private static Result<GlobalHotkey> Register(HotkeyAction action, Action onPressed)
    {
        Hotkey hotkey = HotkeySettings.Default(action);
        return GlobalHotkey.Register((uint)hotkey.Modifiers, (uint)hotkey.Key, onPressed);
    }

    /// <summary>On the UI thread, pastes the numbered text - or, for zero, the next one.</summary>
    private void PasteText(int number)
    {
        // All paste work runs on the UI thread, and the closed check there drops presses that were
        // queued before Close or Dispose.
        _post(() =>
        {
            MainViewModel? vm = _vm;
            if (vm is null || _closed) return;
            // next is filled only by TakeNextText, so a numbered paste never reports a text as not
            // pasted.
            int next = 0;
            string? text = number == 0 ? vm.TakeNextText(out next) : vm.TakeText(number);
            if (text is null) return;
            // The paster is made on the first paste, and its errors are shown on the UI thread.
            _paster ??= new MacTextPaster(_log, error => _post(() => _vm?.ShowError(error)));
            _paster.Paste(text, next == 0 ? null : () => _post(() => _vm?.NextTextNotPasted(next)));
        });
    }

    /// <summary>Stops further pastes and closes the screen-markup hotkey.</summary>
    public void Close()
    {
        _closed = true;
        // Only the screen-markup hotkey is closed here; the rest stay registered until Dispose.
        _service?.Close(HotkeyAction.RecordScreen);
    }

    /// <summary>Unregisters all the hotkeys.</summary>
    public void Dispose()
    {
        _closed = true;
        _service?.Dispose();
        _switch?.Dispose();
        foreach (GlobalHotkey listener in _pets) listener.Dispose();
        _pets.Clear();
    }
}
