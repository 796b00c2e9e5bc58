using System.ComponentModel;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Engine;

namespace GenieTake.App;

/// <summary>
/// Registers the hotkeys with macOS, keeps them in step with the
/// settings, and releases them on the way out.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    private readonly IReadOnlyDictionary<HotkeyAction, Action> _handlers;
    private readonly bool _testMode;
    private readonly Action<HotkeyAction, Result<string>> _report;
    private readonly Action<string> _log;
    private readonly Dictionary<HotkeyAction, (Hotkey Hotkey, GlobalHotkey Registration)>
        _registered = new();
    private HotkeySettings _settings = new(null);
    private bool _suspended; // a Settings recorder is capturing a combination
    private bool _closed;

    public HotkeyService(
        IReadOnlyDictionary<HotkeyAction, Action> handlers, bool testMode,
        Action<HotkeyAction, Result<string>> report, Action<string> log)
    {
        _handlers = handlers;
        _testMode = testMode;
        _report = report;
        _log = log;
    }

    /// <summary>
    /// Brings the registrations in step with the settings: a hotkey that
    /// changed is released and registered again, and the outcome of each
    /// one is reported.
    /// </summary>
    public void Apply(HotkeySettings settings)
    {
        // Stored even when closed or suspended, so Resume registers from the latest settings.
        _settings = settings;
        if (_closed) return;
        // Every changed hotkey is released before any is registered, so a combination moved from
        // one action to another is already free when the second loop registers it.
        foreach (var action in _handlers.Keys)
            if (_registered.TryGetValue(action, out var current)
                && current.Hotkey != settings.Get(action))
                Release(action);

        foreach (var (action, handler) in _handlers)
        {
            var hotkey = settings.Get(action);
            if (_registered.TryGetValue(action, out var current))
            {
                // An unchanged registration is kept and reported again rather than registered a
                // second time.
                _report(action, Result<string>.Success(current.Registration.Description));
                continue;
            }
            // An action with no hotkey, or any action while suspended, gets no report at all.
            if (hotkey.IsNone() || _suspended) continue;
            if (_testMode) { _report(action, Result<string>.Fail("Off in test mode")); continue; }

            var reg = GlobalHotkey.Register((uint)hotkey.Modifiers, (uint)hotkey.Key, handler);
            // On failure the action stays out of _registered, so the next Apply tries it again.
            if (reg.Ok)
                _registered[action] = (hotkey, reg.Value);
            else
                _log($"Hotkey for {MainViewModel.HotkeyTitle(action)} not available: {reg.Error}");
            _report(action, reg.Ok ? Result<string>.Success(reg.Value.Description)
                                   : Result<string>.Fail(reg.Error!));
        }
    }

    /// <summary>Releases the hotkeys while a Settings recorder is capturing.</summary>
    public void Suspend()
    {
        _suspended = true;
        // ToList copies the keys because Release removes from the dictionary being walked.
        foreach (var action in _registered.Keys.ToList()) Release(action);
    }

    /// <summary>Re-registers them when the recorder finishes.</summary>
    public void Resume() => Start(_settings);

    /// <summary>Registers the hotkeys at Start.</summary>
    public void Start(HotkeySettings settings)
    {
        _suspended = false;
        Apply(settings);
    }

    /// <summary>
    /// Releases the given hotkey and stops reacting to later settings.
    /// </summary>
    public void Close(HotkeyAction first)
    {
        // With _closed set, later Apply calls only store the settings and register nothing.
        _closed = true;
        Release(first);
    }

    /// <summary>
    /// Releases whatever is still registered and stops reacting to later
    /// settings.
    /// </summary>
    public void Dispose()
    {
        _closed = true;
        foreach (var action in _registered.Keys.ToList()) Release(action);
    }

    /// <summary>Releases one hotkey, logging a failure to unregister it.</summary>
    private void Release(HotkeyAction action)
    {
        // Releasing an action that is not registered does nothing, so repeated releases are
        // allowed.
        if (!_registered.Remove(action, out var registration)) return;
        // The entry is already removed, so a failed unregister is logged once and never retried.
        try { registration.Registration.Dispose(); }
        catch (Win32Exception e)
        {
            _log($"Hotkey {registration.Registration.Description} " +
                $"did not unregister: {e.Message}");
        }
    }
}
