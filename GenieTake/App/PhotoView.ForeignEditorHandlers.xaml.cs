/*
 * Routes the photo view's UI events to editor operations and to view methods defined elsewhere in
 * this partial class. Most handlers are one-line forwards. Async work is usually started
 * fire-and-forget with a discard, while the snapshot and text-grab handlers await their work and
 * show any exception through ShowMessage. The crop and overview surfaces each forward their full
 * pointer sequence (pressed, moved, released, capture lost, wheel) to matching methods.
 * Null-conditional calls on ImageEditor turn tool buttons into no-ops when no editor exists.
 */
using System;
using GenieTake.Core;
using Microsoft.UI.Dispatching;
using GenieTake.App.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{
    /// <summary>
    /// The returned task is discarded, so this handler does not catch exceptions from OpenAsync,
    /// unlike the snapshot and text-grab handlers.
    /// </summary>
    private void OnOpenClick(object? sender, RoutedEventArgs e) => _ = OpenAsync();
    private async void OnSnapshotClick(object? sender, RoutedEventArgs e)
    {
        // The pending cut is committed, the tool is reset to Move and the floating inspector is
        // closed before the snapshot is awaited. The catch keeps any exception from escaping this
        // async void handler and shows it as a message instead.
        try { ImageEditor?.CommitCut(); ImageEditor?.SetTool(EditorTool.Move); if (FloatingInspector != null) FloatingInspector.IsOpen = false; await SnapshotAsync(); }
        catch (Exception ex) { ShowMessage(ex.Message); }
    }
    private async void OnGrabTextClick(object? sender, RoutedEventArgs e) { try { await GrabTextAsync(); } catch (Exception ex) { ShowMessage(ex.Message); } }
    private void OnRotateLeftClick(object? sender, RoutedEventArgs e) => ImageEditor?.Rotate90(false);
    private void OnRotateRightClick(object? sender, RoutedEventArgs e) => ImageEditor?.Rotate90(true);
    private void OnFlipHorizontalClick(object? sender, RoutedEventArgs e) => ImageEditor?.FlipHorizontal();
    private void OnFlipVerticalClick(object? sender, RoutedEventArgs e) => ImageEditor?.FlipVertical();
    private void OnAspectChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Does nothing when there is no selection or the selected item is not a string.
        if (AspectBox?.SelectedItem is not string name) return;
        // Names must match the items exactly. For example, "Portrait 9:16" yields w=9, h=16, and
        // any unlisted name yields (0, 0).
        var (w, h) = name switch
        {
            "Square 1:1" => (1, 1), "Portrait 9:16" => (9, 16), "16:9 Landscape" => (16, 9),
            "4:3 Landscape" => (4, 3), "3:4 Portrait" => (3, 4), _ => (0, 0),
        };
        SetSelectionAspect(w, h);
    }
    private void OnUndoClick(object? sender, RoutedEventArgs e) => Undo();
    private void OnRedoClick(object? sender, RoutedEventArgs e) => Redo();
    /// <summary>
    /// The alignment comes from the sender's Tag. It is null when the sender is not a
    /// FrameworkElement or its Tag is not a string.
    /// </summary>
    private void OnAlignClick(object? sender, RoutedEventArgs e) => AlignSelection((sender as FrameworkElement)?.Tag as string);
    private void OnCropToSelectionClick(object? sender, RoutedEventArgs e) => CropToSelection();
    private void OnBringToFrontClick(object? sender, RoutedEventArgs e) => BringSelectionToFront();
    private void OnSendToBackClick(object? sender, RoutedEventArgs e) => SendSelectionToBack();
    private void OnRemovePastedClick(object? sender, RoutedEventArgs e) => RemovePasted();
    private void OnCropPressed(object? sender, PointerRoutedEventArgs e) => CropPointerPressed(sender, e);
    private void OnCropMoved(object? sender, PointerRoutedEventArgs e) => CropPointerMoved(sender, e);
    private void OnCropReleased(object? sender, PointerRoutedEventArgs e) => CropPointerReleased(sender, e);
    private void OnCropCaptureLost(object? sender, PointerRoutedEventArgs e) => CropPointerCaptureLost(sender, e);
    private void OnCropWheel(object? sender, PointerRoutedEventArgs e) => HandleCropWheel(sender, e);
    private void OnCropDoubleTapped(object? sender, DoubleTappedRoutedEventArgs e)
    {
        // A double tap crops only when an editor exists and the crop selection is active.
        if (ImageEditor != null && CropSelection().IsActive) ImageEditor.CropCurrentImage();
    }
    private void OnOverviewPressed(object? sender, PointerRoutedEventArgs e) => OverviewPointerPressed(sender, e);
    private void OnOverviewMoved(object? sender, PointerRoutedEventArgs e) => OverviewPointerMoved(sender, e);
    private void OnOverviewReleased(object? sender, PointerRoutedEventArgs e) => OverviewPointerReleased(sender, e);
    private void OnOverviewCaptureLost(object? sender, PointerRoutedEventArgs e) => OverviewPointerCaptureLost(sender, e);
    /// <summary>
    /// Only the event args are passed on, whereas the crop wheel handler also passes the sender.
    /// </summary>
    private void OnOverviewWheel(object? sender, PointerRoutedEventArgs e) => HandleOverviewWheel(e);
    private void OnRetryAiClick(object? sender, RoutedEventArgs e) => _ = RetryAsync();
    private void OnStageSizeChanged(object? sender, SizeChangedEventArgs args) => UpdateCrop();
    private void OnRulerChanged(object? sender, RangeBaseValueChangedEventArgs e) => UpdateImage();
    private void OnRulerDoubleTapped(object? sender, DoubleTappedRoutedEventArgs e) => ResetImageAdjustments();
    /// <summary>
    /// The image is refreshed only if the ruler that raised the key-up event still holds focus.
    /// </summary>
    private void OnRulerKeyUp(object? sender, KeyRoutedEventArgs e) { if (FocusManager.GetFocusedElement(XamlRoot) == sender) UpdateImage(); }
    private void OnRulerReleased(object? sender, PointerRoutedEventArgs e) => UpdateImage();
    /// <summary>
    /// Zooms out by one step (-1).
    /// </summary>
    private void OnZoomOutClick(object? sender, RoutedEventArgs e) => _ = ZoomByAsync(-1);
    /// <summary>
    /// Clicking the zoom readout does the same as the actual-size button.
    /// </summary>
    private void OnZoomReadoutClick(object? sender, RoutedEventArgs e) => _ = ZoomToActualAsync();
    /// <summary>
    /// Enter is marked handled so the key is not processed further. Losing focus also applies the
    /// edit, so a typed value takes effect however the box is left.
    /// </summary>
    private void OnZoomEditKeyDown(object? sender, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { _ = ApplyZoomEditAsync(); e.Handled = true; } }
    private void OnZoomEditLostFocus(object? sender, RoutedEventArgs e) => _ = ApplyZoomEditAsync();
    /// <summary>
    /// Zooms in by one step (+1), the counterpart of the zoom-out handler.
    /// </summary>
    private void OnZoomInClick(object? sender, RoutedEventArgs e) => _ = ZoomByAsync(1);
    private void OnZoomFitClick(object? sender, RoutedEventArgs e) => _ = ZoomFitAsync();
    private void OnZoomActualClick(object? sender, RoutedEventArgs e) => _ = ZoomToActualAsync();
}
