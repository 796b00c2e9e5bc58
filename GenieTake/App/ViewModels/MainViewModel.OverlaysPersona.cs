using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using GenieTake.Core;
using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

// Drawing overlays: the strokes being drawn are rendered to a picture and
// become the image of their overlay.
public sealed partial class MainViewModel
{
    // The strokes follow their overlay when it was moved or resized since they
    // were drawn: they are rebased onto its current box.
    private Overlay? Follow(DrawingState drawing)
    {
        // Both the id and the image path must match. An overlay whose picture was replaced by
        // something else no longer counts as this drawing's.
        var overlay = drawing.Id is not null
            ? _engine.Overlays.FirstOrDefault(o => o.Id == drawing.Id && o.ImagePath == drawing.Path)
            : null;
        if (overlay is not null)
        {
            var now = new PixelRect(overlay.X, overlay.Y, overlay.Width, overlay.Height);
            if (now != drawing.At)
            {
                var moved = OverlayDrawing.Rebase(drawing.Strokes, drawing.At, now);
                drawing.Strokes.Clear();
                drawing.Strokes.AddRange(moved);
                // The box is recorded, so a second call with the overlay unmoved does not rebase
                // again.
                drawing.At = now;
            }
        }
        return overlay;
    }

    private async Task RenderDrawingAsync(DrawingState drawing)
    {
        // Renders run one at a time. Each reads and rewrites the drawing's Id and Path, and two at
        // once could each add an overlay for the same drawing.
        await _drawGate.WaitAsync();
        string? written = null;
        try
        {
            if (drawing.Forgotten) return;
            var overlay = Follow(drawing);
            // The overlay was removed or shows another image: the drawing detaches, and this
            // render adds a new overlay for it.
            if (overlay is null)
            {
                (drawing.Id, drawing.Path) = (null, null);
            }
            // The render runs off a copy, so Follow or new strokes can change the list without
            // touching the render in progress.
            var strokes = drawing.Strokes.ToList();
            var picture = await Task.Run(() => OverlayDrawing.Render(strokes));
            // Rendering takes a moment: work for a drawing that was forgotten,
            // or whose overlay changed meanwhile, must go.
            if (drawing.Forgotten || overlay is not null && !StillOurs(overlay.Id, drawing.Path)) return;
            // When Render gives no picture, the overlay that showed the drawing is removed, and
            // the drawing starts afresh.
            if (picture is not (var pixels, var at))
            {
                if (overlay is not null)
                {
                    var removed = _engine.RemoveOverlay(overlay.Id);
                    if (!removed.Ok) ShowError(removed.Error);
                    else ForgetDrawing(overlay);
                }
                (drawing.Id, drawing.Path) = (null, null);
                RefreshOverlays();
                return;
            }
            var bytes = await PhotoImaging.EncodeAsync(pixels, PhotoFormat.Png, 100);
            Directory.CreateDirectory(DrawingsFolder);
            // Every save gets a fresh name, so it never overwrites the file the overlay is showing
            // while this save can still fail.
            written = Path.Combine(DrawingsFolder, $"drawing-{Guid.NewGuid():N}.png");
            await File.WriteAllBytesAsync(written, bytes);

            // The drawing may have been forgotten, or its overlay changed,
            // while the file was being written: this render is stale.
            if (drawing.Forgotten || overlay is not null && !StillOurs(overlay.Id, drawing.Path)) return;

            Result<Overlay> result;
            if (overlay is not null)
            {
                result = await Task.Run(() => _engine.SetOverlayImage(overlay.Id, written));
            }
            else
            {
                var added = await Task.Run(() => _engine.AddImageOverlayAsync(written, at.X, at.Y));
                result = added.Ok ? await Task.Run(() => _engine.SetOverlayImage(added.Value.Id, written)) : added;
                // The image could not be set: no overlay may point at a
                // ".png" this method is about to delete.
                if (added.Ok && !result.Ok) _engine.RemoveOverlay(added.Value.Id);
            }
            // Forgotten while the new overlay was being added: the overlay is
            // gone, the fresh file goes with it.
            if (drawing.Forgotten)
            {
                var orphan = written;
                // Cleared first so the finally below does not delete the same file again.
                written = null;
                DeleteDrawingFile(orphan);
                DeleteDrawingFile(drawing.Path);
                return;
            }
            if (!result.Ok)
            {
                ShowError(result.Error);
                return;
            }
            // The overlay now names this file: the cleanup in the finally below
            // must not delete what the overlay points at.
            written = null;

            var replaced = drawing.Path;
            (drawing.Id, drawing.Path, drawing.At) = (result.Value.Id, result.Value.ImagePath, at);
            _drawings![result.Value.Id] = drawing;
            // The old file is deleted only after the overlay names the new one, so the overlay
            // never points at a file that is gone.
            if (replaced != drawing.Path) DeleteDrawingFile(replaced);
            RefreshOverlays(result.Value.Id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException)
        {
            ShowError("Could not save the drawing: " + e.Message);
        }
        finally
        {
            // The last save never became the overlay's image (an error, or the
            // overlay vanished mid-save): its file must not be left behind.
            if (written is not null) DeleteDrawingFile(written);
            // Runs on every exit, early returns and errors included, so IsDrawingOverlay and
            // CanUndoOverlayStroke never lag.
            NotifyDrawing();
            _drawGate.Release();
        }
    }

    /// <summary>
    /// A changed path means another save or edit replaced the image, so the work in progress is
    /// stale.
    /// </summary>
    private bool StillOurs(string id, string path) =>
        _engine.Overlays.Any(o => o.Id == id && o.ImagePath == path);

    private void NotifyDrawing()
    {
        Notify(nameof(IsDrawingOverlay), nameof(CanUndoOverlayStroke));
    }
}

// The overlay menu: what is selected, its editor, and adding, moving, sizing
// and removing overlays - see OverlayItemViewModel for the list itself.
public sealed partial class MainViewModel
{
    public ObservableCollection<OverlayItemViewModel> Overlays { get; } = new();

    public OverlayItemViewModel? SelectedOverlay
    {
        get => _selectedOverlay;
        set
        {
            if (!Set(ref _selectedOverlay, value)) return;
            LoadEditor();
        }
    }

    public bool HasSelectedOverlay => SelectedOverlayModel is not null;
    public bool IsTextOverlaySelected => SelectedOverlayModel?.Kind == OverlayKind.Text;
    private Overlay? SelectedOverlayModel =>
        _selectedOverlay is null ? null : _engine.Overlays.FirstOrDefault(o => o.Id == _selectedOverlay.Id);

    // The selected overlay's box in image pixels, shown on the stage.
    public PixelRect? SelectedOverlayRect => SelectedOverlayModel is { } o ? new(o.X, o.Y, o.Width, o.Height) : null;

    public void RefreshOverlays(string? selectId = null)
    {
        selectId ??= _selectedOverlay?.Id;
        Overlays.Clear();
        foreach (var o in _engine.Overlays)
            Overlays.Add(new OverlayItemViewModel(o.Id, OverlayItemViewModel.TitleOf(o, DrawingsFolder), o.Visible, SetOverlayVisible));
        // A selection whose overlay no longer exists becomes null.
        _selectedOverlay = Overlays.FirstOrDefault(o => o.Id == selectId);
        Notify(nameof(SelectedOverlay));
        LoadEditor();
    }

    private bool SetOverlayVisible(string id, bool visible)
    {
        var changed = _engine.UpdateOverlay(id, o => o with { Visible = visible });
        if (!changed.Ok) ShowError(changed.Error);
        return changed.Ok;
    }

    // New overlays appear at a fixed offset from the top-left corner.
    public void AddTextOverlay()
    {
        var added = _engine.AddTextOverlay("Text", 100, 100, 48f);
        if (!added.Ok) { ShowError(added.Error); return; }
        RefreshOverlays(added.Value.Id);
    }

    public async Task AddImageOverlayAsync(string path)
    {
        var added = await _engine.AddImageOverlayAsync(path, 100, 100);
        if (!added.Ok) { ShowError(added.Error); return; }
        RefreshOverlays(added.Value.Id);
    }

    public void DeleteSelectedOverlay()
    {
        if (_selectedOverlay is not { } selected) return;
        // Looked up before removal, since SelectedOverlayModel asks the engine and finds nothing
        // afterwards.
        var removed = SelectedOverlayModel;
        var result = _engine.RemoveOverlay(selected.Id);
        if (!result.Ok) ShowError(result.Error);
        else if (removed is not null) ForgetDrawing(removed);
        _selectedOverlay = null;
        RefreshOverlays();
    }

    // One arrow press moves the selection one pixel, or LargeNudgePixels
    // pixels when large. Returns false when nothing is selected, so the caller
    // can leave the key unclaimed.
    public bool NudgeSelectedOverlay(int dx, int dy, bool large)
    {
        if (SelectedOverlayRect is not { } rect) return false;
        var step = large ? LargeNudgePixels : 1;
        ApplyRect(OverlayGeometry.Nudge(rect, dx * step, dy * step));
        return true;
    }

    // A drag from a selection handle or the rectangle itself is saved once, at
    // its release: in between the overlay changes without being persisted, and
    // a pet being dragged is held. See OverlayGeometry.Drag for the rectangle.
    public void BeginDrag()
    {
        _heldPet = _selectedOverlay?.Id;
        if (_heldPet is not null) _engine.HoldPet(_heldPet, held: true);
        _dragStart = SelectedOverlayRect ?? default;
        _dragging = true;
        _dragPending = null;
        // The minimum time lets the first resize step apply at once.
        _lastResizeApplied = DateTimeOffset.MinValue;
    }

    // A move applies at every step; a corner or edge resizes at most once per
    // ResizeInterval, the latest rectangle kept pending until then.
    public void DragSelectedOverlay(DragHandle handle, double dx, double dy, double previewWidth, double previewHeight)
    {
        if (SelectedOverlayRect is null) return;
        // The rectangle is always worked out from the drag's start plus the whole offset so far,
        // not from the last step. A resize step that is held back loses nothing, and the pending
        // rectangle alone is enough to finish the drag.
        var rect = OverlayGeometry.Drag(_dragStart, handle, dx, dy, previewWidth, previewHeight);
        if (handle != DragHandle.Move)
        {
            var now = _time.GetUtcNow();
            if (now - _lastResizeApplied < ResizeInterval)
            {
                _dragPending = rect;
                return;
            }
            _lastResizeApplied = now;
        }
        // A move clears any pending resize, so an older rectangle cannot land at release.
        _dragPending = null;
        ApplyRect(rect, persist: false);
    }

    public void EndDrag()
    {
        // Without a drag started, or on a second call, nothing is released or saved twice.
        if (!_dragging) return;
        _dragging = false;
        if (_heldPet is not null) _engine.HoldPet(_heldPet, held: false);
        _heldPet = null;
        // The last held-back resize is applied, so the final box matches the pointer.
        if (_dragPending is { } pending) ApplyRect(pending, persist: false);
        _dragPending = null;
        // The single save of the drag: every step before it applied with persist false.
        var saved = _engine.SaveSettings();
        if (!saved.Ok) ShowError(saved.Error);
    }

    private void ApplyRect(PixelRect rect, bool persist = true) =>
        Apply(o => o with { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height }, persist);
}

// The overlay editor: a text overlay's content, a picture's position and scale.
public sealed partial class MainViewModel
{
    // === Editing the selected overlay ===

    public string EditText { get => _editText; set => Edit(ref _editText, value, o => Refit(o with { Text = value })); }
    public double EditFontSize { get => _editFontSize; set => Edit(ref _editFontSize, value, o => Refit(o with { FontSize = (float)value })); }
    public string EditColor { get => _editColor; set => Edit(ref _editColor, value, o => o with { Color = value.Trim().ToUpperInvariant() }); }
    /// <summary>
    /// The typed percent is rounded, then stored as a fraction: 37.6 becomes 38, stored as 0.38.
    /// </summary>
    public double EditOpacity { get => _editOpacity; set => Edit(ref _editOpacity, value, o => o with { Opacity = Math.Round(value) / 100 }); }
    public double EditX { get => _editX; set => Edit(ref _editX, value, o => KeptOnFrame(o with { X = ToPixels(value) })); }
    public double EditY { get => _editY; set => Edit(ref _editY, value, o => KeptOnFrame(o with { Y = ToPixels(value) })); }
    public double EditWidth { get => _editWidth; set => Edit(ref _editWidth, value, o => KeptOnFrame(o with { Width = ToSize(value) })); }
    public double EditHeight { get => _editHeight; set => Edit(ref _editHeight, value, o => KeptOnFrame(o with { Height = ToSize(value) })); }

    // The boxes hold any number typed, so a value measured in billions fits them
    // and overflows only on conversion: it is clamped first, to half of int's range.
    private static int ToPixels(double value) => (int)Math.Clamp(Math.Round(value), int.MinValue / 2, int.MaxValue / 2);
    /// <summary>
    /// A size is kept between 16 and 4096: 5 becomes 16, 10000 becomes 4096.
    /// </summary>
    private static int ToSize(double value) => Math.Clamp(ToPixels(value), 16, 4096);

    // A typed position or size may put the overlay off the frame: it is moved
    // back onto it.
    private static Overlay KeptOnFrame(Overlay o)
    {
        var kept = OverlayGeometry.KeepOnFrame(new PixelRect(o.X, o.Y, o.Width, o.Height));
        // Only the position is taken back. Width and height stay as typed.
        return o with { X = kept.X, Y = kept.Y };
    }

    // A text overlay's box is fitted to its text at its font size, at most
    // 4096 pixels each way.
    private Overlay Refit(Overlay overlay)
    {
        // The negated comparison also turns away a NaN font size.
        if (overlay.Kind != OverlayKind.Text || string.IsNullOrEmpty(overlay.Text) || !(overlay.FontSize > 0)) return overlay;
        var measured = _engine.MeasureText(overlay.Text, overlay.FontFamily, overlay.FontSize);
        // When the text cannot be measured, the box stays as it was.
        if (!measured.Ok) return overlay;
        return overlay with { Width = Math.Min(measured.Value.Width, 4096), Height = Math.Min(measured.Value.Height, 4096) };
    }

    // Once an edit is in effect the boxes reload from the model: a typed value
    // may be rounded or clamped, and the boxes must show what the overlay holds,
    // not the number that came in.
    private void Apply(Func<Overlay, Overlay> change, bool persist = true)
    {
        if (_selectedOverlay is not { } selected) return;
        var changed = _engine.UpdateOverlay(selected.Id, change, persist);
        if (!changed.Ok) ShowError(changed.Error);
        // A changed title means the list item is stale and the whole list is rebuilt. Otherwise
        // the boxes reload after the current call returns.
        if (changed.Ok && OverlayItemViewModel.TitleOf(changed.Value, DrawingsFolder) != selected.Title) RefreshOverlays();
        else _post(LoadEditor);
    }

    private void LoadEditor()
    {
        _loadingEditor = true;
        var o = SelectedOverlayModel;
        _editText = o?.Text ?? "";
        _editFontSize = o?.FontSize ?? 0;
        _editColor = o?.Color ?? "";
        // The inverse of EditOpacity: 0.38 shows as 38.
        _editOpacity = Math.Round((o?.Opacity ?? 0) * 100);
        _editX = o?.X ?? 0;
        _editY = o?.Y ?? 0;
        _editWidth = o?.Width ?? 0;
        _editHeight = o?.Height ?? 0;
        _loadingEditor = false;
        Notify(nameof(EditText), nameof(EditFontSize), nameof(EditColor), nameof(EditOpacity), nameof(EditX), nameof(EditY),
            nameof(EditWidth), nameof(EditHeight), nameof(HasSelectedOverlay), nameof(IsTextOverlaySelected), nameof(SelectedOverlayRect), nameof(SelectedOverlayPosition),
            nameof(SelectedPetActions), nameof(IsPetSelected), nameof(SelectedPetFollowsFace), nameof(SelectedPetReactsToFace), nameof(SelectedPetReactions), nameof(CanToggleFollowFace), nameof(CanToggleReactToFace), nameof(SelectedPetClimbs),
            nameof(CanToggleClimbs), nameof(PetClimbNote));
    }

    // X, Y, Width and Height in pixels.
    public string SelectedOverlayPosition => SelectedOverlayRect is { } r
        ? string.Create(CultureInfo.InvariantCulture, $"X {r.X}, Y {r.Y}, {r.Width} × {r.Height}")
        : "";
}

// Persona: a still photo, animated by the camera, offered as the live source.
public sealed partial class MainViewModel
{
    // The Persona implementation, or null when the app has none.
    public IPersona? Persona { get; init; }

    // Whether the app offers the Persona page at all.
    public bool PersonaOffered => Persona is not null;

    // Persona as it stood when this ViewModel was made - photo and portrait -
    // so the page picks it up without starting over.
    public PersonaRestore? PersonaAtStart { get; init; }

    // Runs an action in the background.
    public Func<Action, System.Threading.Tasks.Task>? RunInBackground { get; init; }

    // Why Persona cannot be turned on, named once for the opening of the page
    // and for its button - unsupported, not installed, no graphics card.
    public static string? PersonaUnavailable(IPersona? persona) => persona switch
    {
        null => "Persona files are not installed on this PC.",
        { Unsupported: { } reason } => reason,
        { Installed: true, HasNvidiaGpu: false } => "Persona needs an NVIDIA graphics card with its driver installed.",
        { Installed: false } => "Persona files are not installed on this PC.",
        _ => null
    };

    // Why Persona cannot be turned on right now - what its button shows as well.
    public string? PersonaUnavailableReason => PersonaUnavailable(Persona) ?? (_photoPath is null
        ? "Choose a photo first."
        : _isRecording ? "Stop recording to turn Persona on or off." : null);

    // Whether the button can be pressed: changing either answer mid-turn would
    // leave the engine's choice and UsePersona disagreeing with each other.
    public bool CanTogglePersona => _usePersona ? !_isRecording : PersonaUnavailableReason is null;

    public string? PersonaPhotoName => _photoPath is null ? null : Path.GetFileName(_photoPath);

    public string? PersonaStatus
    {
        get => _personaStatus;
        private set => Set(ref _personaStatus, value);
    }

    /// <summary>
    /// The photo cannot change while recording, while a photo change or preparation runs, or while
    /// Persona is switched on but not yet the source.
    /// </summary>
    public bool CanChoosePersonaPhoto => !_isRecording && !_changingPhoto && !_preparing && (!_usePersona || _personaIsSource);

    // Whether the section's reset button can be pressed: Persona is the source
    // and its pose is being tracked.
    public bool CanResetPose => _personaIsSource && _portrait is not null;

    // Persona is the source but has no photo to show.
    private bool PersonaHasNothingToShow => _personaIsSource && _personaPhoto is null;

    public bool UsePersona
    {
        get => _usePersona;
        set
        {
            if (value == _usePersona) return;
            // The view cannot press a disabled button, but a round trip through
            // the ViewModel is not the view: refuse here too, and leave the
            // button the state it already is.
            if (!CanTogglePersona)
            {
                _post(() => Notify(nameof(UsePersona)));
                return;
            }
            // Set before the work starts. TurnPersonaOnAsync reads it after each wait to notice a
            // turn off in between.
            _usePersona = value;
            PersonaUpdated();
            Track(value ? TurnPersonaOnAsync() : TurnPersonaOffAsync());
        }
    }

    public void ResetPose()
    {
        if (CanResetPose) _portrait!.RecaptureNeutral();
    }

    // The pending work gains this work: it completes once both have.
    private void Track(Task work) => PendingWork = PendingWork.IsCompleted
        ? work
        : Task.WhenAll(PendingWork, work);

    // Everything the Persona page reads, freshened at every change - a property
    // that was read but never said so is not bound, and would stay as it opened.
    private void PersonaUpdated()
    {
        Notify(nameof(UsePersona), nameof(CanTogglePersona), nameof(PersonaUnavailableReason), nameof(PersonaPhotoName),
            nameof(CanChoosePersonaPhoto), nameof(CanResetPose), nameof(CanChangeLiveSource), nameof(LiveSourceCaption));
        BackgroundUpdated();
    }

    // The opening of the page: the saved photo, and Persona as it stood at
    // start - when it was on, the page picks it up.
    private void InitializePersona()
    {
        _photoPath = _preferences?.PersonaPhoto;
        var start = PersonaAtStart ?? PersonaRestore.None;
        if (start.Wrapped)
        {
            (_usePersona, _personaIsSource) = (true, true);
            _photoPath = start.Photo?.Path ?? _photoPath;
            // The photo and portrait carry over; a portrait still to come is
            // prepared here.
            _personaPhoto = start.Photo;
            _personaPortrait = start.Portrait?.Task;
            // Preparation resumes only with a photo, a portrait and no reason. With a photo alone
            // the still photo stays, with the reason shown. With no photo, the reason alone is
            // shown.
            if (start is { Photo: { } photo, Portrait: { } portrait, Reason: null })
            {
                PersonaStatus = "Starting Persona. The first time takes a few minutes. Meeting apps see your photo, still, until Persona is ready.";
                _preparing = true;
                // A fresh attempt number makes any older preparation outdated.
                Track(PrepareAsync(++_personaAttempt, photo, portrait));
            }
            else if (start.Photo is not null) Stuck(start.Reason);
            else ShowPersonaProblem(PersonaStatus = start.Reason);
        }
        PersonaUpdated();
    }

    // Loads the chosen photo, makes Persona the live source and prepares its
    // portrait; a photo that cannot be opened or a source that cannot change
    // settles the switch back off.
    private async Task TurnPersonaOnAsync()
    {
        // Turning on and off take the same lock, so one source change finishes before the next
        // begins.
        await _sourceChange.WaitAsync();
        Task preparing;
        try
        {
            // A turn off, a source that is already Persona, or a shutdown while waiting for the
            // lock makes this call do nothing.
            if (!_usePersona || _personaIsSource || _personaShutDown) return;
            var path = _photoPath;
            PersonaStatus = "Starting Persona. The first time takes a few minutes. Meeting apps see your photo, still, until Persona is ready.";
            var photo = await Persona!.LoadPhotoAsync(path!);
            // The switch was turned off while the photo loaded: nothing more is started.
            if (!_usePersona)
            {
                PersonaStatus = null;
                return;
            }
            if (!photo.Ok)
            {
                SettleOff($"\"{Path.GetFileName(path!)}\" could not be opened as a photo.");
                return;
            }
            // The photo and its portrait-to-be are handed to the source as it
            // changes, under this lock: they belong to the photo being turned on.
            var pending = new TaskCompletionSource<IPersonaPortrait>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new attempt number outdates any earlier preparation. Each step of PrepareAsync
            // checks it before it acts.
            var attempt = ++_personaAttempt;
            (_personaPhoto, _personaPortrait) = (photo.Value, pending.Task);
            var changed = await ChangeSourceAsync(_engine.LiveSourceName, persona: true);
            // The outcome is judged by what the engine reports as the source, not by the result. A
            // failed result that still left Persona as the source goes on, with the error shown
            // below.
            if (!_personaIsSource)
            {
                // Cancelled so that nothing holding this portrait-to-be waits for it forever.
                pending.TrySetCanceled();
                (_personaPhoto, _personaPortrait) = (null, null);
                SettleOff(changed.Error ?? "The camera could not be changed.");
                return;
            }
            if (!changed.Ok) ShowError(changed.Error);
            SavePersona();
            _preparing = true;
            PersonaUpdated();
            // Preparation takes minutes on the first run: the lock is let go
            // while it runs, and the turn is settled by the attempt it started -
            // if something turned Persona off, or began the photo again, in the
            // meantime, this one finishes to nobody.
            preparing = PrepareAsync(attempt, photo.Value, pending);
        }
        finally
        {
            _sourceChange.Release();
        }
        // Awaited only after the lock is released, so a turn off can run during the minutes this
        // takes.
        await preparing;
    }

    private async Task PrepareAsync(int attempt, IPersonaPhoto photo, TaskCompletionSource<IPersonaPortrait> pending)
    {
        IPersonaPortrait portrait;
        try
        {
            await LoadModelsAsync();
            // After each await the attempt is checked again: a turn off or a new photo bumps
            // _personaAttempt.
            if (attempt != _personaAttempt)
            {
                pending.TrySetCanceled();
                return;
            }
            PersonaStatus = "Preparing your photo. Meeting apps see your photo, still, until Persona is ready.";
            portrait = await Persona!.PrepareAsync(photo);
        }
        catch (Exception e)
        {
            // Every failure cancels the portrait-to-be, superseded or not, so the source never
            // waits for it forever.
            pending.TrySetCanceled();
            if (attempt != _personaAttempt) return; // Superseded or turned off: nothing to settle.
            Log(@$"Persona could not start; staying on the still photo: {e}");
            _preparing = false;
            Stuck(e.Message);
            return;
        }
        if (attempt != _personaAttempt)
        {
            pending.TrySetCanceled();
            // A portrait that arrives for an outdated attempt is no one's: it is disposed, not
            // kept.
            DisposeInBackground(portrait);
            return;
        }
        _preparing = false;
        _portrait = portrait;
        // The source has been waiting for this portrait: it goes live now.
        pending.TrySetResult(portrait);
        PersonaStatus = PersonaOnText;
        ClearPersonaProblem();
        PersonaUpdated();
    }

    private void Stuck(string? reason)
    {
        // The advice depends on whether a photo is still being shown.
        var message = _personaPhoto is null
            ? $"{reason} Choose a photo or turn Persona off to show your camera."
            : $"Persona could not start: {reason} Meeting apps see your photo, still. Turn Persona off to show your camera.";
        PersonaStatus = message;
        ShowPersonaProblem(message);
        PersonaUpdated();
    }

    // Some computers cannot load Persona, and nothing shows it until it is
    // tried. So what it says then lands on the window as well as in the status
    // line under its photo. ClearPersonaProblem removes the notice.
    private void ShowPersonaProblem(string message)
    {
        _personaProblem = message;
        ShowError(message);
    }

    private void ClearPersonaProblem()
    {
        // Dismissed only while that same message is still showing, so a later, different error
        // stays.
        if (_personaProblem is not null && ErrorMessage == _personaProblem) DismissError();
        _personaProblem = null;
    }

    // Models load once and are shared by every turn on.
    private Task LoadModelsAsync()
    {
        // A load that failed or was cancelled is started again.
        if (_modelsLoad is null or { IsFaulted: true } or { IsCanceled: true })
            _modelsLoad = LoadModelsCoreAsync();
        return _modelsLoad;
    }

    private async Task LoadModelsCoreAsync()
    {
        await Persona!.LoadModelsAsync(new ProgressLine(line =>
        {
            // Progress lines are posted before they touch PersonaStatus.
            _post(() =>
            {
                // Only while a turn on or a photo change is still waiting for
                // its portrait: a report that arrives later must not overwrite
                // the status. On a first run this is the only sign of life.
                if (_usePersona && _personaIsSource && _portrait is null && !_personaShutDown && (_preparing || _changingPhoto))
                    PersonaStatus = $"{line} Meeting apps see your photo, still, until Persona is ready.";
            });
        }));
    }

    private async Task TurnPersonaOffAsync()
    {
        await _sourceChange.WaitAsync();
        try
        {
            // Nothing to do when the switch was turned back on, or Persona never became the
            // source.
            if (_usePersona || !_personaIsSource) return;
            await ToCameraAsync();
            // When the source stayed Persona, the switch is set back on.
            if (_personaIsSource) { _usePersona = true; PersonaStatus = "Persona stays on: stop recording first, then turn it off."; }
            else { PersonaStatus = null; ClearPersonaProblem(); }
            PersonaUpdated();
        }
        finally
        {
            _sourceChange.Release();
        }
    }

    // Back to the camera. A turn on that is still preparing is abandoned here:
    // its attempt is outdated, so its portrait is disposed when it arrives.
    private async Task ToCameraAsync()
    {
        var changed = await ChangeSourceAsync(_engine.LiveSourceName, persona: false);
        // The source stayed Persona: nothing is taken down.
        if (_personaIsSource) return;
        // Outdates any preparation still running, so its portrait is disposed when it arrives and
        // it settles nothing.
        _personaAttempt++;
        _preparing = false;
        // The portrait of the finished turn on is disposed off the calling thread.
        if (_portrait is { } gone) DisposeInBackground(gone);
        _portrait = null;
        _personaPhoto = null;
        _personaPortrait = null;
        SavePersona();
        // A failed change is reported, not hidden behind a switch that claims
        // Persona is off.
        if (!changed.Ok) ShowError(changed.Error);
    }

    private async Task<Result> ChangeSourceAsync(string name, bool persona)
    {
        Result result;
        try
        {
            // Core reports expected failures as Result values; this keeps an
            // unexpected fault from leaving the app's Persona choice pointed
            // at a source that was not accepted.
            result = persona ? await _engine.ChangePersonaLiveSourceAsync(name, _personaPhoto, _personaPortrait) : await _engine.ChangeLiveSourceAsync(name);
        }
        catch (Exception e)
        {
            Log(@$"Change the camera failed unexpectedly: {e}");
            result = Result.Fail("Change the camera failed: " + e.Message);
        }
        // Read back from the engine whether the change succeeded, failed or threw.
        // _personaIsSource always reflects what the engine accepted.
        _personaIsSource = _engine.LiveSourceIsPersona;
        StateUpdated();
        return result;
    }

    // Turning Persona on failed: the switch goes back off, with the reason as
    // its status.
    private void SettleOff(string message)
    {
        _usePersona = false;
        PersonaStatus = message;
        PersonaUpdated();
    }
}
