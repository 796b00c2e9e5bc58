/*
 * Handles input for a photo-editing view: modifier-wheel zoom, a rotation ruler, toolbar buttons,
 * keyboard accelerators, file drops, a thumbnail strip with deletion, and strip thumbnail
 * creation. Nearly every handler forwards to the Photo view model and does nothing when Photo is
 * null. Ruler movement previews an angle, and pointer release or key up commits it. Keyboard
 * accelerators first pass through KeysAreOurs, which claims them only when the view is visible,
 * has a Photo, and focus is not in a text field.
 */
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{
  private bool WheelZoom(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
  {
    // Without the command modifier the event is left unhandled and false is returned.
    if (!e.KeyModifiers.HasFlag(CommandKey.Modifier))
    {
      return false;
    }
    var point = e.GetCurrentPoint(Viewer);
    e.Handled = true;
    // An event with the same timestamp as the last applied one is marked handled but not counted
    // again.
    if (point.Timestamp == _zoomedWheel)
    {
      return true;
    }
    _zoomedWheel = point.Timestamp;
    // Deltas build up until a whole notch of 120 is reached. For example, 60 then 60 gives 120, so
    // one notch with a rest of 0. A delta of -90 gives 0 notches, since integer division truncates
    // toward zero, and keeps -90 as the rest.
    _zoomWheelRest += point.Properties.MouseWheelDelta;
    var notches = _zoomWheelRest / 120;
    _zoomWheelRest %= 120;
    if (notches != 0)
    {
      ZoomAround(p => p.ZoomBy(notches), point.Position);
    }
    return true;
  }

  private void OnViewerWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) => WheelZoom(e);

  private void OnRulerChanged(object sender, RangeBaseValueChangedEventArgs e)
  {
    // While _settingRuler is true, value changes are not sent as previews.
    if (!_settingRuler)
    {
      // The slider value is rounded to the nearest integer, so 12.6 previews as 13.
      Photo?.PreviewAngle((int)Math.Round(e.NewValue));
    }
  }

  /// <summary>
  /// Only release and key up commit, so the values passed during a drag stay previews.
  /// </summary>
  private void OnRulerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) => Photo?.Commit();

  private void OnRulerKeyUp(object sender, KeyRoutedEventArgs e) => Photo?.Commit();

  private void OnRulerDoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => Photo?.ResetAngle();

  private void OnRotateLeftClick(object sender, RoutedEventArgs e) => Photo?.RotateLeft();

  private void OnRotateRightClick(object sender, RoutedEventArgs e) => Photo?.RotateRight();

  private void OnFlipHorizontalClick(object sender, RoutedEventArgs e) => Photo?.FlipHorizontal();

  private void OnFlipVerticalClick(object sender, RoutedEventArgs e) => Photo?.FlipVertical();

  private void OnUndoClick(object sender, RoutedEventArgs e) => Photo?.Undo();

  private void OnBringToFrontClick(object sender, RoutedEventArgs e) => Photo?.BringSelectedToFront();

  private void OnSendToBackClick(object sender, RoutedEventArgs e) => Photo?.SendSelectedToBack();

  private void OnRemovePastedClick(object sender, RoutedEventArgs e) => Photo?.RemoveSelectedPastedImage();

  private void OnRedoClick(object sender, RoutedEventArgs e) => Photo?.Redo();

  private void OnAspectChanged(object sender, SelectionChangedEventArgs e)
  {
    // SelectedIndex is -1 when nothing is selected. Otherwise the index is cast straight to
    // CropAspect, so the picker's item order must match the enum's values.
    if (Photo != null && AspectPicker.SelectedIndex >= 0)
    {
      Photo.Aspect = (CropAspect)AspectPicker.SelectedIndex;
    }
  }

  private async void OnOpenClick(object sender, RoutedEventArgs e) => await OpenAsync();

  private async Task OpenAsync()
  {
    // Photo is captured before the await so the file opens into the view model that was current
    // when the picker was shown.
    var photo = Photo;
    if (photo == null)
    {
      return;
    }
    var path = await FilePicker.PickFileAsync(
      OwnerWindow,
      PickerLocationId.PicturesLibrary,
      new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif" });
    // A null path means no file was picked.
    if (path != null)
    {
      await photo.OpenFileAsync(path);
    }
  }

  // Guards shortcuts against firing while typing in a text field.
  private bool Typing => XamlRoot is { } r
    && FocusManager.GetFocusedElement(r) is TextBox or NumberBox or AutoSuggestBox or PasswordBox
      or RichEditBox;

  private bool KeysAreOurs(KeyboardAcceleratorInvokedEventArgs args)
  {
    // Handled is set only when the view claims the keys, so otherwise the accelerator stays
    // unhandled.
    var ours = Photo != null && Visibility == Visibility.Visible && !Typing;
    args.Handled = ours;
    return ours;
  }

  private void OnUndoInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    if (KeysAreOurs(args))
    {
      Photo!.Undo();
    }
  }

  private void OnRedoInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    if (KeysAreOurs(args))
    {
      Photo!.Redo();
    }
  }

  private async void OnCopyInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    if (KeysAreOurs(args))
    {
      await Photo!.CopyShortcutAsync();
    }
  }

  private async void OnPasteInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    if (KeysAreOurs(args))
    {
      await Photo!.PasteAsync();
    }
  }

  private void OnDeleteInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    // Delete removes a pasted image only when there is a selection and focus is not on a strip
    // item, which OnStripKeyDown handles instead. KeysAreOurs runs last, so Handled is left
    // untouched when the earlier checks fail.
    if (Photo is { HasSelection: true }
      && (XamlRoot is not { } r || FocusManager.GetFocusedElement(r) is not ListViewItem) && KeysAreOurs(args))
    {
      Photo.RemoveSelectedPastedImage();
    }
  }

  private async void OnOpenInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
  {
    if (KeysAreOurs(args))
    {
      await OpenAsync();
    }
  }

  private void OnDragOver(object sender, DragEventArgs e)
  {
    // Drags started from this view for other apps also pass over it;
    // those are not drops.
    if (e.DataView.Contains(StandardDataFormats.StorageItems) && !e.DataView.Contains("GenieTake.PhotoDragOut"))
    {
      e.AcceptedOperation = DataPackageOperation.Copy;
    }
  }

  private async void OnDrop(object sender, DragEventArgs e)
  {
    if (Photo is null)
    {
      return;
    }
    // Any exception from AcceptDropAsync is swallowed.
    try
    {
      await Photo.AcceptDropAsync(e.DataView);
    }
    catch
    {
      // Ignore drops that aren't images.
    }
  }

  private void OnStripSelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (Photo != null && Strip.SelectedItem is PhotoStripItem item)
    {
      Photo.SelectedItem = item;
    }
  }

  private async void OnDeleteClick(object sender, RoutedEventArgs e)
  {
    if (sender is FrameworkElement { Tag: PhotoStripItem item })
    {
      await DeleteAsync(item);
    }
  }

  private async void OnStripKeyDown(object sender, KeyRoutedEventArgs e)
  {
    if (e.Key == VirtualKey.Delete
      && FocusManager.GetFocusedElement(XamlRoot) is ListViewItem { Content: PhotoStripItem item })
    {
      // Marking the key handled happens before the await.
      e.Handled = true;
      await DeleteAsync(item);
    }
  }

  private async Task DeleteAsync(PhotoStripItem item)
  {
    // An item with a path is checked on disk first. If the file is gone, only
    // FileNotFoundException is caught and the method returns, leaving the item in the strip.
    if (item.Path is { } path)
    {
      try
      {
        await StorageFile.GetFileFromPathAsync(path).AsTask();
      }
      catch (FileNotFoundException)
      {
        return;
      }
    }
    // Photo.Delete deletes the file for good; items without a path are only removed from the strip.
    Photo?.Delete(item);
  }

  /// Fast grid thumbnails: file paths decode via a drawn thumbnail rendition,
  /// in-app pastes render their baked source — neither uses the full file.
  public static ImageSource? Thumbnail(PhotoStripItem item)
  {
    if (item.Path is { } path)
    {
      // The image is returned at once and filled in later. DecodePixelHeight limits how large it
      // is decoded.
      var image = new BitmapImage { DecodePixelHeight = ThumbnailHeight };
      // The load task is discarded, and a failure leaves the image empty.
      _ = LoadThumbnailAsync(image, path);
      return image;
    }
    var source = item.Pixels;
    if (source is null)
    {
      return null;
    }
    // Sources shorter than ThumbnailHeight are not scaled up. With a height of 120, a 4000x3000
    // source gives a width of round(4000*120/3000) = 160. Max(1, …) keeps very narrow images at
    // least one pixel wide.
    var height = Math.Min(ThumbnailHeight, source.Height);
    var width = Math.Max(1, (int)Math.Round((double)source.Width * height / source.Height));
    // The whole source rectangle is rendered from a starting PhotoState at thumbnail size, passed
    // through Premultiplied, then wrapped by Bitmap.
    return Bitmap(
      Premultiplied(PhotoRender.Render(PhotoState.Start(source), new PhotoRect(0, 0, source.Width, source.Height), width, height)),
      width,
      height);
  }

  private static async Task LoadThumbnailAsync(BitmapImage image, string path)
  {
    try
    {
      // The stream is disposed after SetSourceAsync finishes or throws.
      using var stream = await ImageFile.OpenThumbnailAsync(path);
      await image.SetSourceAsync(stream);
    }
    catch
    {
      // Unreadable — the placeholder stays in place.
    }
  }
}
