using GenieTake.Core;
using System.Collections.ObjectModel;
using System.IO;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
	/// <summary>
	/// Unlinks the selected segments from their links as one undoable change;
	/// the banner's text, or null when nothing changed.
	/// </summary>
	public string UnlinkEditSelection()
	{
		string[] selected = [.. _editSelection];

		// Counted before the change, because the links are gone afterwards. Every segment of a
		// touched link counts, including partners that were not selected.
		int taken = OpenProject is { } p
			? (p.Links ?? []).Where(l => selected.Intersect(l.Segments).Any())
				.Sum(l => l.Segments.Count)
			: 0;

		return !ChangeEditTimeline(project => Timeline.Unlink(project, selected)) ? null : "Unlinked " + Segments(taken);
	}

	private int EditFramesPerSecond => _screenSettings.FramesPerSecond;

	/// <summary>Steps the edit preview's playhead by whole frames, or by whole seconds.</summary>
	public void NudgeEditPlayhead(int steps, bool bySecond = false)
	{
		// Nothing to step over, or no step asked.
		if (EditLength <= TimeSpan.Zero || steps == 0)
		{
			return;
		}

		TimeSpan to;

		if (bySecond)
		{
			to = _editPlayhead + TimeSpan.FromSeconds(steps);
		}
		else
		{
			double frame = _editPlayhead.TotalSeconds * EditFramesPerSecond;
			// Snaps to whole frames: the 0.001 slack lets a playhead sitting on a frame (30 fps,
			// 1.0 s reads frame 30 or 29.9999) step to 31 or 29. An off-frame playhead (frame
			// 30.4) lands on 31 going forward and on 30 going back.
			double target = steps > 0 ? Math.Floor(frame + 0.001) + steps : Math.Ceiling(frame - 0.001) + steps;
			// Frame to ticks: frame 31 at 30 fps is 31 × 10,000,000 / 30 = 10,333,333.3, rounded
			// to 10,333,333. Clamping to the length happens in the EditPlayhead setter.
			to = TimeSpan.FromTicks((long)Math.Round(target * TimeSpan.TicksPerSecond / EditFramesPerSecond));
		}

		EditPlayhead = to;
		ShowEditTime(_editPlayhead);
	}

	/// <summary>
	/// Selects the next segment in time order (rows breaking ties) in the given
	/// direction; with add, extends the selection past it instead.
	/// </summary>
	public EditSegmentItem SelectNextEditSegment(int direction, bool add = false)
	{
		List<EditSegmentItem> order = EditTracks
			.SelectMany((track, row) => track.Segments.Select(segment => (Segment: segment, Row: row)))
			.OrderBy(s => s.Segment.Start)
			.ThenBy(s => s.Row)
			.Select(s => s.Segment)
			.ToList();

		if (order.Count == 0)
		{
			return null;
		}

		int firstSelected = order.FindIndex(s => _editSelection.Contains(s.Id));
		int lastSelected = order.FindLastIndex(s => _editSelection.Contains(s.Id));

		// With nothing selected, the search starts from either end. Otherwise it looks past the
		// last selected segment going forward, or before the first going back, skipping selected
		// ones.
		EditSegmentItem next = firstSelected < 0
			? direction > 0 ? order[0] : order[^1]
			: direction > 0
				? order.Skip(lastSelected + 1).FirstOrDefault(s => !_editSelection.Contains(s.Id))
				: order.Take(firstSelected).LastOrDefault(s => !_editSelection.Contains(s.Id));

		// Add only extends an existing selection; with none, it is a plain select.
		if (next is not null && add && firstSelected >= 0)
		{
			ToggleEditSegment(next.Id);
			// The toggle rebuilds every row, so the item is fetched again; the earlier one is
			// stale and its Selected flag is out of date.
			return EditTracks.SelectMany(t => t.Segments).First(s => s.Id == next.Id);
		}

		if (next is not null)
		{
			SelectEditSegment(next.Id);
		}

		// At an edge no next segment is found and the selection stays as it was. The first
		// selected segment in time order is returned, fetched from the rebuilt rows.
		string first = order.First(s => _editSelection.Contains(s.Id)).Id;
		return EditTracks.SelectMany(t => t.Segments).First(s => s.Id == first);
	}

	/// <summary>The selected overlay's inspector rows, or null when what's selected isn't one.</summary>
	public EditOverlayItem EditSelectedOverlay
	{
		get
		{
			Project project = OpenProject;

			if (project is null)
			{
				return null;
			}

			List<Segment> upper = [.. (project.Segments ?? []).Where(s =>
				_editSelection.Contains(s.Id) && Timeline.IsUpper(project, s))];

			// Two or more selected upper segments give no inspector.
			if (upper.Count != 1)
			{
				return null;
			}

			Segment overlay = upper[0];

			// Opacity 0.456 reads 46.
			return new(overlay.Id, Timeline.PlaceOf(project, overlay), Math.Round(overlay.Opacity * 100),
				Timeline.FrameSize(project));
		}
	}

	/// <summary>
	/// Moves the selected overlay as one undoable change; false when no
	/// project is open, nothing is selected, or nothing would move.
	/// </summary>
	public bool MoveEditOverlay(PixelRect place)
	{
		EditOverlayItem overlay = EditSelectedOverlay;

		if (overlay is not null && overlay.Place != place)
		{
			switch (Timeline.SetPlace(OpenProject, overlay.SegmentId, place))
			{
				// A dry run on the current project: when Core leaves the overlay where it was,
				// nothing is recorded. A failure falls to the default case, so ChangeEditTimeline
				// shows its error.
				case { Ok: true, Value: var moved } when moved.Segments.First(s => s.Id == overlay.SegmentId).Place == overlay.Place:
					break;

				default:
					return ChangeEditTimeline(project => Timeline.SetPlace(project, overlay.SegmentId, place));
			}
		}

		return false;
	}

	/// <summary>
	/// Sets the selected overlay's opacity to the whole percentage, as one
	/// undoable change; false when no project is open, nothing is selected,
	/// or it already reads that.
	/// </summary>
	public bool SetEditOverlayOpacity(double percent)
	{
		EditOverlayItem overlay = EditSelectedOverlay;

		// 50 becomes 0.5; the comparison is against the rounded percentage shown.
		return overlay is not null && overlay.OpacityPercent != percent
			&& ChangeEditTimeline(project => Timeline.SetOpacity(project, overlay.SegmentId, percent / 100));
	}

	#region edit preview

	/// <summary>Where the edit preview is — the playhead, scrubbed or playing.</summary>
	public TimeSpan EditPlayhead
	{
		get => _editPlayhead;
		set => SeekEditPreview(value, scrubbing: false);
	}

	/// <summary>Whether the preview is playing.</summary>
	public bool EditPlaying => _editPlaying;

	/// <summary>Whether there is anything to play at all.</summary>
	public bool CanPlayEdit => EditEngine is not null && EditLength > TimeSpan.Zero;

	public string EditPlayButtonText => _editPlaying ? "Pause" : "Play";

	/// <summary>The preview's "position / length".</summary>
	public string EditTimeText => $"{EditClock(_editPlayhead)} / {EditClock(EditLength)}";

	/// <summary>A scrub — the playhead's drag.</summary>
	public void ScrubEditPlayhead(TimeSpan to) => SeekEditPreview(to, scrubbing: true);

	/// <summary>Play or pause the preview.</summary>
	public void ToggleEditPlayback()
	{
		if (EditEngine is not { } engine)
		{
			return;
		}

		if (_editPlaying)
		{
			engine.Pause();
			SetEditPlaying(false);
		}
		else if (CanPlayEdit)
		{
			// Set before seeking so the seek plan takes the plain path. A pause during the seek
			// also stops PlayAfterSeeksAsync from starting play.
			SetEditPlaying(true);

			// At or past the end, playback restarts from zero once that seek lands.
			if (_editPlayhead >= EditLength)
			{
				SeekEditPreview(TimeSpan.Zero, scrubbing: false);
				Track(PlayAfterSeeksAsync(engine, _editSeekRun));
			}
			else if (_editSeeking)
			{
				// The playhead has a destination in flight; play once it gets there.
				Track(PlayAfterSeeksAsync(engine, _editSeekRun));
			}
			else
			{
				engine.Play();
			}
		}
	}

	/// <summary>The Edit page left — stop the preview, which will not outlive its page.</summary>
	public void SetEditShown(bool shown)
	{
		if (!shown && _editPlaying)
		{
			ToggleEditPlayback();
		}
	}

	private async Task PlayAfterSeeksAsync(IEditEngine engine, Task seeks)
	{
		await seeks;

		// A pause while the seeks ran wins; the preview stays paused.
		if (_editPlaying)
		{
			engine.Play();
		}
	}

	private TimeSpan ClampToEditLength(TimeSpan at) =>
		at < TimeSpan.Zero ? TimeSpan.Zero : at > EditLength ? EditLength : at;

	private void SetEditPlaying(bool playing)
	{
		_editPlaying = playing;
		Notify(nameof(EditPlaying), nameof(EditPlayButtonText));
	}

	private void SetEditPlayhead(TimeSpan at)
	{
		_editPlayhead = at;
		Notify(nameof(EditPlayhead), nameof(EditTimeText));
	}

	// The engine's clock: followed unless a seek or a load is under way.
	private void OnEditPlayback(TimeSpan at, bool playing)
	{
		// Skips reports while a seek or a build is under way, since they would drag the playhead
		// back. Also skips late "playing" ticks that arrive after a pause. A "not playing" report
		// ends playback.
		if ((playing && !_editPlaying) || _editSeeking || _editLoads > 0)
		{
			return;
		}

		SetEditPlayhead(ClampToEditLength(at));

		if (!playing)
		{
			SetEditPlaying(false);
		}
	}

	private void SeekEditPreview(TimeSpan to, bool scrubbing)
	{
		SetEditPlayhead(ClampToEditLength(to));

		if (EditEngine is { } engine && EditShowsPreview)
		{
			// Only the latest request is kept, so a fast scrub settles on its last position
			// instead of seeking through each one.
			_editSeekWanted = (_editPlayhead, scrubbing);

			// Only one run goes at a time; a run already going picks up the new request in its
			// loop.
			if (!_editSeeking)
			{
				Track(_editSeekRun = RunEditSeeksAsync(engine));
			}
		}
	}

	/// <summary>
	/// Settles where the preview is to land — the seeks, then (when asked) the
	/// engine's play into the moment — until no request waits.
	/// </summary>
	private async Task RunEditSeeksAsync(IEditEngine engine)
	{
		_editSeeking = true;

		try
		{
			while (_editSeekWanted is { } wanted)
			{
				// Cleared before the awaits, so a request arriving mid-seek is taken on the next
				// pass rather than lost.
				_editSeekWanted = null;
				SeekPlan plan = EditSeeksFor(wanted.Position, wanted.Scrubbing);

				foreach (TimeSpan seek in plan.Seeks)
				{
					await engine.SeekAsync(seek);
				}

				if (plan.PlayInto)
				{
					await engine.PlayIntoAsync(wanted.Position);
				}
			}
		}
		catch (Exception seek)
		{
			Log?.Invoke($"Edit: seeking the preview failed: {seek}");
		}
		finally
		{
			// Reset even on failure, so the next seek can start a new run.
			_editSeeking = false;
		}
	}

	/// <summary>
	/// Builds the preview over the shown timeline when it changed; a project
	/// with nothing in it has no preview to keep.
	/// </summary>
	private void RefreshEditPreview()
	{
		// A project with no segments builds a null preview.
		Project shown = OpenProject is { Segments.Count: > 0 } project ? project : null;

		if (EditEngine is not { } engine || SameEditTimeline(shown, _editPreviewTimeline))
		{
			return;
		}

		// A different timeline resets the playhead and zoom; an edit of the same timeline keeps
		// the playhead, clamped to the new length.
		if (shown?.Id != _editPreviewTimeline?.Id)
		{
			// Another timeline starts at its beginning.
			_editPlayhead = TimeSpan.Zero;
			_editZoom = null;
		}

		_editPreviewTimeline = shown;

		SetEditPlaying(false);
		SetEditPlayhead(ClampToEditLength(_editPlayhead));
		Notify(nameof(CanPlayEdit));
		// Counts builds in flight; engine clock reports are ignored until all of them finish. Both
		// the success and the failure path decrement through _post.
		_editLoads++;
		Track(LoadEditPreviewAsync(engine, shown));
	}

	/// <summary>
	/// The build itself; once it is done the preview lands back on the
	/// playhead when the shown timeline is still the one built.
	/// </summary>
	private async Task LoadEditPreviewAsync(IEditEngine engine, Project timeline)
	{
		try
		{
			await engine.LoadAsync(timeline);
		}
		catch (Exception reason)
		{
			Log?.Invoke($"Edit: building the preview failed: {reason}");
			_post(() => { _editLoads--; ShowError("The preview could not be built: " + reason.Message); });
			return;
		}

		_post(() =>
		{
			_editLoads--;

			// The playhead survived the rebuild, so the preview lands where it
			// was, not at the timeline's zero.
			if (ReferenceEquals(_editPreviewTimeline, timeline) && _editPlayhead > TimeSpan.Zero)
			{
				SeekEditPreview(_editPlayhead, scrubbing: false);
			}
		});
	}

	/// <summary>
	/// Two timelines are the same only when the id and every collection reference match, so any
	/// edit that produces new collections forces a rebuild. Two nulls count as the same.
	/// </summary>
	private static bool SameEditTimeline(Project a, Project b) =>
		a?.Id == b?.Id && ReferenceEquals(a?.Footage, b?.Footage)
		&& ReferenceEquals(a?.Tracks, b?.Tracks) && ReferenceEquals(a?.Segments, b?.Segments)
		&& ReferenceEquals(a?.Links, b?.Links);

	/// <summary>
	/// How the preview arrives at a moment: Core's plan over the built
	/// timeline while paused, a plain seek while playing.
	/// </summary>
	private SeekPlan EditSeeksFor(TimeSpan at, bool scrubbing) =>
		!_editPlaying && _editPreviewTimeline is { } timeline
			? Timeline.PausedSeeks(timeline, at)
			: new SeekPlan([at], PlayInto: false);

	/// <summary>The selected segments' ids; empty while none is selected.</summary>
	public IReadOnlyCollection<string> EditSelectedSegments => _editSelection;

	/// <summary>
	/// Selects one segment as a lone selection, replacing what was there; null
	/// empties it. A linked pair is one selection: it takes both.
	/// </summary>
	public void SelectEditSegment(string segmentId)
	{
		_editSelection.Clear();

		if (segmentId is not null && OpenProject is { } selectedProject
			&& selectedProject.Segments is { } segments && segments.Any(s => s.Id == segmentId))
		{
			// A linked partner is selected with it.
			_editSelection.UnionWith(Timeline.WithLink(selectedProject, segmentId));
		}

		RefreshEditTimeline();
	}

	/// <summary>Toggles one segment in the selection: the pair rides along either way.</summary>
	public void ToggleEditSegment(string segmentId)
	{
		if (OpenProject is not { Segments: not null } project
			|| project.Segments.All(s => s.Id != segmentId))
		{
			return;
		}

		var pair = Timeline.WithLink(project, segmentId);

		// Membership of the clicked id alone decides, and the whole pair goes in or out.
		if (_editSelection.Contains(segmentId))
		{
			_editSelection.ExceptWith(pair);
		}
		else
		{
			_editSelection.UnionWith(pair);
		}

		RefreshEditTimeline();
	}

	/// <summary>The selected sound segment's volume as a whole percentage, or null when none is selected.</summary>
	public double? EditSegmentVolume => SelectedEditSound() is { } sound
		? Math.Round(Timeline.VolumeOf(sound) * 100)
		: null;

	/// <summary>
	/// Mutes or unmutes a track, as an ordinary undoable edit. A track that
	/// already reads that way costs no history step.
	/// </summary>
	public bool MuteEditTrack(EditTrackItem track, bool muted) =>
		(OpenProject?.Tracks?.FirstOrDefault(t => t.Id == track.Id)?.Muted != muted) &&
		ChangeEditTimeline(p => p.Mute(track.Id, muted));

	/// <summary>Sets every selected sound segment's volume from a whole percentage — a group slides as one change; no-op when none is selected or it already reads that.</summary>
	public bool SetEditSegmentVolume(double percent) =>
		SelectedEditSounds().Any(s => Math.Round(Timeline.VolumeOf(s) * 100) != percent) &&
		ChangeEditTimeline(p => Timeline.SetVolume(p, [.. _editSelection], percent / 100));

	/// <summary>The first selected sound segment, null if none is selected.</summary>
	private Segment SelectedEditSound() => SelectedEditSounds().FirstOrDefault();

	/// <summary>The selected sound segments — volume acts on every one, so a group edits as one.</summary>
	private IEnumerable<Segment> SelectedEditSounds()
	{
		Project project = OpenProject;

		return project is null
			? []
			: (project.Segments ?? []).Where(s =>
				_editSelection.Contains(s.Id) && Timeline.TracksOf(project, TrackKind.Audio).Any(t => t.Id == s.TrackId));
	}

	/// <summary>The Edit timeline's tracks, upper video first, each with its segments; empty when no project is open.</summary>
	public ObservableCollection<EditTrackItem> EditTracks { get; } = [];

	/// <summary>The Edit timeline's length — what the ruler's scale reads.</summary>
	public TimeSpan EditLength => OpenProject is { } project ? Timeline.Length(project) : TimeSpan.Zero;

	/// <summary>Whether the open timeline has any segments to preview.</summary>
	public bool EditShowsPreview => OpenProject?.Segments is { Count: > 0 };

	/// <summary>Places a footage at the end of the open timeline, telling Core whether its file is missing.</summary>
	public bool PlaceEditFootage(EditFootageItem item) =>
		ChangeEditTimeline(project => Timeline.PlaceAtEnd(project, item.Id, !File.Exists(item.Path)));

	/// <summary>
	/// Applies an edit to the open timeline as one undoable change: a failed
	/// edit shows its error. False when nothing is open, the edit fails, or
	/// the change is not taken.
	/// </summary>
	private bool ChangeEditTimeline(Func<Project, Result<Project>> operation)
	{
		Project before = OpenProject;

		if (before is null)
		{
			return false;
		}

		Result<Project> result = operation(before);

		if (!result.Ok)
		{
			ShowError(result.Error);
			return false;
		}

		// History is recorded only once the project change is taken.
		if (!ChangeEditProject(result.Value))
		{
			return false;
		}

		OnEditTimelineChanged(before, result.Value);
		return true;
	}

	/// <summary>Records a change that moved the timeline: undoable, clearing its redo line.</summary>
	private void OnEditTimelineChanged(Project before, Project after)
	{
		(Stack<EditStep> undo, Stack<EditStep> redo) = EditHistory(after.Id);
		undo.Push(new EditStep(before, after));
		// A new change ends the redo line.
		redo.Clear();
	}

	/// <summary>
	/// Rebuilds the Edit timeline's rows from the open project, dropping
	/// selections that no longer exist, and refreshes what reads from them.
	/// </summary>
	private void RefreshEditTimeline()
	{
		Project project = OpenProject;

		// Stale ids are dropped before the rows are built, so each row's Selected flag and the
		// readers agree.
		_editSelection.RemoveWhere(id =>
			project is null || project.Segments is null || !project.Segments.Any(s => s.Id == id));

		EditTracks.Clear();

		if (project is not null)
		{
			Dictionary<string, Footage> footage = (project.Footage ?? []).ToDictionary(f => f.Id);

			// Video rows are reversed so the upper track comes first, but they keep Core's
			// numbering: three video tracks read Video 3, Video 2, Video 1, then the audio tracks.
			var tracks = Timeline.TracksOf(project, TrackKind.Video).Select((t, i) => (Track: t, Name: $"Video {i + 1}"))
				.Reverse() // Upper video first.
				.Concat(Timeline.TracksOf(project, TrackKind.Audio).Select((t, i) => (Track: t, Name: $"Audio {i + 1}")));

			foreach ((Track track, string name) in tracks)
			{
				EditTracks.Add(new(track.Id, track.Kind, name,
					[.. Timeline.SegmentsOn(project, track.Id).Select(segment => SegmentItem(project, segment, name, footage))],
					track.Muted));
			}
		}

		Notify(
			nameof(EditLength), nameof(EditShowsPreview), nameof(EditCentreFootage),
			nameof(EditSelectedSegments), nameof(EditSegmentVolume), nameof(CanExportEdit));
		Notify(nameof(EditSelectedOverlay));
		RefreshEditBlur();
		// Last, after the rows and selection are settled.
		RefreshEditPreview();
	}

	private EditSegmentItem SegmentItem(
		Project project, Segment segment, string trackName, Dictionary<string, Footage> footage)
	{
		string source = footage.GetValueOrDefault(segment.FootageId)?.Path ?? "";

		return new(
			segment.Id, segment.FootageId, trackName, Path.GetFileName(source),
			segment.Start, segment.Length,
			Timeline.LinkOf(project, segment.Id) is not null,
			_editSelection.Contains(segment.Id),
			project.Tracks?.FirstOrDefault(t => t.Id == segment.TrackId)?.Kind is TrackKind.Video
				? _editThumbnails.GetValueOrDefault(source)
				: null);
	}

	/// <summary>The timeline clock for a moment, to the tenth of a second.</summary>
	public static string EditClock(TimeSpan at)
	{
		// Truncated, and negative values read zero: 3725.37 s is 37253 deciseconds and reads
		// "1:02:05.3"; 65.99 s reads "1:05.9".
		long deciseconds = (long)Math.Max(0, at.TotalSeconds * 10);

		static string core(long total) => total < 3600
			? $"{total / 60}:{total % 60:00}"
			: $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";

		return $"{core(deciseconds / 10)}.{deciseconds % 10:0}";
	}

	/// <summary>Undoes the Edit timeline's last change — gated like any change: false when there is nothing to undo or the write back fails.</summary>
	public bool UndoEdit() => StepEdit(undo: true);

	/// <summary>Redoes the last undone change — the same gates.</summary>
	public bool RedoEdit() => StepEdit(undo: false);

	/// <summary>
	/// Steps the open timeline's history by one: the recorded state is
	/// restored and its step moves to the other stack. False when there is
	/// nothing on that side or the restore is not taken.
	/// </summary>
	private bool StepEdit(bool undo)
	{
		Project project = OpenProject;

		if (project is null || !_editHistory.TryGetValue(project.Id, out var history))
		{
			return false;
		}

		(Stack<EditStep> from, Stack<EditStep> to) = undo ? (history.Item1, history.Item2) : (history.Item2, history.Item1);

		// Peeked, not popped: a failed restore leaves the step where it was.
		if (!from.TryPeek(out EditStep step))
		{
			return false;
		}

		(Project target, Project current) = undo ? (step.Before, step.After) : (step.After, step.Before);

		if (!ChangeEditProject(Restore(project, target, current)))
		{
			return false;
		}

		// The step moves only after the restore is taken.
		to.Push(from.Pop());
		return true;
	}
	#endregion
}
