using GenieTake.Core;
using GenieTake.Core.Markup;
using GenieTake.Core.Pets;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Chooses the photo Persona is made from. While Persona is off the choice is only saved; while it is on the photo is prepared and swapped in, and a photo that cannot be used leaves the previous one in place.</summary>
    public async Task ChoosePersonaPhotoAsync(string path)
    {
        // Nothing happens while a photo cannot be chosen.
        if (!CanChoosePersonaPhoto)
            return;

        // With Persona off, nothing is loaded or prepared; the path is only remembered for when it
        // is turned on.
        if (!_personaIsSource)
        {
            _photoPath = path;
            SavePersona();
            PersonaUpdated();
            return;
        }

        var name = Path.GetFileName(path);
        // The busy flag is raised before PersonaUpdated so the window shows the change as under
        // way. The outer finally always lowers it and notifies again, whichever way the method
        // returns.
        _changingPhoto = true;
        PersonaUpdated();
        try
        {
            PersonaStatus = $"Preparing \"{name}\".";
            var photo = await Persona!.LoadPhotoAsync(path);
            if (!photo.Ok)
            {
                CannotUse($"\"{name}\" could not be opened as a photo.");
                return;
            }

            IPersonaPortrait portrait;
            try
            {
                // The models must be loaded before a portrait can be prepared. A failure in either
                // step lands in the catch below, with the same outcome.
                await LoadModelsAsync();
                portrait = await Persona.PrepareAsync(photo.Value);
            }
            catch (Exception ex)
            {
                Log!.Invoke($"Persona could not use the new photo: {ex}");
                CannotUse(ex.Message);
                return;
            }

            // Source changes are serialized here. Persona may have been turned off, or shut down,
            // during the awaits above, so both flags are read again only once the lock is held.
            await _sourceChange.WaitAsync();
            try
            {
                if (!_personaIsSource || _personaShutDown)
                {
                    // Persona was turned off while this photo was being prepared, or the program is closing; the choice is kept for next time unless the program is closing.
                    DisposeInBackground(portrait);
                    // On shutdown the choice is dropped; only a switch-off keeps it for next time.
                    if (!_personaShutDown)
                    {
                        _photoPath = path;
                        SavePersona();
                    }

                    return;
                }

                // Kept so the previous photo and portrait can be put back if the recorder refuses
                // the switch.
                var previous = (_personaPhoto, _personaPortrait);
                _personaPhoto = photo.Value;
                _personaPortrait = Task.FromResult(portrait);
                var changed = await ChangeSourceAsync(_engine.LiveSourceName, true);
                // The old photo is restored only while recording. When not recording, a failed
                // change still keeps the new photo and only shows the error further down.
                if (!changed.Ok && _engine.IsRecording)
                {
                    // The recorder refused the change, so it still uses the old photo.
                    (_personaPhoto, _personaPortrait) = previous;
                    DisposeInBackground(portrait);
                    CannotUse(changed.Error ?? "The photo could not be changed.");
                    return;
                }

                // The portrait being replaced is released in the background, never on the caller's
                // thread, so a slow Dispose does not hold the source lock's caller.
                var discarded = _portrait;
                // Raising the attempt count marks any earlier preparation as stale, as
                // ShutDownPersonaAsync does.
                _personaAttempt++;
                _preparing = false;
                if (discarded is not null)
                    DisposeInBackground(discarded);
                _portrait = portrait;
                _photoPath = path;
                SavePersona();
                PersonaStatus = PersonaOnText;
                ClearPersonaProblem();
                if (!changed.Ok)
                    ShowError(changed.Error);
                return;
            }
            finally
            {
                _sourceChange.Release();
            }
        }
        finally
        {
            _changingPhoto = false;
            PersonaUpdated();
        }
    }

    /// <summary>
    /// There are three outcomes. With Persona off, the status is cleared. With a working portrait,
    /// the reason is shown and that portrait stays. With no portrait at all, Persona is stuck.
    /// </summary>
    private void CannotUse(string reason)
    {
        if (!_personaIsSource)
            PersonaStatus = null!;
        else if (_portrait is not null)
            PersonaStatus = $"{reason} Persona keeps the previous photo.";
        else
            Stuck(reason);
    }

    private void DisposeInBackground(IPersonaPortrait portrait)
    {
        var discarded = RunInBackground!(() =>
        {
            try
            {
                portrait.Dispose();
            }
            catch (Exception ex)
            {
                Log!.Invoke($"Disposing a Persona portrait failed: {ex}");
            }
        });
        // Disposals are chained so ShutDownPersonaAsync can await every one. When the chain has
        // already completed it is replaced rather than extended, so finished tasks do not pile up.
        _disposals = _disposals.IsCompleted ? discarded : Task.WhenAll(_disposals, discarded);
        Track(discarded);
    }

    /// <summary>Lets go of what Persona prepared, then of its models, before the program closes.</summary>
    public async Task ShutDownPersonaAsync()
    {
        // Set before anything else, so a photo that finishes preparing after this point sees it
        // under the lock and is discarded without being saved.
        _personaShutDown = true;
        // Anything still being prepared is discarded when it finishes.
        _personaAttempt++;
        if (_portrait is { } portrait)
        {
            // Cleared before disposal so nothing reads a portrait that is being released.
            _portrait = null;
            DisposeInBackground(portrait);
        }

        // Every portrait is released before the models they were prepared from.
        await _disposals;
        if (Persona is not null)
            await RunInBackground!(Persona.DisposeModels);
    }

    /// <summary>Saves the chosen photo and whether Persona is on, so both come back on the next start.</summary>
    private void SavePersona()
    {
        if (_preferences is not null)
            SavePreferences(_preferences with { PersonaPhoto = _photoPath, PersonaOn = _personaIsSource });
    }

    /// <summary>The starter pets that can be added, with their titles.</summary>
    public IReadOnlyList<PetChoice> StarterPets => _engine.StarterPets is { Count: > 0 } names ? new List<PetChoice>(names.Select(n => new PetChoice(n, PetLibrary.Title(n)))) : new List<PetChoice>(PetLibrary.Starters(PetsAddOn?.Files ?? Array.Empty<AddOnFile>()).Select(n => new PetChoice(n, PetLibrary.Title(n))));

    /// <summary>The pets add-on's definition, or null when there is none.</summary>
    private AddOn? PetsAddOn => AddOns?.Rows.FirstOrDefault(r => r.AddOn.Id == "pets")?.AddOn;

    public List<PetActionItem> SelectedPetActions
    {
        get
        {
            var pet = _selectedOverlay;
            // Only the first four actions get a hotkey line. This relies on the four pet action
            // hotkeys following PetActionOne in order.
            return new List<PetActionItem>(pet is null ? [] : _engine.PetActions(pet.Id).Select((action, i) => new PetActionItem(
                action,
                PetLibrary.Title(action),
                i < 4 ? GenieTake.App.ViewModels.HotkeyText.Text(HotkeySettings.Default(HotkeyAction.Preset1 + i)) : "")));
        }
    }

    /// <summary>
    /// A selected overlay that has no pet actions counts as no pet.
    /// </summary>
    public bool IsPetSelected => SelectedPetActions.Count > 0;

    public bool SelectedPetFollowsFace
    {
        get => SelectedOverlayModel?.FollowsFace == true;
        set { if (value != SelectedPetFollowsFace) ApplyWithFace(value, o => o with { FollowsFace = value }); }
    }

    public bool SelectedPetReactsToFace
    {
        get => SelectedOverlayModel?.ReactsToFace == true;
        set { if (value != SelectedPetReactsToFace) ApplyWithFace(value, o => o with { ReactsToFace = value }); }
    }

    public bool SelectedPetClimbs
    {
        get => SelectedOverlayModel?.Climbs == true;
        set { if (value != SelectedPetClimbs) ApplyWithFace(value, o => o with { Climbs = value }); }
    }

    /// <summary>Whether the climbing switch can be used: the face can be sensed and the pet can climb, or climbing is on and can be turned off.</summary>
    public bool CanToggleClimbs => CanSenseFace && PetClimbNote.Length == 0 || SelectedPetClimbs;

    /// <summary>Why the selected pet cannot climb, so the window can say why; empty when it can.</summary>
    public string PetClimbNote
    {
        get
        {
            var pet = _selectedOverlay;
            return pet is null ? "" : _engine.PetClimbUnavailable(pet.Id) ?? "";
        }
    }

    /// <summary>Whether the face sensor can answer right now.</summary>
    public bool CanSenseFace => FaceSensingUnavailable is null;

    /// <summary>Why the face cannot be sensed, or null when it can or when only add-ons are missing, which are fetched when asked for.</summary>
    private string? FaceSensingUnavailable => MissingAddOns(FaceAddOns).Count > 0 ? null : _engine.FaceSensingUnavailable;

    /// <summary>Turning a face behaviour on first makes sure what face sensing needs is there when that is what is missing; turning one off never asks.</summary>
    private void ApplyWithFace(bool on, Func<Overlay, Overlay> change, [System.Runtime.CompilerServices.CallerMemberName] string property = "")
    {
        // Switching a behaviour off, or on when nothing face sensing needs is absent, applies at
        // once.
        if (!on || !AiNeeded(_engine.FaceSensingUnavailable, FaceAddOns))
        {
            Apply(change);
            return;
        }

        var pet = _selectedOverlay;
        Track(ApplyWhenStillSelectedAsync());

        async Task ApplyWhenStillSelectedAsync()
        {
            if (pet == _selectedOverlay)
                await SetWithFaceAsync(() => Apply(change), _ => Notify(property));
        }
    }

    public bool CanToggleFollowFace => CanSenseFace || SelectedPetFollowsFace;

    public bool CanToggleReactToFace => CanSenseFace || SelectedPetReactsToFace;

    public string FaceSensingNote => FaceSensingUnavailable ?? "";

    /// <summary>The selected pet's reactions to face cues, in words, for those who cannot see the pet.</summary>
    public string SelectedPetReactions
    {
        get
        {
            if (_selectedOverlay is not { } pet || _engine.PetReactions(pet.Id) is not { Count: > 0 } reactions)
                return "This pet has no reactions.";

            // Cues are sorted so the sentence reads the same each time, for example "Open mouth →
            // X, blink → Y". The list has at least one entry here, so said[0] exists.
            var said = string.Join(", ", reactions.OrderBy(r => r.Key).Select(r => $"{CueName(r.Key)} → {r.Value}"));
            return char.ToUpperInvariant(said[0]) + said[1..];
        }
    }

    /// <summary>
    /// Only OpenMouth gets a space. Every other cue is its enum name in lower case.
    /// </summary>
    private static string CueName(FaceCue cue) => cue == FaceCue.OpenMouth ? "open mouth" : cue.ToString().ToLowerInvariant();

    private void OnPetsFollowed()
    {
        // The selected pet moved; its place is shown again unless it is being dragged.
        if (_selectedOverlay is not null && !_dragging)
            Notify(nameof(SelectedOverlayRect), nameof(SelectedOverlayPosition));
    }

    public async Task AddStarterPetAsync(string name)
    {
        string? petsFolder = null;
        // The pets add-on is fetched only for a name the engine does not already offer and only
        // when that add-on is defined. If it cannot be made ready, nothing is added and no error
        // is shown.
        if (!_engine.StarterPets.Contains(name, StringComparer.Ordinal)
            && AddOns is { } addOns && PetsAddOn is not null)
        {
            if (await addOns.EnsureAsync("pets", "Pets") != AddOnResult.Installed)
                return;

            petsFolder = addOns.Folder("pets");
        }

        var added = await _engine.AddStarterPetAsync(name, 100, 100, petsFolder);
        if (!added.Ok)
        {
            ShowError(added.Error);
            return;
        }
        RefreshOverlays(added.Value.Id);
    }

    public void CommandSelectedPet(string action)
    {
        if (_selectedOverlay is { } pet)
        {
            var done = _engine.CommandPet(pet.Id, action);
            if (!done.Ok)
                ShowError(done.Error);
        }
    }

    /// <summary>Does a pet's numbered action on the selected pet when it is a shown pet, or otherwise on the last shown pet.</summary>
    public void CommandPetByNumber(int number)
    {
        bool IsShownPet(Overlay o) => o.Visible && _engine.PetActions(o.Id).Count > 0;
        // This falls back to the last visible overlay that has actions, in the engine's overlay
        // order.
        var id = SelectedOverlayModel is { } selected && IsShownPet(selected) ? selected.Id : _engine.Overlays.LastOrDefault(IsShownPet)?.Id;
        if (id is null)
            return;

        var actions = _engine.PetActions(id);
        // number is 1-based, so 1 picks actions[0]. A number outside the list does nothing.
        if (number >= 1 && number <= actions.Count)
            _engine.CommandPet(id, actions[number - 1]);
    }

    /// <summary>The imaging the photo editor works with; the editor cannot be made without it.</summary>
    public IPhotoImaging? PhotoImaging { get; init; }

    /// <summary>The AI the photo editor runs on; null when there is none.</summary>
    public IPhotoAi? PhotoAi { get; init; }

    /// <summary>Draws the photo editor's marks.</summary>
    public IPhotoMarkRenderer? PhotoMarkRenderer { get; init; }

    /// <summary>Shuts the photo editor's AI down, if the editor was made.</summary>
    public void ShutDownPhotoAi() => _photo?.ShutDownAi();

    /// <summary>Where snapshots go when no folder has been chosen.</summary>
    public string? DefaultSnapshotFolder { get; init; }

    /// <summary>The photo editor, made when first asked for.</summary>
    public PhotoViewModel Photo => _photo ??= NewPhoto();

    private PhotoViewModel NewPhoto()
    {
        // _photo is assigned here as well as by Photo's ??=, so SavePhotoToolSettings, which needs
        // _photo, finds it if restoring the settings raises ToolSettingsChanged. This throws when
        // PhotoImaging was not given. SnapshotFolder is passed as a function, so a later change to
        // the folder is read each time.
        _photo = new PhotoViewModel(PhotoImaging ?? throw new InvalidOperationException("Photo needs PhotoImaging."), () => SnapshotFolder, _time, _post)
        {
            ShowError = ShowError,
            Log = message => Log?.Invoke(message),
            Ai = PhotoAi is { } ai ? new RuntimeFirst(ai, this) : null,
            MarkRenderer = PhotoMarkRenderer,
            ToolSettingsChanged = SavePhotoToolSettings,
        };
        // This runs after ToolSettingsChanged is wired, so the restored settings go through the
        // same saving path.
        _photo.RestoreToolSettings(_preferences?.Photo);
        return _photo;
    }

    private void SavePhotoToolSettings()
    {
        if (_preferences is not null && _photo is not null)
            SavePreferences(_preferences with { Photo = _photo.ToolSettings });
    }

    /// <summary>Where snapshots are saved: the chosen folder, or the default one.</summary>
    public string? SnapshotFolder
    {
        get => _preferences?.SnapshotFolder ?? DefaultSnapshotFolder;
        set
        {
            // A blank path, the current folder, or running without preferences changes nothing.
            if (string.IsNullOrWhiteSpace(value) || value == SnapshotFolder || _preferences is null)
                return;

            SavePreferences(_preferences with { SnapshotFolder = value });
            Notify(nameof(SnapshotFolder));
            // Guarded because Photo throws without PhotoImaging.
            if (PhotoImaging is not null)
                Photo.Refresh();
        }
    }

    /// <summary>The snapshot button's tooltip, with its hotkey.</summary>
    public string SnapshotButtonToolTip => WithHotkey("Take a Snapshot: drag around a part of the screen", HotkeyAction.Snapshot);

    /// <summary>The text-grab button's tooltip, with its hotkey.</summary>
    public string GrabTextButtonToolTip => WithHotkey("Copy the text in a part of the screen", HotkeyAction.CaptureText);

    /// <summary>Asks the window to take a snapshot.</summary>
    public void TakeSnapshot() => ScreenInkRequested?.Invoke(ScreenInkCommand.Snapshot);

    /// <summary>Asks the window to copy the text in a part of the screen.</summary>
    public void GrabText() => ScreenInkRequested?.Invoke(ScreenInkCommand.CaptureText);

    private string WithHotkey(string text, HotkeyAction action)
    {
        var hotkey = _hotkeys.Get(action);
        return hotkey.IsNone() ? text : $"{text} ({GenieTake.App.ViewModels.HotkeyText.Text(hotkey)})";
    }

    /// <summary>How the screen ink tools are set.</summary>
    public ScreenInkSettings ScreenInk => _screenInk;

    /// <summary>What the window asks of what is on the screen.</summary>
    public event Action<ScreenInkCommand>? ScreenInkRequested;

    /// <summary>The pen colour, as an index.</summary>
    public int PenColorIndex
    {
        get => (int)_screenInk.PenColor;
        // The index is cast to InkColor unchecked, so the control's order must match InkColor's. A
        // cast that is out of range is left for ChangeScreenInk to refuse.
        set => ChangeScreenInk(_screenInk with { PenColor = (InkColor)value }, nameof(PenColorIndex));
    }

    /// <summary>The wave colour, as an index.</summary>
    public int WaveColorIndex
    {
        get => (int)_screenInk.WaveColor;
        set => ChangeScreenInk(_screenInk with { WaveColor = (InkColor)value }, nameof(WaveColorIndex));
    }

    /// <summary>PenWidth's slider, in pixels; a drag's value arrives with decimals, which a stroke has no use for.</summary>
    public double PenWidth
    {
        get => _screenInk.PenWidth;
        set => ChangeScreenInk(_screenInk with { PenWidth = Whole(value) }, nameof(PenWidth));
    }

    /// <summary>The fading seconds' slider, in whole seconds.</summary>
    public double FadeSeconds
    {
        get => _screenInk.FadeSeconds;
        set
        {
            // Both hotkey lines name the delay.
            if (ChangeScreenInk(_screenInk with { FadeSeconds = Whole(value) }, nameof(FadeSeconds)))
                Notify(nameof(FadingDrawHotkeyText), nameof(FadeHotkeyText));
        }
    }

    /// <summary>Whether new strokes fade.</summary>
    public bool Fade
    {
        get => _screenInk.Fade;
        set
        {
            if (ChangeScreenInk(_screenInk with { Fade = value }, nameof(Fade)))
                Notify(nameof(FadeHotkeyText));
        }
    }
    /// <summary>The size text is written in; the size wheel steps it while typing.</summary>
    public double TextSize
    {
        get => _screenInk.TextSize;
        set => ChangeScreenInk(_screenInk with { TextSize = Whole(value) }, nameof(TextSize));
    }

    /// <summary>Switches fading on or off.</summary>
    public void ToggleFade() => Fade = !Fade;

    /// <summary>Steps the pen colour, or else the text size while typing or the pen width, by a wheel's turns.</summary>
    public void StepScreenInk(InkWheel wheel, int steps, bool typing)
    {
        var changed = _screenInk;
        if (wheel == InkWheel.Color)
            ChangeScreenInk(changed with { PenColor = StepPastGuests(changed.PenColor, steps) }, nameof(PenColorIndex));
        else if (typing)
            ChangeScreenInk(changed with { TextSize = Math.Clamp(changed.TextSize + steps * 4, 12, 120) }, nameof(TextSize));
        else
            ChangeScreenInk(changed with { PenWidth = Math.Clamp(changed.PenWidth + steps, 2, 20) }, nameof(PenWidth));
    }

    /// <summary>The whiteboard's size, in percent.</summary>
    public double WhiteboardPercent
    {
        get => _screenInk.WhiteboardPercent;
        set => ChangeScreenInk(_screenInk with { WhiteboardPercent = Whole(value) }, nameof(WhiteboardPercent));
    }

    public ScreenInkMode ScreenInkMode => _screenInkMode;

    /// <summary>The draw button's words, which a screen reader otherwise has only as a highlight.</summary>
    public string DrawButtonText => _screenInkMode == ScreenInkMode.Draw ? "Stop drawing" : "Draw on the screen";

    /// <summary>The whiteboard button's words.</summary>
    public string WhiteboardButtonText => _screenInkMode == ScreenInkMode.Whiteboard ? "Close the whiteboard" : "Open the whiteboard";

    public string DrawHotkeyText => PressLine(HotkeyAction.Draw, "starts drawing; press it again to clear and stop.");
    public string WhiteboardHotkeyText => PressLine(HotkeyAction.Whiteboard, "opens the whiteboard; press it again to clear and close it.");
    public string ClickWaveHotkeyText => PressLine(HotkeyAction.ClickWave, "shows a wave where the pointer is.");
    public string FadingDrawHotkeyText
    {
        get
        {
            var hotkey = _hotkeys.Get(HotkeyAction.FadingDraw);
            return hotkey.IsNone() ? "Off: set a held combination in Settings › Hotkeys." : $"Hold {GenieTake.App.ViewModels.HotkeyText.Text(hotkey)} and drag to draw; it fades after {_screenInk.FadeSeconds} s.";
        }
    }
    public string WriteTextHotkeyText => PressLine(HotkeyAction.WriteText, $"writes text at the pointer (Draw starts if nothing is on); Esc or {GenieTake.App.ViewModels.HotkeyText.Text(_hotkeys.Get(HotkeyAction.WriteText))} again stops typing.");
    public string FadeHotkeyText
    {
        get
        {
            var line = PressLine(HotkeyAction.Fade, $"switches fading on and off: on, new strokes fade after {_screenInk.FadeSeconds} s; off, they stay until right-drag erases them.");
            // The extra sentence appears only when fading is on and a fading hotkey exists to
            // switch it.
            return line + (_screenInk.Fade && !_hotkeys.Get(HotkeyAction.Fade).IsNone() ? " Fading is on now." : "");
        }
    }

    /// <summary>The fading hotkey's combination, or empty when there is none.</summary>
    public string FadeHotkeyCombo
    {
        get
        {
            var hotkey = _hotkeys.Get(HotkeyAction.Fade);
            return hotkey.IsNone() ? "" : GenieTake.App.ViewModels.HotkeyText.Text(hotkey);
        }
    }

    public string WheelHotkeyText
    {
        get
        {
            var colour = _hotkeys.Get(HotkeyAction.ColorWheel);
            var size = _hotkeys.Get(HotkeyAction.SizeWheel);
            var parts = new[]
            {
                colour.IsNone() ? (string?)null : $"{GenieTake.App.ViewModels.HotkeyText.Text(colour)}+wheel changes the colour",
                size.IsNone() ? null : $"{GenieTake.App.ViewModels.HotkeyText.Text(size)}+wheel the size",
            }.OfType<string>();
            var said = string.Join(" and ", parts);
            return said.Length > 0 ? $"While a tool is on, {said}." : "Wheel changes are off: set them in Settings › Hotkeys.";
        }
    }

    public string CaptureTextHotkeyText => PressLine(HotkeyAction.CaptureText, "then drag around text anywhere on the screen to copy it (Esc or a right-click cancels).");

    public void ToggleDraw() => ScreenInkRequested?.Invoke(ScreenInkCommand.Draw);
    public void ToggleWhiteboard() => ScreenInkRequested?.Invoke(ScreenInkCommand.Whiteboard);
    public void ShowClickWave() => ScreenInkRequested?.Invoke(ScreenInkCommand.ClickWave);

    /// <summary>Takes the mode the window is in, so the buttons say what they would do.</summary>
    public void SetScreenInkMode(ScreenInkMode mode)
    {
        if (Set(ref _screenInkMode, mode, nameof(ScreenInkMode)))
            Notify(nameof(DrawButtonText), nameof(WhiteboardButtonText));
    }

    /// <summary>A hotkey's line: its combination and what it does, or that it has none.</summary>
    private string PressLine(HotkeyAction action, string does)
    {
        var hotkey = _hotkeys.Get(action);
        return hotkey.IsNone() ? NoHotkey : $"{GenieTake.App.ViewModels.HotkeyText.Text(hotkey)} {does}";
    }

    /// <summary>Loads the saved screen ink settings, or the defaults, and tells the window.</summary>
    private void InitializeScreenInk()
    {
        // Saved settings and the defaults both pass through Valid before use.
        _screenInk = (_preferences?.ScreenInk ?? new ScreenInkSettings(InkColor.Red, 4, 4, 70, InkColor.Yellow, false, 32)).Valid();
        Notify(nameof(ScreenInk), nameof(PenColorIndex), nameof(WaveColorIndex), nameof(PenWidth), nameof(FadeSeconds), nameof(WhiteboardPercent), nameof(Fade), nameof(TextSize), nameof(FadingDrawHotkeyText), nameof(FadeHotkeyText));
    }

    /// <summary>Tells the window that every hotkey line may have changed.</summary>
    private void NotifyPresentHotkeys()
    {
        Notify(nameof(DrawHotkeyText), nameof(FadingDrawHotkeyText), nameof(WhiteboardHotkeyText), nameof(ClickWaveHotkeyText), nameof(WriteTextHotkeyText), nameof(FadeHotkeyText), nameof(FadeHotkeyCombo), nameof(WheelHotkeyText), nameof(CaptureTextHotkeyText), nameof(SnapshotButtonToolTip), nameof(GrabTextButtonToolTip));
        RefreshTextHotkeys();
    }

    /// <summary>Rounds a slider's value to a whole number; -1 when it cannot be one.</summary>
    private static int Whole(double value)
    {
        // Keeps the cast below within int range. -1 is returned for NaN, infinities and huge
        // values so validation can reject them.
        if (!double.IsFinite(value) || Math.Abs(value) >= int.MaxValue)
            return -1;

        // Halves round away from zero, so 4.5 gives 5, -2.5 gives -3, and 4.4 gives 4.
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <returns>Whether the value changed; a refused change is read back by the control that made it.</returns>
    private bool ChangeScreenInk(ScreenInkSettings changed, string property)
    {
        // An unchanged value is neither saved nor notified.
        if (changed == _screenInk)
            return false;

        // An invalid value, or a colour a guest is using, is refused.
        if (changed.Valid() != changed || _markup?.GuestColors.Contains(changed.PenColor) == true)
        {
            // The control reads the old value back once the binding has finished writing.
            _post(() => Notify(property));
            return false;
        }

        _screenInk = changed;
        if (_preferences is not null)
            SavePreferences(_preferences with { ScreenInk = changed });

        Notify(property, nameof(ScreenInk));
        // The markup pen is told only after the new settings are stored and saved.
        MarkupPenChanged();
        return true;
    }

    /// <summary>Records the screen; null when screen recording is not available.</summary>
    public IScreenCapture? ScreenCapture { get; init; }

    public bool CanRecordScreen => ScreenCapture is not null;

    public bool IsScreenRecording => _screenRecording is not null;

    public string ScreenRecordButtonText => IsScreenRecording ? "Stop recording" : "Record screen…";

    /// <summary>Where recordings are saved, with the folder the capture handle would use when none is chosen.</summary>
    public string? ScreenRecordingsFolder => _screenSettings.Folder ?? ScreenCapture?.Folder;

    /// <summary>Whether the folder text is one the settings window chose, rather than the data folder's default.</summary>
    public bool IsScreenRecordingsFolderChosen => _screenSettings.Folder is not null;

    /// <summary>What the settings window shows when the chosen folder is not there or cannot be written to; null otherwise.</summary>
    public string? ScreenRecordingsFolderNotice
    {
        get => _screenRecordingsFolderNotice;
        private set => Set(ref _screenRecordingsFolderNotice, value);
    }

    /// <summary>Saves the chosen recordings folder.</summary>
    public void ChooseScreenRecordingsFolder(string folder)
    {
        // The folder passes through Valid first. If the result equals the current settings,
        // nothing is saved or notified.
        var changed = (_screenSettings with { Folder = folder }).Valid();
        if (changed == _screenSettings)
            return;

        _screenSettings = changed;
        if (_preferences is not null)
            SavePreferences(_preferences with { ScreenRecording = _screenSettings });

        // The notice is cleared because the new folder has not been checked yet; the check happens
        // when a recording starts.
        ScreenRecordingsFolderNotice = null;
        NotifyScreenRecordingsFolder();
    }

    private void NotifyScreenRecordingsFolder()
    {
        Notify(nameof(ScreenRecordingsFolder), nameof(IsScreenRecordingsFolderChosen), nameof(EditExportFolder), nameof(EditFootageFolder), nameof(CanExportEdit));
    }

    /// <summary>The folder the next recording goes to: the chosen one while it is there and can be written to, otherwise the capture's own folder, with a notice saying why.</summary>
    private string? UsableScreenRecordingsFolder()
    {
        // With no folder chosen, the capture's own folder is used and the notice is left as it is.
        if (_screenSettings.Folder is not { } folder)
            return ScreenCapture?.Folder;

        string? problem = null;
        if (!Directory.Exists(folder))
            problem = "is not there";
        else
            try
            {
                // A probe file with a random name is created and removed on close, to test write
                // access without leaving anything behind. Only IO and access errors count as
                // unwritable; any other exception propagates.
                File.Create(Path.Combine(folder, $".genietake-{Guid.NewGuid():N}.tmp"), 1, FileOptions.DeleteOnClose).Dispose();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problem = "cannot be written to";
            }

        if (problem is null)
        {
            ScreenRecordingsFolderNotice = null;
            return folder;
        }

        // The fallback folder may itself be null when there is no ScreenCapture.
        Log?.Invoke($"Screen recording folder {folder} {problem}; using {ScreenCapture?.Folder}.");
        ScreenRecordingsFolderNotice = $"{folder} {problem}, so new recordings go to {ScreenCapture?.Folder}. Choose another folder in Settings.";
        return ScreenCapture?.Folder;
    }

    /// <summary>The screen recording's status line; null when there is none.</summary>
    public string? ScreenRecordingStatus
    {
        get => _screenRecordingStatus;
        private set => Set(ref _screenRecordingStatus, value);
    }

    public string? LastScreenRecording { get; private set; }

    /// <summary>What the screen recording hotkeys do, for the window to show.</summary>
    public string? ScreenRecordingHotkeyText
    {
        get => _screenRecordingHotkeyText;
        private set => Set(ref _screenRecordingHotkeyText, value);
    }

    /// <summary>Starts a screen recording, or stops the one running.</summary>
    public Task StartOrStopScreenRecordingAsync() => StartOrStopScreenRecordingAsync(false);
}
