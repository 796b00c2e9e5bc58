using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// One add-on as the setup page and the chooser show it: its name, its download size, and whether
/// it is already there. Both screens read these same rows rather than each looking at the files alone.
/// </summary>
public sealed class AddOnRow : Observable
{
	private bool _isInstalled;

	public AddOnRow(AddOn addOn) => AddOn = addOn;

	public AddOn AddOn { get; }

	public string Name => AddOn.Name;

	/// <summary>The download size, as the chooser and the setup page show it.</summary>
	public string SizeText => AddOns.Megabytes(AddOn.Size);

	/// <summary>Whether it is there now (the row's own words): "Installed", else "Not installed".</summary>
	public string StatusText => IsInstalled ? "Installed" : "Not installed";

	public bool IsInstalled
	{
		get => _isInstalled;
		// Only this assembly changes it, and both screens see the change through the same row.
		internal set
		{
			// StatusText follows IsInstalled, so it is raised only when the value really changes.
			if (Set(ref _isInstalled, value))
				Notify(nameof(StatusText));
		}
	}
}
