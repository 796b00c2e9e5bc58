namespace GenieTake.App.ViewModels;

using System.Collections.ObjectModel;
using System.Reflection;
using GenieTake.Core;
using GenieTake.Core.Photo;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Starts a recording of everything, or stops the ongoing one: the same action as the
    /// Bubble&apos;s button, so both do the same thing. A click while one starts or stops waits:
    /// there is nowhere to honestly do two at once.
    /// </summary>
    /// <param name="withoutMicrophone">Start without the microphone for this one time,
    /// whatever else is chosen (the screen recording panel&apos;s fix for a refused microphone).</param>
    private async Task StartOrStopScreenRecordingAsync(bool withoutMicrophone)
    {
        var recording = _screenRecording;
        if (recording != null)
        {
            // Stop is called first, and its result is what Finish saves or reports.
            Finish(recording, recording.Stop(), explanation: null, reveal: true);
            return;
        }

        // The flag holds through the awaited picker and start, so a second click in that time is
        // dropped rather than starting a second recording. The finally below clears it on every
        // way out.
        if (_startingScreenRecording || _quittingScreenRecording) return;

        var capture = ScreenCapture;
        if (capture == null)
        {
            ShowError("Screen recording is not available in this copy of GenieTake.");
            return;
        }

        _startingScreenRecording = true;
        try
        {
            var choice = ScreenRecordingChoiceNow(withoutMicrophone);

            ScreenCaptureStart? started;
            try
            {
                started = await PickAndStartAsync(capture, choice);
            }
            catch (Exception failure)
            {
                Log($"Starting a screen recording failed: {failure}");
                ShowError("Could not start the screen recording: " + failure.Message);
                return;
            }
            // Nothing was chosen (the picker's Cancel): carry on undisturbed.
            if (started == null) return;
            RememberScreenTarget(started.Target);

            var result = started.Started;
            // The open balloon offers its own way out for a refused microphone, so no error is
            // shown for it here.
            IsMicrophoneDenied = !result.Ok && result.Error == "macOS does not allow GenieTake to use the microphone.";
            if (!result.Ok)
            {
                if (!IsMicrophoneDenied) ShowError("Could not start the screen recording: " + result.Error);
                return;
            }

            var fresh = result.Value!;

            // The monitor can end the recording on its own (its only way to notice a start that
            // died at once): the moment becomes the clip, the state does not hang around.
            fresh.StoppedByItself += (saved, explanation) => _post(() => Finish(fresh, saved, explanation, reveal: true));

            // The microphone can leave mid-video (all in use, unplugged, turned off): the video
            // and the sound already on it are saved as they are, and the notice only says so.
            fresh.AudioLost += reason => _post(() =>
            {
                if (ReferenceEquals(_screenRecording, fresh)) ScreenRecordingNotice = reason;
            });

            // The bar in the Bubble moves with the recording's own voice.
            fresh.MicrophoneLevel += level => _post(() =>
            {
                if (ReferenceEquals(_screenRecording, fresh)) MicrophoneLevel = level;
            });

            _recordingWithMicrophone = choice.Microphone;
            // _screenRecording is set before HasStopped is checked. Finish only acts on the
            // recording in force, so the stop-on-arrival below would do nothing if this came
            // later.
            _screenRecording = fresh;
            // Closing a window of a one-window recording ends the recording in the moment it would
            // have begun.
            if (fresh.HasStopped)
            {
                // A recording that ended before it could be watched is still stopped and finished,
                // with the reason in the status line.
                var savedOnArrival = fresh.Stop();
                Finish(fresh, savedOnArrival, savedOnArrival.Ok
                    ? "The recording stopped as soon as it started (was the window closed?). Saved " + Path.GetFileName(savedOnArrival.Value)
                    : "The recording stopped as soon as it started (was the window closed?). " + savedOnArrival.Error, reveal: true);
                return;
            }
            // StopScreenRecordingForQuit can set _quittingScreenRecording while the picker or the
            // start is still awaited. A start that finishes after that point is stopped at once,
            // with nothing revealed, so no recording outlives the app.
            if (_quittingScreenRecording)
            {
                // Quitting began while the recording was starting: there is no one left to watch it.
                Finish(fresh, fresh.Stop(), explanation: null, reveal: false);
            }
            else
            {
                ScreenRecordingUpdated();
                RefreshScreenRecordingTime();
            }
        }
        finally
        {
            _startingScreenRecording = false;
        }
    }

    /// <summary>
    /// Shows what is to be recorded (the app's own picker), and asks the capture to
    /// start it. Null when the choosing came to nothing: Cancel, or the choosing of an
    /// area being cancelled from the screen itself.
    /// </summary>
    private async Task<ScreenCaptureStart?> PickAndStartAsync(IScreenCapture capture, ScreenRecordingChoice choice)
    {
        var candidates = capture.ListTargets();
        var picker = new CapturePickerViewModel(candidates, _screenSettings.Target,
            "Choose what to record", "Record", offerPart: true);
        capture.ShowPicker(picker);
        var target = await picker.Chosen;
        if (target == null) return null;

        if (target.Target == ScreenTarget.PartOfAScreen)
        {
            var drawn = await capture.ChoosePartAsync();
            if (drawn == null) return null;
            target = drawn;
        }

        // A drawn area is remembered as drawn; a listed one only while it is still the one listed.
        var remembered = target.Target.Part != null ? target.Target.Valid()
            : ScreenTargets.Find(target.Target, candidates) == target ? target.Target : null;

        return new(await capture.StartAsync(choice, target), remembered);
    }

    /// <summary>
    /// Tells the button of the time that has passed (the Bubble counts once a second).
    /// </summary>
    public void RefreshScreenRecordingTime()
    {
        var recording = _screenRecording;
        if (recording != null)
        {
            ScreenRecordingStatus = "Recording " + FormatElapsed(recording.Elapsed);
        }
    }

    /// <summary>
    /// Ends the recording as the app closes, and gives back the file it saved (null when
    /// there was none, or it could not be saved).
    /// </summary>
    public string? StopScreenRecordingForQuit()
    {
        // The flag is set even when nothing is recording, so a start still under way will see it.
        _quittingScreenRecording = true;

        var recording = _screenRecording;
        if (recording == null) return null;
        var saved = recording.Stop();
        Finish(recording, saved, explanation: null, reveal: false);
        return saved.Ok ? saved.Value : null;
    }

    /// <summary>
    /// Shows the Screen recordings folder.
    /// </summary>
    public void OpenScreenRecordingsFolder()
    {
        var capture = ScreenCapture;
        if (capture == null) return;
        var folder = UsableScreenRecordingsFolder();
        if (folder != null)
        {
            capture.OpenFolder(folder);
        }
    }

    /// <summary>
    /// Tells the Bubble menu the combination's state, after the hotkeys were set up at start.
    /// </summary>
    public void SetScreenRecordingHotkey(Result<string> registered)
    {
        if (registered.Ok)
        {
            ScreenRecordingHotkeyText = registered.Value + " starts and stops a recording from any app";
            return;
        }

        ScreenRecordingHotkeyText = "Hotkey unavailable (taken by another app)";

        // A taken combination bothers once.
        var preferences = _preferences;
        // The warning is saved as given only when there are preferences. Without them it shows on
        // every call.
        if (preferences != null && preferences.ScreenHotkeyWarned) return;
        ShowError("The screen recording hotkey is unavailable: " + registered.Error + " Use the Record button or the Bubble's menu.");
        if (_preferences != null) SavePreferences(_preferences with { ScreenHotkeyWarned = true });
    }

    /// <summary>
    /// Ends the recording&apos;s turn. Nothing happens once the recording has already ended
    /// another way or once another has begun.
    /// </summary>
    /// <param name="explanation">The line saying why the recording ended somewhere other than by
    /// the button; null says it was saved.</param>
    private void Finish(IScreenRecording recording, Result<string> saved, string? explanation,
        bool reveal)
    {
        // A recording can be finished twice: by the button and by StoppedByItself, or at quit.
        // Only the first call does anything. A late call for an old recording is also ignored
        // after a new one has begun.
        if (!ReferenceEquals(_screenRecording, recording)) return;
        _screenRecording = null;
        ScreenRecordingUpdated();

        if (!saved.Ok)
        {
            ScreenRecordingStatus = "The last recording could not be saved.";
            ShowError(explanation != null
                ? "The screen recording stopped: " + explanation
                : "The screen recording could not be saved: " + saved.Error);
            return;
        }

        LastScreenRecording = saved.Value!;
        ScreenRecordingStatus = explanation ?? "Saved " + Path.GetFileName(saved.Value!);
        if (reveal) ScreenCapture?.Reveal(saved.Value!);
    }

    /// <summary>
    /// The recording started or ended. The meter reads the microphone only while somebody is looking.
    /// </summary>
    private void ScreenRecordingUpdated()
    {
        // A notice belongs to one recording and is cleared when none is running.
        if (_screenRecording == null) ScreenRecordingNotice = null;
        UpdateMeter();
        Notify(nameof(IsScreenRecording), nameof(ScreenRecordButtonText),
            nameof(CanChangeScreenRecordingOptions), nameof(IsRecordingAudioLevelVisible));
    }

    private void RememberScreenTarget(ScreenTarget target)
    {
        if (target == _screenSettings.Target) return;

        _screenSettings = _screenSettings with { Target = target };
        if (_preferences != null) SavePreferences(_preferences with { ScreenRecording = _screenSettings });
    }

    /// <summary>
    /// 75 seconds reads "1:15", and 3725 seconds reads "1:02:05". Minutes are not padded under an
    /// hour.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed:mm\\:ss}"
            : $"{(int)elapsed.TotalMinutes}:{elapsed:ss}";

    /// <summary>
    /// The options of recording read unavailable while there is a recording to change them of.
    /// </summary>
    public bool CanChangeScreenRecordingOptions => !IsScreenRecording;

    public bool RecordMicrophone
    {
        get => _screenSettings.Microphone;
        // The meter restarts only when the setting actually changed.
        set { if (ChangeScreenSettings(_screenSettings with { Microphone = value }, nameof(RecordMicrophone))) UpdateMeter(); }
    }

    public bool RecordSystemSound
    {
        get => _screenSettings.SystemSound;
        set => ChangeScreenSettings(_screenSettings with { SystemSound = value }, nameof(RecordSystemSound));
    }

    public int ScreenQualityIndex
    {
        get => (int)_screenSettings.Quality;
        set
        {
            // An undefined value changes nothing. The posted notification makes the control read
            // back the quality in force.
            if (Enum.IsDefined((ScreenQuality)value)) ChangeScreenSettings(_screenSettings with { Quality = (ScreenQuality)value }, nameof(ScreenQualityIndex));
            else _post(() => Notify(nameof(ScreenQualityIndex)));
        }
    }

    public int ScreenFrameRateIndex
    {
        // Only 60 fps reads as index 1; any other stored rate reads as 0.
        get => _screenSettings.FramesPerSecond == 60 ? 1 : 0;
        set
        {
            if (value is 0 or 1) ChangeScreenSettings(_screenSettings with { FramesPerSecond = value == 1 ? 60 : 30 }, nameof(ScreenFrameRateIndex));
            else _post(() => Notify(nameof(ScreenFrameRateIndex)));
        }
    }

    /// <summary>
    /// A size guess for the combination being set (the estimator&apos;s table of numbers).
    /// </summary>
    public string? ScreenRecordingSizeEstimate
    {
        get
        {
            var capture = ScreenCapture;
            if (capture == null) return null;
            var bytes = capture.EstimateBytesPer10Minutes(_screenSettings.Quality, _screenSettings.FramesPerSecond, WithSound);
            // For example, 1,500,000,000 bytes reads "≈ 1.5 GB per 10 minutes" and 350,000,000
            // reads "≈ 350 MB per 10 minutes".
            return bytes >= 1_000_000_000
                ? $"≈ {bytes / 1e9:0.0} GB per 10 minutes"
                : $"≈ {bytes / 1e6:0} MB per 10 minutes";
        }
    }

    /// <summary>
    /// True once the microphones were listed and there was none: &quot;microphone&quot; offered
    /// nothing to record.
    /// </summary>
    private bool NoMicrophoneFound => _microphonesListed && _microphones.Count == 0;

    /// <summary>
    /// Whether the recording is expected to carry sound, from the sound choices.
    /// </summary>
    private bool WithSound => _screenSettings.SystemSound
        || (_screenSettings.Microphone && !NoMicrophoneFound);

    public ObservableCollection<string> Microphones { get; } = [];

    /// <summary>
    /// The chosen microphone (an index into the list).
    /// </summary>
    public int MicrophoneIndex
    {
        get => _microphoneIndex;
        set
        {
            // Out-of-range indexes, a repeat, and changes while recording are all refused. The
            // control is then told to show the index in force again.
            if (value < 0 || value >= _microphones.Count || value == _microphoneIndex
                || !CanChangeScreenRecordingOptions)
            {
                _post(() => Notify(nameof(MicrophoneIndex))); // back to the one in force
                return;
            }

            _microphoneIndex = value;
            Notify(nameof(MicrophoneIndex));
            ChangeScreenSettings(_screenSettings with { MicrophoneId = _microphones[value].Id });
            // The meter is restarted so that it listens to the newly chosen microphone.
            UpdateMeter();
        }
    }

    /// <summary>
    /// Tells what the microphones are not doing (none, or the list could not be read), and
    /// nothing at all when they are all at hand.
    /// </summary>
    public string? MicrophoneNote
    {
        get => _microphoneNote;
        private set => Set(ref _microphoneNote, value);
    }

    /// <summary>
    /// The height of the bar in the recording panel (0 to 1).
    /// </summary>
    public double MicrophoneLevel
    {
        get => _microphoneLevel;
        private set => Set(ref _microphoneLevel, value);
    }

    /// <summary>
    /// Whether the recording shows its own level while it records (remembered with the
    /// options).
    /// </summary>
    public bool ShowAudioLevelWhileRecording
    {
        get => _screenSettings.ShowAudioLevel;
        set
        {
            // This does not go through ChangeScreenSettings, so it can change while a recording
            // runs.
            if (value == _screenSettings.ShowAudioLevel) return;

            _screenSettings = _screenSettings with { ShowAudioLevel = value };
            if (_preferences != null) SavePreferences(_preferences with { ScreenRecording = _screenSettings });
            Notify(nameof(ShowAudioLevelWhileRecording), nameof(IsRecordingAudioLevelVisible));
        }
    }

    /// <summary>
    /// The bar is shown under a recording only while it records with the microphone
    /// (under System sound alone, nothing listens to any microphone).
    /// </summary>
    public bool IsRecordingAudioLevelVisible =>
        IsScreenRecording && _recordingWithMicrophone && _screenSettings.ShowAudioLevel;

    /// <summary>
    /// The last recording was refused the microphone (Microphone privacy setting). Cleared with
    /// the next refusal-free start.
    /// </summary>
    public bool IsMicrophoneDenied
    {
        get => _microphoneDenied;
        private set => Set(ref _microphoneDenied, value);
    }

    /// <summary>
    /// What the recording panel explains above Record (null: nothing to explain).
    /// </summary>
    public string? ScreenRecordingNotice
    {
        get => _screenRecordingNotice;
        private set => Set(ref _screenRecordingNotice, value);
    }

    /// <summary>
    /// Opens Windows settings at Microphone, for a user who wants sound turned back on.
    /// </summary>
    public void OpenMicrophonePrivacySettings() => ScreenCapture?.OpenMicrophonePrivacySettings();

    /// <summary>
    /// Starts recording for this one time without the microphone, whatever the recording
    /// panel&apos;s Microphone switch says (which it keeps).
    /// </summary>
    public Task RecordWithoutMicrophoneAsync()
    {
        IsMicrophoneDenied = false;
        return StartOrStopScreenRecordingAsync(withoutMicrophone: true);
    }

    /// <summary>
    /// Whether the recording panel is open (only then is the microphone read);
    /// <see cref="SetRecordingPanelOpen"/> is what the balloon calls when it opens or closes.
    /// </summary>
    public void SetRecordingPanelOpen(bool open)
    {
        _recordingPanelOpen = open;
        // The list is read again each time the panel opens, so a microphone plugged in meanwhile
        // shows up.
        if (open) RefreshMicrophones();
        UpdateMeter();
    }

    private void InitializeScreenRecording()
    {
        _screenSettings = (_preferences?.ScreenRecording
                           ?? new(true, true, null, ScreenQuality.Balanced, 30, true, null, null)).Valid();

        Notify(nameof(RecordMicrophone), nameof(RecordSystemSound), nameof(ScreenQualityIndex),
            nameof(ScreenFrameRateIndex), nameof(ScreenRecordingSizeEstimate),
            nameof(ShowAudioLevelWhileRecording));
        NotifyScreenRecordingsFolder();
    }

    /// <summary>
    /// Lists the microphones. A change of the list never moves the choice unasked: the same
    /// microphone when it is still in the list, otherwise the system's default one, otherwise
    /// the first one.
    /// </summary>
    private void RefreshMicrophones()
    {
        var capture = ScreenCapture;
        if (capture == null) return; // nothing to talk to: what is in force is left alone

        var listed = capture.ListMicrophones();
        _microphones.Clear();
        Microphones.Clear();
        // A failed listing leaves the list empty but not "listed", so NoMicrophoneFound stays
        // false. The microphone is then still offered to the recording.
        _microphonesListed = listed.Ok;
        if (!listed.Ok) MicrophoneNote = "Could not list the microphones: " + listed.Error;
        else
        {
            _microphones.AddRange(listed.Value!);
            foreach (var microphone in listed.Value!) Microphones.Add(microphone.Name);
            MicrophoneNote = _microphones.Count == 0 ? "No microphone found." : null;
        }

        var previous = _microphones.FindIndex(m => m.Id == _screenSettings.MicrophoneId);
        // FindIndex gives -1 when nothing matches, and Math.Max picks the larger index. With 3
        // microphones and no default among them, the result is max(-1, 0) = 0. With the default at
        // index 2, it is 2. With an empty list, it is max(-1, -1) = -1, meaning no choice.
        _microphoneIndex = previous >= 0 ? previous
            : Math.Max(_microphones.FindIndex(m => m.Id == capture.DefaultMicrophoneId),
                _microphones.Count > 0 ? 0 : -1);

        Notify(nameof(MicrophoneIndex), nameof(ScreenRecordingSizeEstimate));
    }

    private string? ChosenMicrophoneId =>
        _microphoneIndex >= 0 && _microphoneIndex < _microphones.Count ? _microphones[_microphoneIndex].Id
            : _screenSettings.MicrophoneId;

    /// <summary>
    /// The meter matches the panel: looking at the options, with a microphone in the
    /// combination, it says what the chosen microphone is hearing; recording, or
    /// closing the balloon, leaves it nothing.
    /// </summary>
    private void UpdateMeter()
    {
        // Every call first drops the old meter and zeroes the bar. Whichever early return follows,
        // no earlier meter is still listening.
        _meter?.Dispose();
        _meter = null;
        MicrophoneLevel = 0;
        if (IsScreenRecording) return;
        if (!_recordingPanelOpen || !_screenSettings.Microphone) return;
        var capture = ScreenCapture;
        if (capture == null || NoMicrophoneFound) return;

        IDisposable? meter = null;
        // The callback compares _meter with the meter it belongs to. Once UpdateMeter has replaced
        // or disposed that meter, its late levels are ignored. The compare only succeeds after
        // _meter is assigned below.
        meter = capture.WatchMicrophoneLevel(ChosenMicrophoneId, level =>
            _post(() => { if (ReferenceEquals(_meter, meter)) MicrophoneLevel = level; }));
        _meter = meter;
    }

    private ScreenRecordingChoice ScreenRecordingChoiceNow(bool withoutMicrophone)
    {
        // With no valid index, for example after a failed listing, the choice carries no
        // microphone id. ChosenMicrophoneId instead falls back to the remembered id.
        var microphoneNow = _microphoneIndex >= 0 && _microphoneIndex < _microphones.Count
            ? _microphones[_microphoneIndex].Id : null;

        var folder = _screenSettings.Folder;
        return new ScreenRecordingChoice(_screenSettings.FramesPerSecond, _screenSettings.Quality,
            _screenSettings.Microphone && !withoutMicrophone && !NoMicrophoneFound,
            _screenSettings.SystemSound, microphoneNow,
            folder != null && UsableScreenRecordingsFolder() == folder ? folder : null);
    }

    /// <summary>
    /// Changes the recording options and keeps the result. A repeat of what is in force
    /// changes nothing, and a change while recording is refused, changing nothing.
    /// </summary>
    private bool ChangeScreenSettings(ScreenRecordingSettings changed, string? property = null)
    {
        if (!CanChangeScreenRecordingOptions)
        {
            if (property != null) _post(() => Notify(property)); // back to what the balloon shows
            return false;
        }

        // Settings are records, so this is a value comparison: an equal copy counts as no change
        // and is not saved.
        if (changed == _screenSettings) return false;

        _screenSettings = changed;
        if (_preferences != null) SavePreferences(_preferences with { ScreenRecording = changed });
        if (property != null) Notify(property);
        Notify(nameof(ScreenRecordingSizeEstimate));
        return true;
    }

    /// <summary>
    /// What makes a recording smaller, or none at all.
    /// </summary>
    public IVideoShrinker? VideoShrinker { get; init; }

    /// <summary>
    /// The choices for shrinking a recording the next time one is shrunk. Not remembered.
    /// </summary>
    public int ShrinkResolutionIndex
    {
        get => _shrinkResolutionIndex;
        // The index is clamped rather than refused. For example, 7 becomes 3 and -1 becomes 0.
        set => Set(ref _shrinkResolutionIndex, Math.Clamp(value, 0, 3));
    }

    public int ShrinkQualityIndex
    {
        get => _shrinkQualityIndex;
        set => Set(ref _shrinkQualityIndex, Math.Clamp(value, 0, 2));
    }

    public double ShrinkFitUnderMb
    {
        get => _shrinkFitUnderMb;
        set => Set(ref _shrinkFitUnderMb, value);
    }

    public bool ShrinkEditExport
    {
        get => _shrinkEditExport;
        set => Set(ref _shrinkEditExport, value);
    }

    public ShrinkOptions ShrinkOptions => new(
        (ShrinkResolution)_shrinkResolutionIndex, (ShrinkQuality)_shrinkQualityIndex,
        _shrinkFitUnderMb > 0 ? _shrinkFitUnderMb : null);

    public bool Shrinking => _shrinkCancel != null;

    public bool CanShrinkVideo => VideoShrinker != null && !Shrinking;

    public double ShrinkProgress => _shrinkProgress;

    /// <summary>
    /// Status of the last shrink (until the next one).
    /// </summary>
    public string? ShrinkStatus
    {
        get => _shrinkStatus;
        private set => Set(ref _shrinkStatus, value);
    }

    /// <summary>
    /// The shrunk copy's file, from when it is finished.
    /// </summary>
    public string? ShrunkFile => _shrunkFile;

    /// <summary>
    /// Starts a shrink of the recording at the path. The shrunk copy goes beside it.
    /// </summary>
    public bool ShrinkVideo(string path)
    {
        if (!CanShrinkVideo || VideoShrinker is not { } shrinker) return false;

        if (!File.Exists(path))
        {
            ShowError(Path.GetFileName(path) + " is not there any more.");
            return false;
        }

        var options = ShrinkOptions;
        // A ".part" that is not a video, so nothing mistakes the half-written copy for one:
        // the shrinker writes it there, and it is made the actual copy only once it is all there.
        var temp = Path.Combine(Path.GetDirectoryName(path) ?? "",
            Path.GetFileNameWithoutExtension(path) + "-small (shrinking).part");

        // _shrinkCancel being non-null is what Shrinking means. It is set before the first
        // progress report, because ShowShrinkProgress ignores reports while Shrinking is false.
        _shrinkCancel = new();
        _shrinkingName = Path.GetFileName(path);
        _shrunkFile = null;
        ShowShrinkProgress(0);
        Notify(nameof(Shrinking), nameof(CanShrinkVideo), nameof(ShrunkFile));

        _shrink = ShrinkAsync(shrinker, path, temp, options, _shrinkCancel.Token);
        Track(_shrink);
        return true;
    }

    public void CancelShrink() => _shrinkCancel?.Cancel();

    public void OpenShrunkFolder()
    {
        if (_shrunkFile is { } file) ScreenCapture?.Reveal(file);
    }

    /// <summary>
    /// The shrink runs in the background; in the end it either becomes the copy beside the
    /// original or is thrown away, and the card is updated on the UI either way.
    /// </summary>
    private async Task ShrinkAsync(IVideoShrinker shrinker, string source, string temp,
        ShrinkOptions options, CancellationToken cancel)
    {
        string? status = null;
        string? file = null;
        string? error = null;
        var shrunk = false;

        try
        {
            await shrinker.ShrinkAsync(source, temp, options, new EditExportProgressReport(
                p => _post(() => ShowShrinkProgress(p))), cancel);
            // This marks that the shrinker finished writing temp. From here on, a failure means
            // the temporary file is this method's to delete.
            shrunk = true;

            // Only what the encoding finished with becomes the copy: beside the original,
            // marked -small, under a name not yet taken.
            file = VideoShrink.OutputPath(source, File.Exists, "-small");
            // File.Move without overwrite throws if the name was taken after OutputPath chose it.
            // The catch then removes the finished temporary file.
            File.Move(temp, file);
            status = VideoShrink.Outcome(Path.GetFileName(file), new FileInfo(source).Length,
                new FileInfo(file).Length, options);
        }
        catch (Exception failure)
        {
            file = null;
            // A finished temporary copy that could not be made the copy is removed; an
            // unfinished one is the shrinker's to remove.
            if (shrunk) TryDelete(temp);
            else if (File.Exists(temp))
            {
                Log?.Invoke("Shrink: " + temp + " was left behind (the shrinker could not delete it).");
            }

            // The shrink reads as cancelled only when this token asked for it. Any other
            // cancellation is reported as a failure.
            if (failure is OperationCanceledException && cancel.IsCancellationRequested)
            {
                status = "Shrink cancelled.";
            }
            else
            {
                // Shown plainly; the full story goes to the log.
                Log?.Invoke($"Shrinking {source} failed: {failure}");
                error = "The shrink failed: " + failure.Message;
            }
        }

        // Everything the card shows is changed on the UI side in one post. Progress reports posted
        // after this one find Shrinking false and are dropped.
        _post(() =>
        {
            _shrinkCancel?.Dispose();
            _shrinkCancel = null;
            _shrunkFile = file;
            ShrinkStatus = status;
            if (error != null) ShowError(error);
            Notify(nameof(Shrinking), nameof(CanShrinkVideo), nameof(ShrunkFile));
        });
    }

    /// <summary>
    /// Shows the progress, only while a shrink is running.
    /// </summary>
    private void ShowShrinkProgress(double progress)
    {
        if (!Shrinking) return;
        _shrinkProgress = progress;
        Notify(nameof(ShrinkProgress));
        // The percentage is truncated, so a progress of 0.426 shows 42%.
        ShrinkStatus = $"Shrinking {_shrinkingName}… {(int)(progress * 100)}%";
    }

    /// <summary>
    /// Saves pixels as a PNG in the Snapshot folder (numbered, never overwriting) and copies
    /// the same picture to the clipboard (a failed copy still leaves the file there). Null
    /// when nothing was saved.
    /// </summary>
    public async Task<string?> SaveSnapshotAsync(PhotoPixels pixels)
    {
        var imaging = PhotoImaging;
        var folder = SnapshotFolder;
        if (imaging == null || folder == null)
        {
            ShowError("Could not save the Snapshot: there is no Snapshot folder.");
            return null;
        }

        var path = "";
        try
        {
            // The PNG is encoded before any file is made, so a failed encoding leaves nothing in
            // the folder.
            var png = await imaging.EncodeAsync(pixels, PhotoFormat.Png, 100);
            Directory.CreateDirectory(folder);
            foreach (var name in PhotoSaveName.Numbered(folder,
                         $"Snapshot {_time.GetLocalNow():yyyy-MM-dd HHmmss}", ".png"))
            {
                path = name;
                FileStream stream;
                try
                {
                    // CreateNew fails when the name exists. Only that case moves on to the next
                    // number; any other IOException ends the save.
                    stream = new FileStream(path, FileMode.CreateNew);
                }
                catch (IOException) when (File.Exists(path))
                {
                    continue; // taken meanwhile: the next number
                }

                try
                {
                    await using (stream) await stream.WriteAsync(png);
                }
                catch
                {
                    // A write that failed is never left behind.
                    TryDeleteSnapshot(path);
                    throw;
                }

                break;
            }
        }
        catch (Exception failure)
        {
            Log($"Snapshot: saving failed: {failure}");
            ShowError("Could not save the Snapshot: " + failure.Message);
            return null;
        }

        // The copy runs only after the file is saved. A failed copy is reported, but the saved
        // path is still returned.
        try
        {
            await imaging.CopyToClipboardAsync(pixels);
        }
        catch (Exception failure)
        {
            Log($"Snapshot: copying failed: {failure}");
            ShowError("Saved " + Path.GetFileName(path) + ", but could not copy it: " + failure.Message);
        }

        return path;
    }

    private void TryDeleteSnapshot(string path)
    {
        try { File.Delete(path); }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
        {
            Log("Snapshot: could not delete " + path + ": " + cleanup.Message);
        }
    }

    public ObservableCollection<SavedTextRow> SavedTexts { get; } = [];

    /// <summary>
    /// The full sentence Preferences shows for Next Text.
    /// </summary>
    public string NextTextHotkeyText =>
        PressLine(HotkeyAction.NextText, "pastes the next text into the app you are in.");

    /// <summary>
    /// What Next Text will paste next.
    /// </summary>
    public string NextTextStatus
    {
        get
        {
            var next = NextSlot();
            if (next != null) return $"Next: Text {next.Value + 1}";
            // No slot left can mean two things. Either every text is empty, or every filled one
            // has been pasted. They get different lines.
            return SavedTexts.All(row => row.Text.Length == 0)
                ? "No texts yet: type one below."
                : "All pasted. Restart to begin again at Text 1.";
        }
    }

    /// <summary>
    /// What the hotkey of Text n pastes: the text numbered n (1-10), only when non-empty.
    /// </summary>
    public string? TakeText(int number)
    {
        // The number is checked against the same bound NextSlot uses, before indexing SavedTexts.
        if (number is < 1 or > SavedTextSettings.Count) return null;

        var text = SavedTexts[number - 1].Text;
        if (text.Length > 0) return TextPasting.ForClipboard(text);

        Log($"Text {number} is empty: nothing pasted.");
        return null;
    }

    /// <summary>
    /// What a Next Text press pastes: the next text, in order 1-10, to the end of the texts.
    /// </summary>
    public string? TakeNextText() => TakeNextText(out _);

    /// <summary>
    /// What a Next Text press pastes, also saying which number it was. The number is the
    /// cursor&apos;s to give back (<see cref="NextTextNotPasted"/>) when the paste could not
    /// reach the app.
    /// </summary>
    public string? TakeNextText(out int number)
    {
        number = 0;
        if (NextSlot() is not { } slot)
        {
            Log("Next text: nothing left to paste (Restart begins again at Text 1).");
            return null;
        }

        number = slot + 1;
        // The cursor moves past the slot just taken, so empty texts in between are skipped.
        // Suppose Texts 1 and 3 are filled and the cursor is 0. The first press gives Text 1 and
        // leaves the cursor at 1. The next press finds index 2, gives Text 3, and leaves the
        // cursor at 3.
        _nextTextFrom = slot + 1;
        RefreshNextText();
        return TextPasting.ForClipboard(SavedTexts[slot].Text);
    }

    /// <summary>
    /// Gives a number back to the texts: what a Next Text press could not paste is the next
    /// press&apos;s again. The cursor only ever moves back here.
    /// </summary>
    public void NextTextNotPasted(int number)
    {
        // A number at or past the cursor is ignored, so this can only move the cursor back. After
        // Text 3 was taken (cursor 3), giving back 3 sets the cursor to 2.
        if (number is < 1 or > SavedTextSettings.Count || number - 1 >= _nextTextFrom) return;

        _nextTextFrom = number - 1;
        RefreshNextText();
    }

    /// <summary>
    /// Next Text from Text 1 again, with no need to restart the app.
    /// </summary>
    public void RestartTexts()
    {
        _nextTextFrom = 0;
        RefreshNextText();
    }

    /// <summary>
    /// The next non-empty text at or after the current one (null: none left).
    /// </summary>
    private int? NextSlot()
    {
        for (var i = _nextTextFrom; i < SavedTextSettings.Count; i++)
        {
            if (SavedTexts[i].Text.Length > 0) return i;
        }

        return null;
    }

    private void InitializeTexts()
    {
        var texts = (_preferences?.Texts ?? new(null)).Valid().Texts;
        foreach (var row in SavedTexts) row.Load(texts[row.Number - 1]);
        RefreshNextText();
    }

    /// <summary>
    /// A text was edited on its card: kept with the preferences the moment it changes.
    /// What Next Text will paste next changes with it.
    /// </summary>
    private void OnTextEdited()
    {
        if (_preferences != null)
        {
            // A with-expression makes a new record, so assigning Texts below leaves the record
            // held in _preferences unchanged until SavePreferences receives the new one.
            var updated = _preferences with { Texts = new([.. SavedTexts.Select(r => r.Text)]) };
            SavePreferences(updated);
        }

        RefreshNextText();
    }

    /// <summary>
    /// Refreshes the marked next row and the status line.
    /// </summary>
    private void RefreshNextText()
    {
        var next = NextSlot();
        foreach (var row in SavedTexts) row.IsNext = row.Number - 1 == next;
        Notify(nameof(NextTextStatus));
    }

    /// <summary>
    /// The Text rows&apos; keys changed.
    /// </summary>
    private void RefreshTextHotkeys()
    {
        foreach (var row in SavedTexts)
        {
            // This relies on the Text actions being consecutive values of HotkeyAction, starting
            // at Text1. Row n maps to Text1 + n - 1.
            row.HotkeyText = _hotkeys.Get(HotkeyAction.Text1 + row.Number - 1) is var hotkey && !hotkey.IsNone()
                ? GenieTake.App.ViewModels.HotkeyText.Text(hotkey)
                : "Off";
        }

        Notify(nameof(NextTextHotkeyText));
    }

    public IUpdater? Updater { get; init; }

    /// <summary>
    /// Where the check stands.
    /// </summary>
    public UpdateState UpdateState => _updateState;

    /// <summary>
    /// A new version is there to be applied ("Restart now" and the notice line).
    /// </summary>
    public bool IsUpdateReady => UpdateState == UpdateState.Ready;

    /// <summary>
    /// What the Bubble shows in place of its version while a new version waits. Null to
    /// show the version normally.
    /// </summary>
    public string? UpdateNotice => IsUpdateReady
        ? "Update ready: GenieTake " + _updateVersion + ". It installs when you quit, or restart now."
        : null;

    /// <summary>
    /// The tray text that offers restarting at once instead of at the next quit.
    /// </summary>
    public string? UpdateTrayText => IsUpdateReady
        ? "Restart now to update to " + _updateVersion
        : null;

    /// <summary>
    /// Raised for the host to restart into the new version.
    /// </summary>
    public event Action? RestartToUpdateRequested;

    /// <summary>
    /// Restarting at once instead of at the next quit, when a new version is already there;
    /// quietly nothing at any other time.
    /// </summary>
    public void RestartToUpdate()
    {
        if (IsUpdateReady) RestartToUpdateRequested?.Invoke();
    }

    /// <summary>
    /// Looks for a new version and downloads it, unless a check is already being done, the
    /// one just done is waiting to be applied, or there is nothing to check at all.
    /// </summary>
    public Task CheckForUpdatesAsync()
    {
        // While a check is running, or an update is waiting, the task in force is handed back, so
        // callers await that one check. Only a finished check (none found, or failed) lets a new
        // one begin.
        if (Updater == null || IsUpdateReady || !_updateCheck!.IsCompleted) return _updateCheck!;

        return _updateCheck = CheckForUpdatesCoreAsync(Updater);
    }

    private async Task CheckForUpdatesCoreAsync(IUpdater updater)
    {
        try
        {
            SetUpdateState(UpdateState.Checking);
            var version = await updater.CheckAsync();
            if (version == null)
            {
                SetUpdateState(UpdateState.None);
                return;
            }

            SetUpdateState(UpdateState.Downloading);
            await updater.DownloadAsync();
            // The version is stored before the state becomes Ready. UpdateNotice and
            // UpdateTrayText read it when they are notified.
            _updateVersion = version;
            SetUpdateState(UpdateState.Ready);
            Log("Update ready: GenieTake " + version + ", applied at the next quit or on Restart now.");
        }
        catch (Exception failure)
        {
            // Nothing is applied; the version being run carries on, and what went wrong goes
            // to the log.
            Log("Update check failed (the running version carries on): " + failure.Message);
            // Failed counts as a finished check, so the next CheckForUpdatesAsync tries again.
            SetUpdateState(UpdateState.Failed);
        }
    }

    private void SetUpdateState(UpdateState state)
    {
        _updateState = state;
        Notify(nameof(UpdateState), nameof(IsUpdateReady), nameof(UpdateNotice),
            nameof(UpdateTrayText), nameof(TrayTooltip));
    }

    private static readonly string[] BackgroundAddOns = ["ai"];

    internal static readonly string[] FaceAddOns = ["ai", "face"];

    public static string Version { get; } =
        typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "unknown";

    public static IReadOnlyList<string> EditFootageTypes { get; } =
        [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".mp3", ".wav", ".m4a", ".wma", ".aac"];

    private static readonly TimeSpan GuestRetry = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan ResizeInterval = TimeSpan.FromMilliseconds(33);

    public static List<string> InkColorNames { get; } = new(Enum.GetNames<InkColor>());

    private string? ReadSnapshotFolder()
    {
        return SnapshotFolder;
    }

    private void WriteLog(string message)
    {
        Log(message);
    }

    private sealed class EditExportProgressReport : IProgress<double>
    {
        private readonly Action<double> _report;

        public EditExportProgressReport(Action<double> report)
        {
            _report = report;
        }

        public void Report(double value)
        {
            _report(value);
        }
    }
}
