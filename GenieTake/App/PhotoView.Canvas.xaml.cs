using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;

namespace GenieTake.App;

/// <summary>The picture and every editing gesture over it: ruler, zoom, crop,
/// pasted pose, brush, eyedropper.</summary>
public sealed partial class PhotoView : UserControl
{
    /// <summary>One letter shortcut. The read-out keeps its Ctrl+0 zoom; with it
    /// focused these would do nothing.</summary>
    void AddToolKey(char letter)
    {
        // VirtualKey letter codes equal the uppercase ASCII codes, so letter must be upper case.
        KeyboardAccelerator key = new() { Key = (VirtualKey)letter };
        key.Invoked += (_, args) =>
        {
            PhotoViewModel? photo = Photo;
            // Handled is set only when the view model takes the key; otherwise it goes on to
            // whatever has focus.
            if (photo is not null && PhotoViewModel.ToolKeyIsOurs(
                    Visibility == Visibility.Visible, photo.HasPicture, ModifierDown,
                    LettersAreTheirs, Dragging, _keyRepeat))
                args.Handled = photo.PressToolKey(letter);
        };
        KeyboardAccelerators.Add(key);
    }

    /// <summary>True when a control that types letters has keyboard focus, or a
    /// popup editor is open. The accelerator fires even there.</summary>
    bool LettersAreTheirs
    {
        get
        {
            if (Typing)
                return true;
            XamlRoot? root = XamlRoot;
            if (root is null)
                return false;
            // A focused combo box, or any open popup other than a tooltip, takes the letters.
            return FocusManager.GetFocusedElement(root) is ComboBox or ComboBoxItem
                || VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
                    .Any(p => p.Child is not ToolTip); // a tooltip holds no focus and steals none
        }
    }

    /// <summary>
    /// Any gesture in progress. Tool keys and zoom are refused while it is true.
    /// </summary>
    bool Dragging => _toolDrag is not null || _cropDrag is not null || _pastedDrag is not null
        || _painting || _pan is not null || _overviewDrag is not null
        || _pinch is not null || _marquee is not null || _groupDrag is not null;

    public PhotoViewModel? Photo { get; private set; }

    /// <summary>The window this view lives in, for swapping the cursor.</summary>
    public Window? OwnerWindow { get; set; }
    public MainViewModel? Main { get; private set; }

    /// <summary>Called once by the host. Wires the view model to the canvas.</summary>
    public void Attach(PhotoViewModel photo, MainViewModel main)
    {
        Photo = photo;
        Main = main;
        SetUpParts();
        photo.PropertyChanged += OnPhotoChanged;
        photo.PropertyChanged += OnEyedropperChanged;
        // Photo and Main raise no change notice, so compiled bindings are refreshed by hand.
        Bindings.Update();
        Update();
    }

    void OnPhotoChanged(object? sender, PropertyChangedEventArgs e)
    {
        // && binds tighter than ||, so a Current change always redraws. A Scale change redraws
        // only when it was not raised by Update itself setting DisplayScale or FitScale.
        if (e.PropertyName == nameof(PhotoViewModel.Current) || e.PropertyName == nameof(PhotoViewModel.Scale) && !_updating)
        {
            Update();
            return;
        }
        if (e.PropertyName == nameof(PhotoViewModel.SelectedPastedPose))
        {
            LayoutPasted();
            return;
        }
        OnAiChanged(e.PropertyName);
    }

    void OnStageSizeChanged(object sender, SizeChangedEventArgs e) => Update();

    /// <summary>Reads the view model and moves every element into place.</summary>
    void Update()
    {
        PhotoState? state = Photo?.Current;
        if (state is null)
        {
            PictureHost.Visibility = Visibility.Collapsed;
            Picture.Source = null;
            OverviewImage.Source = null;
            LayoutPasted();
            LayoutOverview();
            // Cleared so the next picture decodes even if its key matches the last one shown.
            _renderedKey = null;
            return;
        }
        PictureHost.Visibility = Visibility.Visible;
        (double width, double height) = state.Frame.CanvasSize;

        const double Inset = 50;
        // Before first layout ActualWidth can be 0, and the floor of 1 keeps FitScale positive. A
        // 1050×750 stage and a 4000×3000 canvas give a 1000×700 viewport and fit min(0.25, 0.233)
        // = 0.233.
        double viewportWidth = Math.Max(1, Stage.ActualWidth - Inset);
        double viewportHeight = Math.Max(1, Stage.ActualHeight - Inset);
        // Setting DisplayScale and FitScale can change Scale. The flag stops that change from
        // re-entering Update halfway through; _scale is read only after both are set.
        _updating = true;
        // Before the view is in a XamlRoot there is no rasterization scale, and 1 is used.
        Photo!.DisplayScale = XamlRoot?.RasterizationScale ?? 1;
        Photo.FitScale = Math.Min(viewportWidth / width, viewportHeight / height);
        _updating = false;
        _scale = Photo.Scale;

        PictureHost.Width = width * _scale;
        PictureHost.Height = height * _scale;
        LayoutCrop(state.Frame.Crop, width * _scale, height * _scale);
        LayoutPasted();
        LayoutStrokes();
        LayoutOverview();
        if (!_settingRuler && Ruler.Value != state.Frame.Angle)
        {
            // Marks the write as coming from here while it runs.
            _settingRuler = true;
            Ruler.Value = state.Frame.Angle;
            _settingRuler = false;
        }
        RenderPicture();
    }

    /// <summary>Darkens everything outside the crop and moves the bracket handles.</summary>
    void LayoutCrop(PhotoRect crop, double width, double height)
    {
        double cropLeft = crop.X * _scale;
        double cropTop = crop.Y * _scale;
        double cropWidth = crop.Width * _scale;
        double cropHeight = crop.Height * _scale;

        // Top and bottom bands span the full width, while the side bands cover only the crop's
        // height, so no area is darkened twice. Place clamps any negative size to zero.
        Place(DimTop, 0, 0, width, cropTop);
        Place(DimBottom, 0, cropTop + cropHeight, width, height - cropTop - cropHeight);
        Place(DimLeft, 0, cropTop, cropLeft, cropHeight);
        Place(DimRight, cropLeft + cropWidth, cropTop, width - cropLeft - cropWidth, cropHeight);
        Place(CropFrame, cropLeft, cropTop, cropWidth, cropHeight);

        // Handles are centred on the corners; all four are taken to share the top-left's size.
        double half = HandleTopLeft.Width / 2;
        Place(HandleTopLeft, cropLeft - half, cropTop - half, null, null);
        Place(HandleTopRight, cropLeft + cropWidth - half, cropTop - half, null, null);
        Place(HandleBottomLeft, cropLeft - half, cropTop + cropHeight - half, null, null);
        Place(HandleBottomRight, cropLeft + cropWidth - half, cropTop + cropHeight - half, null, null);
    }

    /// <summary>Moves the outline of the selected pasted copy, its four corner
    /// handles and its rotation knob. The outline turns about its own centre.</summary>
    void LayoutPasted()
    {
        LayoutGroup();
        // Before the first layout there is no scale, so nothing is shown.
        PastedPose? pose = _scale > 0 ? Photo?.SelectedPastedPose : null;
        foreach (Microsoft.UI.Xaml.FrameworkElement element
                 in new Microsoft.UI.Xaml.FrameworkElement[]
                 {
                     PastedOutline, PastedTopLeft, PastedTopRight, PastedBottomLeft,
                     PastedBottomRight, PastedRotate,
                 })
            element.Visibility = pose.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (pose is not PastedPose placed)
            return;

        double width = placed.Width * _scale;
        double height = placed.Height * _scale;
        // X and Y are the copy's centre, so the outline starts half a size back. It turns about
        // its own middle.
        Place(PastedOutline, placed.X * _scale - width / 2, placed.Y * _scale - height / 2, width, height);
        PastedOutlineTurn.CenterX = width / 2;
        PastedOutlineTurn.CenterY = height / 2;
        PastedOutlineTurn.Angle = placed.Angle;

        double half = PastedTopLeft.Width / 2;
        foreach ((Border handle, PastedHandle corner) in PastedCorners())
        {
            (double x, double y) = placed.Corner(corner);
            Place(handle, x * _scale - half, y * _scale - half, null, null);
        }

        (double knobX, double knobY) = RotateHandleAt(placed);
        Place(PastedRotate, knobX - half, knobY - half, null, null);
    }

    (Border element, PastedHandle corner)[] PastedCorners() => new[]
    {
        (PastedTopLeft, PastedHandle.TopLeft), (PastedTopRight, PastedHandle.TopRight),
        (PastedBottomLeft, PastedHandle.BottomLeft), (PastedBottomRight, PastedHandle.BottomRight),
    };

    /// <summary>The knob: out past the middle of the top edge, away from the
    /// centre. Point-wise like the rest, so a negative size or angle cannot
    /// mislead it.</summary>
    (double x, double y) RotateHandleAt(PastedPose pose)
    {
        (double x, double y) top1 = pose.Corner(PastedHandle.TopLeft);
        (double x, double y) top2 = pose.Corner(PastedHandle.TopRight);
        double x = (top1.x + top2.x) / 2;
        double y = (top1.y + top2.y) / 2;
        // This vector points from the centre to the top edge's middle. It is normalised so the
        // knob sits 24 screen pixels out at any zoom. With centre (100,100), top middle (100,80)
        // and scale 0.5, the knob lands at (50,16).
        double outwardX = x - pose.X;
        double outwardY = y - pose.Y;
        // A copy with no height puts the midpoint on the centre; the floor avoids dividing by zero
        // and leaves the knob on the edge.
        double length = Math.Max(1e-9, Math.Sqrt(outwardX * outwardX + outwardY * outwardY));
        return (x * _scale + outwardX / length * RotateHandleGap,
            y * _scale + outwardY / length * RotateHandleGap);
    }

    // Positions an element on its canvas; a size, when given, never goes below zero.
    static void Place(FrameworkElement element, double x, double y, double? width, double? height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        if (width is double horizontal)
            element.Width = Math.Max(0, horizontal);
        if (height is double vertical)
            element.Height = Math.Max(0, vertical);
    }

    /// <summary>Decodes the frame and its edits together, unless this exact frame
    /// is already decoded. Each pass ends with the newest one; one already underway
    /// answers for itself, below. A failure clears the generation it was decoding.</summary>
    async void RenderPicture()
    {
        PhotoViewModel? photo = Photo;
        if (photo is null)
            return;
        // At most 20 rounds, so a setting that keeps changing cannot loop forever. Leaving early
        // shows nothing.
        for (int attempt = 0; attempt < 20 && photo.Current is not null; attempt++)
        {
            RenderSource source = photo.CurrentRenderSource();
            // The pasted pose changes nothing here, so it is left out of the check.
            if (source.Key == _renderedKey)
                return;
            if (_decodingKey == source.Key)
            {
                // The same frame is already decoding. That pass sees this flag after its await and
                // goes round again instead of showing its result.
                _decodeAgain = true;
                return;
            }

            byte[]? pixels;
            try
            {
                _decodingKey = source.Key;
                // Reset before the await, so only requests arriving during this decode count.
                _decodeAgain = false;
                pixels = await photo.DecodeFrameAsync(source.Frame, source.SourcePath);
            }
            catch (DecodeCancelled)
            {
                _decodingKey = null;
                continue; // this decode stood for an older setting; decode again
            }
            catch (Exception error)
            {
                photo.ShowError("Could not show the picture: " + error.Message);
                // Cleared so the next call decodes this frame again rather than matching it.
                _renderedKey = null;
                break;
            }
            finally
            {
                _decodingKey = null;
            }
            // The setting changed, or another request came in, while decoding, so this result is
            // stale.
            if (source.Key != photo.CurrentRenderSource().Key || _decodeAgain)
                continue;

            Show(source.Frame, pixels);
            break;
        }
    }

    static byte[] Premultiplied(PhotoPixels pixels)
    {
        // Cloned so the decoded pixels keep straight alpha. Each colour byte is scaled by
        // alpha/255: B=200 with alpha 128 becomes 100. The product fits in int, with a maximum of
        // 65025.
        byte[] premultiplied = (byte[])pixels.Bgra.Clone();
        for (int i = 0; i < premultiplied.Length; i += 4)
        {
            byte alpha = premultiplied[i + 3];
            // With alpha 255 the scaling leaves the byte unchanged, so it is skipped.
            if (alpha != 255)
            {
                premultiplied[i] = (byte)(premultiplied[i] * alpha / 255);
                premultiplied[i + 1] = (byte)(premultiplied[i + 1] * alpha / 255);
                premultiplied[i + 2] = (byte)(premultiplied[i + 2] * alpha / 255);
            }
        }
        return premultiplied;
    }

    static WriteableBitmap Bitmap(byte[] premultiplied, int width, int height)
    {
        // The byte count must equal width×height×4; the pixel buffer is BGRA.
        WriteableBitmap bitmap = new(width, height);
        using (Stream buffer = bitmap.PixelBuffer.AsStream())
            buffer.Write(premultiplied);
        // The bitmap does not redraw until invalidated.
        bitmap.Invalidate();
        return bitmap;
    }

    // ---- Pointer gestures over the crop layer ---------------------------------

    void OnCropPressed(object sender, PointerRoutedEventArgs e)
    {
        // A press closes the zoom field, applying what it reads.
        EndZoomEdit(true);
        if (Photo?.Current is not PhotoState state || IsPanPress(e)
            || EyedropperOwnsPresses)
            return;
        if (PressTouch(e))
        {
            e.Handled = true;
            return;
        }

        Point point = e.GetCurrentPoint(CropLayer).Position;
        bool Near(double cx, double cy) =>
            Math.Abs(point.X - cx) <= HandleReach && Math.Abs(point.Y - cy) <= HandleReach;

        // Committed before the snapshot, so before already holds the typed callout text.
        Photo.CommitCalloutText();
        PhotoState before = Photo.Current!;
        if (PressTool(Photo, point))
        {
            RememberTouchPlacement(e, before);
            CropLayer.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }
        if (PressBrush(point))
        {
            CropLayer.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }

        // A press that meets a copy or the selected group takes it before the
        // crop gets a chance.
        if (Photo is { } pasting && (PressSelection(pasting, point, e.KeyModifiers.HasFlag(CommandKey.Modifier))
                || PressPasted(pasting, point)))
        {
            CropLayer.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }

        PhotoRect crop = state.Frame.Crop;
        double left = crop.X * _scale;
        double top = crop.Y * _scale;
        double right = left + crop.Width * _scale;
        double bottom = top + crop.Height * _scale;

        // Corners are tested before the interior and in this order; on a tiny crop, where boxes
        // overlap, the first match wins. The interior test is strict, so the crop edge itself
        // starts no move.
        CropHandle? grabbed =
            Near(left, top) ? CropHandle.TopLeft :
            Near(right, top) ? CropHandle.TopRight :
            Near(left, bottom) ? CropHandle.BottomLeft :
            Near(right, bottom) ? CropHandle.BottomRight :
            point.X > left && point.X < right && point.Y > top && point.Y < bottom ? CropHandle.Move :
            null;

        // Some presses draw a selection box instead of touching the crop.
        if (MarqueeInsteadOfCrop(Photo, state, grabbed))
        {
            StartMarquee(point, add: false);
            CropLayer.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }

        // A press outside the crop and away from every handle is left unhandled and uncaptured.
        if (grabbed is not CropHandle handle)
            return;

        _cropDrag = (point, crop, handle);
        CropLayer.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    /// <summary>A press on the selected copy's handles, or on any pasted copy,
    /// takes that copy instead of the crop. The drag only moves it in preview;
    /// the release commits one history step.</summary>
    bool PressPasted(PhotoViewModel photo, Point point)
    {
        double px = point.X / _scale;
        double py = point.Y / _scale;

        if (PressSelectedHandle(photo, point))
            return true;

        if (!photo.SelectPastedAt(px, py) || photo.SelectedPastedPose is not PastedPose chosen)
            return false;

        _pastedDrag = (point, chosen, null, false);
        return true;
    }

    /// <summary>Grabs a handle of the selected copy: the rotation knob first, then
    /// the corners, whose reach shrinks with a small copy.</summary>
    bool PressSelectedHandle(PhotoViewModel photo, Point point)
    {
        if (photo.SelectedPastedPose is not PastedPose pose)
            return false;

        bool Near((double x, double y) at, double within) =>
            Math.Abs(point.X - at.x) <= within && Math.Abs(point.Y - at.y) <= within;

        // Each corner box reaches at most a quarter of the copy's shorter on-screen side inward.
        // That leaves the middle of a small copy to a move. A copy 40×20 at scale 2 gets reach 10.
        double reach = Math.Min(HandleReach, Math.Min(pose.Width, pose.Height) * _scale / 4);

        // The knob is tested first with the full reach, so it wins where it overlaps a corner.
        if (Near(RotateHandleAt(pose), HandleReach))
        {
            _pastedDrag = (point, pose, null, true);
            return true;
        }

        foreach ((Border _, PastedHandle corner) in PastedCorners())
        {
            (double x, double y) = pose.Corner(corner);
            if (Near((x * _scale, y * _scale), reach))
            {
                _pastedDrag = (point, pose, corner, false);
                return true;
            }
        }
        return false;
    }

    void OnCropMoved(object sender, PointerRoutedEventArgs e)
    {
        if (Photo is not PhotoViewModel photo || MoveTouch(e))
            return;
        Point point = e.GetCurrentPoint(CropLayer).Position;

        if (MoveBrush(point) || MoveTool(point) || MoveSelection(photo, point))
            return;
        (Point start, PastedPose original, PastedHandle? handle, bool turning)? pasted = _pastedDrag;
        if (pasted is { } copy)
        {
            // Deltas are measured from the press and applied to the original pose on every move,
            // so the preview does not drift.
            double deltaX = (point.X - copy.start.X) / _scale;
            double deltaY = (point.Y - copy.start.Y) / _scale;
            PastedPose pose =
                copy.turning ? copy.original.RotatedTowards(point.X / _scale, point.Y / _scale)
                : copy.handle is PastedHandle chosen
                    ? copy.original.Resized(chosen, deltaX, deltaY, e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
                    : copy.original.Moved(deltaX, deltaY);
            photo.PreviewPasted(pose);
            return;
        }

        (Point start, PhotoRect original, CropHandle handle)? drag = _cropDrag;
        if (drag is not { } cropDrag)
            return;
        photo.PreviewCrop(cropDrag.original, cropDrag.handle,
            (point.X - cropDrag.start.X) / _scale, (point.Y - cropDrag.start.Y) / _scale);
    }

    void OnCropReleased(object sender, PointerRoutedEventArgs e)
    {
        LiftTouch(e);
        _painting = false;
        EndTool(e.GetCurrentPoint(CropLayer).Position);
        EndSelection(apply: true);
        EndCropDrag();
        // In WinUI, releasing capture raises capture-lost. EndCropDrag then runs a second time and
        // finds nothing to commit.
        CropLayer.ReleasePointerCapture(e.Pointer);
    }

    void OnCropCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        LiftTouch(e);
        _painting = false;
        EndTool(null);
        EndSelection(apply: false);
        // A lost capture drops a selection drag, but a crop or copy drag already previewed is
        // still committed.
        EndCropDrag();
    }

    /// <summary>Commits the sweep as one history step, at most once.</summary>
    void EndCropDrag()
    {
        // Both drags are null after the first call, which keeps this to one commit per drag.
        if (_cropDrag is null && _pastedDrag is null)
            return;
        _cropDrag = null;
        _pastedDrag = null;
        Photo?.Commit();
    }

    // Zoom buttons go through the view model, which owns the percentage range
    // and the step. Each zoom keeps the middle of the viewport in place.
    void OnZoomInClick(object sender, RoutedEventArgs e) => ZoomAround(static p => p.ZoomIn(), null);
    void OnZoomOutClick(object sender, RoutedEventArgs e) => ZoomAround(static p => p.ZoomOut(), null);
    void OnZoomFitClick(object sender, RoutedEventArgs e) => ZoomAround(static p => p.ZoomToFit(), null);
    void OnZoomActualClick(object sender, RoutedEventArgs e) => ZoomAround(static p => p.ZoomToActualPixels(), null);

    /// <summary>The read-out becomes a field carrying the current percent; write
    /// one and press Return or click away to zoom, Escape to leave it as it was.</summary>
    void OnZoomReadoutClick(object sender, RoutedEventArgs e)
    {
        ZoomEdit.Text = Photo?.ZoomText ?? "";
        ZoomReadout.Visibility = Visibility.Collapsed;
        ZoomEdit.Visibility = Visibility.Visible;
        ZoomEdit.Focus(FocusState.Programmatic);
        ZoomEdit.SelectAll();
    }

    void OnZoomEditKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not VirtualKey.Enter and not VirtualKey.Escape)
            return;
        e.Handled = true;
        EndZoomEdit(apply: e.Key == VirtualKey.Enter);
        // Focus moves to the read-out, so keys stay in this view and the field's lost-focus finds
        // it closed.
        ZoomReadout.Focus(FocusState.Keyboard);
    }

    void OnZoomEditLostFocus(object sender, RoutedEventArgs e) => EndZoomEdit(apply: true);

    /// <summary>Closes the field, zooming to what it reads. Safe to call while
    /// closed; the lost-focus that follows finds it closed again.</summary>
    void EndZoomEdit(bool apply)
    {
        if (ZoomEdit.Visibility != Visibility.Visible)
            return;
        // Collapsed before zooming, so the lost-focus that follows returns early.
        ZoomEdit.Visibility = Visibility.Collapsed;
        ZoomReadout.Visibility = Visibility.Visible;
        if (apply)
            ZoomAround(p => p.ZoomToPercent(ZoomEdit.Text), null);
    }

    void ZoomAround(Action<PhotoViewModel> zoom, Point? at)
    {
        PhotoViewModel? photo = Photo;
        if (photo is null || !photo.HasPicture || _scale <= 0)
            return;
        // No zoom while a drag is underway.
        if (Dragging)
            return;

        double oldScale = _scale;
        Point centre = at ?? new Point(Viewer.ViewportWidth / 2, Viewer.ViewportHeight / 2);
        // The picture's top-left in viewer coordinates, which takes in the scroll offset. Dividing
        // by the old scale turns the viewport point into image pixels.
        Point origin = PictureHost.TransformToVisual(Viewer).TransformPoint(new Point(0, 0));
        double imageX = (centre.X - origin.X) / oldScale;
        double imageY = (centre.Y - origin.Y) / oldScale;

        zoom(photo);
        // _scale is refreshed by the Scale change handler running Update. If it has not moved, the
        // view model clamped the zoom.
        if (_scale == oldScale)
            return; // already at the limit; leave where it was

        // Lays out now so the scroll extent already reflects the new picture size; otherwise the
        // offset would be clamped to the old extent.
        Viewer.UpdateLayout(); // the content size reads the new scale
        // Each axis scrolls so the same image point sits back under the viewport point it was
        // under before the zoom.
        Viewer.ChangeView(PhotoViewModel.ScrollToKeep(imageX, _scale, PictureMargin, centre.X),
            PhotoViewModel.ScrollToKeep(imageY, _scale, PictureMargin, centre.Y), null, disableAnimation: true);
    }
}
