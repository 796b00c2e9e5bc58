namespace GenieTake.App.ViewModels;

/// <summary>
/// One add-on as offered in the chooser: its name and size, whether to download it, and
/// why it is not being downloaded. An add-on that another chosen add-on needs is ticked and cannot be
/// unticked on its own.
/// </summary>
public sealed class AddOnChoice : Observable
{
	private readonly Action _changed;
	private bool _chosen;
	private string? _failure;
	private string? _neededBy;

	internal AddOnChoice(AddOnRow row, Action changed)
	{
		Row = row;
		_changed = changed;
	}

	public AddOnRow Row { get; }

	/// <summary>The add-on's own name, for the row to speak as it is focused.</summary>
	public string Name => Row.Name;

	/// <summary>The size sentence, as shown on the row.</summary>
	public string SizeText => Row.SizeText;

	/// <summary>
	/// Whether the box is ticked: already installed, chosen here, or needed by
	/// another add-on chosen here.
	/// </summary>
	public bool IsChosen
	{
		// Installed and needed rows read as ticked without touching _chosen, so the user's own
		// choice comes back once the need goes away.
		get => Row.IsInstalled || _chosen || _neededBy != null;
		set
		{
			// Ignored while the box is locked. The chooser is told only when the value really
			// changed.
			if (CanChoose && Set(ref _chosen, value))
				_changed();
		}
	}

	/// <summary>Whether the box may be changed: not once installed, nor while another add-on chosen here needs it.</summary>
	public bool CanChoose => !Row.IsInstalled && _neededBy == null;

	/// <summary>What the row says beside the box: "Installed", why a download failed, or "Needed by Face ID".</summary>
	public string? StatusText => Row.IsInstalled ? "Installed" : _failure ?? (_neededBy is { } by ? "Needed by " + by : null);

	/// <summary>Everything the row says, for a screen reader to speak in one go: the name, its size, and what will become of it.</summary>
	public string AutomationName => string.Join(", ", new[] { Name, SizeText, StatusText }.OfType<string>());

	/// <summary>The name of the other add-on chosen here that needs this one, or <see langword="null"/>.</summary>
	internal string? NeededBy
	{
		set
		{
			// An unchanged name sends no change notices.
			if (_neededBy == value) return;
			_neededBy = value;
			Refresh();
		}
	}

	/// <summary>Whether the model should tick this one for installation even though the user has not.</summary>
	internal bool IsNeeded => _neededBy != null;

	/// <summary>Whether a download has been and gone badly: named before moving on, whether the chooser is skipped or finished.</summary>
	internal bool HasFailed => !Row.IsInstalled && _failure != null;

	internal string? Failure
	{
		set
		{
			// Always refreshes, so clearing a failure before a retry is shown at once.
			_failure = value;
			Refresh();
		}
	}

	internal void Refresh() =>
		Notify(nameof(IsChosen), nameof(CanChoose), nameof(StatusText), nameof(AutomationName));
}
