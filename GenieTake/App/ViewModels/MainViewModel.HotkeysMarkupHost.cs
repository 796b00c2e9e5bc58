using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;
using GenieTake.Core.Markup;
using Result = GenieTake.Core.Result;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Takes Tracks, Segments and Links from target but merges Footage. Target footage is kept if
    /// it still exists now (the current copy wins) or was not in source. Current footage is added
    /// if neither target nor source had it. For example, source {A,B}, target {A,C} and current
    /// {B,C,D} give {C,D}: A and B were in source but are gone now or not wanted.
    /// </summary>
    private static Project Restore(Project current, Project target, Project source)
    {
        // A null Footage array counts as empty, and duplicate Ids in current would make
        // ToDictionary throw.
        var now = (current.Footage ?? []).ToDictionary(f => f.Id);
        var was = (source.Footage ?? []).Select(f => f.Id).ToHashSet();
        var wanted = (target.Footage ?? []).Select(f => f.Id).ToHashSet();
        var footage = new List<Footage>();
        footage.AddRange((target.Footage ?? []).Where(f => now.ContainsKey(f.Id) || !was.Contains(f.Id)).Select(f => now.GetValueOrDefault(f.Id) ?? f));
        footage.AddRange((current.Footage ?? []).Where(f => !wanted.Contains(f.Id) && !was.Contains(f.Id)));
        return current with
        {
            Footage = footage.ToArray(),
            Tracks = target.Tracks,
            Segments = target.Segments,
            Links = target.Links
        };
    }

    /// <summary>
    /// Creates the undo and redo stacks for a project on first use. The stacks are reference
    /// objects, so pushes made through the returned tuple persist in _editHistory.
    /// </summary>
    private (Stack<EditStep> Undo, Stack<EditStep> Redo) EditHistory(string projectId)
    {
        if (!_editHistory.TryGetValue(projectId, out var history))
            _editHistory[projectId] = history = (new(), new());
        return history;
    }

    /// <summary>
    /// The fit view is EditLength stretched by EditEndRoom but never shorter than 10 seconds, so a
    /// very short edit still shows a 10 s window.
    /// </summary>
    private TimeSpan EditFitLength => TimeSpan.FromTicks(Math.Max(TimeSpan.FromSeconds(10).Ticks, (long)(EditLength.Ticks * EditEndRoom)));

    public (TimeSpan Start, TimeSpan Length) EditTimelineShown
    {
        get
        {
            // A stored zoom applies only to the project it was set on. With no zoom, or after
            // another project opens, the whole edit is shown from zero.
            if (_editZoom is not (var id, { } length, { } start) || id != _openEditProjectId)
                return (TimeSpan.Zero, EditFitLength);
            // The edit may have shrunk since zooming, so the stored length is capped at the
            // current fit length before the start is clamped.
            length = length < EditFitLength ? length : EditFitLength;
            return (ClampEditStart(start, length), length);
        }
    }

    public double EditTimeToX(TimeSpan at, double width)
    {
        var (start, length) = EditTimelineShown;
        // The result is a pixel offset that can fall below 0 or above width for times outside the
        // view. For example, start 10 s, length 20 s and width 400 put 15 s at x = 100.
        return (at - start).TotalSeconds / length.TotalSeconds * width;
    }

    /// <summary>
    /// A zero or negative width returns zero instead of dividing by it.
    /// </summary>
    public TimeSpan EditXToTime(double x, double width) => width > 0 ? ClampToEditLength(EditTimeUnder(x, width)) : TimeSpan.Zero;

    public void ZoomEditTimeline(double factor, double x, double width)
    {
        if (width <= 0 || factor <= 0)
            return;
        // The anchor is the time under the pointer before zooming, and the new start keeps it
        // under the same x. Shown 0–20 s, width 400, x 100 and factor 2 give anchor 5 s, length 10
        // s and start 5 − 10 × 0.25 = 2.5 s, so 5 s stays at x 100.
        var anchor = EditTimeUnder(x, width);
        // The deepest zoom shows ten frames. The shallowest is the fit length.
        var min = TimeSpan.FromSeconds(10d / EditFramesPerSecond);
        var length = TimeSpan.FromSeconds(Math.Clamp(EditTimelineShown.Length.TotalSeconds / factor, min.TotalSeconds, EditFitLength.TotalSeconds));
        SetEditZoom(length, anchor - length * (x / width));
    }

    public void ScrollEditTimeline(double dx, double width)
    {
        if (width <= 0)
            return;
        var (start, length) = EditTimelineShown;
        // dx is in pixels, converted to time at the current scale, so a drag of width pixels moves
        // by one full view length.
        SetEditZoom(length, start + length * (dx / width));
    }

    public void FitEditTimeline()
    {
        // A null zoom means fit, which is what EditTimelineShown returns when no zoom is stored.
        _editZoom = null;
        Notify(nameof(EditTimelineShown));
    }

    private void ShowEditTime(TimeSpan at)
    {
        var (start, length) = EditTimelineShown;
        // Scrolls only when the time is off screen, leaving it a tenth of the view in from the
        // left edge or from the right edge.
        if (at < start)
            SetEditZoom(length, at - length / 10);
        else if (at > start + length)
            SetEditZoom(length, at - length * 0.9);
    }

    /// <summary>
    /// Divides by width without a check, so callers must reject a zero width first, as EditXToTime,
    /// ZoomEditTimeline and ScrollEditTimeline do.
    /// </summary>
    private TimeSpan EditTimeUnder(double x, double width)
    {
        var (start, length) = EditTimelineShown;
        return start + length * (x / width);
    }

    private void SetEditZoom(TimeSpan length, TimeSpan start)
    {
        // The open project's id is stored with the zoom so that EditTimelineShown can ignore it
        // once another project opens.
        _editZoom = (_openEditProjectId, length, ClampEditStart(start, length));
        Notify(nameof(EditTimelineShown));
    }

    private TimeSpan ClampEditStart(TimeSpan start, TimeSpan length)
    {
        // The latest allowed start leaves length / EditEndRoom of room after EditLength. If that
        // is negative, because the view is longer than the room allows, the start falls back to
        // zero, as any negative start does.
        var max = EditLength - length / EditEndRoom;
        return start > max ? max < TimeSpan.Zero ? TimeSpan.Zero : max : start < TimeSpan.Zero ? TimeSpan.Zero : start;
    }

    public bool StandInBorder
    {
        get => _standInBorder;
        set
        {
            // Set returns false when the value did not change, so an unchanged value neither saves
            // preferences nor notifies.
            if (!Set(ref _standInBorder, value, nameof(StandInBorder))) return;
            // Preferences are saved only after they have been loaded, and a missing _preferences
            // leaves only the in-memory flag changed.
            if (_preferences is not null) SavePreferences(_preferences with { StandInBorder = value });
            GhostUpdated();
        }
    }

    public bool ShowStandInBorder => _standInBorder && Indicator == IndicatorKind.StandIn;

    public bool ShowMeDuringStandIn
    {
        get => _showMeDuringStandIn;
        set
        {
            if (!Set(ref _showMeDuringStandIn, value, nameof(ShowMeDuringStandIn))) return;
            if (_preferences is not null) SavePreferences(_preferences with { ShowMeDuringStandIn = value });
            GhostUpdated();
        }
    }

    public bool ShowLiveOverClip => _showMeDuringStandIn && _clipsPanelOpen &&
                                    Indicator == IndicatorKind.StandIn && _liveStatus == LiveSourceStatus.Running;

    public bool ClipsPanelOpen
    {
        get => _clipsPanelOpen;
        set { if (Set(ref _clipsPanelOpen, value, nameof(ClipsPanelOpen))) GhostUpdated(); }
    }

    /// <summary>The selected Clip's first frame, shown faintly over the Output Feed preview while the Clips
    /// panel is open in the stand-in flow. Only the host sees it; meeting apps do not receive it.</summary>
    public ReadOnlyMemory<byte>? GhostFrame => _clipsPanelOpen && Indicator == IndicatorKind.StandIn ? _engine.SelectedClipFirstFrame : null;
    /// <summary>
    /// The live-over-Clip text takes priority over the Clip-start text, and with neither shown
    /// there is no caption.
    /// </summary>
    public string? GhostCaption => ShowLiveOverClip ? "You, faint, over the Clip. Only you see this."
        : GhostFrame is null ? null : "\"" + _engine.SelectedClip?.Name + "\" starts here. Only you see this.";
    public string PreviewAccessibleName => ShowLiveOverClip ? "Output Feed preview with your live camera faint over the Clip, which meeting apps do not receive"
        : GhostFrame is null ? "Output Feed preview: exactly what meeting apps receive"
        : "Output Feed preview with the first frame of the Clip \"" + _engine.SelectedClip?.Name + "\" over it, which meeting apps do not receive";

    /// <summary>
    /// Raises change notices for the ghost and border properties together, because each is computed
    /// from the same flags.
    /// </summary>
    private void GhostUpdated() => Notify(nameof(GhostFrame), nameof(ShowLiveOverClip), nameof(GhostCaption),
        nameof(PreviewAccessibleName), nameof(ShowStandInBorder));

    /// <summary>One per command, in order, for the Settings › Hotkeys tile.</summary>
    public ObservableCollection<HotkeyRow> Hotkeys { get; }

    /// <summary>What the user has set.</summary>
    public HotkeySettings CurrentHotkeys => _hotkeys;

    /// <summary>Raised when the user changes a hotkey.</summary>
    public event Action<HotkeySettings>? HotkeysChanged;

    /// <summary>Raised when a hotkey starts and stops being recorded.</summary>
    public event Action? HotkeyCaptureStarted;
    public event Action? HotkeyCaptureEnded;
    public bool IsCapturingHotkey => _capturing is not null;

    public static string HotkeyTitle(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordScreen => "Record screen",
        HotkeyAction.FadingDraw => "Fading draw (hold)",
        HotkeyAction.ClickWave => "Click wave",
        HotkeyAction.WriteText => "Write text",
        HotkeyAction.Fade => "Fading on or off",
        HotkeyAction.ColorWheel => "Colour (with the wheel)",
        HotkeyAction.SizeWheel => "Size (with the wheel)",
        HotkeyAction.ClearScreenInk => "Clear the ink",
        HotkeyAction.UndoScreenInk => "Undo the last stroke",
        HotkeyAction.ScreenInkColor => "Next ink colour",
        HotkeyAction.ScreenInkWidth => "Next pen width",
        HotkeyAction.ScreenInkStraightLine => "Straight lines on or off",
        HotkeyAction.CaptureText => "Copy text from the screen",
        HotkeyAction.Snapshot => "Take a Snapshot",
        HotkeyAction.StopMarkup => "Stop sharing (Markup)",
        HotkeyAction.NextText => "Next text",
        >= HotkeyAction.Preset1 and < HotkeyAction.Preset1 + 4 =>
            "Pet action " + ((int)action - (int)HotkeyAction.Preset1 + 1),
        >= HotkeyAction.Text1 and < HotkeyAction.Text1 + 10 =>
            "Text " + ((int)action - (int)HotkeyAction.Text1 + 1),
        _ => action.ToString(),
    };

    /// <summary>The first row of each section gets its header.</summary>
    private static string? HotkeyHeader(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordScreen => "Recording",
        HotkeyAction.Draw => "Presenting",
        HotkeyAction.NextText => "Texts",
        HotkeyAction.Switch => "Fixed",
        _ => null,
    };

    /// <summary>
    /// Indexes Hotkeys by the action's numeric value, so the collection must hold one row per
    /// action in enum order.
    /// </summary>
    private HotkeyRow Row(HotkeyAction action) => Hotkeys[(int)action];

    private void InitializeHotkeys()
    {
        // Without preferences, default settings are used, and both pass through Valid() before
        // anything reads them.
        _hotkeys = (_preferences?.Hotkeys ?? new()).Valid();
        RefreshHotkeyRows();
    }

    /// <summary>Change one action's hotkey to this one, when it is a valid combination and nothing
    /// else has it.</summary>
    public Result SetHotkey(HotkeyAction action, Hotkey hotkey)
    {
        // Fixed actions are refused before any validation, and their row status is left untouched.
        if (HotkeySettings.IsFixed(action)) return Result.Fail(HotkeyTitle(action) + " cannot be changed.");
        // An invalid combination gives its reason, a valid one held by another action names that
        // action, and otherwise there is no error.
        var error = HotkeySettings.IsValidFor(action, hotkey)
            ? _hotkeys.ConflictWith(action, hotkey) is { } other
                ? GenieTake.App.ViewModels.HotkeyText.Text(hotkey) + " is used by " + HotkeyTitle(other) + "."
                : null
            : InvalidHotkeyReason(action, hotkey);
        // A success clears any earlier message on the row.
        Row(action).Status = error ?? "";
        if (error is not null) return Result.Fail(error);
        // Setting the hotkey an action already has does nothing further: no save, no event and no
        // registration popup.
        if (hotkey != _hotkeys.Get(action))
        {
            // Remembers a non-empty choice so that its registration result can raise a popup error
            // in SetHotkeyStatus. Clearing a hotkey never does this.
            _justChosen = hotkey.IsNone() ? null : action;
            ChangeHotkeys(_hotkeys.With(action, hotkey));
        }
        return Result.Success;
    }

    public void ClearHotkey(HotkeyAction action) => SetHotkey(action, Hotkey.None);

    public void ResetHotkey(HotkeyAction action) => SetHotkey(action, HotkeySettings.Default(action));

    public void ResetAllHotkeys()
    {
        // Only editable rows lose their messages, and the fresh default settings go through the
        // same save, refresh and event path as a single change.
        foreach (var row in Hotkeys.Where(r => r.IsEditable)) row.Status = "";
        ChangeHotkeys(new());
    }

    /// <summary>What registration said about one action's hotkey.</summary>
    public void SetHotkeyStatus(HotkeyAction action, GenieTake.Core.Result<string> registered)
    {
        // A "taken" failure is recognised only by the text "already taken" in the registration
        // error.
        var taken = !registered.Ok && registered.Error.Contains("already taken", StringComparison.Ordinal);
        Row(action).Status = registered.Ok ? "" : taken ? "Taken by another app" : registered.Error;
        // Only the action the user just chose gets a popup, and only once, because _justChosen is
        // cleared here.
        if (action == _justChosen)
        {
            _justChosen = null;
            if (taken)
                ShowError(_takenError = GenieTake.App.ViewModels.HotkeyText.Text(_hotkeys.Get(action)) + " is already used by another app " +
                    "(Windows does not say which). Choose another combination for " + HotkeyTitle(action) + ".");
            else if (_takenError is not null && ErrorMessage == _takenError) DismissError();
        }
        // The screen-recording hotkey also feeds the recording status. Its test-mode failure is
        // turned into a success labelled "off in test mode".
        if (action != HotkeyAction.RecordScreen) return;
        SetScreenRecordingHotkey(!registered.Ok && registered.Error == "Off in test mode"
            ? GenieTake.Core.Result<string>.Success(GenieTake.App.ViewModels.HotkeyText.Text(_hotkeys.Get(action)) + " (off in test mode)")
            : registered);
    }

    /// <summary>Start recording the next combination for this action.</summary>
    public void BeginHotkeyCapture(HotkeyAction action)
    {
        if (HotkeySettings.IsFixed(action)) return;
        // wasCapturing is true when no capture was running, so moving capture from one row to
        // another does not raise HotkeyCaptureStarted again.
        var wasCapturing = _capturing is null;
        if (_capturing is { } current) Row(current).IsCapturing = false;
        _capturing = action;
        Row(action).IsCapturing = true;
        // The refresh shows "Press keys…" on the row now capturing and restores the previous row's
        // combination.
        RefreshHotkeyRows();
        Notify(nameof(IsCapturingHotkey));
        if (wasCapturing) HotkeyCaptureStarted?.Invoke();
    }

    public void EndHotkeyCapture()
    {
        if (_capturing is not { } action) return;
        _capturing = null;
        Row(action).IsCapturing = false;
        RefreshHotkeyRows();
        Notify(nameof(IsCapturingHotkey));
        HotkeyCaptureEnded?.Invoke();
    }

    /// <summary>A key pressed while capturing: Escape leaves the hotkey as it was, Delete or
    /// Backspace clears it.</summary>
    public bool HotkeyCaptureKeyDown(int virtualKey, int modifiers)
    {
        if (_capturing is not { } action) return false;
        // Returning false lets the caller handle Tab itself.
        if (virtualKey is 0x09) return false;                              // Tab: the rows' own focus move
        if (virtualKey == VkEscape) { EndHotkeyCapture(); return true; }
        if (virtualKey is 0x08 or VkDelete) { ClearHotkey(action); EndHotkeyCapture(); return true; }
        // A modifier pressed alone is swallowed while the main key is still awaited.
        if (ModifierOf(virtualKey) != 0) return true;                      // waiting for the main key
        // Actions that take only modifiers are recorded on key-up, so a main key here only shows
        // why it cannot be used.
        if (HotkeySettings.IsModifiersOnly(action)) { Row(action).Status = ModifiersOnlyReason(action); return true; }
        var chosen = new Hotkey(modifiers, virtualKey);
        // An invalid or clashing combination keeps capture open with the reason on the row.
        if (SetHotkey(action, chosen).Ok) EndHotkeyCapture();
        return true;
    }

    /// <summary>One modifier released while capturing a modifiers-only hotkey: the hotkey is that
    /// modifier together with the modifiers still down.</summary>
    public bool HotkeyCaptureKeyUp(int virtualKey, int modifiersStillDown)
    {
        // Key-up matters only while capturing a modifiers-only action, and otherwise the caller
        // handles the key.
        if (_capturing is not { } action || !HotkeySettings.IsModifiersOnly(action)) return false;
        var modifier = ModifierOf(virtualKey);
        if (modifier == 0) return true;
        // The released modifier joins those still held. Releasing Shift (4) while Ctrl (2) is down
        // gives 6, with key 0.
        var chosen = new Hotkey(modifiersStillDown | modifier, 0);
        if (!HotkeySettings.IsValidFor(action, chosen))
        {
            Row(action).Status = ModifiersOnlyReason(action);
            return true;
        }
        // The combination was validated just above, and capture ends whether or not SetHotkey
        // reports a clash.
        SetHotkey(action, chosen);
        EndHotkeyCapture();
        return true;
    }

    /// <summary>The modifier bit a virtual key is, or 0.</summary>
    private static int ModifierOf(int virtualKey) => virtualKey switch
    {
        0x10 or 0xA0 or 0xA1 => 4, // Shift
        0x11 or 0xA2 or 0xA3 => 2, // Ctrl
        0x12 or 0xA4 or 0xA5 => 1, // Alt
        0x5B when PlatformText.Mac => 8,
        _ => 0,
    };

    /// <summary>The reason the modifiers-only hotkeys cannot be used as they are.</summary>
    private static string ModifiersOnlyReason(HotkeyAction action) =>
        HotkeySettings.IsWheel(action) ? PlatformText.WheelReason(PlatformText.Mac) : PlatformText.HoldReason(PlatformText.Mac);

    /// <summary>Why a combination cannot be used for this action.</summary>
    private static string InvalidHotkeyReason(HotkeyAction action, Hotkey hotkey) =>
        HotkeySettings.IsModifiersOnly(action) ? ModifiersOnlyReason(action)
        : hotkey.IsWindowsKey() && !PlatformText.Mac
            ? GenieTake.App.ViewModels.HotkeyText.Text(hotkey) + " belongs to Windows: choose another combination."
        : !new Hotkey(3, hotkey.Key).IsValidPress() // Ctrl+Alt
            ? "Use a letter, a digit or F1–F24."
        : PlatformText.PressReason(PlatformText.Mac, action == HotkeyAction.WriteText);

    /// <summary>
    /// Order matters: the new settings are stored before saving and refreshing, and listeners are
    /// told last, so they see rows that already match.
    /// </summary>
    private void ChangeHotkeys(HotkeySettings changed)
    {
        _hotkeys = changed;
        if (_preferences is not null) SavePreferences(_preferences with { Hotkeys = changed });
        RefreshHotkeyRows();
        HotkeysChanged?.Invoke(changed);
    }

    private void RefreshHotkeyRows()
    {
        foreach (var row in Hotkeys)
        {
            var hotkey = _hotkeys.Get(row.Action);
            // A capturing row shows the prompt instead of its combination, and an empty hotkey
            // shows "Off".
            row.ComboText = row.IsCapturing ? "Press keys…" : hotkey.IsNone() ? "Off" : GenieTake.App.ViewModels.HotkeyText.Text(hotkey);
        }
        // The recording status text is overwritten here only when recording has no hotkey.
        // Otherwise it comes from SetHotkeyStatus.
        if (_hotkeys.Get(HotkeyAction.RecordScreen).IsNone()) ScreenRecordingHotkeyText = "No hotkey: set one in Settings › Hotkeys";
        NotifyPresentHotkeys();
    }

    /// <summary>The relay that carries a Markup Session to the guests.</summary>
    public IMarkupRelay? MarkupRelay { get; init; }

    /// <summary>The guests' strokes, whenever they change.</summary>
    public event Action<IReadOnlyList<GuestStroke>>? GuestMarkupChanged;
    /// <summary>What the guests are pointing at.</summary>
    public event Action<GuestOverlay>? GuestOverlayChanged;
    public event Action<GuestMoments>? GuestMomentsArrived;
    public event Action<bool>? HostInkMirrorChanged;

    /// <summary>One row per guest seat.</summary>
    public ObservableCollection<MarkupGuestRow> MarkupGuests { get; }

    public IReadOnlyList<MarkupNoticeRow> MarkupNotices { get; private set; } = [];

    /// <summary>The colours the host's pen can be drawn in.</summary>
    public List<PenColorChoice> PenColors { get; } = Enum.GetNames<InkColor>().Select(n => new PenColorChoice(n)).ToList();

    /// <summary>
    /// Starting needs a relay and no attempt already running, and it is refused while this app is
    /// joined to another session as a guest.
    /// </summary>
    public bool CanStartMarkup =>
        MarkupRelay is not null && _markupAttempt is null && _guest?.Stage is null or JoinStage.Left;

    public bool IsMarkupOn => _markup is not null;

    /// <summary>The code the guest types to join. Empty until the relay makes one.</summary>
    public string MarkupCode => _markup?.Code ?? "";

    /// <summary>The host's shareable address for the invite.</summary>
    public string MarkupLink => _markup?.Link ?? "";

    public string MarkupStatus => _markupStatus;

    public async Task StartMarkupAsync()
    {
        if (!CanStartMarkup || MarkupRelay is not { } relay) return;

        // Each start makes a new token. Stopping or restarting replaces it, so stale awaits and
        // relay callbacks below see a different value and do nothing.
        var attempt = _markupAttempt = new object();
        NotifyMarkup();
        (bool Picked, CaptureCandidate Target) picked;
        try
        {
            // A failure while picking ends Markup with its message, but only if this attempt is
            // still the current one.
            picked = await PickMarkupTargetAsync(attempt);
        }
        catch (Exception e)
        {
            if (_markupAttempt == attempt) EndMarkup("Could not start Markup: " + e.Message);
            return;
        }

        if (_markupAttempt != attempt) return;
        // A cancelled pick ends the attempt with an empty status, so no error is shown.
        if (!picked.Picked) { EndMarkup(""); return; }
        SetMarkupStatus("Connecting to the relay…");
        // Both relay callbacks are passed through _post and re-check the token, so text or a close
        // arriving after a stop is ignored.
        var hosted = await relay.HostAsync(
            text => _post(() => { if (_markupAttempt == attempt) ReceiveMarkup(text); }),
            reason => _post(() => { if (_markupAttempt == attempt) EndMarkup("The Markup Session ended: " + reason); }),
            CancellationToken.None);
        // The token is checked again after the relay answers, because StopMarkup may have run
        // while it was connecting.
        if (_markupAttempt != attempt)
        {
            hosted.Value?.Dispose(); // stopped while the relay was answering: there is a session, but no one to own it
            return;
        }
        if (!hosted.Ok) { EndMarkup("Could not start Markup: " + hosted.Error); return; }

        _markupConnection = hosted.Value;
        // Creates the session here if no relay text has already created it in ReceiveMarkup.
        MarkupNow();
        NotifyMarkup();
    }

    public void StopMarkup()
    {
        if (_markupAttempt is null) return;
        // Guest ids are collected before Stop, so EndMarkup still receives them afterwards.
        var ids = _markup?.Guests.Select(g => g.Id).ToList();
        _markup?.Stop();
        // Sends the stopped state to the guests before the host's side is torn down.
        SendMarkup();
        EndMarkup("", ids);
    }

    /// <summary>The first guest waiting for an answer, if any.</summary>
    public MarkupGuestRow? MarkupRequest => MarkupGuests.FirstOrDefault(r => r.IsWaiting);

    public void NewMarkupCode()
    {
        _markup?.NewCode();
        SendMarkup();
    }

    public void ExpireMarkupRequests()
    {
        // Expire reports whether anything changed, and a missing session counts as no change.
        if (_markup?.Expire(_time.GetUtcNow()) != true) return;
        AnsweredGuest();
        RefreshMarkupNotices();
    }

    public void ClearAllMarkup()
    {
        if (_markup?.ClearAll() is true) ManagedGuest(_markup);
    }

    private void SetGuestCanDraw(int id, bool on) { if (_markup?.SetCanDraw(id, on) is true) ManagedGuest(_markup); }

    /// <summary>Clears one guest's own ink and picture.</summary>
    private void ClearGuest(int id) { if (_markup?.Clear(id) is true) ManagedGuest(_markup); }
    private void CloseMarkupNotice(int id) { if (_markup?.CloseNotice(id) is true) RefreshMarkupNotices(); }

    /// <summary>
    /// Sends the host's change first, then applies the full set of seat, side, overlay, urged and
    /// notice updates locally.
    /// </summary>
    private void ManagedGuest(MarkupSession markup)
    {
        SendMarkup();
        Apply(markup, MarkupChange.Seats | MarkupChange.Side | MarkupChange.Overlay | MarkupChange.Urged | MarkupChange.Notices);
    }

    /// <summary>Removes a guest from the session.</summary>
    private void RemoveGuest(int id) { if (_markup?.Remove(id, _time.GetUtcNow()) is true) { SendMarkup(); Apply(_markup, MarkupChange.Seats | MarkupChange.Side | MarkupChange.Overlay | MarkupChange.Urged | MarkupChange.Notices); } }

    /// <summary>
    /// Ensures a session exists, applies the change flags returned by Receive, then sends whatever
    /// state that produced.
    /// </summary>
    private void ReceiveMarkup(string text)
    {
        var markup = MarkupNow();
        Apply(markup, markup.Receive(text, _time.GetUtcNow()));
        SendMarkup();
    }

    private void Apply(MarkupSession markup, MarkupChange change)
    {
        if (change.HasFlag(MarkupChange.StartedHost))
        {
            SetMarkupStatus("Guests can join with the link or the code.");
            Notify(nameof(MarkupCode), nameof(MarkupLink));
            HostInkMirrorChanged?.Invoke(true);
        }
        // A new code drops the cached roster before the Seats step below calls SendRoster.
        if (change.HasFlag(MarkupChange.NewCode)) _markupRoster = null;
        if (change.HasFlag(MarkupChange.Seats))
        {
            RefreshMarkupGuests();
            SendRoster();
        }
        // After a new code, the returning guest is caught up and sent the state, and then the
        // host's ink mirror and pictures follow for the newcomer.
        if (change.HasFlag(MarkupChange.NewCode))
        {
            markup.CatchUp(markup.ReturnedGuest);
            SendMarkup();
        }
        if (change.HasFlag(MarkupChange.Notices)) RefreshMarkupNotices();
        if (change.HasFlag(MarkupChange.NewCode))
        {
            HostInkMirrorChanged?.Invoke(true);
            PicturesForNewcomer();
        }
        if (change.HasFlag(MarkupChange.Side)) GuestMarkupChanged?.Invoke(markup.Markup());
        if (change.HasFlag(MarkupChange.Overlay)) GuestOverlayChanged?.Invoke(markup.Overlay());
        if (change.HasFlag(MarkupChange.Urged)) GuestMomentsArrived?.Invoke(markup.TakeMoments());
    }

    /// <summary>
    /// Creates the session lazily with the host's current pen colour and caches its roster at the
    /// same moment.
    /// </summary>
    private MarkupSession MarkupNow()
    {
        if (_markup is null)
        {
            _markup = new MarkupSession(_screenInk.PenColor);
            _markupRoster = _markup.Roster();
        }
        return _markup;
    }

    /// <summary>
    /// Without a session there is no one to tell. Otherwise the new pen colour is stored and the
    /// roster is sent again.
    /// </summary>
    private void MarkupPenChanged()
    {
        if (_markup is null) return;
        _markup.HostPen = _screenInk.PenColor;
        SendRoster();
    }
}
