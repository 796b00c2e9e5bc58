/*
 * Gathers MainWindow's modal prompts and a few input handlers. Each ContentDialog is attached to
 * the window's XamlRoot and takes the root's current theme, and the button the user picks decides
 * whether a MainViewModel method runs. Delete and quit prompts default to the Close button, so
 * pressing Enter cancels, while naming prompts default to the primary action. The drop and
 * folder-picker handlers turn shell items into path strings before handing them to the view model.
 * Thumbnail decode, picker and quit-dialog failures are logged or shown as errors rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace GenieTake.App
{
	public sealed partial class MainWindow : Window
	{
		/// <summary>
		/// Decodes the JPEG bytes into the given BitmapImage through an in-memory stream. A decode
		/// failure is only logged, and the image is left without a source.
		/// </summary>
		private static async Task LoadThumbnailAsync(byte[] jpeg, BitmapImage image)
		{
			try
			{
				using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
				{
					await stream.WriteAsync(jpeg.AsBuffer());
					// Writing leaves the stream position at its end, so it is rewound to 0 before
					// the image reads from it.
					stream.Seek(0uL);
					await image.SetSourceAsync(stream);
				}
			}
			catch (Exception ex)
			{
				App.Log("Edit: a thumbnail did not decode: " + ex.Message);
			}
		}

		private void LogEditFocusAfter(string when)
		{
			// Queued on the dispatcher so the focus is read after the current UI work has
			// finished. Nothing is logged if ViewModel or its Log callback is null.
			DispatcherQueue.TryEnqueue(() =>
			{
				ViewModel?.Log?.Invoke("Edit focus: after the " + when + ", focused: " + FocusedName());
			});
		}

		/// <summary>
		/// Returns the untrimmed text if the primary button is chosen, or null on Cancel. current
		/// must not be null, because its Length is read to select the whole name.
		/// </summary>
		private async Task<string> PromptForNameAsync(string title, string current, string action)
		{
			TextBox textBox = new TextBox();
			textBox.Text = current;
			textBox.SelectionStart = 0;
			textBox.SelectionLength = current.Length;
			textBox.Header = "Name";
			AutomationProperties.SetName(textBox, "Project name");
			ContentDialogResult result = await new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = title,
				Content = textBox,
				PrimaryButtonText = action,
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary
			}.ShowAsync();
			return (result == ContentDialogResult.Primary) ? textBox.Text : null;
		}

		/// <summary>
		/// Returns true when quitting may go ahead. If there is no photo view model, or it has
		/// nothing unsaved, no prompt is shown. Otherwise the window is brought forward and
		/// switched to the photo tab before asking.
		/// </summary>
		public async Task<bool> ConfirmQuitWithUnsavedPhotosAsync()
		{
			PhotoViewModel myEditPhoto = ViewModel?.Photo;
			if (myEditPhoto == null || !myEditPhoto.HasUnsavedPictures)
			{
				return true;
			}
			ShowAndActivate();
			Panels.SelectedItem = PhotoTab;
			ContentDialog contentDialog = new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = "Quit with unsaved pictures?",
				Content = myEditPhoto.UnsavedPicturesPrompt,
				PrimaryButtonText = "Quit",
				CloseButtonText = "Keep editing",
				DefaultButton = ContentDialogButton.Close
			};
			// ShowAsync throws if another ContentDialog is already open. That case counts as a
			// refusal to quit and is reported through ShowError.
			try
			{
				return await contentDialog.ShowAsync() == ContentDialogResult.Primary;
			}
			catch (Exception ex2) when (ex2 is InvalidOperationException || ex2 is COMException)
			{
				ViewModel.ShowError("Close the open dialog first, then Quit again: Photo has unsaved pictures.");
				return false;
			}
		}

		private async Task ConfirmDeleteClipAsync(ClipItemViewModel clip)
		{
			ContentDialogResult result = await new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = "Delete \"" + clip.Name + "\"?",
				Content = "The Clip and its video file are deleted. This cannot be undone.",
				PrimaryButtonText = "Delete",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Close
			}.ShowAsync();
			if (result != ContentDialogResult.Primary)
			{
				return;
			}
			// ViewModel is read only after the dialog closes, so if it was cleared in the
			// meantime, the delete is skipped silently.
			MainViewModel viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			await viewModel.DeleteClipAsync(clip);
		}

		private async Task ConfirmDeleteEditProjectAsync(EditProjectItem project)
		{
			// ViewModel is captured before the dialog is shown, because the dialog's body text
			// comes from EditProjectDeletePrompt.
			MainViewModel viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			ContentDialogResult result = await new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = "Delete \"" + project.Name + "\"?",
				Content = viewModel.EditProjectDeletePrompt(project),
				PrimaryButtonText = "Delete",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Close
			}.ShowAsync();
			if (result == ContentDialogResult.Primary)
			{
				viewModel.DeleteEditProject(project);
			}
		}

		/// <summary>
		/// A null path means the user cancelled the picker. Because the handler is async void, it
		/// catches COM failures from the picker and reports them itself.
		/// </summary>
		private async void ChooseScreenRecordingsFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				string text = await FilePicker.PickFolderAsync(this, PickerLocationId.VideosLibrary);
				if (text != null)
				{
					MainViewModel viewModel = ViewModel;
					if (viewModel != null)
					{
						viewModel.ChooseScreenRecordingsFolder(text);
					}
				}
			}
			catch (COMException ex)
			{
				ViewModel?.ShowError("Could not open the folder picker: " + ex.Message);
			}
		}

		private async void Footage_Drop(object sender, DragEventArgs e)
		{
			MainViewModel viewModel = ViewModel;
			if (viewModel == null || !e.DataView.Contains(StandardDataFormats.StorageItems))
			{
				return;
			}
			// The deferral keeps the drag data readable while the items are fetched
			// asynchronously. It is completed in finally, before the import runs, so the drop
			// finishes even if fetching throws.
			DragOperationDeferral deferral = e.GetDeferral();
			List<string> imagePaths;
			try
			{
				IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
				// Items that have no file-system path, shown as an empty Path, are dropped here.
				imagePaths = items.Select((IStorageItem item) => item.Path).Where((string path) => !string.IsNullOrEmpty(path)).ToList();
			}
			finally
			{
				deferral.Complete();
			}
			await viewModel.AddEditFootageAsync(imagePaths, true);
		}

		private async Task ConfirmRemoveEditFootageAsync(EditFootageItem item)
		{
			MainViewModel viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			// ViewModel is captured first, because the prompt text comes from
			// EditFootageRemovePrompt.
			ContentDialogResult result = await new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = "Remove \"" + item.Name + "\"?",
				Content = viewModel.EditFootageRemovePrompt(item),
				PrimaryButtonText = "Remove",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Close
			}.ShowAsync();
			if (result == ContentDialogResult.Primary)
			{
				viewModel.RemoveEditFootage(item);
			}
		}

		private async Task RenameClipAsync(ClipItemViewModel clip)
		{
			TextBox textBox = new TextBox();
			textBox.Text = clip.Name;
			textBox.SelectionStart = 0;
			textBox.SelectionLength = clip.Name.Length;
			textBox.Header = "New name";
			AutomationProperties.SetName(textBox, "New Clip name");
			ContentDialogResult result = await new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Title = "Rename \"" + clip.Name + "\"",
				Content = textBox,
				PrimaryButtonText = "Rename",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary
			}.ShowAsync();
			// The rename is skipped when the trimmed text equals the current name, so surrounding
			// spaces alone change nothing. An all-whitespace entry is still passed on as an empty
			// string.
			if (result == ContentDialogResult.Primary && textBox.Text.Trim() != clip.Name)
			{
				ViewModel?.RenameClip(clip, textBox.Text.Trim());
			}
		}
	}
}
