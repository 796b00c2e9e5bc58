using System.Collections.ObjectModel;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>What the app's window shows. The window switches on Screen.</summary>
public sealed partial class MainViewModel : Observable
{
    #region Edit

    /// <summary>The shell wires the real engine at its composition root; without one
    /// the Edit view cannot edit.</summary>
    public IEditEngine? EditEngine { get; init; }

    /// <summary>Trims the Segment to the snapped point. False when there is no open
    /// Project, when the trim would change nothing, or when the save refuses.</summary>
    public bool TrimEditSegment(string segmentId, TrimEdge edge, TimeSpan to, TimeSpan snapWithin)
    {
        Project? project = OpenProject;
        if (project is null) return false;
        TimeSpan at = TrimTo(project, segmentId, to, snapWithin);
        IReadOnlyList<Segment> existing = project.Segments ?? [];
        // Nothing is saved when every Segment the trim would produce already exists in the Project
        // unchanged, so a trim onto the current edge saves nothing.
        if (Timeline.Trimmed(project, segmentId, edge, at).All(s => existing.Contains(s))) return false;
        return ChangeEditTimeline(p => Timeline.Trim(p, segmentId, edge, at));
    }

    /// <summary>Splits the Segment under the playhead.</summary>
    public string? SplitEditAtPlayhead()
    {
        int count = 0;
        TimeSpan at = EditPlayhead;
        // Split only adds Segments, so the count is the Segments after the split minus those
        // before. It is set inside the change and read only after ChangeEditTimeline has run.
        return ChangeEditTimeline(p => Counted(Timeline.Split(p, at),
            after => count = after - (p.Segments?.Count ?? 0)))
            ? "Split " + Segments(count) : null;
    }

    /// <summary>Removes the Edit Selection's Segments. The count is how many the
    /// save removed.</summary>
    public string? DeleteEditSelection()
    {
        int count = 0;
        // The selection is copied now, so the change works on the Segments selected at this
        // moment.
        string[] selected = _editSelection.ToArray();
        return ChangeEditTimeline(p => Counted(Timeline.Delete(p, selected),
            after => count = (p.Segments?.Count ?? 0) - after))
            ? "Deleted " + Segments(count) : null;
    }

    /// <summary>Joins the Edit Selection's Segments. The count is how many the save
    /// joined away.</summary>
    public string? JoinEditSelection()
    {
        int count = 0;
        string[] selected = _editSelection.ToArray();
        return ChangeEditTimeline(p => Counted(Timeline.Join(p, selected),
            after => count = (p.Segments?.Count ?? 0) - after))
            ? "Joined " + Segments(count) : null;
    }

    /// <summary>Passes the result through, reporting the Segment count it would save.</summary>
    private static Result<Project> Counted(Result<Project> result, Action<int> segmentsAfter)
    {
        // Only a successful result reports a count; a refused change leaves the caller's count at
        // zero.
        if (result.Ok) segmentsAfter(result.Value.Segments?.Count ?? 0);
        return result;
    }

    /// <summary>
    /// For example 1 gives "1 Segment", while 0 and 3 give "0 Segments" and "3 Segments".
    /// </summary>
    private static string Segments(int count) =>
        count == 1 ? "1 Segment" : $"{count} Segments";

    /// <summary>The trim point after the snap rule, ignoring the Segment and its Link peers.</summary>
    private TimeSpan TrimTo(Project project, string segmentId, TimeSpan to, TimeSpan snapWithin) =>
        Timeline.Snap(project, to, TimeSpan.Zero, EditPlayhead, Timeline.WithLink(project, segmentId), snapWithin);

    /// <summary>Where Footage dropped on a track would land, computed with the same
    /// placement and snap rule <see cref="PlaceEditFootageAt"/> applies, without saving.</summary>
    public EditDropTarget EditPlaceTarget(EditFootageItem item, string trackId, TimeSpan start, TimeSpan snapWithin)
    {
        var project = OpenProject;
        var footage = project?.Footage?.FirstOrDefault(f => f.Id == item.Id);
        if (project is null || footage is null)
            return new(false, start, Array.Empty<EditDropPlace>());
        // The same clamped, snapped start feeds both the validity check and the single drop place,
        // which spans the Footage's full length.
        var placed = PlaceStart(project, footage, start, snapWithin);
        return new(PlaceAt(project, item, trackId, placed).Ok, placed,
            [new(trackId, placed, footage.Length)]);
    }

    /// <summary>Places Footage on the open Project's timeline and saves. False when
    /// the Footage is not in the Project or the save refuses.</summary>
    public bool PlaceEditFootageAt(EditFootageItem item, string trackId, TimeSpan start, TimeSpan snapWithin) =>
        ChangeEditTimeline(project =>
        {
            var footage = project.Footage?.FirstOrDefault(f => f.Id == item.Id);
            if (footage is null) return Result<Project>.Fail("That Footage is not in this Project.");
            return PlaceAt(project, item, trackId, PlaceStart(project, footage, start, snapWithin));
        });

    /// <summary>Where a moved Segment and its Link peers would land, computed with the
    /// same snap rule <see cref="MoveEditSegment"/> applies, without saving.</summary>
    public EditDropTarget EditMoveTarget(string segmentId, string trackId, TimeSpan start, TimeSpan snapWithin)
    {
        var project = OpenProject;
        if (project is null) return new(false, start, Array.Empty<EditDropPlace>());
        var at = MoveStart(project, segmentId, start, snapWithin);
        var moved = Timeline.Moved(project, segmentId, trackId, at);
        bool ok = Timeline.Move(project, segmentId, trackId, at).Ok;
        var own = moved.FirstOrDefault(s => s.Id == segmentId);
        // When the Segment is not among the moved ones, the unsnapped request stands in as its
        // landing point.
        var placed = own?.Start ?? at;
        var places = new List<EditDropPlace>();
        // Every Segment that moves with it, Link peers included, gets a drop place, so the view
        // can show the whole group.
        places.AddRange(moved.Select(s => new EditDropPlace(s.TrackId, s.Start, s.Length)));
        return new EditDropTarget(ok, placed, places);
    }

    /// <summary>Moves a Segment and its Link peers and saves. False when there is no
    /// open Project, when nothing would move, or when the save refuses.</summary>
    public bool MoveEditSegment(string segmentId, string trackId, TimeSpan start, TimeSpan snapWithin)
    {
        Project? project = OpenProject;
        if (project is null) return false;
        TimeSpan at = MoveStart(project, segmentId, start, snapWithin);
        IReadOnlyList<Segment> existing = project.Segments ?? [];
        // Only Id, Start and TrackId are compared, so a move is skipped only when each Segment
        // that would move already sits on that track at that start.
        if (Timeline.Moved(project, segmentId, trackId, at).All(m =>
                existing.Any(s => s.Id == m.Id && s.Start == m.Start && s.TrackId == m.TrackId))) return false;
        return ChangeEditTimeline(p => Timeline.Move(p, segmentId, trackId, at));
    }

    /// <summary>Adds a track of the given kind to the open Project and saves.</summary>
    public bool AddEditTrack(TrackKind kind) =>
        ChangeEditTimeline(project => Timeline.AddTrack(project, kind));

    /// <summary>The confirmation for removing a track, or null when it holds no Segments.</summary>
    public string? EditTrackRemovePrompt(EditTrackItem track)
    {
        int count = track.Segments.Count;
        return count switch
        {
            0 => null,
            1 => track.Name + " has 1 Segment. It is removed with it.",
            _ => $"{track.Name} has {count} Segments. They are removed with it.",
        };
    }

    /// <summary>Removes the track, with its Segments, from the open Project and saves.</summary>
    public bool RemoveEditTrack(EditTrackItem track) =>
        ChangeEditTimeline(project => Timeline.RemoveTrack(project, track.Id));

    /// <summary>Places Footage at the given start; a missing file is flagged as such.</summary>
    private static Result<Project> PlaceAt(Project project, EditFootageItem item, string trackId, TimeSpan start) =>
        Timeline.PlaceAt(project, item.Id, !File.Exists(item.Path), trackId, start);

    /// <summary>The snapped start for placing Footage, never before zero.</summary>
    private TimeSpan PlaceStart(Project project, Footage footage, TimeSpan start, TimeSpan snapWithin)
    {
        var snapped = Timeline.Snap(project, start, footage.Length, EditPlayhead, [], snapWithin);
        // A snap that lands before the timeline starts is clamped, so a snapped start of -0.2 s
        // becomes zero.
        return snapped > TimeSpan.Zero ? snapped : TimeSpan.Zero;
    }

    /// <summary>The snapped start for moving a Segment, ignoring the Segment and its
    /// Link peers; the given start when the Segment is not on the timeline.</summary>
    private TimeSpan MoveStart(Project project, string segmentId, TimeSpan start, TimeSpan snapWithin)
    {
        var rowSegment = project.Segments?.FirstOrDefault(s => s.Id == segmentId);
        // An unknown Segment is not snapped; Timeline.Move then decides on the raw start.
        if (rowSegment is null) return start;
        var others = Timeline.WithLink(project, segmentId);
        return Timeline.Snap(project, start, rowSegment.Length, EditPlayhead, others, snapWithin);
    }

    /// <summary>The video export's output folder, defaulting to the screen recordings folder.</summary>
    public string? EditExportFolder
    {
        get => _editExportFolder ?? ScreenRecordingsFolder;
        init => _editExportFolder = value;
    }

    public bool EditExporting => _editExportCancel is not null;
    public bool CanExportEdit =>
        EditEngine is not null && EditExportFolder is not null && OpenProject is not null && !EditExporting;
    public double EditExportProgress => _editExportProgress;
    public string? EditExportStatus { get => _editExportStatus; private set => Set(ref _editExportStatus, value); }
    public string? EditExportedFile => _editExportedFile;

    /// <summary>Starts exporting the open Project to a video file in the export folder.
    /// Refuses a Project with no Segments or with missing Footage files. Needs an open
    /// Project and no export running.</summary>
    public bool ExportEdit()
    {
        // With no folder set, UsableScreenRecordingsFolder is asked; the export is refused when it
        // yields none.
        if (!CanExportEdit || EditEngine is not { } engine
            || (_editExportFolder ?? UsableScreenRecordingsFolder()) is not { } folder
            || OpenProject is not { } project) return false;
        if (project.Segments is not { Count: > 0 })
        {
            ShowError("There is nothing to export: place Footage on the timeline first.");
            return false;
        }
        var missing = (project.Footage ?? []).Where(f => !File.Exists(f.Path)).Select(f => Path.GetFileName(f.Path)).ToList();
        if (missing.Count > 0)
        {
            ShowError("Export needs every Footage file. Missing: " + string.Join(", ", missing)
                + ". Locate or remove them first.");
            return false;
        }
        // The stem is the cleaned Project name followed by the local date as year-month-day.
        var stem = $"{EditExportStem(project.Name)} {_time.GetLocalNow():yyyy-MM-dd}";
        // The temporary file sits in the destination folder, so the final File.Move only renames
        // it within that folder.
        var temp = Path.Combine(folder, stem + " (exporting).part");
        // Null when Shrink is off.
        ShrinkOptions? shrink = ShrinkEditExport ? ShrinkOptions : null;
        // The token source must exist before ShowEditExportProgress runs, because it shows nothing
        // unless EditExporting is true.
        _editExportCancel = new CancellationTokenSource();
        _editExportingName = project.Name;
        // This clears the previous export, so OpenEditExportFolder cannot reveal an older file
        // while this one runs.
        _editExportedFile = null;
        ShowEditExportProgress(0);
        Notify(nameof(EditExporting), nameof(CanExportEdit), nameof(EditExportedFile));
        // The task is kept so ShutDownEditAsync can wait for it.
        _editExport = ExportEditAsync(engine, project, folder, stem, temp, shrink, _editExportCancel.Token);
        Track(_editExport);
        return true;
    }

    /// <summary>Cancels a running export.</summary>
    public void CancelEditExport() => _editExportCancel?.Cancel();

    /// <summary>Cancels any running shrink, export and blur, waits for them, then
    /// disposes the engine, logging a failure to dispose.</summary>
    public async Task ShutDownEditAsync()
    {
        // Everything is cancelled before any wait, so the waits end promptly. The engine is
        // disposed only after every task using it has finished.
        CancelShrink();
        CancelEditExport();
        await (CancelEditBlurAndWaitAsync() ?? Task.CompletedTask);
        await (_shrink ?? Task.CompletedTask);
        await (_editExport ?? Task.CompletedTask);
        if (EditEngine is not { } engine) return;
        try { await engine.DisposeAsync(); }
        catch (Exception ex) { Log?.Invoke($"Edit: the engine did not dispose cleanly: {ex}"); }
    }

    /// <summary>Reveals the exported video in the platform's file manager.</summary>
    public void OpenEditExportFolder()
    {
        if (_editExportedFile is { } file) ScreenCapture?.Reveal(file);
    }

    /// <summary>Renders the export into the temporary file, shrinking it when asked,
    /// then moves it to the first free name in the folder. A failure or a cancel
    /// leaves no exported file; the outcome is posted back to the UI thread.</summary>
    private async Task ExportEditAsync(IEditEngine engine, Project snapshot,
        string folder, string stem, string temp, ShrinkOptions? shrink, CancellationToken cancel)
    {
        string? status = null;
        string? file = null;
        string? error = null;
        // Whether the render finished, so the temporary file is ours to delete.
        bool rendered = false;

        try
        {
            Directory.CreateDirectory(folder);
            int fps = _screenSettings.FramesPerSecond;
            var size = Timeline.FrameSize(snapshot);

            Task Render(ShrinkPlan? plan) => RenderEditExportAsync(engine, snapshot, temp, fps, plan, cancel);

            if (shrink is { } options)
                await VideoShrink.EncodeAsync(options, VideoShrink.Plan(options, size.Width, size.Height, fps,
                    Timeline.Length(snapshot), Timeline.HasSound(snapshot)), temp, plan => Render(plan));
            else await Render(null);
            rendered = true;
            // The first numbered name not on disk is used. If the names for 1 and 2 exist, 3 is
            // taken.
            file = Enumerable.Range(1, int.MaxValue)
                .Select(n => Path.Combine(folder, ExportFileName.Name(stem, n)))
                .First(p => !File.Exists(p));
            // If another file takes the name after the search, the move throws. The catch then
            // deletes the finished temporary file.
            File.Move(temp, file);
            status = shrink is { } used ? VideoShrink.Exported(Path.GetFileName(file),
                new FileInfo(file).Length, used) : "Exported " + Path.GetFileName(file);
        }
        catch (Exception ex)
        {
            file = null;
            if (rendered) TryDelete(temp);
            else if (File.Exists(temp)) Log?.Invoke($"Edit export: {temp} was left behind (the engine could not delete it).");
            // The exception counts as a cancel only when this export's own token was cancelled;
            // any other OperationCanceledException is reported as a failure.
            if (ex is OperationCanceledException && cancel.IsCancellationRequested) status = "Export cancelled.";
            else
            {
                Log?.Invoke($"Edit export of {snapshot.Name} failed: {ex}");
                error = "The export failed: " + ex.Message;
            }
        }

        // State is reset on the UI thread, so EditExporting stays true until the outcome is shown.
        _post(() =>
        {
            _editExportCancel = null;
            _editExportingName = null;
            _editExportedFile = file;
            if (error is not null) ShowError(error);
            EditExportStatus = status;
            Notify(nameof(EditExporting), nameof(CanExportEdit), nameof(EditExportedFile));
        });
    }

    /// <summary>Deletes a file, logging instead of throwing when the file system refuses.</summary>
    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"Edit export: could not delete {path}: {ex.Message}");
        }
    }

    /// <summary>The export's progress (0–1) and status line while an export runs.</summary>
    private void ShowEditExportProgress(double progress)
    {
        // Progress reported after the export has ended is ignored, so it cannot overwrite the
        // final status.
        if (!EditExporting) return;
        _editExportProgress = progress;
        Notify(nameof(EditExportProgress));
        // The percentage is truncated, not rounded, so 0.456 shows as 45%.
        EditExportStatus = $"Exporting {_editExportingName}… {(int)(progress * 100)}%";
    }

    /// <summary>A Project name as a file name stem: a disallowed character becomes "-",
    /// the name is trimmed of trailing dots and spaces, and an empty result falls back
    /// to the default export name.</summary>
    private static string EditExportStem(string name)
    {
        // "Tour/Intro .. " becomes "Tour-Intro": the slash is replaced, then trailing spaces and
        // dots are removed. A name of only dots and spaces falls back to the default.
        var cleaned = new string(name.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c)
            .ToArray()).Trim().TrimEnd('.', ' ');
        return cleaned.Length > 0 ? cleaned : EditExportFallbackName;
    }

    /// <summary>The open Project's Footage rows.</summary>
    public ObservableCollection<EditFootageItem> EditFootage { get; } = [];

    public bool CanAddEditFootage => EditEngine is not null && _openEditProjectId is not null;

    /// <summary>The folder Footage is added from: the screen recordings folder.</summary>
    public string EditFootageFolder => ScreenRecordingsFolder;

    /// <summary>The file types the Footage picker offers.</summary>
    public IReadOnlyList<string> FootageTypes { get; init; } = [];

    /// <summary>The Footage row the Edit view's centre shows as an image: the first row,
    /// or null while the centre shows the preview.</summary>
    public EditFootageItem? EditCentreFootage =>
        EditShowsPreview ? null : EditFootage.FirstOrDefault();

    /// <summary>The open Project, matched by Id.</summary>
    private Project? OpenProject => _editProjects.FirstOrDefault(p => p.Id == _openEditProjectId);

    /// <summary>The confirmation for removing Footage: it leaves the Project with the
    /// Segments that use it; the file itself stays on disk.</summary>
    public string EditFootageRemovePrompt(EditFootageItem item) =>
        EditFootageRemoveText(item.Name, EditSegmentsUsing(item.Id));

    public static string EditFootageRemoveText(string name, int segments) => segments switch
    {
        0 => $"{name} is taken out of the Project. No Segments use it. The file itself is not touched.",
        1 => $"{name} is taken out of the Project, with the 1 Segment that uses it. The file itself is not touched.",
        _ => $"{name} is taken out of the Project, with the {segments} Segments that use it. The file itself is not touched.",
    };

    /// <summary>Removes the Footage, with the Segments that place it, from the open
    /// Project and saves. The file stays on disk.</summary>
    public void RemoveEditFootage(EditFootageItem item) =>
        ChangeEditTimeline(p => Timeline.RemoveFootage(p, item.Id));

    /// <summary>How many Segments in the open Project place the Footage.</summary>
    private int EditSegmentsUsing(string footageId) =>
        OpenProject is { } p ? Timeline.SegmentsUsing(p, footageId) : 0;

    /// <summary>Re-renders the Footage rows from the open Project, re-renders the
    /// timeline, and reads each missing video thumbnail once, off the UI thread.</summary>
    private void RefreshEditFootage()
    {
        EditFootage.Clear();
        var read = new List<Footage>();
        foreach (var item in OpenProject?.Footage ?? [])
        {
            bool missing = !File.Exists(item.Path);
            var thumbnail = missing ? null : _editThumbnails.GetValueOrDefault(item.Path);
            EditFootage.Add(new(item.Id, Path.GetFileName(item.Path), item.Path, item.Kind,
                LengthText(item.Length), missing, thumbnail));
            // The asked set only grows, so each path is read at most once, even when the read
            // fails. The refresh after a read never asks again.
            if (!missing && item.Kind == FootageKind.Video && thumbnail is null && _editThumbnailsAsked.Add(item.Path)) read.Add(item);
        }
        Notify(nameof(EditCentreFootage), nameof(CanAddEditFootage), nameof(EditEmptyText));
        RefreshEditTimeline();
        if (EditEngine is { } engine)
            foreach (var item in read) Track(ReadEditThumbnailAsync(engine, item));
    }

    /// <summary>Reads a still of the file, one second in (halfway for short files),
    /// fitted to the thumbnail side, and re-renders the rows with it.</summary>
    private async Task ReadEditThumbnailAsync(IEditEngine engine, Footage item)
    {
        try
        {
            // Files under two seconds are sampled at their midpoint, so a 1.5 s file gives 0.75 s
            // and a 10 s file gives 1 s.
            var instant = item.Length >= TimeSpan.FromSeconds(2) ? TimeSpan.FromSeconds(1) : item.Length / 2;
            // Fit, never crop: the longer side is the thumbnail side.
            int width, height;
            // With a side of 160, a 1080×1920 portrait video gives 90×160, and 1920×1080 gives
            // 160×90.
            if (item.Width < item.Height)
            {
                height = EditThumbnailSide;
                // The minimum of 1 keeps a very thin frame from asking for a zero-sized image.
                width = Math.Max(1, (int)Math.Round(EditThumbnailSide * (double)item.Width / item.Height));
            }
            else
            {
                width = EditThumbnailSide;
                height = Math.Max(1, (int)Math.Round(EditThumbnailSide * (double)item.Height / item.Width));
            }
            byte[] thumbnail = await engine.ThumbnailAsync(item.Path, instant, width, height);
            // The cache and the rows change only on the UI thread.
            _post(() =>
            {
                _editThumbnails[item.Path] = thumbnail;
                RefreshEditFootage();
            });
        }
        catch (Exception ex)
        { Log?.Invoke($"Edit: no thumbnail for {item.Path}: {ex}"); }
    }

    /// <summary>Probes one file through the engine. A folder and a file from the Clip
    /// Library are refused before the engine is called; a refusal or a failure comes
    /// back as the reason.</summary>
    private async Task<(FootageProbe? Probe, string? Reason)> ReadEditFootageAsync(IEditEngine engine, string path)
    {
        if (Directory.Exists(path)) return (null, "it is a folder");
        // The trailing separator makes only files inside the Clips folder match, not a sibling
        // folder whose name starts with "Clips".
        var clips = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(Path.Combine(_preferencesFolder, "Clips"))) + System.IO.Path.DirectorySeparatorChar;
        if (path.StartsWith(clips, StringComparison.OrdinalIgnoreCase))
            return (null, "it is a Clip from the Clip Library, which stays out of Video");
        try
        {
            var probe = await engine.ProbeAsync(path);
            if (!probe.Playable) Log?.Invoke($"Edit: {path} is not Footage: {probe.Refusal} ({probe.Detail})");
            return probe.Playable ? (probe, null) : (null, probe.Refusal);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Edit: reading {path} failed: {ex}");
            // The trailing period is dropped because the reason is embedded in a longer sentence.
            return (null, ex.Message.TrimEnd('.'));
        }
    }

    /// <summary>Whether the Project's Footage contains the file.</summary>
    private bool IsEditFootageOf(string projectId, string path) =>
        _editProjects.FirstOrDefault(p => p.Id == projectId)?.Footage is { } footage
            && footage.Any(f => SamePath(f.Path, path));

    /// <summary>Paths compared case-insensitively.</summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>What the file is, in words.</summary>
    private static string KindWords(FootageKind kind) =>
        kind == FootageKind.Video ? "a video" : "a sound file";

    /// <summary>A readable length: minutes and seconds, hours once the length has
    /// them ("3:07", "1:02:05").</summary>
    private static string LengthText(TimeSpan length) =>
        length.TotalHours >= 1
            ? (int)length.TotalHours + ":" + length.Minutes.ToString("00") + ":" + length.Seconds.ToString("00")
            : (int)length.TotalMinutes + ":" + length.Seconds.ToString("00");

    /// <summary>Links the Edit Selection's Segments and saves.</summary>
    public string? LinkEditSelection()
    {
        string[] selected = _editSelection.ToArray();
        // The count is read only after a successful save. It is the size of the first selected
        // Segment's Link group in the saved Project, which can include Segments that were already
        // linked.
        return ChangeEditTimeline(p => Timeline.Link(p, selected))
            ? "Linked " + Segments(Timeline.WithLink(OpenProject!, selected[0]).Count) : null;
    }

    #endregion
}
