using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The chooser behind "Add-ons...": what is installed, and what can be
/// downloaded now. It is the one place an add-on's size is shown ("Face ID, 1.2 MB"), the one place
/// a download is asked for, and where its progress and each add-on's own outcome live, shared with
/// the setup page through the one downloader rather than a second copy of it.
/// </summary>
/// <remarks>
/// Nothing downloads until "Download" is chosen. "Skip" and "Not now" record the chooser as seen,
/// so it is not offered again; <see cref="Abandon"/> leaves it unrecorded.
///
/// The rules of what may be downloaded at once: an add-on that another chosen one needs is
/// ticked with it; the needed ones are downloaded first, and one whose needs did not download is
/// not downloaded at all.
/// </remarks>
public sealed class AddOnChooser : Observable
{
	/// <summary>
	/// Chosen together, because one needs the other to do anything: the "face"
	/// add-on needs every other face add-on.
	/// </summary>
	private static readonly Dictionary<string, string[]> Needs = new()
	{
		["face"] = MainViewModel.FaceAddOns.Where(id => id != "face").ToArray(),
	};

	private readonly AddOns _addOns;
	private readonly string _folder;
	/// <summary>
	/// Continuations run asynchronously, so code awaiting Done does not run inside Finish, in the
	/// middle of Skip, Dismiss or a download.
	/// </summary>
	private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private CancellationTokenSource? _cancel;
	private bool _downloading;
	private bool _tried;
	private int _progressPercent;
	private string? _message;

	public AddOnChooser(AddOns addOns, string preferencesFolder)
	{
		_addOns = addOns;
		_folder = preferencesFolder;
		// Every choice reports back here, so ticking one marks again what it needs.
		Choices = addOns.Rows.Select(r => new AddOnChoice(r, ChoiceChanged)).ToList();
		// Installed rows count as chosen, so what an installed add-on needs is ticked from the
		// start.
		MarkNeeded();
	}

	/// <summary>
	/// Whether the first screen offers the chooser, which it does once and only while
	/// there is something worth offering: an add-on this copy does not already have. Preferences that
	/// cannot be read mean it is not offered.
	/// </summary>
	public static bool IsNeeded(string preferencesFolder, AddOns addOns)
	{
		var loaded = AppPreferences.TryLoad(preferencesFolder);
		// Not offered when the preferences cannot be read, when they already record the chooser,
		// or when every add-on is installed.
		return loaded.Ok && loaded.Value?.AddOnsChosen != true &&
			addOns.Rows.Any(r => !r.IsInstalled);
	}

	/// <summary>Every add-on, as the chooser offers it.</summary>
	public List<AddOnChoice> Choices { get; }

	/// <summary>
	/// Completes when the chooser is done with: everything asked for was downloaded, or it was
	/// skipped, dismissed or abandoned. The host decides what comes next.
	/// </summary>
	public Task Done => _done.Task;

	/// <summary>The add-ons ticked for downloading that are not installed yet.</summary>
	private List<AddOnChoice> ToDownload => Choices.Where(c => c.IsChosen && !c.Row.IsInstalled).ToList();

	/// <summary>How much is to be downloaded, in a format passable in the speech about this screen.</summary>
	public string TotalText
	{
		get
		{
			var total = ToDownload.Sum(c => c.Row.AddOn.Size);
			// Nothing ticked to download reads "Total: 0 MB".
			return total <= 0 ? "Total: 0 MB" : "Total: " + AddOns.Megabytes(total);
		}
	}

	/// <summary>
	/// Whether a download is going on, during which the list of add-ons cannot be changed out from
	/// under it.
	/// </summary>
	public bool IsDownloading
	{
		get => _downloading;
		private set
		{
			// CanChange and CanDownload both follow this flag, so they are raised only when it
			// really changes.
			if (Set(ref _downloading, value))
				Notify(nameof(CanChange), nameof(CanDownload));
		}
	}

	/// <summary>Whether the checkboxes may be changed: not while a download is going on.</summary>
	public bool CanChange => !IsDownloading;

	/// <summary>Whether <see cref="DownloadAsync"/> would download something: not during one, and something ticked.</summary>
	public bool CanDownload => !IsDownloading && ToDownload.Count > 0;

	/// <summary>The button's name: "Download", or "Try again" once a download has gone badly.</summary>
	public string DownloadText => Choices.Any(c => c.HasFailed) ? "Try again" : "Download";

	/// <summary>The button that skips. "Continue" once a download has been tried, since nothing is then asked for a second time.</summary>
	public string SkipText => _tried ? "Continue" : "Skip";

	/// <summary>How far the whole selection has come, 0 to 100: what the bar shows, and what is put in a window title.</summary>
	public int ProgressPercent
	{
		get => _progressPercent;
		private set => Set(ref _progressPercent, value);
	}

	/// <summary>
	/// How it went, when a download was stopped or only some of what was asked for could be downloaded:
	/// which, and what can be tried again.
	/// </summary>
	public string? Message
	{
		get => _message;
		private set => Set(ref _message, value);
	}

	/// <summary>
	/// Downloads every add-on ticked for downloading, the needed ones first, and stops when asked to.
	/// An add-on whose needs did not download is not downloaded.
	/// </summary>
	public async Task DownloadAsync()
	{
		if (IsDownloading)
			return;
		// Needed ones first, so an interrupted download is not found as an add-on that cannot get going.
		var asked = ToDownload.OrderBy(c => c.IsNeeded ? 0 : 1).ToList();
		if (asked.Count == 0)
			return;

		// A local copy, so the finally block disposes this source even after _cancel is cleared.
		var cancel = _cancel = new CancellationTokenSource();
		try
		{
			Message = null;
			ProgressPercent = 0;
			IsDownloading = true;
			var total = asked.Sum(c => c.Row.AddOn.Size);
			long done = 0;
			var failed = new List<AddOnChoice>();
			bool stopped = false;
			foreach (var choice in asked)
			{
				// A failure from an earlier try is cleared before this one is tried again.
				choice.Failure = null;
				// Bytes done before this add-on, so progress counts the whole selection. With 10
				// MB in all, 4 MB done and 1 MB of this one in, the bar reads 50%.
				var before = done;
				// Needs were ordered first, so by now they have downloaded or failed. A need that
				// is installed passes.
				var missing = NeedsOf(choice).FirstOrDefault(n => !n.Row.IsInstalled);
				if (missing != null)
				{
					choice.Failure = "Not downloaded: it needs " + missing.Name + ", which did not download.";
					failed.Add(choice);
					continue;
				}
				try
				{
					// Progress is ignored once downloading has ended, so a late callback does not
					// move the bar. A total of zero reads as 100 rather than dividing by zero.
					await _addOns.InstallAsync(choice.Row,
						bytes => { if (IsDownloading) ProgressPercent = total == 0 ? 100 : (int)((before + bytes) * 100 / total); },
						cancel.Token);
					choice.Refresh();
				}
				catch (OperationCanceledException) when (cancel.IsCancellationRequested)
				{
					stopped = true;
					break;
				}
				catch (Exception ex)
				{
					_addOns.Log("Add-on " + choice.Row.AddOn.Id + " download failed: " + ex.Message);
					choice.Failure = AddOns.Why(ex);
					failed.Add(choice);
				}
				// Failed add-ons still count as done, so the bar moves on past them.
				done += choice.Row.AddOn.Size;
			}
			// Cleared before the source is disposed, so Cancel, Dismiss and Abandon afterwards do
			// nothing.
			_cancel = null;
			_tried = true;
			IsDownloading = false;
			// A stop or a failure leaves Done incomplete, so the user can try again or skip. Only
			// a full download finishes the chooser.
			if (stopped)
				Message = "Download stopped. Download again, or skip: each add-on downloads when you first use it.";
			else if (failed.Count > 0)
				Message = "Could not download " + Names(failed) + ". Try again, or continue: each downloads when you first use it.";
			else
				Finish(seen: true);
			// Reads the totals and buttons again: SkipText is now "Continue" and DownloadText may
			// be "Try again".
			ChoiceChanged();
		}
		finally
		{
			cancel.Dispose();
		}
	}

	/// <summary>Stops a download that is going on.</summary>
	public void Cancel() => _cancel?.Cancel();

	/// <summary>
	/// "Skip": records the chooser as seen and completes <see cref="Done"/>, unless a download is
	/// going on.
	/// </summary>
	public void Skip()
	{
		// Skip does nothing during a download; Dismiss and Abandon stop it instead.
		if (!IsDownloading)
			Finish(seen: true);
	}

	/// <summary>
	/// "Not now": the chooser is off the screen, a download going on is stopped, and the chooser is
	/// recorded as seen.
	/// </summary>
	public void Dismiss()
    {
		_cancel?.Cancel();
		// Finishes without waiting for the download to notice the cancel.
		Finish(seen: true);
	}

	/// <summary>
	/// What the host does when it leaves the chooser without the user having chosen anything, the
	/// first run going on to the window: a download going on is stopped, and the
	/// chooser is not recorded as seen.
	/// </summary>
	public void Abandon()
	{
		_cancel?.Cancel();
		Finish(seen: false);
	}

	/// <summary>
	/// Completes <see cref="Done"/>, once. When <paramref name="seen"/>, the preferences record that
	/// the chooser was shown, so the first run does not offer it again.
	/// </summary>
	private void Finish(bool seen)
	{
		// Only the first finish counts, and later ones write no preferences.
		if (_done.Task.IsCompleted)
			return;
		if (seen)
		{
			// Best-effort: the chooser being dismissed carries on even if the stamp cannot be written.
			var loaded = AppPreferences.TryLoad(_folder);
			// A load failure becomes a failed save, so both are logged the same way.
			var saved = loaded.Ok ? ((loaded.Value ?? new AppPreferences(null, false)) with { AddOnsChosen = true }).Save(_folder) : Result.Fail(loaded.Error);
			if (!saved.Ok)
				_addOns.Log("Add-on chooser not recorded as seen: " + saved.Error);
		}
		_done.TrySetResult();
	}

	/// <summary>The add-ons this one needs, whether installed or not.</summary>
	private IEnumerable<AddOnChoice> NeedsOf(AddOnChoice choice) =>
		!Needs.TryGetValue(choice.Row.AddOn.Id, out var ids)
			? Array.Empty<AddOnChoice>()
			: Choices.Where(c => ids.Contains(c.Row.AddOn.Id));

	/// <summary>
	/// Marks every add-on that a ticked one needs, so the checkbox is ticked rather than toggled: an
	/// add-on never downloads behind the user's back, and what they cannot untick is what they can
	/// see they asked for.
	/// </summary>
	private void MarkNeeded()
	{
		foreach (var choice in Choices)
		{
			// The first other ticked add-on that needs this one gives the name. When none does,
			// NeededBy is cleared and the box is freed.
			var needs = Choices.FirstOrDefault(n => n != choice && n.IsChosen && NeedsOf(n).Contains(choice));
			choice.NeededBy = needs?.Name;
		}
	}

	private void ChoiceChanged()
	{
		MarkNeeded();
		Notify(nameof(TotalText), nameof(CanDownload), nameof(DownloadText), nameof(SkipText));
	}

	/// <summary>
	/// One name stands alone; three read "A, B and C".
	/// </summary>
	private static string Names(List<AddOnChoice> choices) =>
		choices.Count == 1 ? choices[0].Name : string.Join(", ", choices.SkipLast(1).Select(c => c.Name)) + " and " + choices[^1].Name;
}
