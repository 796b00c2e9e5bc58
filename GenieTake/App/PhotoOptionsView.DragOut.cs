/*
 * Lets the user drag the current picture out to other apps, and builds caption text blocks bound
 * to paths under this control's Photo property. The drag handler takes a deferral, asks the photo
 * to write a drag file, and then attaches that file as both a storage item and a bitmap. Any
 * failure is logged and shown through the photo, and the deferral is completed either way. Each
 * caption binds its text and its visibility to the same path, so an empty value hides the block.
 * Styles and brushes are looked up first in the control's own resources and then in the
 * application's.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using GenieTake.App.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
namespace GenieTake.App;

/// <summary>
/// Knobs and results for the photo preset.
/// </summary>
public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>
    /// A picture that is already on disk goes out as a storage item, which
    /// puts <c>CF_HDROP</c> on the clipboard as Explorer's own drags do,
    /// plus the bitmap for targets that only take image data.
    /// </summary>
    private async void OnPhotoDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        var photo = Photo;
        if (photo is null || !photo.HasPicture)
        {
            // With no picture there is nothing to drag, so the gesture is stopped before any data
            // is offered.
            args.Cancel = true;
            return;
        }

        args.AllowedOperations = DataPackageOperation.Copy;
        args.Data.SetData(DragOutFormat, "1");
        // The handler is async void, so without this deferral the drag would go ahead before the
        // awaited file and bitmap were added to the package.
        var deferral = args.GetDeferral();
        try
        {
            var path = await photo.WriteDragFileAsync();
            // If no file was written, the package keeps only the marker format set above.
            if (path is null) return;

            var file = await StorageFile.GetFileFromPathAsync(path);
            args.Data.SetStorageItems(new List<IStorageItem> { file });
            args.Data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
            args.Data.RequestedOperation = DataPackageOperation.Copy;
        }
        catch (Exception ex)
        {
            photo.Log($"Photo: starting a drag failed: {ex}");
            photo.ShowError("Could not drag the picture: " + ex.Message);
        }
        finally
        {
            // Completing in finally releases the drag even when writing or loading the file
            // throws.
            deferral.Complete();
        }
    }

    private TextBlock CreateJpegNote()
    {
        var note = new TextBlock { Style = (Style)Lookup("MutedCaptionStyle") };
        note.SetBinding(TextBlock.TextProperty, PhotoBinding("Photo.JpegNote"));
        note.SetBinding(UIElement.VisibilityProperty, VisibleWhenText("Photo.JpegNote"));
        AutomationProperties.SetAutomationId(note, "PhotoJpegNote");
        return note;
    }

    private TextBlock CreateEstimatedSize()
    {
        var size = new TextBlock
        {
            Style = (Style)Lookup("CaptionTextBlockStyle"),
            Foreground = (Brush)Lookup("SkinText"),
        };
        size.SetBinding(TextBlock.TextProperty, PhotoBinding("Photo.EstimatedSizeText"));
        size.SetBinding(UIElement.VisibilityProperty, VisibleWhenText("Photo.EstimatedSizeText"));
        AutomationProperties.SetAutomationId(size, "PhotoEstimatedSize");
        // A polite live region lets screen readers announce the new size when it changes, without
        // interrupting the user.
        AutomationProperties.SetLiveSetting(size, AutomationLiveSetting.Polite);
        return size;
    }

    private Border CreateCard() => new() { Style = (Style)Lookup("CardStyle") };

    private TextBlock CreateMutedCaption() => new() { Style = (Style)Lookup("MutedCaptionStyle") };

    private Binding PhotoBinding(string path) => new()
    {
        Source = this,
        Path = new PropertyPath(path),
        Mode = BindingMode.OneWay,
    };

    // Shown only while the bound text has something to say.
    private Binding VisibleWhenText(string path) => new()
    {
        Source = this,
        Path = new PropertyPath(path),
        Mode = BindingMode.OneWay,
        Converter = new TextVisibility(),
        FallbackValue = Visibility.Collapsed,
    };

    private object Lookup(string key) =>
        Resources.TryGetValue(key, out var local) ? local : Application.Current.Resources[key];

    private sealed class TextVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language) =>
            string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, string language) =>
            throw new NotSupportedException();
    }
}
