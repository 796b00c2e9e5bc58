using System;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.Core;

namespace GenieTake.App;

/// <summary>
/// The rest of the photo view: running the per-element set-up helpers over the elements the XAML
/// builds, and the few members the other pieces call that were found nowhere else.
/// </summary>
public sealed partial class PhotoView : UserControl
{
    /// <summary>The overview's tooltip, made by <see cref="InitOverviewImage"/>.</summary>
    private ToolTip OverviewTip = null!;

    /// <summary>The render key being drawn now, and whether another request came in meanwhile.</summary>
    private object? _decodingKey;
    private bool _decodeAgain;

    /// <summary>
    /// Gives each element the XAML built its bindings, handlers, names and look. Their bindings read
    /// through <see cref="Photo"/>, which tells no one when it is set, so this runs once Attach has
    /// set it.
    /// </summary>
    private void SetUpParts()
    {
        SetUpBringToFrontButton(BringToFrontButton);
        SetUpSendToBackButton(SendToBackButton);
        SetUpRemovePastedButton(RemovePastedButton);
        SetUpPicture(Picture);
        SetUpAreaLayer(AreaLayer);
        SetUpDims(DimTop, DimBottom, DimLeft, DimRight);
        SetUpCropFrame(CropFrame);
        SetUpCropHandles(HandleTopLeft, HandleTopRight, HandleBottomLeft, HandleBottomRight);
        SetUpPastedOutline(PastedOutline, PastedOutlineTurn);
        SetUpPastedHandles(PastedTopLeft, PastedTopRight, PastedBottomLeft, PastedBottomRight, PastedRotate);
        SetUpBlurBox(BlurBox);
        SetUpGroupLayer(GroupLayer);
        SetUpMarquee(Marquee);
        SetUpCalloutLine(CalloutLine);
        SetUpPreviews(StrokePreview, RectanglePreview, EllipsePreview);
        InitCropLayer(CropLayer);
        InitPictureHost(PictureHost);
        InitViewer(Viewer);
        InitEmptyText(EmptyText);
        InitOverviewImage(OverviewImage);
        InitOverviewOutline(OverviewOutline);
        InitOverviewCanvas(OverviewCanvas);
        InitOverview(Overview);
        InitAiBusyRing(AiBusyRing);
        InitAiStatusText(AiStatusText);
        InitDownloadBar(DownloadBar);
        InitAiBusyPanel(AiBusyPanel);
        InitAiErrorText(AiErrorText);
        ApplyStripTemplates();
    }

    /// <summary>
    /// Whether Command or Control, or Alt, is held: a letter with one of them is a shortcut, not a
    /// tool key.
    /// </summary>
    private static bool ModifierDown =>
        CommandKey.IsDown() || KeyIsDown(VirtualKey.Control) || KeyIsDown(VirtualKey.Menu);

    private static bool KeyIsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Puts a drawn state on the canvas and in the overview. The pixels are straight BGRA at the
    /// size the canvas shows the state at now; the state shown is then the current render source.
    /// </summary>
    private void Show(PhotoState frame, byte[] pixels)
    {
        PhotoViewModel photo = Photo!;
        (double width, double height) = frame.Frame.CanvasSize;
        (int shownWidth, int shownHeight) = PhotoRender.ShownSize(width, height, photo.Scale, photo.DisplayScale);
        WriteableBitmap bitmap = Bitmap(Premultiplied(new PhotoPixels(pixels, shownWidth, shownHeight)), shownWidth, shownHeight);
        Picture.Source = bitmap;
        OverviewImage.Source = bitmap;
        _renderedKey = photo.CurrentRenderSource().Key;
    }

    /// <summary>Each filmstrip item gets the card <see cref="BuildStripItem"/> makes, once.</summary>
    private void OnStripItemLoading(FrameworkElement sender, object args)
    {
        if (sender is ContentControl { Content: null } item)
            item.Content = BuildStripItem();
    }

    /// <summary>Collapses what it is bound to while the value is true: the empty-stage text.</summary>
    private sealed class HiddenWhenTrue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language) =>
            value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, string language) =>
            throw new NotSupportedException();
    }
}
