/*
 * Builds the horizontal picture strip in code, sets up the control's keyboard shortcuts and
 * drag-and-drop handlers, asks for confirmation before deleting a strip item, and loads an image
 * file into a bitmap. InitializeStrip binds the list one-way to the Photo view model's Strip and
 * SelectedItem, so a user's selection reaches the view model only through Strip_SelectionChanged.
 * ConfirmDeleteAsync calls Delete on the view model only after the user picks the primary button.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{
	private ListView Strip;

	private void InitializeStrip(ListView strip)
	{
		Strip = strip;
		Grid.SetRow(strip, 3);
		strip.SetBinding(ItemsControl.ItemsSourceProperty, new Binding
		{
			Source = this,
			Path = new PropertyPath("Photo.Strip"),
			Mode = BindingMode.OneWay,
		});
		// One-way binding means picking an item never writes SelectedItem back; the
		// SelectionChanged handler below has to carry that.
		strip.SetBinding(Selector.SelectedItemProperty, new Binding
		{
			Source = this,
			Path = new PropertyPath("Photo.SelectedItem"),
			Mode = BindingMode.OneWay,
		});
		strip.SelectionChanged += Strip_SelectionChanged;
		ScrollViewer.SetHorizontalScrollMode(strip, ScrollMode.Enabled);
		ScrollViewer.SetHorizontalScrollBarVisibility(strip, ScrollBarVisibility.Auto);
		// Vertical scrolling is switched off so the strip scrolls only sideways.
		ScrollViewer.SetVerticalScrollMode(strip, ScrollMode.Disabled);
		ScrollViewer.SetVerticalScrollBarVisibility(strip, ScrollBarVisibility.Disabled);
		AutomationProperties.SetAutomationId(strip, "PhotoStrip");
		AutomationProperties.SetName(strip, "Pictures");
	}

	private void InitializeRoot()
	{
		AllowDrop = true;
		// Hidden placement stops the shortcut keys from appearing in tooltips.
		KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
		AddAccelerator(VirtualKey.Z, VirtualKeyModifiers.Control, Undo_Invoked);
		AddAccelerator(VirtualKey.Y, VirtualKeyModifiers.Control, Redo_Invoked);
		AddAccelerator(VirtualKey.C, VirtualKeyModifiers.Control, Copy_Invoked);
		AddAccelerator(VirtualKey.V, VirtualKeyModifiers.Control, Paste_Invoked);
		AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control, Open_Invoked);
		// Delete and Escape take no modifiers, so they fire on the bare key.
		AddAccelerator(VirtualKey.Delete, VirtualKeyModifiers.None, Delete_Invoked);
		AddAccelerator(VirtualKey.Escape, VirtualKeyModifiers.None, Escape_Invoked);
		DragOver += Grid_DragOver;
		Drop += Grid_Drop;
	}

	private void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> handler)
	{
		var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
		accelerator.Invoked += handler;
		KeyboardAccelerators.Add(accelerator);
	}

	private async Task ConfirmDeleteAsync(PhotoStripItem item)
	{
		// Photo is read once into a local so the same view model is used after the dialog's await.
		var photo = Photo;
		if (photo == null)
		{
			return;
		}

		// An item with a null Path is offered for removal rather than deletion. Close is the
		// default button, so pressing Enter cancels.
		var dialog = new ContentDialog
		{
			XamlRoot = XamlRoot,
			RequestedTheme = ActualTheme,
			Title = item.Path == null ? $"Remove {item.Name}?" : $"Delete {item.Name}?",
			Content = photo.DeletePrompt(item),
			PrimaryButtonText = item.Path == null ? "Remove" : "Delete",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
		};

		// ShowAsync throws when another ContentDialog is already open, and that case reports an
		// error instead of deleting.
		try
		{
			if (await dialog.ShowAsync() != ContentDialogResult.Primary)
			{
				return;
			}
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is COMException)
		{
			photo.ShowError.Invoke($"Close the open dialog first, then delete {item.Name} again.");
			return;
		}

		photo.Delete(item);
	}

	private static async Task LoadImageAsync(string path, BitmapImage image)
	{
		try
		{
			// The stream is disposed after SetSourceAsync finishes. Read failures leave the bitmap
			// without a source.
			using (var stream = File.OpenRead(path).AsRandomAccessStream())
			{
				await image.SetSourceAsync(stream);
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is COMException)
		{
			// Leave the image empty when the file cannot be read.
		}
	}
}
