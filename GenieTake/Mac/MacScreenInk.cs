using System.Linq;
using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Microsoft.UI.Dispatching;

namespace GenieTake.Mac;

/// <summary>
/// The macOS ink drawing layer: one surface on every display (see MacInkSurface), plus the single
/// process-wide state they share. Ink mode, and who draws, is one state whatever the surface count; the
/// pure ScreenInkState/ScreenInkPlan decides which surface each command reaches.
/// </summary>
internal sealed class MacScreenInk
{
    // Waiting past the frame the panels just left the screen in before a Snapshot grab, so the capture never
    // shows our own windows.
    private static readonly TimeSpan GrabDelay = TimeSpan.FromMilliseconds(150);

    private readonly MainViewModel _vm;
    private readonly DispatcherQueue _ui;
    private readonly List<MacInkSurface> _surfaces = [];
    private readonly DispatcherQueueTimer _holdPoll;

    private ScreenInkState _state = ScreenInkState.Off;
    /// <summary>
    /// Held by reference, not index, because Reconcile removes and re-sorts surfaces. Command
    /// rebuilds the plan's index from it each time.
    /// </summary>
    private MacInkSurface? _whiteboard;
    private ScreenInkMode _reported = ScreenInkMode.Off;
    private bool _open;
    private bool _closed;
    private bool _held;
    private bool _holdPaused;
    private int _holdModifiers;
    /// <summary>
    /// The latest guest state is kept so a surface that becomes home later can be handed all of it
    /// at once (see Hand).
    /// </summary>
    private IReadOnlyList<GenieTake.Core.Markup.GuestStroke> _guestMarkup = [];
    private GenieTake.Core.Markup.GuestOverlay _guestOverlay = GenieTake.Core.Markup.GuestOverlay.Empty;
    private bool _mirroring;
    private GenieTake.Core.InkRect? _target;
    private bool _targetHidden;
    private MacWindowFollower? _follower;
    // Which pick the surfaces are showing, remembered so its end can be reported with the right kind.
    private ScreenChoiceKind _choosingKind;

    public MacScreenInk(MainViewModel vm, DispatcherQueue ui)
    {
        _vm = vm;
        _ui = ui;
        vm.PropertyChanged += OnViewModelChanged;
        vm.HotkeysChanged += settings =>
        {
            _holdModifiers = settings.Get(HotkeyAction.FadingDraw).Modifiers;
            UpdateHoldPoll();
            foreach (var surface in _surfaces)
                surface.SetWheels(settings);
        };
        // While a new hotkey is being recorded, pressing its modifiers must not start a fading
        // draw.
        vm.HotkeyCaptureStarted += () => _holdPaused = true;
        vm.HotkeyCaptureEnded += () => _holdPaused = false;
        vm.GuestMarkupChanged += markup =>
        {
            _guestMarkup = markup;
            // Ready only opens the surfaces when there is something to show. Once they are open,
            // an empty list still goes through so it clears the old marks.
            if (Ready(markup.Count > 0))
                Home()?.ShowGuestMarkup(markup);
        };
        vm.GuestOverlayChanged += overlay =>
        {
            _guestOverlay = overlay;
            if (Ready(overlay.Texts.Count > 0 || overlay.Pointers.Count > 0))
                Home()?.ShowGuestOverlay(overlay);
        };
        vm.GuestMomentsArrived += moments =>
        {
            if (Ready(moments.Waves.Count > 0 || moments.Faded.Count > 0))
                Home()?.AddGuestMoments(moments);
        };
        vm.HostInkMirrorChanged += on =>
        {
            _mirroring = on;
            if (Ready(on))
                Home()?.MirrorHostInk(on);
        };
        vm.MarkupTargetChanged += OnMarkupTargetChanged;
        MacWindowPanel.ScreensChanged += () =>
        {
            // Display changes are ignored before the surfaces first open and after Close.
            if (_open && !_closed) Reconcile();
        };
        _holdModifiers = vm.CurrentHotkeys.Get(HotkeyAction.FadingDraw).Modifiers;
        _holdPoll = ui.CreateTimer();
        // 16 ms is about one frame at 60 Hz.
        _holdPoll.Interval = TimeSpan.FromMilliseconds(16);
        _holdPoll.Tick += (_, _) => PollHold();
        UpdateHoldPoll();
    }

    // Polling runs only while a valid hold hotkey is set and the panels are available at all.
    private void UpdateHoldPoll()
    {
        // The hold is modifiers only, so the key part is 0.
        if (!_closed && new GenieTake.Core.Hotkey(_holdModifiers, 0).IsValidHold() && MacWindowPanel.Available)
        {
            _holdPoll.Start();
            return;
        }
        _holdPoll.Stop();
        // Surfaces still marked holding would keep drawing after the poll stops, so they are
        // released here.
        if (!_held) return;
        _held = false;
        foreach (var surface in _surfaces) surface.SetHolding(false);
    }

    /// <summary>The user made a screen choice on one of the surfaces.</summary>
    public event Action<ScreenChoice>? Chosen;

    /// <summary>The pick ended without a choice, or could not start at all.</summary>
    public event Action<ScreenChoiceKind>? ChoosingCancelled;

    public bool Choosing => !_closed && _state.Selecting;

    /// <summary>
    /// A command off the toolbar: to the process's one mode (through the ScreenInk plan, so every surface agrees on which
    /// ink owns it). A command with no surfaces yet opens them first; a failed open reports itself rather than
    /// leaving the toggles out of step.
    /// </summary>
    public void Command(ScreenInkCommand command)
    {
        if (_closed || !Ready(true))
        {
            // A pick that can't open reports itself cancelled.
            if (command is ScreenInkCommand.CaptureText or ScreenInkCommand.Snapshot or ScreenInkCommand.ChoosePart)
                ChoosingCancelled?.Invoke(KindOf(command));
            return;
        }
        Reconcile(); // a display that just appeared gets its surface before the cursor is looked up
        var (cursorX, cursorY) = MacWindowPanel.Pointer();
        // -1 when the cursor is over no surface.
        var under = _surfaces.FindIndex(s => s.Display.Contains(cursorX, cursorY));
        var updated = _state with { Whiteboard = _whiteboard is null ? -1 : _surfaces.IndexOf(_whiteboard) };
        var plan = ScreenInkPlan.For(updated, command, _surfaces.Count, under,
            _surfaces.FindIndex(s => s.IsTyping));

        // A pick that this command ends is reported cancelled once the surfaces have their commands.
        var closed = _state.Selecting && plan.Next is not { Selecting: true };
        // The plan's indices refer to the list as it is now. A surface's Command can raise events
        // (a failure drops every surface) that change _surfaces while the sends run, so the sends
        // go through this snapshot.
        var wasOpen = _surfaces.ToList();
        // The kind is set only when a pick starts, so a later command during the pick does not
        // relabel it.
        if (!_state.Selecting && plan.Next.Selecting) _choosingKind = KindOf(command);
        _state = plan.Next;
        // -1 or an index past the snapshot means no whiteboard.
        _whiteboard = plan.Next.Whiteboard is var w && w >= 0 && w < wasOpen.Count ? wasOpen[w] : null;
        foreach (var (surfaceIndex, surfaceCommand) in plan.Sends)
            wasOpen[surfaceIndex].Command(surfaceCommand);
        // Raised after the sends, so the surfaces have already left the pick when listeners hear
        // of it.
        if (closed) ChoosingCancelled?.Invoke(_choosingKind);
    }

    private static ScreenChoiceKind KindOf(ScreenInkCommand command) => command switch
    {
        ScreenInkCommand.Snapshot => ScreenChoiceKind.Snapshot,
        ScreenInkCommand.ChoosePart => ScreenChoiceKind.Part,
        _ => ScreenChoiceKind.Text,
    };

    /// <summary>The pick's screen capture finished; the surfaces may draw again.</summary>
    public void GrabDone()
    {
        // Copied first, since a surface's GrabDone may raise events that change the list.
        foreach (var surface in _surfaces.ToList())
            surface.GrabDone();
    }

    /// <summary>The drawing windows' numbers — exempt together from every capture and reading.</summary>
    public uint[] WindowNumbers() => _surfaces.Select(s => s.WindowNumber).Where(n => n != 0).ToArray();

    /// <summary>Puts a note up at a point on the screen.</summary>
    public void ShowNote(double x, double y, string text)
    {
        if (_closed || !Ready(true))
            return;

        Reconcile();
        // A point on no display still shows, on the first surface; with no surfaces the note is
        // dropped.
        var surface = _surfaces.Find(s => s.Display.Contains(x, y)) ?? _surfaces.FirstOrDefault();
        surface?.ShowNote(x, y, text);
    }

    public void Close()
    {
        _closed = true;
        _holdPoll.Stop();
        _follower?.Dispose();
        _follower = null;
        DropSurfaces();
    }

    private bool Ready(bool needed)
    {
        // Opening happens only when something is needed and Close has not run; otherwise this just
        // reports whether the surfaces are open.
        if (_open || !needed || _closed)
            return _open;

        try
        {
            if (!MacWindowPanel.Available)
                throw new InvalidOperationException("macOS has no display to draw on.");
            _open = true;
            Reconcile(opening: true);
            return true;
        }
        catch (Exception ex)
        {
            // Also resets _open and the state, so the next command tries a fresh open, and reports
            // any pick as cancelled.
            DropSurfaces();
            App.App.Log($"Could not open Screen Ink: {ex}");
            _vm.ShowError("Could not draw on the screen: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Keeps the surfaces matching the display list: a surface for every display, moved or re-sized where a
    /// display changed, closed where one is gone. Called when drawing starts, when the OS reports the display
    /// list changed, and when a drawing command aims at a cursor the surfaces haven't caught up with.
    /// </summary>
    private void Reconcile(bool opening = false)
    {
        if (!_open)
            return;

        var displays = MacWindowPanel.Displays();
        if (displays.Count == 0)
        {
            if (opening) throw new InvalidOperationException("No display could be found to draw on.");
            return;
        }

        // Walks backwards so RemoveAt does not skip the next surface.
        for (var index = _surfaces.Count - 1; index >= 0; index--)
        {
            var surface = _surfaces[index];
            var display = displays.FirstOrDefault(d => d.Id == surface.Display.Id);
            // A display that is no longer listed comes back as the default, whose zero width marks
            // it gone.
            if (display.Frame.Width > 0)
            {
                surface.MoveTo(display);
            }
            else
            {
                _surfaces.RemoveAt(index);
                if (ReferenceEquals(surface, _whiteboard)) _whiteboard = null;
                surface.Dispose();
                App.App.Log($"Screen Ink: display {surface.Display.Id} went away; its surface closed.");
            }
        }

        foreach (var display in displays.Where(d => !_surfaces.Exists(s => s.Display.Id == d.Id)))
        {
            MacInkSurface surface;
            try
            {
                surface = new MacInkSurface(display, _vm.ScreenInk, _ui);
            }
            catch (Exception ex) when (!opening)
            {
                // A display that couldn't be set up now is retried on the next pass.
                App.App.Log($"Screen Ink: no surface for display {display.Id}: {ex}");
                continue;
            }

            surface.ModeChanged += _ => OnModeChanged();
            surface.Wheeled += (wheel, steps, typing) => _vm.StepScreenInk(wheel, steps, typing);
            surface.SelectionEnded += choice => OnSelectionEnded(surface, choice);
            surface.Failed += OnFailed;
            surface.HostInkChanged += messages => _vm.SendHostInk(messages);
            surface.SetWheels(_vm.CurrentHotkeys);
            // A surface added mid-drawing is toggled into drawing to match the others.
            if (_state.Mode == ScreenInkMode.Drawing) surface.Command(ScreenInkCommand.Draw);
            _surfaces.Add(surface);
            if (IsHome(display))
            {
                // A new surface that is home gets the target placement and the guest's current
                // marks straight away.
                Place(surface);
                Hand(surface);
            }
        }

        // Ordered by frame X, then Y, so the order follows screen position rather than the order
        // displays appeared.
        _surfaces.Sort((a, b) => (a.Display.Frame.X, a.Display.Frame.Y).CompareTo((b.Display.Frame.X, b.Display.Frame.Y)));
    }

    private void DropSurfaces()
    {
        // Read before the state resets, so a pick cut short is still reported.
        var selecting = _state.Selecting;
        foreach (var surface in _surfaces)
            surface.Dispose();
        _surfaces.Clear();
        _whiteboard = null;
        _state = ScreenInkState.Off;
        _open = false;
        if (selecting) ChoosingCancelled?.Invoke(_choosingKind);
    }

    private void OnModeChanged()
    {
        var combined = ScreenInk.Combined(_surfaces.Select(s => s.Mode));
        // Only a change in the combined mode reaches the view model.
        if (combined == _reported)
            return;
        _reported = combined;
        _vm.SetScreenInkMode(combined);
    }

    private void OnSelectionEnded(MacInkSurface from, ScreenChoice? choice)
    {
        if (!_state.Selecting)
            return;

        // Cleared before the other surfaces are cancelled. Their own SelectionEnded then returns
        // at the check above, so only the first surface's choice counts.
        _state = _state with { Selecting = false };
        foreach (var surface in _surfaces.Where(s => !ReferenceEquals(s, from)).ToList())
            surface.Command(ScreenInkCommand.CancelCapture);

        if (choice is null)
        {
            ChoosingCancelled?.Invoke(_choosingKind);
            return;
        }

        // The callback's thread is not pinned down, so the choice goes back through the UI queue.
        // Close may run during the wait, hence the check.
        Task.Delay(GrabDelay).ContinueWith(_ => _ui.TryEnqueue(() =>
        {
            if (!_closed) Chosen?.Invoke(choice);
        }), TaskScheduler.Default);
    }

    private void OnFailed(string reason)
    {
        // Once the surfaces are dropped, failures from other surfaces report nothing more.
        if (!_open)
            return;

        DropSurfaces();
        // Kept in step so the next combined mode is compared against Off.
        _reported = ScreenInkMode.Off;
        _vm.SetScreenInkMode(ScreenInkMode.Off);
        _vm.ShowError("Screen Ink stopped: " + reason);
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to the ink settings reaches every surface alike.
        if (e.PropertyName == nameof(MainViewModel.ScreenInk))
            foreach (var surface in _surfaces) surface.Apply(_vm.ScreenInk);
    }

    /// <summary>
    /// Watches the hold-to-draw modifiers: while they're held (and no hotkey capture is running) every surface
    /// is told so. Polled from the modifier flags.
    /// </summary>
    private void PollHold()
    {
        try
        {
            var hold = new Hotkey(_holdModifiers, 0);
            var held = !_holdPaused && !_closed && hold.IsValidHold() && Hotkey.IsHeld(hold, MacWindowPanel.Modifiers());
            if (held == _held)
                return;
            _held = held;
            // A hold can be the first use, so it may open the surfaces.
            if (held && Ready(true))
                Reconcile(); // a hold may be the first use, so every display gets its surface
            foreach (var surface in _surfaces)
                surface.SetHolding(held);
        }
        catch (Exception ex)
        {
            // Stopped so a failing read is not logged every 16 ms.
            _holdPoll.Stop();
            App.App.Log($"Screen Ink: the fading-draw hold stopped: {ex}");
        }
    }

    /// <summary>
    /// Follows the guest's markup target: a display stays where it is, a window is followed as it moves, and
    /// the marks go to the surface that shows it.
    /// </summary>
    private void OnMarkupTargetChanged(CaptureCandidate? target)
    {
        _follower?.Dispose();
        _follower = null;
        if (target is null)
        {
            FollowTarget(null, false);
            return;
        }
        if (target.Target.IsDisplay)
        {
            var display = MacWindowPanel.Displays().FirstOrDefault(d => d.Id == (uint)target.Handle);
            // A display no longer listed falls back to the rect the target was captured at.
            FollowTarget(display.Frame.Width > 0 ? display.Frame : new InkRect(
                (float)target.Target.X, (float)target.Target.Y,
                (float)target.Target.Width, (float)target.Target.Height), false);
            return;
        }

        // Declared first so the callback can compare itself with the current _follower.
        MacWindowFollower? follower = null;
        follower = new MacWindowFollower((uint)target.Handle,
            (rect, hidden) => _ui.TryEnqueue(() =>
            {
                // A follower a target change has retired says nothing any longer.
                if (ReferenceEquals(_follower, follower)) FollowTarget(rect, hidden);
            }));
        _follower = follower;
    }

    private void FollowTarget(InkRect? onScreen, bool hidden)
    {
        if (_closed) return;
        // The old home is taken before the target changes, so a move between displays can be
        // detected.
        var previous = Home();
        _target = onScreen;
        _targetHidden = hidden;
        // The target is kept while closed-off surfaces are not open, so the first open places the
        // marks correctly.
        if (!_open) return;

        Reconcile();
        var host = Home();
        if (previous is not null && !ReferenceEquals(previous, host))
        {
            // The marks travel with their target, off the surface they stop matching.
            previous.ShowGuestMarkup([]);
            previous.ShowGuestOverlay(GenieTake.Core.Markup.GuestOverlay.Empty);
            previous.MirrorHostInk(false);
        }
        if (host is null) return;
        Place(host);
        // Only a new home needs the guest state; the old one already has it.
        if (!ReferenceEquals(host, previous)) Hand(host);
    }

    /// <summary>The surface the guest's marks belong on right now.</summary>
    private MacInkSurface? Home() => _surfaces.Find(s => IsHome(s.Display));

    // The guest's marks belong on the display that holds the target, or on the main display when there is none.
    private bool IsHome(MacDisplay display) => _target is not { } target
        ? display.Contains(0, 0)
        : GenieTake.Core.Markup.SharedWindow.MonitorOf(target, [display.Frame]) == 0;

    // The one place the marks put on a surface are computed (see PlaceGuestTarget).
    private void Place(MacInkSurface surface) => surface.PlaceGuestTarget(
        _targetHidden ? null : GenieTake.Core.Markup.SharedWindow.OnSurface(
            _target ?? surface.Display.Frame, false, [], surface.Display.Frame));

    private void Hand(MacInkSurface surface)
    {
        if (_guestMarkup.Count > 0) surface.ShowGuestMarkup(_guestMarkup);
        if (_guestOverlay.Texts.Count > 0 || _guestOverlay.Pointers.Count > 0)
            surface.ShowGuestOverlay(_guestOverlay);
        if (_mirroring) surface.MirrorHostInk(true);
    }
}
