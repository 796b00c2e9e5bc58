/*
 * Shows Windows file and folder pickers and returns the chosen paths: each public method builds a
 * picker, sets its type filter and runs it through Try, so an exception is logged and read as
 * nothing picked.
 */
using Windows.Storage;
using Windows.Storage.Pickers;

namespace GenieTake.App;
internal static partial class FilePicker
{
	private static void AddTypes(FileOpenPicker picker, IReadOnlyList<string> extensions)
	{
		// An empty list becomes the "*" wildcard, so every file type shows.
		if (extensions.Count == 0)
			picker.FileTypeFilter.Add("*");
		foreach (var ext in extensions)
			picker.FileTypeFilter.Add(ext);
	}

	// Runs a picker for the window; a picker that fails gives nothing chosen, and the log says why.
	private static async Task<T?> Try<T>(Microsoft.UI.Xaml.Window owner, Func<Task<T>> pick) where T : class
	{
		try { return await pick(); }
		catch (Exception ex)
		{
			App.Log($"The file picker failed: {ex.Message}");
			return null;
		}
	}

	public static async Task<string?> PickFileAsync(Microsoft.UI.Xaml.Window owner, PickerLocationId start, IReadOnlyList<string> extensions)
	{
		var picker = new FileOpenPicker { SuggestedStartLocation = start };
		AddTypes(picker, extensions);
		// Cancelling yields a null file, so ?.Path gives null, the same as a failure.
		return await Try(owner, async () => (await picker.PickSingleFileAsync())?.Path);
	}

	public static async Task<string?> PickFolderAsync(Microsoft.UI.Xaml.Window owner, PickerLocationId start)
	{
		var picker = new FolderPicker { SuggestedStartLocation = start };
		picker.FileTypeFilter.Add("*");
		return await Try(owner, async () => (await picker.PickSingleFolderAsync())?.Path);
	}

	// multiple=false → single file, as a one-element array (empty if nothing picked)
	public static async Task<string[]> PickFilesAsync(Microsoft.UI.Xaml.Window owner, string? folder, IReadOnlyList<string> extensions, bool multiple)
	{
		// Creates the folder if missing, but the picker still starts in the Videos library.
		if (folder != null) Directory.CreateDirectory(folder);
		var picker = new FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary };
		AddTypes(picker, extensions);
		// Try gives null on failure, and ?? turns that into an empty array, so callers always get
		// an array.
		return await Try(owner, async () => multiple
			? (await picker.PickMultipleFilesAsync()).Select(f => f.Path).ToArray()
			: (await picker.PickSingleFileAsync())?.Path is { } path ? new[] { path } : Array.Empty<string>()) ?? Array.Empty<string>();
	}
}
