/*
 * Runs both sides of a shared-screen markup session, plus freehand drawing on overlays. As host it
 * admits or denies guests, sends the roster and the session's outbox over `_markupConnection`,
 * starts the picture feed and tears everything down in `EndMarkup`. As guest it joins through the
 * relay, turns pointer input into `MarkupGuestSide` calls, flushes that side's outbox and resumes
 * the session after a close. Every join or resume stores a fresh object in `_guestAttempt`, and
 * posted callbacks or awaited results whose object no longer matches are dropped. Overlay strokes
 * live in a `DrawingState`, are mapped to frame coordinates and re-rendered, and drawings in the
 * app's folder are deleted when no overlay shows them.
 */
using System.Collections.ObjectModel;
using System.IO;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Moves `steps` places through the ink colours, backward when negative, skipping colours
    /// guests hold. The inner loop stops if it comes back to the colour it started that step from,
    /// so with every other colour taken a step lands where it began instead of looping forever.
    /// </summary>
    private InkColor StepPastGuests(InkColor from, int steps)
    {
        // The cast lets `??` fall back to an empty collection, so with no session nothing counts
        // as taken.
        var taken = (IReadOnlyCollection<InkColor>?)_markup?.GuestColors ?? [];
        var colour = from;
        for (var i = 0; i < Math.Abs(steps); i++)
        {
            var next = colour;
            do next = GenieTake.Core.ScreenInk.StepColor(next, Math.Sign(steps)); while (taken.Contains(next) && next != colour);
            colour = next;
        }

        return colour;
    }

    /// Passes the host's own ink on to the guests, while a session with a code is running.
    public void SendHostInk(IReadOnlyList<string> messages)
    {
        // Messages are dropped silently unless a live session has a code and an open connection.
        if (_markup is not { Ended: false, Code: not null } || _markupConnection is not { } connection)
            return;

        foreach (var message in messages)
            connection.Send(message);
    }

    private void SendRoster()
    {
        var roster = _markup?.Roster();
        // The roster text is compared with the last one sent, so an unchanged roster is not sent
        // again; `_markupRoster` is updated only when a send happens.
        if (roster is null || roster == _markupRoster || _markupConnection is null)
            return;

        _markupRoster = roster;
        _markupConnection.Send(roster);
    }

    private void AllowGuest(int id)
    {
        if (_markup is not { } markup)
            return;

        // The current screen pen is handed to the session before admission, so `Allow` sees the
        // host's pen as it is now.
        markup.HostPen = _screenInk.PenColor;
        if (!markup.Allow(id))
            return;

        // Order matters: answer the guest and refresh rows, send the new roster, then `CatchUp`
        // followed by a second `SendMarkup` so whatever the catch-up left in the outbox goes out
        // at once, then mirror host ink and start or update pictures.
        AnsweredGuest();
        SendRoster();
        markup.CatchUp(id);
        SendMarkup();
        HostInkMirrorChanged?.Invoke(true);
        PicturesForNewcomer();
    }

    private void DenyGuest(int id)
    {
        // Rows are refreshed only when the session reports the denial took effect; with no session
        // nothing happens.
        if (_markup?.Deny(id) == true)
            AnsweredGuest();
    }

    private void AnsweredGuest()
    {
        SendMarkup();
        RefreshMarkupGuests();
    }

    private void SendMarkup()
    {
        if (_markup is null || _markupConnection is null)
            return;

        foreach (var message in _markup.TakeOutbox())
            _markupConnection.Send(message);
    }

    private void EndMarkup(string status, IReadOnlyList<int>? guests = null)
    {
        var hadMarkup = _markup is not null;
        // Guest ids are captured before `_markup` is cleared. A caller may pass them; otherwise
        // the current guests are used, e.g. guests 3 and 7 give [3, 7], or an empty list with no
        // session.
        guests ??= _markup?.Guests.Select(g => g.Id).ToList() ?? [];

        // Pictures stop before the connection they were started on is disposed.
        StopMarkupPictures();
        _markupConnection?.Dispose();
        _markup = null;
        _markupConnection = null;
        _markupAttempt = null;
        _markupRoster = null;
        MarkupGuests.Clear();
        RefreshMarkupNotices();
        RefreshPenColors();
        Notify(nameof(MarkupRequest));
        SetMarkupStatus(status);
        NotifyMarkup();
        // The clearing events are raised only if a session existed, so ending twice does not
        // repeat them; the moments event lists the departing guest ids.
        if (hadMarkup)
        {
            GuestMarkupChanged?.Invoke([]);
            GuestOverlayChanged?.Invoke(GuestOverlay.Empty);
            GuestMomentsArrived?.Invoke(new GuestMoments([], [], guests));
            HostInkMirrorChanged?.Invoke(false);
        }

        // Runs last, after `_markupAttempt` is null, so a picker still open is cancelled and its
        // awaiting call sees a stale attempt.
        EndMarkupTarget();
    }

    /// Rebuilds the guest rows, those still waiting to be let in first.
    private void RefreshMarkupGuests()
    {
        MarkupGuests.Clear();
        // `OrderBy` on a bool puts false first, so waiting guests come before others; the sort is
        // stable, so each group keeps the session's order.
        foreach (var guest in (_markup?.Guests ?? []).OrderBy(g => g.State != GuestState.Waiting))
            MarkupGuests.Add(new MarkupGuestRow(guest, AllowGuest, DenyGuest, RemoveGuest, SetGuestCanDraw, ClearGuest));

        RefreshPenColors();
        Notify(nameof(BubbleMarkupBadge), nameof(MarkupRequest));
    }

    private void RefreshMarkupNotices()
    {
        var notices = _markup?.Notices ?? [];
        // With both lists empty there is nothing to change or notify. Otherwise the list is
        // replaced rather than edited, so the notification rebinds it.
        if (notices.Count == 0 && MarkupNotices.Count == 0)
            return;

        MarkupNotices = notices.Select(n => new MarkupNoticeRow(n, CloseMarkupNotice, ClearGuest)).ToList();
        Notify(nameof(MarkupNotices));
    }

    /// Marks the palette entries that a guest already holds.
    private void RefreshPenColors()
    {
        var taken = (IReadOnlyCollection<InkColor>?)_markup?.GuestColors ?? [];
        // A palette entry's position doubles as its `InkColor` value: entry i is marked in use
        // when `(InkColor)i` is held by a guest.
        foreach (var (choice, index) in PenColors.Select((c, i) => (c, i)))
            choice.InUse = taken.Contains((InkColor)index);
    }

    private void SetMarkupStatus(string status) => Set(ref _markupStatus, status, nameof(MarkupStatus));

    private void NotifyMarkup() =>
        Notify(nameof(CanStartMarkup), nameof(CanJoinMarkup), nameof(IsMarkupOn), nameof(MarkupCode), nameof(MarkupLink),
            nameof(BubbleMarkupBadge));

    public string MarkupJoinCode
    {
        get => _joinCode;
        set
        {
            // The code is stored trimmed and upper-cased, and `CanJoinMarkup` is re-raised only
            // when the stored value actually changed.
            if (Set(ref _joinCode, value.Trim().ToUpperInvariant(), nameof(MarkupJoinCode)))
                Notify(nameof(CanJoinMarkup));
        }
    }

    public string MarkupGuestName
    {
        get => _guestName;
        set
        {
            if (Set(ref _guestName, value, nameof(MarkupGuestName)))
                Notify(nameof(CanJoinMarkup));
        }
    }

    public bool CanJoinMarkup =>
        CanStartMarkup && _guestAttempt is null && JoinCode.IsValid(_joinCode) && _guestName.Trim().Length > 0;

    public string GuestStatus => _guest?.Status ?? "";

    public bool IsGuestJoining => _guest?.Stage is JoinStage.Connecting or JoinStage.Waiting;

    public bool IsGuestIn => _guest?.Stage == JoinStage.Joined;

    public bool IsGuestReconnecting => _guest?.Stage == JoinStage.Reconnecting;

    public bool ShowsGuestCancel => IsGuestJoining || IsGuestReconnecting;

    public bool ShowsJoinBox => !IsGuestIn && !IsGuestReconnecting;

    /// <summary>
    /// `IsGuestIn` is checked first, so `_guest` is not null when `CanDraw` is read.
    /// </summary>
    public bool CanGuestDraw => IsGuestIn && _guest!.CanDraw;

    /// An ended session stays on screen only while there is a last picture to show.
    public bool IsGuestEnded => _guest?.Stage == JoinStage.Ended && _guestPicture is not null;

    public bool IsGuestViewShown => IsGuestIn || IsGuestReconnecting || IsGuestEnded;

    public byte[]? GuestPicture => _guestPicture;

    /// <summary>
    /// Width over height of the host picture, e.g. (4, 3) gives 1.333; without a guest or an aspect
    /// it is 16:9.
    /// </summary>
    public double GuestAspect => _guest?.Aspect is { } aspect ? (double)aspect.Item1 / aspect.Item2 : 16.0 / 9.0;

    public double GuestHostPixel => _guest?.HostPixel ?? 1.0 / 1920.0;

    public GuestScene GuestScene => _guest?.Scene(_time.GetUtcNow()) ?? GuestScene.Empty;

    public ObservableCollection<GuestColourChoice> GuestColours { get; } = [];

    public int GuestToolIndex
    {
        get => _guestTool;
        // Clamped to 0..2, matching `GuestPress`: 1 asks for text, 2 waves, anything else draws.
        set => Set(ref _guestTool, Math.Clamp(value, 0, 2), nameof(GuestToolIndex));
    }

    public double GuestPenWidth
    {
        get => _guestPenWidth;
        // Clamped to 2..20 and then rounded, e.g. 7.6 becomes 8 and 25 becomes 20.
        set => Set(ref _guestPenWidth, Math.Round(Math.Clamp(value, 2d, 20d)), nameof(GuestPenWidth));
    }

    public bool GuestFade
    {
        get => _guestFade;
        set => Set(ref _guestFade, value, nameof(GuestFade));
    }

    public bool IsGuestFullScreen => _guestFullScreen;

    public async Task JoinMarkupAsync()
    {
        if (!CanJoinMarkup || MarkupRelay is not { } relay)
            return;

        // The attempt object and a fresh guest side are set before the await, and per-join state
        // is reset so nothing from a previous session leaks into this one.
        var attempt = _guestAttempt = new object();
        var guest = _guest = new MarkupGuestSide(_guestName);
        _guestPicture = null;
        _pictureUnacked = false;
        _guestDrawing = false;
        _shownColours = [];
        RefreshGuest();

        var result = await relay.JoinAsync(
            _joinCode,
            text => _post(() => { if (_guestAttempt == attempt) ReceiveGuest(text); }),
            jpeg => _post(() => { if (_guestAttempt == attempt) GuestPictureArrived(jpeg); }),
            code => _post(() => { if (_guestAttempt == attempt) GuestClosed(code); }),
            CancellationToken.None);

        // If a leave or a newer attempt replaced the token during the await, the connection just
        // opened is disposed and nothing else is touched.
        if (_guestAttempt != attempt)
        {
            result.Value?.Dispose();
            return;
        }

        if (!result.Ok)
        {
            // On failure the guest side records the error and the token is cleared, so
            // `CanJoinMarkup` can become true again.
            guest.Failed(result.Error, _time.GetUtcNow());
            _guestAttempt = null;
            RefreshGuest();
            return;
        }

        // The connection is stored before `SendGuest`, so anything the guest side already queued
        // can be flushed right away.
        _guestConnection = result.Value;
        guest.Connected();
        SendGuest();
        RefreshGuest();
    }

    public void LeaveMarkup()
    {
        _guest = null;
        _guestPicture = null;
        // Clearing the token here makes every pending callback and awaiting attempt fail its token
        // check.
        DropGuestConnection();
        RefreshGuest();
    }

    /// Tells the host the last picture is on screen, once per picture.
    public void GuestPictureShown()
    {
        if (!_pictureUnacked)
            return;

        // The flag is set on each arriving picture and cleared here, so repeated calls for the
        // same picture send one acknowledgement.
        _pictureUnacked = false;
        _guestConnection?.Send(MarkupGuestSide.PictureShown);
    }

    public void ToggleGuestFullScreen()
    {
        // Full screen can always be turned off, but only turned on while the guest view is shown.
        if (IsGuestViewShown || _guestFullScreen)
            Set(ref _guestFullScreen, !_guestFullScreen, nameof(IsGuestFullScreen));
    }

    /// Starts the chosen tool at a point; true when the text tool wants the text asked for.
    public bool GuestPress(double x, double y)
    {
        // Only a joined guest that may draw can press; otherwise nothing is sent.
        if (_guest is not { Stage: JoinStage.Joined, CanDraw: true } guest)
            return false;

        switch (_guestTool)
        {
            case 1:
                // Text needs input first: the caller asks for it and then calls `GuestType`, so
                // nothing is sent yet.
                return true;
            case 2:
                guest.Wave((float)x, (float)y, _time.GetUtcNow());
                break;
            default:
                guest.Down((float)x, (float)y, (float)_guestPenWidth, _guestFade);
                _guestDrawing = true;
                break;
        }

        SendGuest();
        Notify(nameof(GuestScene));
        return false;
    }

    public void GuestMove(double x, double y)
    {
        // Moves are forwarded even when not drawing, but the scene is only redrawn while a stroke
        // is in progress.
        _guest?.Move((float)x, (float)y);
        SendGuest();
        if (_guestDrawing)
            Notify(nameof(GuestScene));
    }

    public void GuestRelease()
    {
        // A release without a pen press, such as after a wave or a dropped connection, is ignored.
        if (!_guestDrawing)
            return;

        _guestDrawing = false;
        _guest?.Up(_time.GetUtcNow());
        SendGuest();
        Notify(nameof(GuestScene));
    }

    public void GuestLeftPicture()
    {
        _guest?.PointerLeft();
        SendGuest();
    }

    public void GuestType(double x, double y, string text)
    {
        _guest?.Text((float)x, (float)y, text);
        SendGuest();
        Notify(nameof(GuestScene));
    }

    public void ClearMyMarkup()
    {
        _guestDrawing = false;
        _guest?.ClearMine();
        SendGuest();
        Notify(nameof(GuestScene));
    }

    public void GuestTick()
    {
        if (_guest is null)
            return;

        // While reconnecting, a tick tries to resume instead of flushing.
        if (_guest.Stage == JoinStage.Reconnecting)
        {
            TryToComeBack(_guest);
            return;
        }

        _guest.Flush();
        SendGuest();
        var animating = _guest.Animating(_time.GetUtcNow());
        // The scene is redrawn while animating and once more on the tick animation stops, so the
        // last frame is shown; e.g. true, true, false redraws three times and then stops.
        if (animating || _guestAnimating)
            Notify(nameof(GuestScene));
        _guestAnimating = animating;
    }

    private void ReceiveGuest(string text)
    {
        // Callers are gated by the attempt token, which `LeaveMarkup` clears together with
        // `_guest`.
        if (_guest!.Receive(text, _time.GetUtcNow()))
            RefreshGuest();
    }

    private void GuestPictureArrived(byte[] jpeg)
    {
        // Pictures that arrive before the guest is admitted are dropped.
        if (!IsGuestIn)
            return;

        _guestPicture = jpeg;
        _pictureUnacked = true;
        Notify(nameof(GuestPicture));
    }

    private void GuestClosed(int code)
    {
        _guest!.Closed(code, _time.GetUtcNow());
        // The first resume try waits `GuestRetry` after the close; dropping the connection also
        // clears the token so `TryToComeBack` may start.
        _guestRetryAt = _time.GetUtcNow() + GuestRetry;
        DropGuestConnection();
        RefreshGuest();
    }

    private void TryToComeBack(MarkupGuestSide guest)
    {
        var now = _time.GetUtcNow();
        // Past the deadline the guest side gives up, and only the UI is refreshed.
        if (guest.GiveUpIfLate(now))
        {
            RefreshGuest();
            return;
        }

        // A resume starts only with no attempt in flight, the retry time reached, a relay present
        // and a session to resume; it runs without being awaited.
        if (_guestAttempt is null && now >= _guestRetryAt && MarkupRelay is { } relay && guest.ResumeSession is { } session)
            _ = ComeBackAsync(guest, relay, session);
    }

    private async Task ComeBackAsync(MarkupGuestSide guest, IMarkupRelay relay, string session)
    {
        // Uses the same token scheme as joining, so a leave during the await makes its result be
        // disposed.
        var attempt = _guestAttempt = new object();
        var result = await relay.ResumeAsync(
            session,
            text => _post(() => { if (_guestAttempt == attempt) ReceiveGuest(text); }),
            jpeg => _post(() => { if (_guestAttempt == attempt) GuestPictureArrived(jpeg); }),
            code => _post(() => { if (_guestAttempt == attempt) GuestClosed(code); }),
            CancellationToken.None);

        if (_guestAttempt != attempt)
        {
            result.Value?.Dispose();
            return;
        }

        if (!result.Ok)
        {
            // After a failed resume the next try is pushed `GuestRetry` later, and the cleared
            // token lets a later tick start it.
            guest.Failed(result.Error, _time.GetUtcNow());
            var retryAt = _time.GetUtcNow() + GuestRetry;
            _guestAttempt = null;
            _guestRetryAt = retryAt;
            return;
        }

        _guestConnection = result.Value;
        guest.Connected();
        SendGuest();
    }

    private void DropGuestConnection()
    {
        _guestConnection?.Dispose();
        _guestConnection = null;
        _guestAttempt = null;
        _guestDrawing = false;
        // Losing the connection also leaves full screen.
        if (_guestFullScreen)
            Set(ref _guestFullScreen, false, nameof(IsGuestFullScreen));
    }

    private void SendGuest()
    {
        if (_guest is null || _guestConnection is null)
            return;

        foreach (var message in _guest.TakeOutbox())
            _guestConnection.Send(message);
    }

    private void RefreshGuest()
    {
        // Colours are offered only while joined. Choice rows are rebuilt only when the sequence
        // differs, so an unchanged palette keeps its existing rows.
        IReadOnlyList<PaletteColour> colours = _guest is { Stage: JoinStage.Joined } ? _guest.Colours : [];
        if (!colours.SequenceEqual(_shownColours))
        {
            _shownColours = colours;
            GuestColours.Clear();
            foreach (var colour in colours)
                GuestColours.Add(new GuestColourChoice(colour, ChooseGuestColour));
        }

        Notify(nameof(GuestStatus), nameof(IsGuestJoining), nameof(IsGuestIn), nameof(IsGuestReconnecting), nameof(ShowsJoinBox),
            nameof(ShowsGuestCancel), nameof(CanGuestDraw), nameof(IsGuestEnded), nameof(IsGuestViewShown), nameof(CanJoinMarkup),
            nameof(CanStartMarkup), nameof(GuestPicture), nameof(GuestAspect), nameof(GuestScene));
    }

    private void ChooseGuestColour(int index)
    {
        // Nothing is sent unless the guest side accepts the index.
        if (_guest?.ChooseColour(index) == true)
            SendGuest();
    }

    /// Where the pictures of the shared screen come from, or null where the host has none.
    public IMarkupPictures? MarkupPictures { get; init; }

    /// Starts the picture feed with the first guest let in, and shows every newcomer the current picture.
    private void PicturesForNewcomer()
    {
        // The feed starts once, with the first admitted guest, on the host connection and the
        // chosen target. If it cannot start, the whole session ends with the error as status.
        if (_markupPictures is null && MarkupPictures is { } pictures && _markupConnection is { } connection)
        {
            var started = pictures.Start(connection, _markupTarget);
            if (!started.Ok)
            {
                EndMarkup("Could not start Markup: " + started.Error);
                return;
            }

            _markupPictures = started.Value;
        }

        // Called on every admission, so each newcomer is given the current picture.
        _markupPictures?.Admitted();
    }

    private void StopMarkupPictures()
    {
        _markupPictures?.Dispose();
        _markupPictures = null;
    }

    public event Action<CaptureCandidate?>? MarkupTargetChanged;

    /// Asks what to share; false when the choice was cancelled or the hosting attempt is no longer current.
    private async Task<(bool, CaptureCandidate?)> PickMarkupTargetAsync(object attempt)
    {
        // Without screen capture the caller carries on with no target.
        if (ScreenCapture is not { } capture)
            return (true, null);

        var targets = capture.ListTargets();
        var picker = _markupPicker = new CapturePickerViewModel(
            targets, _preferences?.MarkupTarget?.Valid(), "Choose what to share", "Share", false);
        capture.ShowPicker(picker);
        var chosen = await picker.Chosen;
        // `_markupPicker` is cleared only if it still refers to this picker, since
        // `EndMarkupTarget` may already have taken it.
        if (ReferenceEquals(_markupPicker, picker))
            _markupPicker = null;

        if (chosen is null || _markupAttempt != attempt)
            return (false, null);

        // The target is remembered only when finding the saved target among the listed targets
        // yields this same choice; otherwise null is saved. Preferences are written only when the
        // value changes.
        var remembered = ScreenTargets.Find(chosen.Target, targets) == chosen ? chosen.Target : null;
        if (_preferences is not null && _preferences.MarkupTarget != remembered)
            SavePreferences(_preferences with { MarkupTarget = remembered });

        _markupTarget = chosen;
        MarkupTargetChanged?.Invoke(chosen);
        return (true, chosen);
    }

    private void EndMarkupTarget()
    {
        var picker = _markupPicker;
        _markupPicker = null;
        picker?.Cancel();
        if (_markupTarget is null)
            return;

        _markupTarget = null;
        MarkupTargetChanged?.Invoke(null);
    }

    public bool IsDrawingOverlay => _drawing is not null;

    public int DrawColorIndex
    {
        get => (int)_drawColor;
        set
        {
            // Values that are not defined colours, and setting the same colour, are ignored.
            if (Enum.IsDefined((InkColor)value) && value != (int)_drawColor)
            {
                _drawColor = (InkColor)value;
                Notify(nameof(DrawColorIndex), nameof(DrawColorArgb));
            }
        }
    }

    public uint DrawColorArgb => GenieTake.Core.ScreenInk.Argb(_drawColor);

    public double DrawPenWidth
    {
        get => _drawPenWidth;
        set
        {
            // Non-finite input keeps the old width; otherwise the value is rounded and clamped to
            // 2..20, e.g. 2.4 gives 2 and 35 gives 20.
            var width = double.IsFinite(value) ? (int)Math.Clamp(Math.Round(value), 2d, 20d) : _drawPenWidth;
            _drawPenWidth = width;
            Notify(nameof(DrawPenWidth));
        }
    }

    /// <summary>
    /// With no drawing the lifted comparison is false.
    /// </summary>
    public bool CanUndoOverlayStroke => _drawing?.Strokes.Count > 0;

    /// Picks up the selected overlay's strokes where they are still those of its current image.
    public void StartOverlayDrawing()
    {
        var selected = SelectedOverlayModel;
        // Saved strokes are reused only when the overlay still has the image they were drawn for;
        // a new image starts from an empty state.
        _drawing = selected is not null && _drawings.TryGetValue(selected.Id, out var kept) && kept.Path == selected.ImagePath
            ? kept
            : new DrawingState();
        NotifyDrawing();
    }

    public void StopOverlayDrawing()
    {
        _drawing = null;
        NotifyDrawing();
    }

    public Task AddOverlayStrokeAsync(IReadOnlyList<(double, double)> points, double previewWidth, double previewHeight)
    {
        var drawing = _drawing;
        // `!(x > 0)` also rejects NaN sizes; a stroke with no points is ignored.
        if (drawing is null || points.Count == 0 || !(previewWidth > 0) || !(previewHeight > 0))
            return Task.CompletedTask;

        if (PhotoImaging is null)
        {
            ShowError("Could not draw: there is no image encoder.");
            return Task.CompletedTask;
        }

        Follow(drawing);
        // Points are mapped from the preview size to frame coordinates, so a stroke lands the same
        // whatever size the preview has.
        drawing.Strokes.Add(new DrawStroke(
            _drawColor,
            _drawPenWidth,
            [.. points.Select(p => OverlayDrawing.ToFrame(p.Item1, p.Item2, previewWidth, previewHeight))]));
        return RenderDrawingAsync(drawing);
    }

    public Task EraseOverlayStrokesAsync(IReadOnlyList<(double, double)> points, double previewWidth, double previewHeight)
    {
        var drawing = _drawing;
        if (drawing is null || !(previewWidth > 0) || !(previewHeight > 0))
            return Task.CompletedTask;

        var at = points.Select(p => OverlayDrawing.ToFrame(p.Item1, p.Item2, previewWidth, previewHeight)).ToList();
        Follow(drawing);
        // Any stroke within `EraserRadius` of any eraser point is removed; when none are removed,
        // nothing is rendered.
        if (drawing.Strokes.RemoveAll(s => OverlayDrawing.Touches(s, at, EraserRadius)) == 0)
            return Task.CompletedTask;

        return RenderDrawingAsync(drawing);
    }

    public Task UndoOverlayStrokeAsync()
    {
        if (_drawing is not { Strokes.Count: > 0 } drawing)
            return Task.CompletedTask;

        Follow(drawing);
        drawing.Strokes.RemoveAt(drawing.Strokes.Count - 1);
        return RenderDrawingAsync(drawing);
    }

    public Task ClearOverlayDrawingAsync()
    {
        if (_drawing is not { Strokes.Count: > 0 } drawing)
            return Task.CompletedTask;

        drawing.Strokes.Clear();
        return RenderDrawingAsync(drawing);
    }

    private string DrawingsFolder => Path.GetFullPath(Path.Combine(_preferencesFolder, DrawingsFolderName));

    private bool IsOwnDrawing(string? path) =>
        path is not null
        && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), DrawingsFolder, StringComparison.OrdinalIgnoreCase);

    /// Deletes a drawing this app wrote, unless an overlay still shows it.
    private void DeleteDrawingFile(string? path)
    {
        // A file is kept while any overlay still shows the same full path.
        if (!IsOwnDrawing(path)
            || _engine.Overlays.Any(o => o.ImagePath is not null
                && string.Equals(Path.GetFullPath(o.ImagePath), Path.GetFullPath(path!), StringComparison.OrdinalIgnoreCase)))
            return;

        try
        {
            File.Delete(path!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError("Could not delete the old drawing \"" + Path.GetFileName(path) + "\": " + e.Message);
        }
    }

    private void ForgetDrawing(Overlay removed)
    {
        if (_drawings.Remove(removed.Id, out var state))
        {
            // The state is marked forgotten and emptied, so anything still holding that object
            // sees no strokes.
            state.Forgotten = true;
            state.Strokes.Clear();
        }

        DeleteDrawingFile(removed.ImagePath);
        // If the removed overlay is being drawn on, drawing carries on with a fresh, empty state.
        if (_drawing?.Id == removed.Id)
        {
            _drawing = new DrawingState();
            NotifyDrawing();
        }
    }
}
