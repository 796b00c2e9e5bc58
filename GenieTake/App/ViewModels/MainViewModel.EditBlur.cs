using System.Collections.ObjectModel;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    // The Indicator
    /// <summary>The tooltip of the tray icon: GenieTake and its Indicator.</summary>
    public string TrayTooltip => "GenieTake: " + IndicatorText +
        (Indicator == IndicatorKind.StandIn && _engine.SelectedClip is { } clip
            ? " (" + clip.Name + ")" : "") +
        // The update caption too.
        (IsUpdateReady ? " · Update ready" : "");

    /// <summary>
    /// The order of the arms matters. A switch in progress shows SWITCHING whatever the camera
    /// does, and the Clip state comes before any check of the camera. Only on live does the camera
    /// status choose between LIVE, starting and unavailable.
    /// </summary>
    void StateUpdated()
    {
        // "?" stands in only for the text; the StandIn tooltip leaves the Clip name out when none
        // is selected.
        var clip = _engine.SelectedClip?.Name ?? "?";
        (Indicator, IndicatorText, IndicatorDetail) = _state switch
        {
            SwitchState.TurningToClip =>
                (IndicatorKind.Switching, "SWITCHING…", $"Switching to the Clip \"{clip}\"."),
            SwitchState.TurningToLive =>
                (IndicatorKind.Switching, "SWITCHING…",
                 _personaIsSource
                     ? "Switching back to your Persona."
                     : "Switching back to your camera."),
            SwitchState.Clip =>
                (IndicatorKind.StandIn, "STAND-IN",
                 $"Meeting apps see the Clip \"{clip}\", not your camera." +
                 (_liveStatus == LiveSourceStatus.Running ? ""
                     : " The camera is unavailable.")),
            _ when _liveStatus == LiveSourceStatus.Running =>
                (IndicatorKind.Live, "LIVE", _personaIsSource
                    ? "Meeting apps see your Persona."
                    : $"Meeting apps see your camera ({_engine.LiveSourceName})."),
            _ when _liveStatus == LiveSourceStatus.Starting =>
                (IndicatorKind.CameraUnavailable, "Camera starting…",
                 "Meeting apps see the Placeholder until the camera delivers frames."),
            _ => (IndicatorKind.CameraUnavailable, "Camera unavailable",
                  (_engine.LiveSourceError ?? _lastLiveSourceMessage
                   ?? "The camera delivers no frames.")
                  + " Meeting apps see the Placeholder."),
        };
        // Every property below reads _state or _liveStatus, so all of them are raised together.
        Notify(nameof(Indicator), nameof(IndicatorText), nameof(IndicatorDetail),
               nameof(IndicatorAnnouncement), nameof(TrayTooltip),
               nameof(SwitchButtonText), nameof(CanSwitch), nameof(SwitchUnavailableReason),
               nameof(CanSelectClip), nameof(ClipSelectionCaption),
               nameof(LiveSourceSharingCaption));
        GhostUpdated();
    }

    /// <summary>
    /// What the switch button does from the current state: on the
    /// camera or heading back to it, it goes TO the Stand-In; on the Clip or
    /// heading there, it goes to LIVE.
    /// </summary>
    bool SwitchGoesToStandIn => _state is SwitchState.Live or SwitchState.TurningToLive;

    /// <summary>The switch button's caption.</summary>
    public string SwitchButtonText => SwitchGoesToStandIn ? "Switch to Stand-In" : "Switch to Live";

    /// <summary>
    /// Why the switch is unavailable: choosing it while the camera
    /// is out would end up on the Placeholder, which nobody asked for.
    /// </summary>
    public string? SwitchUnavailableReason =>
        !SwitchGoesToStandIn ? (_liveStatus == LiveSourceStatus.Running
            ? null : "The camera is unavailable, so GenieTake stays on the Clip.") :
        _engine.SelectedClip is null ? "Select a Clip first." : null;

    /// <summary>Whether the switch button is usable.</summary>
    public bool CanSwitch => SwitchUnavailableReason is null;

    /// <summary>The switch, both ways: off the camera to the Stand-In, back to LIVE.</summary>
    public void Switch()
    {
        var result = SwitchGoesToStandIn ? _engine.RequestStandIn() : _engine.RequestLive();
        if (!result.Ok)
            ShowError(result.Error);
    }

    /// <summary>The Global Hotkey's text, trailing the Indicator.</summary>
    public string HotkeyText
    {
        get => _hotkeyText;
        private set => Set(ref _hotkeyText, value);
    }

    /// <summary>
    /// Takes the Global Hotkey's registration for the
    /// SWITCH action, shown on the switch button and in the tray menu.
    /// </summary>
    public void SetHotkey(Result<string> registered)
    {
        HotkeyText = registered.Ok ? "Hotkey: " + registered.Value
                                   : "Hotkey unavailable: " + registered.Error;
        SetHotkeyStatus(HotkeyAction.Switch, registered);
    }

    /// <summary>A visible error message, or null: no failure is silent.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { if (Set(ref _errorMessage, value)) Notify(nameof(HasError)); }
    }

    public bool HasError => _errorMessage is not null;

    public void ShowError(string message) => ErrorMessage = message;
    public void DismissError() => ErrorMessage = null;

    /// <summary>
    /// The recording check runs first, so a message that ended a recording updates the start button
    /// whatever kind the message is.
    /// </summary>
    void OnEngineError(EngineMessage message)
    {
        // A stopped recording says so (changes happen only between
        // recordings), and the start button with it.
        if (_isRecording && !_engine.IsRecording)
        {
            _isRecording = false;
            RecordingUpdated();
        }

        // Camera failures go to the Indicator, not the error banner.
        if (message.Kind == EngineMessageKind.LiveSourceFailure)
        {
            ReadEngineState();
            // The message is kept only while the camera is still down. Once it runs again, the
            // last message is left untouched.
            if (_liveStatus != LiveSourceStatus.Running)
                _lastLiveSourceMessage = message.Text;
            StateUpdated();
        }
        else
            ShowError(message.Text);
    }

    /// <summary>Cameras the SwitchCamera driver lists, for the chooser.</summary>
    public ObservableCollection<string> LiveSources { get; }

    /// <summary>
    /// The live source chooser (allowed only between
    /// recordings): changing it switches the driver right away and
    /// remembers the choice.
    /// </summary>
    public string? SelectedLiveSource
    {
        get => _selectedLiveSource;
        set
        {
            if (value is null || value == _selectedLiveSource)
                return;
            if (!CanChangeLiveSource)
            {
                // WPF wrote the selection back; so does AppKit now,
                // so nothing silently diverges.
                _post(() => Notify(nameof(SelectedLiveSource)));
                return;
            }
            // The change runs asynchronously; the setter returns before the Engine has switched.
            Track(ChangeLiveSourceAsync(value));
        }
    }

    /// <summary>Whether the live source chooser is usable.</summary>
    public bool CanChangeLiveSource => !_isRecording && !PersonaHasNothingToShow;

    /// <summary>The caption above the chooser when it is not usable.</summary>
    public string? LiveSourceCaption =>
        !_isRecording ? PersonaHasNothingToShow
                            ? "Choose a Persona photo, or turn Persona off, to change the camera."
                            : null
                      : "Stop recording to change the camera.";

    /// <summary>
    /// The honest note for a SHARED camera: the picture comes as
    /// the sharing app provides it, not in the app's format.
    /// </summary>
    public string? LiveSourceSharingCaption =>
        !_engine.LiveSourceShared || _liveStatus != LiveSourceStatus.Running ? null
            : "Sharing the camera with another app; picture format is set by that app";

    /// <summary>Lists the cameras and selects the current one.</summary>
    public async Task RefreshLiveSourcesAsync()
    {
        var sources = await _engine.ListLiveSourcesAsync();
        LiveSources.Clear();
        foreach (var source in sources)
            LiveSources.Add(source);
        // The current source may be missing from the driver's list. It is put first so the chooser
        // can still show it.
        if (!LiveSources.Contains(_engine.LiveSourceName))
            LiveSources.Insert(0, _engine.LiveSourceName);
        // The field is set directly so that selecting it does not start a change.
        _selectedLiveSource = _engine.LiveSourceName;
        Notify(nameof(SelectedLiveSource));
    }

    async Task ChangeLiveSourceAsync(string name)
    {
        // The new choice shows at once while the change is still running.
        _selectedLiveSource = name;
        Notify(nameof(SelectedLiveSource));
        // Changes run one at a time; a second choice waits for the first to finish.
        await _sourceChange.WaitAsync();
        Result result;
        try
        {
            // Persona is checked again after the wait, because it may have changed while this
            // change queued.
            result = PersonaHasNothingToShow
                ? Result.Fail("Choose a Persona photo, or turn Persona off, to change the camera.")
                : await ChangeSourceAsync(name, _personaIsSource);
        }
        finally
        {
            _sourceChange.Release();
        }
        // Upon failure the Engine kept the previous source.
        _selectedLiveSource = _engine.LiveSourceName;
        _post(() => Notify(nameof(SelectedLiveSource)));
        if (!result.Ok)
        {
            ShowError(result.Error);
            return;
        }
        if (_preferences is not null)
            SavePreferences(_preferences with { LiveSource = name });
        StateUpdated();
    }

    static string StartWhen => PlatformText.StartWhen(PlatformText.Mac);
    static string Tray => PlatformText.Tray(PlatformText.Mac);

    /// <summary>
    /// The Start-when checkbox's caption: name the place so the
    /// setting is predictable on a first Launch.
    /// </summary>
    public string StartAtLoginText => PlatformText.StartAtLogin(PlatformText.Mac);
    /// <summary>"Keep GenieTake running." (macOS: "window closed").</summary>
    public string KeepRunningText => PlatformText.KeepRunning(PlatformText.Mac);
    /// <summary>The one-time Tray-icon reminder.</summary>
    public string KeepRunningNote => PlatformText.KeepRunningNote(PlatformText.Mac);

    /// <summary>
    /// Whether the system starts GenieTake at login (off by
    /// default). A failed change leaves the setting as it was
    /// and says why.
    /// </summary>
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            if (value == _startWithWindows)
                return;
            // The field changes only when the system accepted the change.
            var result = _startup.SetEnabled(value);
            if (result.Ok)
            {
                _startWithWindows = value;
                StartupNotice = value ? _startup.Notice : null;
            }
            else
                // The toggle is left where it was, and the failure is shown.
                ShowError("Could not change Start " + StartWhen + ": " + result.Error);
            // The notify always goes out, so a checkbox the view already flipped snaps back after
            // a failure.
            _post(() => Notify(nameof(StartWithWindows), nameof(StartWithWindowsCaption)));
        }
    }

    /// <summary>The app's version in the fixed footer.</summary>
    public string AppVersion => Version;

    /// <summary>
    /// The caption above the Start-at-login checkbox when it cannot be told
    /// about this Exe: an unavailable place, or a Launch item that
    /// starts a Different location — with the remedy.
    /// </summary>
    public string? StartWithWindowsCaption =>
        _startup.Unavailable ??
        (_startup.PointsElsewhere ? PlatformText.PointsElsewhere(PlatformText.Mac)
                                  : null);

    /// <summary>The note about the start-at-login registration.</summary>
    public string? StartupNotice
    {
        get => _startupNotice;
        private set => Set(ref _startupNotice, value);
    }

    /// <summary>
    /// The left rail's open tab, remembered between runs.
    /// </summary>
    public string SelectedRailTab
    {
        get => RailTabs.Restore(_preferences?.RailTab);
        set
        {
            // Unknown names, the current tab, or no loaded preferences are ignored. Without
            // preferences the getter keeps returning the restored default.
            if (!RailTabs.Names.Contains(value) || value == SelectedRailTab
                || _preferences is null)
                return;
            SavePreferences(_preferences with { RailTab = value });
            Notify(nameof(SelectedRailTab));
        }
    }

    void SavePreferences(AppPreferences preferences)
    {
        // The in-memory preferences change even when writing them fails, so the value holds for
        // this run and the error is shown.
        _preferences = preferences;
        var result = preferences.Save(_preferencesFolder);
        // No failure is silent.
        if (!result.Ok)
            ShowError(result.Error);
    }

    /// <summary>The video blur engine.</summary>
    public IVideoBlurrer? VideoBlurrer { get; init; }

    // Blur area: blur one area of a
    // whole real video. The cut and the uncut Footage stay; the blurred
    // copy replaces the Segment.
    public bool CanBlurEditArea =>
        VideoBlurrer is not null && EditBlurTarget is not null && !EditBlurring;

    /// <summary>The Footage's frame, for the rail's area dialog.</summary>
    public PixelSize EditBlurFrame
    {
        get
        {
            var project = OpenProject;
            return project is null ? Timeline.DefaultFrame : Timeline.FrameSize(project);
        }
    }

    /// <summary>
    /// The area stays on only while the Segment it was drawn for is still the single target.
    /// Changing the selection hides it without clearing the fields.
    /// </summary>
    public bool EditBlurAreaOn => _editBlurSegment is not null
        && EditBlurTarget?.Id == _editBlurSegment;

    public PixelRect? EditBlurRect
    {
        // While the area is off this reads null, even if a rectangle is still stored.
        get => EditBlurAreaOn ? _editBlurRect : null;
        set
        {
            _editBlurRect = value;
            Notify(nameof(EditBlurRect), nameof(CanApplyEditBlur));
        }
    }

    /// <summary>Whether <see cref="ApplyEditBlurAsync"/> would do something.</summary>
    public bool CanApplyEditBlur =>
        EditBlurAreaOn && _editBlurRect is { Width: > 0, Height: > 0 } && !EditBlurring;

    /// <summary>
    /// A blur counts as running exactly while its cancel source exists. ApplyEditBlurAsync creates
    /// it and BlurEditAsync clears it.
    /// </summary>
    public bool EditBlurring => _editBlurCancel is not null;

    public double EditBlurProgress => _editBlurProgress;

    public string EditBlurStatus
    {
        get => _editBlurStatus;
        private set => Set(ref _editBlurStatus, value);
    }

    /// <summary>
    /// The Segment an area blur applies to: the selected Segment, and only
    /// when it is ONE, on the Video track, and its Footage is a real video
    /// (a picture Clip is already just an area of one image).
    /// </summary>
    Segment? EditBlurTarget
    {
        get
        {
            var project = OpenProject;
            if (project is not null)
            {
                var selected = (project.Segments ?? Array.Empty<Segment>())
                    .Where(s => _editSelection.Contains(s.Id)
                        && Timeline.TracksOf(project, TrackKind.Video).Any(t => t.Id == s.TrackId))
                    .ToList();
                // No selection, or more than one selected Segment, gives no target.
                if (selected is { Count: 1 })
                {
                    var segment = selected[0];
                    if (project.Footage?.FirstOrDefault(f => f.Id == segment.FootageId)?.Kind
                        == FootageKind.Video)
                        return segment;
                }
            }
            return null;
        }
    }

    /// <summary>Turns the area-drawing step on for the target Segment.</summary>
    public bool StartEditBlurArea()
    {
        if (!CanBlurEditArea) return false;
        // The ! holds because CanBlurEditArea has just checked that the target exists.
        _editBlurSegment = EditBlurTarget!.Id;
        _editBlurRect = null;
        NotifyEditBlur();
        return true;
    }

    /// <summary>Turns the area-drawing step back off.</summary>
    public void CancelEditBlurArea()
    {
        _editBlurSegment = null;
        _editBlurRect = null;
        NotifyEditBlur();
    }

    /// <summary>Cancels a blur already running; files are removed by the run itself.</summary>
    public void CancelEditBlur() => _editBlurCancel?.Cancel();

    /// <summary>
    /// Blurs the chosen area of the target Segment's video and swaps the
    /// blurred copy in as the Segment's Footage. The cut and the uncut Footage stay; the blurred copy sits
    /// next to the original or, where it cannot be written there, in GenieTake's
    /// own folder. Returns whether it finished: false after a cancel, a
    /// failure, or a Project change that made the Segment gone.
    /// </summary>
    public async Task<bool> ApplyEditBlurAsync()
    {
        // Each condition is read again because the UI may call this after the state changed.
        // Returning false here shows no message.
        if (!CanApplyEditBlur || VideoBlurrer is not { } blurrer
            || EditEngine is not { } engine || OpenProject is not { } project
            || EditBlurTarget is not { } segment)
            return false;
        // First cannot miss here: EditBlurTarget returned the Segment only after finding its
        // Footage with the Video kind.
        var original = (project.Footage ?? Array.Empty<Footage>())
            .First(f => f.Id == segment.FootageId);
        var name = Path.GetFileName(original.Path);
        if (!File.Exists(original.Path))
        {
            ShowError(name + " is missing. Locate it before blurring an area of it.");
            return false;
        }
        // The drawn area is mapped through the Timeline before any file is written, so a refusal
        // leaves nothing on disk.
        var mapped = Timeline.BlurArea(project, segment.Id, _editBlurRect!.Value);
        if (!mapped.Ok)
        {
            ShowError(mapped.Error);
            return false;
        }
        // BlurTarget has already shown the error when it returns null.
        if (BlurTarget(original.Path) is not { } target)
            return false;
        var (folder, temp) = target;
        // The cancel source must exist before the first progress call and before the blur task
        // starts, because EditBlurring reads it and ShowEditBlurProgress drops any report while it
        // is null.
        _editBlurCancel = new CancellationTokenSource();
        _editBlurringName = name;
        ShowEditBlurProgress(0);
        NotifyEditBlur();
        var cancel = _editBlurCancel.Token;
        var blur = BlurEditAsync(blurrer, engine, project, segment, original,
            mapped.Value, folder, temp, cancel);
        // The task is kept so a replacing blur can await this one through
        // CancelEditBlurAndWaitAsync.
        _editBlur = blur;
        return await blur;
    }

    /// <summary>
    /// Cancels a blur already running and waits for it to be finished and gone
    /// — for a confirmed replacement: the new blur then does not fight the old
    /// one writing its files at the same time (one file can belong to only
    /// one running operation).
    /// </summary>
    Task? CancelEditBlurAndWaitAsync()
    {
        // The returned task is the last blur started; it is null if none ever ran, and it may
        // already be complete.
        CancelEditBlur();
        return _editBlur;
    }

    async Task<bool> BlurEditAsync(
        IVideoBlurrer blurrer, IEditEngine engine, Project project, Segment segment,
        Footage original, PixelRect area, string folder, string temp, CancellationToken cancel)
    {
        var name = Path.GetFileName(original.Path);
        string? status = null, error = null, made = null;
        var applied = false;
        try
        {
            await blurrer.BlurAsync(original.Path, temp, area,
                new EditExportProgressReport(
                    report => _post(() => ShowEditBlurProgress(report))),
                cancel);
            // The "-blurred" name, counting on: the User can blur the same
            // video over several areas.
            made = VideoShrink.OutputPath(Path.Combine(folder, name),
                path => File.Exists(path), "-blurred");
            // If a file appeared at that path in the meantime, the move throws and the catch below
            // handles it.
            File.Move(temp, made);
            var probe = await engine.ProbeAsync(made);
            // The Project is read again because the awaits above let the User edit, undo or switch
            // Projects while the blur ran.
            var currentProject = OpenProject;
            if (!probe.Playable)
            {
                Log?.Invoke($"Blur area: {made} is not usable: {probe.Refusal} ({probe.Detail})");
                error = "The blurred copy cannot be used: " + probe.Refusal + ".";
            }
            else if (currentProject is not null && currentProject.Id == project.Id
                && currentProject.Footage?.FirstOrDefault(f => f.Id == original.Id)?.Path == original.Path
                && currentProject.Segments?.FirstOrDefault(s => s.FootageId == original.Id
                    && Timeline.TracksOf(currentProject, TrackKind.Video)
                        .Any(t => t.Id == s.TrackId)) is { } cut)
                applied = ChangeEditTimeline(p => Timeline.ReplaceFootage(p, cut.Id,
                    new Footage(ProjectFiles.NewId(), made, probe.Kind, probe.Length,
                        probe.Width, probe.Height, probe.HasSound)));
            else
                error = "The blurred copy was not used: the Segment changed while it was made.";
            if (applied)
                status = $"Blurred an area of {name} into {Path.GetFileName(made)}.";
        }
        catch (Exception ex)
        {
            // The blurrer removes its own file on a normal failure; one it
            // could not remove is reported in the log.
            if (made is not null || !File.Exists(temp))
                TryDelete(temp);
            else
                Log?.Invoke("Blur area: " + temp
                    + " was left behind (the blurrer could not delete it).");
            // A cancel is recognised by the token, not by the exception type, so any failure after
            // a cancel request is reported as cancelled.
            if (cancel.IsCancellationRequested)
                status = "Blur cancelled.";
            else
            {
                Log?.Invoke($"Blurring {original.Path} failed: {ex}");
                error = "The blur failed: " + ex.Message;
            }
        }
        // A copy that was moved into place but not applied is removed, whether it was unplayable,
        // the Segment changed, or a later step threw.
        if (!applied && made is not null)
            TryDelete(made);
        // Clearing the source ends EditBlurring, so progress reports still queued on the UI thread
        // are ignored afterwards.
        _editBlurCancel!.Dispose();
        _editBlurCancel = null;
        // The blurred copy is in: the drawn area goes with it.
        if (applied)
        {
            _editBlurSegment = null;
            _editBlurRect = null;
        }
        // A null status on failure also clears the last progress text.
        EditBlurStatus = status;
        if (error is not null)
            ShowError(error);
        NotifyEditBlur();
        return applied;
    }

    /// <summary>
    /// A folder to put the blurred copy in, with its working file already
    /// made there; null (and the failure stated) when the original folder and
    /// GenieTake's own folder are both read-only.
    /// </summary>
    (string Folder, string Temp)? BlurTarget(string original)
    {
        // For example, "talk.mov" gives "talk-blurred (blurring).part".
        var workingName = Path.GetFileNameWithoutExtension(original) + "-blurred (blurring).part";
        // The original's folder is tried first, then GenieTake's own folder. The first one that
        // takes the working file wins.
        foreach (var folder in new[] { Path.GetDirectoryName(original) ?? "",
                                       Path.Combine(_preferencesFolder, BlurredFolderName) })
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Writing an empty file both tests that the folder is writable and claims the
                // working file; an existing file of that name is emptied.
                File.WriteAllBytes(Path.Combine(folder, workingName), []);
                return (folder, Path.Combine(folder, workingName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("Blur area: cannot write in " + folder + ": " + ex.Message);
            }
        }
        ShowError("The blurred copy cannot be written next to " + Path.GetFileName(original) +
                  " or in GenieTake's own folder.");
        return null;
    }

    void ShowEditBlurProgress(double progress)
    {
        if (!EditBlurring) return;      // a report that arrived late
        _editBlurProgress = progress;
        Notify(nameof(EditBlurProgress));
        // The fraction is truncated, not rounded: 0.999 shows as 99%.
        EditBlurStatus = $"Blurring {_editBlurringName}… {(int)(progress * 100)}%";
    }

    /// <summary>
    /// Keeps the blur state on the Timeline: undone or cut away, the area drawn for that Segment goes
    /// with it.
    /// </summary>
    void RefreshEditBlur()
    {
        // The area is kept while a blur runs, so the finishing run still decides whether it goes.
        if (_editBlurSegment is not null && !EditBlurAreaOn && !EditBlurring)
        {
            _editBlurSegment = null;
            _editBlurRect = null;
        }
        NotifyEditBlur();
    }

    void NotifyEditBlur() => Notify(nameof(CanBlurEditArea), nameof(EditBlurAreaOn),
        nameof(EditBlurRect), nameof(CanApplyEditBlur), nameof(EditBlurring), nameof(EditBlurFrame));

    /// <summary>Where the Projects are kept, inside GenieTake's own folder.</summary>
    string EditProjectsFolder => Path.Combine(_preferencesFolder, "Projects");

    /// <summary>The Projects, by name, for the rail's list.</summary>
    public ObservableCollection<EditProjectItem> EditProjects { get; }

    /// <summary>The Project that is open in Edit; assigning it opens that Project.</summary>
    public EditProjectItem? OpenEditProject
    {
        get => EditProjects.FirstOrDefault(p => p.IsOpen);
        set { if (value is not null && value.Id != _openEditProjectId) OpenEditProjectById(value.Id); }
    }

    /// <summary>The Timeline area's hint when it holds nothing.</summary>
    public string EditEmptyText => _openEditProjectId is null
        ? "Make a Project to start editing."
        : EditFootage.Count == 0 ? "Add footage to start." : "Double-click footage, or drag it onto the timeline.";

    void InitializeEdit()
    {
        // Projects that load are kept. The issues are joined into one message, appended to any
        // error already showing.
        var (loaded, issues) = ProjectFiles.LoadAll(EditProjectsFolder);
        _editProjects.AddRange(loaded);
        if (issues.Count > 0)
        {
            var message = string.Join(" ", issues);
            ShowError(HasError ? ErrorMessage + " " + message : message);
        }
        // The open one is remembered; a Project deleted since may be the one
        // GenieTake was closed with (ProjectWindow.xaml.cs `TryRestoreOpenProject`).
        _openEditProjectId = _editProjects.Any(p => p.Id == _preferences?.EditProject)
            ? _preferences!.EditProject : null;
        if (EditEngine is not null)
        {
            // The player's position and whether it plays.
            EditEngine.PlaybackChanged += (at, playing) =>
                _post(() => OnEditPlayback(at, playing));
        }
        RefreshEditProjects();
    }

    /// <summary>Makes a new Project and opens it (ProjectWindow.xaml.cs `NewProjectButton_Click`).</summary>
    public bool NewEditProject(string name)
    {
        var checkedName = Project.CheckName(name);
        if (!checkedName.Ok)
        {
            ShowError(checkedName.Error);
            return false;
        }
        // The Project is written before it enters the list, so a failed save leaves nothing in
        // memory.
        var project = new Project(ProjectFiles.NewId(), checkedName.Value);
        var saved = ProjectFiles.Save(EditProjectsFolder, project);
        if (!saved.Ok)
        {
            ShowError(saved.Error);
            return false;
        }
        _editProjects.Add(project);
        OpenEditProjectById(project.Id);
        return true;
    }

    /// <summary>Gives a Project a new name (ProjectWindow.xaml.cs `RenameProjectButton_Click`).</summary>
    public bool RenameEditProject(EditProjectItem item, string newName)
    {
        var checkedName = Project.CheckName(newName);
        if (!checkedName.Ok)
        {
            ShowError(checkedName.Error);
            return false;
        }
        var project = _editProjects.FirstOrDefault(p => p.Id == item.Id);
        // An item no longer in the list returns false without a message.
        return project is not null && ChangeEditProject(project with { Name = checkedName.Value });
    }

    /// <summary>The confirmation shown before a Project is deleted — one
    /// window, stating what happens and what does not.</summary>
    public string EditProjectDeletePrompt(EditProjectItem item) =>
        "The Project \"" + item.Name + "\" is deleted. Its video and sound files are not touched.";

    /// <summary>
    /// Deletes a Project's own folder and everything in it — the User's media
    /// files are never OUR business; the confirmation says that up front
    /// (ProjectWindow.xaml.cs `ConfirmDelete`).
    /// </summary>
    public void DeleteEditProject(EditProjectItem item)
    {
        // The folder is deleted before the list changes, so a failed delete keeps the Project
        // listed.
        var removed = ProjectFiles.Delete(EditProjectsFolder, item.Id);
        if (!removed.Ok)
        {
            ShowError(removed.Error);
            return;
        }
        _editProjects.RemoveAll(p => p.Id == item.Id);
        // Deleting the open Project closes Edit and remembers that none is open.
        if (item.Id == _openEditProjectId)
            OpenEditProjectById(null);
        else
            RefreshEditProjects();
    }

    /// <summary>Writes a changed Project and reloads the rail/timeline from it.</summary>
    bool ChangeEditProject(Project changed)
    {
        var saved = ProjectFiles.Save(EditProjectsFolder, changed);
        if (!saved.Ok)
        {
            ShowError(saved.Error);
            return false;
        }
        _editProjects[_editProjects.FindIndex(p => p.Id == changed.Id)] = changed;
        RefreshEditProjects();
        return true;
    }

    /// <summary>Opens a Project in Edit, remembering it for the next run.</summary>
    void OpenEditProjectById(string? id)
    {
        _openEditProjectId = id;
        if (_preferences is not null)
            SavePreferences(_preferences with { EditProject = id });
        RefreshEditProjects();
    }

    void RefreshEditProjects()
    {
        // The list is rebuilt whole, sorted by current culture ignoring case, so "alpha" comes
        // before "Beta".
        EditProjects.Clear();
        foreach (var project in _editProjects.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            EditProjects.Add(new EditProjectItem(project.Id, project.Name, project.Id == _openEditProjectId));
        Notify(nameof(OpenEditProject), nameof(EditEmptyText));
        RefreshEditFootage();
    }

    // The Trim arithmetic is the Core's (Timeline.Trimmed): the no-overlap
    // rule cannot drift between the player's trim-drag snap target and the
    // Timeline.

    /// <summary>How a Trim dragged to a moment would land; see Timeline.Trimmed.</summary>
    public EditDropTarget EditTrimTarget(
        string segmentId, TrimEdge edge, TimeSpan to, TimeSpan snapWithin)
    {
        var project = OpenProject;
        if (project is null)
            return new EditDropTarget(false, to, []);
        // The trim is computed at the snapped moment, so the preview matches where the Trim lands.
        var snapped = TrimTo(project, segmentId, to, snapWithin);
        var remaining = Timeline.Trimmed(project, segmentId, edge, snapped);
        // The drop counts as valid only when some Segment remains after the trim.
        return new EditDropTarget(remaining.Count > 0, snapped,
            [.. remaining.Select(s => new EditDropPlace(s.TrackId, s.Start, s.Length))]);
    }
}
