using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    private void OnEditBlurBoxChanged(NumberBox box, NumberBoxValueChangedEventArgs e)
    {
        // Changes made while the boxes are being filled from code are ignored, as are edits made
        // while blur editing is off. A cleared box gives NaN and changes nothing.
        if (_blurBoxesUpdating || ViewModel is not { EditBlurAreaOn: true } vm
                               || double.IsNaN(e.NewValue)) return;
        var v = (int)Math.Round(e.NewValue);
        // With no blur area yet, the edited field is applied to an all-zero rectangle.
        var r = vm.EditBlurRect ?? new PixelRect(0, 0, 0, 0);
        // Any box other than X, Y or Width is taken as Height.
        vm.EditBlurRect = ReferenceEquals(box, EditBlurX) ? r with { X = v }
                        : ReferenceEquals(box, EditBlurY) ? r with { Y = v }
                        : ReferenceEquals(box, EditBlurWidth) ? r with { Width = v }
                        : r with { Height = v };
    }

    // Choosing a project in the sidebar opens it.
    private void OnProjectSelectionChanged(object sender,
                                           SelectionChangedEventArgs e)
    {
        var vm = ViewModel;
        // A cleared selection leaves the open project as it is.
        if (vm is not null && ProjectList.SelectedItem is EditProjectItem item)
            vm.OpenEditProject = item;
    }

    private async void OnNewProjectClick(object sender, RoutedEventArgs e)
    {
        var name = await PromptForNameAsync("New Project", "", "Make");
        if (name is not null) ViewModel?.NewEditProject(name);
    }

    private async void OnRenameProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: EditProjectItem item })
            await RenameProjectAsync(item);
    }

    private async void OnDeleteProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: EditProjectItem item })
            await DeleteProjectAsync(item);
    }

    // Rename (F2) or remove (Delete) the highlighted project. As with the
    // footage list, the button in the row is the obvious way; the
    // keyboard is for someone who knows it is there.
    private async void OnProjectListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Delete or VirtualKey.F2)) return;
        // The key acts only when a project row has focus, not when a button inside it does. Keys
        // are marked handled only after that check.
        if (FocusManager.GetFocusedElement(Content.XamlRoot)
                is not ListViewItem { Content: EditProjectItem item }) return;
        e.Handled = true;
        if (e.Key == VirtualKey.F2) await RenameProjectAsync(item);
        else await DeleteProjectAsync(item);
    }

    private async Task RenameProjectAsync(EditProjectItem project)
    {
        var name = await PromptForNameAsync("Rename \"" + project.Name + "\"",
                                            project.Name, "Rename");
        // A name unchanged apart from surrounding spaces does nothing.
        if (name is not null && name.Trim() != project.Name)
            ViewModel?.RenameEditProject(project, name);
    }

    private async Task DeleteProjectAsync(EditProjectItem project)
    {
        var dialog = new ContentDialog
        {
            Title = "Delete \u201C" + project.Name + "\u201D?",
            Content = "Its timeline is removed for good. The footage in its "
                    + "folder stays put.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel?.DeleteEditProject(project);
    }

    // Edit the timeline. Each button is also on the menu bar and has its
    // keyboard shortcut, which works unless a text box has the keyboard.
    private void OnEditSplitClick(object sender, RoutedEventArgs e)
        => EditTimeline.SplitAtPlayhead();

    private void OnEditJoinClick(object sender, RoutedEventArgs e)
        => EditTimeline.JoinSelection();

    private void OnEditDeleteClick(object sender, RoutedEventArgs e)
        => EditTimeline.DeleteSelection();

    // A footage row is dragged onto the timeline, which reads what the
    // gesture carries and says where it was dropped.
    private void OnFootageDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only the first dragged item counts, and a missing file cannot be dragged.
        if (e.Items.FirstOrDefault() is not EditFootageItem { IsMissing: false } item)
        { e.Cancel = true; return; }
        EditTimeline.DraggedFootage = item;
        e.Data.SetData("GenieTake.Footage", item.Id);
        e.Data.RequestedOperation =
            Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
    }

    /// <summary>
    /// This runs whether or not the drop landed, so a stale item is never left behind.
    /// </summary>
    private void OnFootageDragCompleted(ListViewBase sender,
                                        DragItemsCompletedEventArgs args)
        => EditTimeline.DraggedFootage = null;

    private void OnEditExportClick(object sender, RoutedEventArgs e)
        => ViewModel?.ExportEdit();

    private void OnEditExportCancelClick(object sender, RoutedEventArgs e)
        => ViewModel?.CancelEditExport();

    private void OnEditExportOpenFolderClick(object sender, RoutedEventArgs e)
        => ViewModel?.OpenEditExportFolder();

    // Add footage for the open project, picked or dropped.
    private async void OnAddFootageClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm
            && await PickFootageAsync(vm, multiple: true) is { Length: > 0 } paths)
            await vm.AddEditFootageAsync(paths, true);
    }

    private void OnFootageDragOver(object sender, DragEventArgs e)
    {
        if (ViewModel is { CanAddEditFootage: true }
            && e.DataView.Contains(Windows.ApplicationModel.DataTransfer
                                          .StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation =
                Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
            e.DragUIOverride.Caption = "Add to the Project";
        }
    }

    private async void OnFootageDrop(object sender, DragEventArgs e)
    {
        if (ViewModel is not { CanAddEditFootage: true } vm) return;
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer
                                        .StandardDataFormats.StorageItems)) return;
        // The deferral keeps the drop open across the awaits. It completes in the finally even
        // when adding fails.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Items without a file-system path are dropped. An empty list is still passed on.
            var paths = items.Select(i => i.Path)
                .Where(p => !string.IsNullOrEmpty(p)).ToList();
            await vm.AddEditFootageAsync(paths, true);
        }
        finally { deferral.Complete(); }
    }

    // A missing file is pointed afresh: pick the file it has moved to.
    private async void OnLocateFootageClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // Locating takes exactly one file; any other pick count does nothing.
        if (sender is not FrameworkElement { Tag: EditFootageItem item }
            || await PickFootageAsync(vm, multiple: false)
                   is not { Length: 1 } paths) return;
        await vm.LocateEditFootageAsync(item, paths[0]);
    }

    private async void OnRemoveFootageClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: EditFootageItem item })
            await RemoveFootageAsync(item);
    }

    // 'Delete' removes the highlighted entry, as the button in its row does.
    // Enter locates a missing file, or otherwise places the footage.
    private async void OnFootageListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (FocusManager.GetFocusedElement(Content.XamlRoot)
                is not ListViewItem { Content: EditFootageItem item }) return;
        if (e.Key == VirtualKey.Delete)
        {
            e.Handled = true;
            await RemoveFootageAsync(item);
        }
        else if (e.Key == VirtualKey.Enter && item.IsMissing && ViewModel is { } vm)
        {
            e.Handled = true;
            if (await PickFootageAsync(vm, multiple: false) is { Length: 1 } one)
                await vm.LocateEditFootageAsync(item, one[0]);
        }
        else if (e.Key == VirtualKey.Enter && ViewModel is { } add)
        {
            e.Handled = true;
            add.PlaceEditFootage(item);
        }
    }

    private async Task RemoveFootageAsync(EditFootageItem item)
    {
        var dialog = new ContentDialog
        {
            Title = "Remove \u201C" + item.Name + "\u201D from the Project?",
            Content = "The file stays where it is on disk; the Project only "
                    + "stops listing it.",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel?.RemoveEditFootage(item);
    }

    // The picker takes only the kinds of file footage comes in.
    private Task<string[]?> PickFootageAsync(MainViewModel vm, bool multiple)
        => FilePicker.PickFilesAsync(
            this, vm.EditFootageFolder, vm.FootageTypes, multiple);

    // Binding helpers: visible only when a value is set.
    public static Visibility VisibleIfSet(object? value)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    // A missing item names what has become of it rather than showing a
    // length.
    public static string FootageDetail(EditFootageItem item)
        => item.IsMissing
            ? "Missing: the file has moved or been deleted"
            : (item.Kind == FootageKind.Video
                ? "Video" : "Sound") + ", " + item.LengthText;

    public static string LocateName(string name) => "Locate " + name;

    // A sound file is drawn as a note, not as a frame, in the footage list.
    public static Visibility SoundIconFor(EditFootageItem? item)
        => item is { Kind: FootageKind.Audio, IsMissing: false }
            ? Visibility.Visible : Visibility.Collapsed;

    public static ImageSource? Picture(byte[]? jpeg)
    {
        // A null or empty byte array gives no picture.
        if (jpeg is not { Length: > 0 }) return null;
        var image = new BitmapImage();
        Load();
        return image;

        // Loading runs after the image is returned, so the picture appears once decoding finishes.
        // The stream is disposed only after SetSourceAsync completes.
        async void Load()
        {
            using var data = new MemoryStream(jpeg);
            await image.SetSourceAsync(data.AsRandomAccessStream());
        }
    }

    private void OnEditLinkClick(object sender, RoutedEventArgs e)
        => EditTimeline.LinkSelection();

    private void OnEditUnlinkClick(object sender, RoutedEventArgs e)
        => EditTimeline.UnlinkSelection();

    private void OnEditFitClick(object sender, RoutedEventArgs e)
        => ViewModel?.FitEditTimeline();

    // The overlay drawn over the preview, its frames in picture pixels,
    // scaled by the same factor the preview stretches it through, plus the
    // gesture dragging it.
    private void AttachEditOverlay(MainViewModel vm)
    {
        // Unsubscribing from the previous view model keeps a replaced one from driving the frame.
        if (_overlayVm is not null)
            _overlayVm.PropertyChanged -= OnEditOverlayVmChanged;
        _overlayVm = vm;
        vm.PropertyChanged += OnEditOverlayVmChanged;
        PositionEditOverlayFrame();
    }

    // A new overlay selected, or the preview shown or hidden: each may move
    // or hide the frame. A drag in progress owns the frame.
    private void OnEditOverlayVmChanged(object? sender,
                                        PropertyChangedEventArgs e)
    {
        // While a drag is under way these notifications are ignored; otherwise they would snap the
        // frame back to the stored place mid-gesture.
        if (e.PropertyName is nameof(MainViewModel.EditSelectedOverlay)
                           or nameof(MainViewModel.EditShowsPreview)
            && _overlayDrag is null)
            PositionEditOverlayFrame();
    }

    // The overlay frame and the blur area are placed again when the surface
    // they are drawn on changes size.
    private void OnEditOverlayCanvasSizeChanged(object sender,
                                                SizeChangedEventArgs e)
    {
        PositionEditOverlayFrame();
        ShowEditBlurRect(ViewModel?.EditBlurRect);
    }

    // The picture's scale within the surface, fitted whole, and the offsets
    // that centre it.
    private (double scale, double originX, double originY)
        EditPreviewPicture(PixelSize frame)
    {
        double w = EditOverlayCanvas.ActualWidth, h = EditOverlayCanvas.ActualHeight;
        // The picture is fitted whole and centred. A 1920×1080 frame on an 800×600 surface gets
        // scale min(0.417, 0.556) = 0.417 and is drawn 800×450, with originY = (600 − 450) / 2 =
        // 75.
        var scale = Math.Min(w / frame.Width, h / frame.Height);
        return (scale, (w - frame.Width * scale) / 2, (h - frame.Height * scale) / 2);
    }

    private void PositionEditOverlayFrame(PixelRect? place = null)
    {
        // Before layout the surface has zero width, so the frame stays hidden until a size change
        // places it.
        if (ViewModel is not { EditShowsPreview: true } vm
            || vm.EditSelectedOverlay is null
            || EditOverlayCanvas.ActualWidth <= 0)
        {
            EditOverlayFrame.Visibility = Visibility.Collapsed;
            return;
        }
        var overlay = vm.EditSelectedOverlay;
        var r = place ?? overlay.Place;
        var (scale, originX, originY) = EditPreviewPicture(overlay.Frame);
        Canvas.SetLeft(EditOverlayFrame, originX + r.X * scale);
        Canvas.SetTop(EditOverlayFrame, originY + r.Y * scale);
        // The drawn size never falls below one pixel, even for an empty or inverted place.
        EditOverlayFrame.Width = Math.Max(1, r.Width * scale);
        EditOverlayFrame.Height = Math.Max(1, r.Height * scale);
        EditOverlayFrame.Visibility = Visibility.Visible;
    }

    // A press anywhere inside the frame: near a corner resizes,
    // anywhere else moves.
    private void OnEditOverlayPressed(object sender, PointerRoutedEventArgs e)
    {
        if (ViewModel?.EditSelectedOverlay is not { } overlay) return;
        var p = e.GetCurrentPoint(EditOverlayFrame).Position;
        double width = EditOverlayFrame.ActualWidth, height = EditOverlayFrame.ActualHeight;
        var left = Near(p.X, 0);
        var right = Near(p.X, width);
        var top = Near(p.Y, 0);
        var bottom = Near(p.Y, height);
        // Handles 0 to 3 are top-left, top-right, bottom-left and bottom-right, and -1 means move.
        // On a frame under 32 pixels across, a press can be near both sides; the earlier test
        // wins, so left beats right and top beats bottom.
        var handle = left && top ? 0 : right && top ? 1
                   : left && bottom ? 2 : right && bottom ? 3 : -1;
        bool Near(double a, double b) => Math.Abs(a - b) <= CornerReach;
        // Where the press was on the surface, its frame, and its grip.
        _overlayDrag = (e.GetCurrentPoint(EditOverlayCanvas).Position,
                        overlay.Place, handle);
        // The live place starts as the stored one, so a release with no movement writes the same
        // place back.
        _overlayLive = overlay.Place;
        EditOverlayFrame.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    // The drag grows, shrinks or moves the frame by what the pointer has
    // travelled, the frame drawn where it would land. The overlay itself
    // is not moved until the pointer is let go.
    private void OnEditOverlayMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_overlayDrag is not (var start, var place, var handle)
            || ViewModel?.EditSelectedOverlay is not { } overlay) return;
        // How far the pointer has travelled, in whole picture pixels; a
        // resized frame keeps at least MinSide.
        var p = e.GetCurrentPoint(EditOverlayCanvas).Position;
        var (scale, _, _) = EditPreviewPicture(overlay.Frame);
        // Pointer travel is in surface pixels and is divided by the scale to get picture pixels.
        // At scale 0.5, a 10-pixel drag moves the frame 20 picture pixels. Rounding means travel
        // under half a picture pixel does not move it.
        int dx = (int)Math.Round((p.X - start.X) / scale);
        var dy = (int)Math.Round((p.Y - start.Y) / scale);
        // The 16-pixel MinSide is converted into picture pixels: at scale 0.5 a resized frame keeps
        // at least ceil(16 / 0.5) = 32 pixels per side. Measuring from the start place, not the
        // last move, keeps rounding from piling up.
        var limit = (int)Math.Ceiling(MinSide / scale);
        var (l, t, r, b) = (place.X, place.Y, place.X + place.Width,
                            place.Y + place.Height);
        // A move shifts all four edges by the same amount, so the size is kept exactly and no
        // limit applies.
        if (handle == -1) (l, t, r, b) = (l + dx, t + dy, r + dx, b + dy);
        else
        {
            // Each dragged edge is clamped against the opposite edge, so a corner can never be
            // pulled past it. The rectangle never inverts and never gets narrower or shorter than
            // the limit.
            if (handle is 0 or 2) l = Math.Min(l + dx, r - limit);
            if (handle is 1 or 3) r = Math.Max(r + dx, l + limit);
            if (handle is 0 or 1) t = Math.Min(t + dy, b - limit);
            if (handle is 2 or 3) b = Math.Max(b + dy, t + limit);
        }
        _overlayLive = new PixelRect(l, t, r - l, b - t);
        PositionEditOverlayFrame(_overlayLive);
        e.Handled = true;
    }

    private void OnEditOverlayReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_overlayDrag is null) return;
        // The drag is cleared before the write, so change notifications raised by the write may
        // move the frame again. The redraw then shows the stored place, so a place the view model
        // altered or refused shows as it was stored, not as dragged.
        _overlayDrag = null;
        EditOverlayFrame.ReleasePointerCapture(e.Pointer);
        ViewModel?.MoveEditOverlay(_overlayLive);
        PositionEditOverlayFrame();
        e.Handled = true;
    }

    private void OnEditOverlayCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // A lost capture drops the drag without writing anything, and the frame snaps back to the
        // overlay's stored place.
        _overlayDrag = null;
        PositionEditOverlayFrame();
    }

    // A figure typed into the boxes, written and then read back: a write
    // that the view model would not take leaves its own figure in the box
    // instead.
    private void OnEditOverlayBoxChanged(NumberBox box,
                                         NumberBoxValueChangedEventArgs e)
    {
        if (ViewModel is not { } vm || vm.EditSelectedOverlay is not { } overlay)
            return;
        // A cleared box (NaN) writes nothing but still falls through to the read-back, which puts
        // the overlay's figure back in the box.
        if (!double.IsNaN(e.NewValue))
        {
            var v = (int)Math.Round(e.NewValue);
            var place = overlay.Place;
            if (ReferenceEquals(box, EditOverlayOpacity))
                vm.SetEditOverlayOpacity(v);
            else vm.MoveEditOverlay(
                ReferenceEquals(box, EditOverlayX) ? place with { X = v }
              : ReferenceEquals(box, EditOverlayY) ? place with { Y = v }
              : ReferenceEquals(box, EditOverlayWidth) ? place with { Width = v }
              : place with { Height = v });
        }
        if (vm.EditSelectedOverlay is { } current)
        {
            var shown = ReferenceEquals(box, EditOverlayOpacity) ? current.OpacityPercent
                      : ReferenceEquals(box, EditOverlayX) ? current.X
                      : ReferenceEquals(box, EditOverlayY) ? current.Y
                      : ReferenceEquals(box, EditOverlayWidth) ? current.Width
                      : current.Height;
            // Setting Value to a different figure raises ValueChanged again and re-enters this
            // handler. That second pass writes the figure already held, so it settles; comparing
            // first avoids even that pass when nothing differs.
            if (box.Value != shown) box.Value = shown;
        }
    }

    /// <summary>
    /// A missing volume shows as 100 percent.
    /// </summary>
    public static double VolumeValue(double? percent) => percent ?? 100;

    // The slider's pointer events are claimed once, handled ones too: while
    // it is dragged, the volume is applied only when the pointer is let go.
    private void OnEditVolumeLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the Tag marks the slider as already wired and the
        // handlers are never added twice.
        if (EditVolumeSlider.Tag is not null) return;
        EditVolumeSlider.Tag = true;
        // The slider handles pointer events itself, so these handlers ask for handled events too.
        EditVolumeSlider.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => _editVolumeDragging = true), true);
        EditVolumeSlider.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler(OnEditVolumeReleased), true);
        // A cancelled pointer ends the drag as a release does. Otherwise the flag would stay set
        // and every later change would be ignored.
        EditVolumeSlider.AddHandler(UIElement.PointerCanceledEvent,
            new PointerEventHandler(OnEditVolumeReleased), true);
    }

    private void OnEditVolumeChanged(object sender,
                                     Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Changes made while the thumb is dragged are skipped; the release applies the final value
        // once.
        if (!_editVolumeDragging)
            ViewModel?.SetEditSegmentVolume(e.NewValue);
    }

    private void OnEditVolumeReleased(object sender, PointerRoutedEventArgs e)
    {
        _editVolumeDragging = false;
        ViewModel?.SetEditSegmentVolume(EditVolumeSlider.Value);
    }

    // The edit's pictures are painted in an Image the Xaml tree hosts,
    // sitting over the player in the same place, while the player itself is
    // made transparent. The engine's notifications pass its pictures on.
    private void ShowEditPlayer(MainViewModel vm)
    {
        // Engines other than MacEditEngine leave the player untouched.
        if (vm.EditEngine is not MacEditEngine engine) return;
        // The image is made once; later calls only move the subscription to a new engine.
        if (_editImage is null && EditPreview.Parent is Panel host)
        {
            _editImage = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                                     Margin = EditPreview.Margin,
                                     IsHitTestVisible = false,
                                     Visibility = EditPreview.Visibility };
            AutomationProperties.SetName(_editImage, "Preview of the timeline");
            // The image is inserted directly after the player so it draws above it.
            host.Children.Insert(host.Children.IndexOf(EditPreview) + 1, _editImage);
            // The image follows the preview's visibility rather than
            // duplicating that logic.
            EditPreview.RegisterPropertyChangedCallback(
                UIElement.VisibilityProperty,
                (_, _) => _editImage.Visibility = EditPreview.Visibility);
            // The player is made transparent rather than collapsed, so it keeps its place in the
            // layout, which the image copies.
            EditPreview.Opacity = 0;
        }
        // The old engine is unsubscribed first, so a replaced engine no longer pushes pictures
        // here.
        if (!ReferenceEquals(_editEngine, engine))
        {
            if (_editEngine is not null) _editEngine.PictureChanged -= OnEditPicture;
            _editEngine = engine;
            engine.PictureChanged += OnEditPicture;
        }
    }

    private void AttachEdit(MainViewModel vm)
    {
        ShowEditPlayer(vm);
        EditTimeline.Attach(vm);
        AttachEditOverlay(vm);
        AttachEditBlur(vm);
        // Pressing anywhere in the panel gives the timeline the keyboard,
        // unless the press landed on a button: that moves the focus itself,
        // and a Backspace aimed at a text box would cut the timeline instead.
        if (!_editCentreFocusWired)
        {
            _editCentreFocusWired = true;
            EditCentre.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(
                (_, e) =>
                {
                    if (!IsInButton(e.OriginalSource as DependencyObject))
                        FocusEditTimeline("press", e.OriginalSource);
                }), true);
            EditCentre.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(
                (_, e) => FocusEditTimeline("release", e.OriginalSource)), true);
        }
    }
}
