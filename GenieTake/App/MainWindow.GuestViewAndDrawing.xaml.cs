/*
 * Connects the Edit, Hotkeys, Markup, Drawing and Photo parts of the window to MainViewModel,
 * mostly by forwarding input events to it and reacting to its property changes. The Markup guest
 * view is rebuilt from scratch in the GuestInk canvas whenever the scene, stage size or layout
 * changes, with every scene coordinate scaled from a fraction of the stage. AttachMarkupGuest must
 * run first, because it subscribes to property changes and creates the 33 ms timer that calls
 * GuestTick while the guest is in or reconnecting. Overlay drawing keeps a gesture in _drawPoints,
 * guarded by _drawing and _erasing, and hands the finished list to the view model when the pointer
 * is released or capture is lost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    private void FocusEditTimeline(string when, object? source)
    {
        // Focus returns false when the timeline could not take focus, and that result is logged as
        // "took" next to what actually holds focus.
        var took = EditTimeline.Focus(FocusState.Pointer);
        ViewModel?.Log?.Invoke($"Edit focus: {when} on {source?.GetType().Name}, timeline took focus: {took}, focused: {FocusedName()}");
        // And again once the dispatcher has run the rest of the click.
        DispatcherQueue.TryEnqueue(() => ViewModel?.Log?.Invoke($"Edit focus: after the {when}, focused: {FocusedName()}"));
    }

    // What has focus, by its type and name.
    private string FocusedName()
    {
        // Focus held by anything that is not a FrameworkElement is reported as "nothing". TrimEnd
        // drops the trailing space when the element has no Name.
        var focus = FocusManager.GetFocusedElement(Content.XamlRoot) as FrameworkElement;
        return focus is null ? "nothing" : $"{focus.GetType().Name} {focus.Name}".TrimEnd();
    }

    /// <summary>
    /// Walks from the element up through its visual parents and returns true as soon as the element
    /// or any ancestor derives from ButtonBase, so a click on a button's inner content still counts
    /// as a click on the button.
    /// </summary>
    private static bool IsInButton(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is ButtonBase) return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    // Play/Pause in the Edit tab.
    private void OnEditPlayClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleEditPlayback();

    // Double-click a footage clip to place it.
    private void OnFootageDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // OriginalSource is the innermost element hit. Its DataContext is inherited from the item,
        // so a tap anywhere inside a footage item resolves to that EditFootageItem, and a tap
        // anywhere else does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is EditFootageItem item)
          vm.PlaceEditFootage(item);
    }

    // The glyph showing what a click will do.
    public static string PlayGlyph(bool playing) => playing ? "\uE769" : "\uE768";

    // Title + "the hotkey".
    public static string HotkeyButtonName(string title, string combo) => title + ": " + combo;
    // "Reset <title>" -- the per-row control that puts this one key back to its default.
    public static string ResetHotkeyName(string title) => "Reset " + title;

    private void OnHotkeyClick(object sender, RoutedEventArgs e)
    {
        // Each hotkey button carries its HotkeyRow in Tag, so one handler serves every row.
        if ((sender as FrameworkElement)?.Tag is HotkeyRow row) ViewModel?.BeginHotkeyCapture(row.Action);
    }

    // Preview events, so the capture row sees keystrokes whichever control has focus.
    private void OnHotkeyPreviewKeyDown(object sender, KeyRoutedEventArgs e) =>
        e.Handled = ViewModel?.HotkeyCaptureKeyDown(CommandKey.HotkeyKey(e.Key), ModifiersDown()) == true;

    /// <summary>
    /// As with key down, the key is mapped through CommandKey.HotkeyKey and paired with the live
    /// modifier flags. The event is marked handled only when the view model returns true, so keys
    /// it ignores keep routing to other handlers.
    /// </summary>
    private void OnHotkeyPreviewKeyUp(object sender, KeyRoutedEventArgs e) =>
        e.Handled = ViewModel?.HotkeyCaptureKeyUp(CommandKey.HotkeyKey(e.Key), ModifiersDown()) == true;

    /// <summary>
    /// Moving focus away from the capture row ends any capture in progress.
    /// </summary>
    private void OnHotkeyLostFocus(object sender, RoutedEventArgs e) => ViewModel?.EndHotkeyCapture();

    // Put one key back to its default.
    private void OnResetHotkeyClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is HotkeyRow row) ViewModel?.ResetHotkey(row.Action);
    }

    private void OnResetAllHotkeysClick(object sender, RoutedEventArgs e) => ViewModel?.ResetAllHotkeys();

    // Modifier flags 1|2|4|8, with macOS Control counted (CommandKey.IsMacControlDown).
    private static int ModifiersDown()
    {
        // Reads the key state for the current thread, so the result does not depend on which
        // control received the key event.
        bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // The bits add up: for example, Ctrl with Shift held gives 2 | 4 = 6.
        return (CommandKey.IsDown(Down) ? 2 : 0)      // Command or Ctrl
             | (Down(VirtualKey.Menu) ? 1 : 0)        // Alt
             | (Down(VirtualKey.Shift) ? 4 : 0)       // Shift
             | (CommandKey.IsMacControlDown(Down) ? 8 : 0); // Control, macOS only
    }

    // "#RRGGBB" as an opaque brush.
    public static SolidColorBrush RgbBrush(string rgb) => ArgbBrush(0xFF000000u | Convert.ToUInt32(rgb.Substring(1), 16));

    /// <summary>
    /// A chosen ("mine") colour gets a 3-pixel border, every other colour 1 pixel.
    /// </summary>
    public static Thickness MineBorder(bool mine) => new Thickness(mine ? 3 : 1);

    /// <summary>
    /// A choice is dimmed to 0.2 only when it can neither be chosen nor is already this copy's own.
    /// </summary>
    public static double TakenOpacity(bool canChoose, bool mine) => canChoose || mine ? 1 : 0.2;

    public static string FullScreenText(bool fullScreen) => fullScreen ? "Exit full screen" : "Full screen";

    /// <summary>
    /// Splits a packed value into four bytes, alpha first: 0xFF336699 gives A 0xFF, R 0x33, G 0x66,
    /// B 0x99. Each cast to byte keeps only the low 8 bits. RgbBrush ORs in 0xFF000000, which makes
    /// a parsed "#RRGGBB" value opaque.
    /// </summary>
    private static SolidColorBrush ArgbBrush(uint argb) =>
        new SolidColorBrush(ColorHelper.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    // The Markup tab: the guest's view of the shared scene, drawn over the stage's Canvas
    // in fractions of its size.
    private void AttachMarkupGuest(MainViewModel vm)
    {
        vm.PropertyChanged += OnMarkupGuestVmChanged;

        // The timer is only created here, not started. It starts when IsGuestIn or
        // IsGuestReconnecting becomes true.
        _guestTick = DispatcherQueue.CreateTimer();
        _guestTick.Interval = TimeSpan.FromMilliseconds(33);
        // ViewModel is read on each tick, not captured once, so a tick after the view model is
        // gone does nothing.
        _guestTick.Tick += (_, _) => ViewModel?.GuestTick();
    }

    private void OnMarkupGuestVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModel.GuestScene):
                DrawGuestScene();
                break;
            case nameof(ViewModel.GuestPicture):
                // The task is discarded so the property-change handler returns at once while the
                // picture loads.
                _ = ShowGuestPictureAsync();
                break;
            case nameof(ViewModel.GuestAspect):
                // The stage is refitted only when the aspect differs from the one last fitted,
                // which avoids a refit and redraw when an equal value is raised again.
                if (ViewModel?.GuestAspect != _fittedAspect) FitGuestStage();
                break;
            case nameof(ViewModel.IsGuestIn) or nameof(ViewModel.IsGuestReconnecting):
                // Whenever the guest is not in, including while reconnecting, the typing box is
                // hidden and its pending position is dropped, so CommitGuestText sends nothing
                // afterwards.
                if (ViewModel?.IsGuestIn != true) { GuestTyping.Visibility = Visibility.Collapsed; _guestTypingAt = null; }
                // The tick runs only while the guest is in or reconnecting.
                if (ViewModel?.IsGuestIn == true || ViewModel?.IsGuestReconnecting == true)
                {
                    // The property pattern fails when the timer is null, so this is skipped before
                    // AttachMarkupGuest has run. It also avoids restarting a timer that is already
                    // running.
                    if (_guestTick is { IsRunning: false }) _guestTick.Start();
                }
                else _guestTick?.Stop();
                break;
            case nameof(ViewModel.IsGuestFullScreen):
                SetGuestFullScreen(ViewModel?.IsGuestFullScreen ?? false);
                break;
        }
    }

    private void OnGuestStageHostSizeChanged(object sender, SizeChangedEventArgs e) => FitGuestStage();

    // Fit the stage into its host at the guest aspect: by width, or by height when full
    // screen and the width-fitted stage would be too tall.
    private void FitGuestStage()
    {
        // With no view model the aspect defaults to 16:9. For example, a host 960 wide gives a
        // stage 960×540. In full screen with a host only 500 tall, the stage becomes 500 tall and
        // about 888.9 wide.
        var aspect = ViewModel?.GuestAspect ?? 1920.0 / 1080;
        _fittedAspect = aspect;
        var width = GuestStageHost.ActualWidth;
        var height = width / aspect;
        if ((ViewModel?.IsGuestFullScreen ?? false) && GuestStageHost.ActualHeight > 0 && height > GuestStageHost.ActualHeight)
        {
            height = GuestStageHost.ActualHeight;
            width = height * aspect;
        }
        // Before the first layout ActualWidth is 0, so the stage keeps its old size and nothing is
        // redrawn.
        if (width <= 0 || height <= 0) return;
        GuestStage.Width = width;
        GuestStage.Height = height;
        // Every drawn coordinate scales with the stage size, so the scene must be rebuilt after a
        // resize.
        DrawGuestScene();
    }

    // The scene as controls in the Canvas over the stage, every dimension a fraction of the
    // stage. Clear-and-redraw on every change.
    private void DrawGuestScene()
    {
        // The canvas is cleared before the early return, so hiding the guest view also empties it.
        GuestInk.Children.Clear();
        var width = GuestStage.Width;
        var height = GuestStage.Height;
        if (ViewModel is not { IsGuestViewShown: true } || width <= 0 || height <= 0) return;
        var scene = ViewModel!.GuestScene;
        // px is the size of one host pixel on this stage. For example, if GuestHostPixel is 1/1920
        // and the stage is 960 wide, px is 0.5, a stroke width of 4 draws 2 pixels wide and a text
        // size of 20 draws at 10. The floors of 1 and 8 keep tiny stages readable.
        var px = ViewModel.GuestHostPixel * width;
        foreach (var stroke in scene.Strokes)
        {
            var line = new Polyline
            {
                Stroke = ArgbBrush(stroke.Argb),
                StrokeThickness = Math.Max(1, stroke.Width * px),
                Opacity = stroke.Alpha,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // Points are fractions of the stage: (0.5, 0.25) on a 960×540 stage lands at (480,
            // 135).
            foreach (var point in stroke.Points) line.Points.Add(new Point(point.X * width, point.Y * height));
            // One point is a dot, not an empty polyline -- duplicate it a tenth of a pixel along.
            if (stroke.Points.Count == 1) line.Points.Add(new Point(stroke.Points[0].X * width + 0.1, stroke.Points[0].Y * height));
            GuestInk.Children.Add(line);
        }
        foreach (var text in scene.Texts)
            Place(new TextBlock
            {
                Text = text.Text,
                Foreground = ArgbBrush(text.Argb),
                FontSize = Math.Max(8, text.Size * px),
            }, text.At.X * width, text.At.Y * height);
        // Wave radii are used as stage pixels without scaling. The ring is offset by its radius so
        // that it is centred on At.
        foreach (var wave in scene.Waves)
        {
            var ring = new Ellipse
            {
                Width = 2 * wave.Radius,
                Height = 2 * wave.Radius,
                Stroke = ArgbBrush(wave.Argb),
                StrokeThickness = 3,
                Opacity = wave.Alpha,
            };
            Place(ring, wave.At.X * width - wave.Radius, wave.At.Y * height - wave.Radius);
        }
        // Each pointer as an arrow with its name above it.
        foreach (var pointer in scene.Pointers)
        {
            // The Arrow offsets are fixed pixels added to the pointer position, so the arrow keeps
            // the same size at any stage size. The name is placed 20 pixels higher.
            var (x, y) = (pointer.At.X * width, pointer.At.Y * height);
            var arrow = new Polygon { Fill = ArgbBrush(pointer.Argb), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 1.5 };
            foreach (var (dx, dy) in Arrow) arrow.Points.Add(new Point(x + dx, y + dy));
            GuestInk.Children.Add(arrow);
            Place(new TextBlock { Text = pointer.Name, Foreground = ArgbBrush(pointer.Argb), FontSize = 13 }, x, y - 20);
        }
    }

    private void Place(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        GuestInk.Children.Add(element);
    }

    private (double X, double Y) GuestPoint(PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(GuestInk).Position;
        // The reverse of the drawing scale: a point at (480, 135) on a 960×540 stage becomes (0.5,
        // 0.25).
        return (p.X / GuestStage.Width, p.Y / GuestStage.Height);
    }

    // A press the view model answers with a text box gets a typing box where the guest
    // clicked; any other press captures the pointer for the stroke.
    private void OnGuestInkPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only left-button presses are handled; other buttons fall through unhandled.
        if (ViewModel is not { } vm || !e.GetCurrentPoint(GuestInk).Properties.IsLeftButtonPressed) return;
        // Any open typing box is sent before the new press, so clicking elsewhere submits the
        // earlier text.
        CommitGuestText();
        var (x, y) = GuestPoint(e);
        e.Handled = true;
        if (vm.GuestPress(x, y))
        {
            _guestTypingAt = (x, y);
            GuestTyping.Text = "";
            // The box's top-left corner goes at the click, converted back from fractions into
            // stage pixels.
            GuestTyping.Margin = new Thickness(x * GuestStage.Width, y * GuestStage.Height, 0, 0);
            GuestTyping.Visibility = Visibility.Visible;
            // Focus is deferred to the dispatcher, so it runs after this press has finished being
            // handled.
            DispatcherQueue.TryEnqueue(() => GuestTyping.Focus(FocusState.Programmatic));
            return;
        }
        // Capturing keeps move and release events coming to GuestInk while the stroke is dragged
        // outside it.
        GuestInk.CapturePointer(e.Pointer);
    }

    private void OnGuestInkMoved(object sender, PointerRoutedEventArgs e)
    {
        var (x, y) = GuestPoint(e);
        // Moves are forwarded whether or not a button is down; the view model decides what a move
        // means.
        ViewModel?.GuestMove(x, y);
    }

    private void OnGuestInkReleased(object sender, PointerRoutedEventArgs e) => ViewModel?.GuestRelease();

    // Leaving the picture counts only while the pointer is not captured.
    private void OnGuestInkExited(object sender, PointerRoutedEventArgs e)
    {
        // While the pointer is captured, leaving the picture is just part of a drag.
        if (GuestInk.PointerCaptures is not { Count: > 0 }) ViewModel?.GuestLeftPicture();
    }

    // Enter commits. Escape closes the box without sending.
    private void OnGuestTypingKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys other than Enter and Escape return unhandled, so the TextBox still receives
        // ordinary typing.
        if (e.Key == VirtualKey.Enter) CommitGuestText();
        else if (e.Key == VirtualKey.Escape) { GuestTyping.Visibility = Visibility.Collapsed; _guestTypingAt = null; }
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Losing focus also sends the text, so clicking away does not drop what was typed.
    /// </summary>
    private void OnGuestTypingLostFocus(object sender, RoutedEventArgs e) => CommitGuestText();

    private void CommitGuestText()
    {
        // A null position means no box is open, so repeated calls send nothing.
        if (_guestTypingAt is not var (x, y)) return;
        // The position is cleared before the box is hidden, so a second call, such as LostFocus
        // arriving after Enter, returns at once and the text is sent once.
        _guestTypingAt = null;
        GuestTyping.Visibility = Visibility.Collapsed;
        ViewModel?.GuestType(x, y, GuestTyping.Text);
    }

    // The top bar.
    private async void OnJoinMarkupClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) await vm.JoinMarkupAsync();
    }

    private void OnLeaveMarkupClick(object sender, RoutedEventArgs e) => ViewModel?.LeaveMarkup();

    private void OnGuestColourClick(object sender, RoutedEventArgs e)
    {
        // Each colour button carries its GuestColourChoice in Tag.
        if ((sender as FrameworkElement)?.Tag is GuestColourChoice choice) choice.Choose();
    }

    // This copy's marks, off every copy.
    private void OnClearMyMarkupClick(object sender, RoutedEventArgs e) => ViewModel?.ClearMyMarkup();

    private void OnGuestFullScreenClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleGuestFullScreen();

    // Escape leaves full screen.
    private void OnGuestFullScreenKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is left unhandled unless the guest view is full screen, so it can still reach
        // other handlers.
        if (e.Key != VirtualKey.Escape || ViewModel is not { } vm || !vm.IsGuestFullScreen) return;
        vm.ToggleGuestFullScreen();
        e.Handled = true;
    }

    // The view is MOVED between its slot and the full-screen host.
    private void SetGuestFullScreen(bool on)
    {
        var (from, to) = on ? (GuestViewSlot, GuestFullScreenHost) : (GuestFullScreenHost, GuestViewSlot);
        // If the view is not already in the source container, the call does nothing, so asking for
        // the current state again leaves the presenter and layout untouched.
        if (!from.Children.Contains(GuestView)) return;
        from.Children.Remove(GuestView);
        to.Children.Add(GuestView);
        // The host is collapsed while the slot holds the view.
        GuestFullScreenHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            GuestFullScreenButton.Focus(FocusState.Programmatic);
        }
        else AppWindow.SetPresenter(_presenter);
        // The host has changed, so the stage is refitted to its new size.
        FitGuestStage();
    }

    // Drawing over the preview.
    private void OnDrawOverlayClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // The same button both starts and stops drawing. Focus moves to PreviewFocus only when
        // drawing starts.
        if (vm.IsDrawingOverlay)
        {
            vm.StopOverlayDrawing();
            return;
        }
        vm.StartOverlayDrawing();
        PreviewFocus.Focus(FocusState.Programmatic);
    }

    private void OnDoneDrawingClick(object sender, RoutedEventArgs e) => ViewModel?.StopOverlayDrawing();

    private async void OnUndoDrawStrokeClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) await vm.UndoOverlayStrokeAsync();
    }

    private async void OnClearDrawingClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) await vm.ClearOverlayDrawingAsync();
    }

    // Left begins an ink stroke, right begins an eraser.
    private void OnDrawPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(PreviewArea);
        // A press while a gesture is already running is ignored, as is a press with neither the
        // left nor the right button.
        if (_drawing || ViewModel is not { } vm || !point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed) return;
        _drawing = true;
        // When both buttons are down, the left button wins and the gesture draws rather than
        // erases.
        _erasing = !point.Properties.IsLeftButtonPressed;
        _drawPoints.Clear();
        DrawStrokeLine.Points.Clear();
        if (!_erasing)
        {
            DrawStrokeLine.Stroke = ArgbBrush(vm.DrawColorArgb);
            // The pen width is in frame pixels and is scaled to the preview. For example, a
            // preview one third of GenieConstants.FrameWidth wide draws pen width 6 as 2 pixels.
            DrawStrokeLine.StrokeThickness = vm.DrawPenWidth * PreviewArea.Width / GenieConstants.FrameWidth;
            DrawStrokeLine.Points.Add(point.Position);
        }
        AddDrawPoint(point.Position);
        // The capture keeps moves and the release coming to DrawLayer while the pointer leaves it.
        DrawLayer.CapturePointer(e.Pointer);
        PreviewFocus.Focus(FocusState.Pointer);
        e.Handled = true;
    }

    private void OnDrawMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves are ignored unless a gesture began on a valid press.
        if (!_drawing) return;
        AddDrawPoint(e.GetCurrentPoint(PreviewArea).Position);
        e.Handled = true;
    }

    private void OnDrawReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_drawing) return;
        AddDrawPoint(e.GetCurrentPoint(PreviewArea).Position);
        FinishDrawStroke();
        // _drawing is already false here, so a capture-lost event raised by the release does not
        // finish the stroke a second time.
        DrawLayer.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnDrawCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Losing capture for any other reason ends the gesture with the points gathered so far.
        if (_drawing) FinishDrawStroke();
    }

    private void AddDrawPoint(Point at)
    {
        // A point equal to the last one is skipped, so holding the pointer still adds nothing.
        // Tuple equality compares both X and Y.
        if (_drawPoints.Count > 0 && _drawPoints[^1] == (at.X, at.Y)) return;
        _drawPoints.Add((at.X, at.Y));
        if (!_erasing) DrawStrokeLine.Points.Add(at);
    }

    // One stroke or erase per gesture. The line stays until the stroke has been handed over,
    // unless a new stroke has begun meanwhile.
    private async void FinishDrawStroke()
    {
        // The flag is cleared before the await, so a new press can begin a stroke while this one
        // is still being handed over.
        _drawing = false;
        if (ViewModel is not { } vm) return;
        // The points are copied because the next stroke reuses and clears _drawPoints.
        IReadOnlyList<(double X, double Y)> points = [.. _drawPoints];
        _drawPoints.Clear();
        // The preview size goes along so the view model can convert the preview-pixel points.
        if (_erasing) await vm.EraseOverlayStrokesAsync(points, PreviewArea.Width, PreviewArea.Height);
        else await vm.AddOverlayStrokeAsync(points, PreviewArea.Width, PreviewArea.Height);
        // If a new stroke began during the await, DrawStrokeLine now shows that stroke and is left
        // alone.
        if (!_drawing) DrawStrokeLine.Points.Clear();
    }

    private bool StopDrawingOnEscape()
    {
        // Returns whether Escape was used to stop drawing, so the caller can tell whether to treat
        // the key as consumed.
        if (ViewModel is not { IsDrawingOverlay: true } vm) return false;
        vm.StopOverlayDrawing();
        return true;
    }

    private void AttachPhoto(MainViewModel viewModel)
    {
        // OwnerWindow is set before Attach.
        PhotoCentre.OwnerWindow = this;
        PhotoCentre.Attach(viewModel.Photo, viewModel);
        PhotoPanel.Attach(viewModel.Photo);
        // Both handlers sit on Root and use preview events, so PhotoCentre sees the Space key
        // whichever control has focus. The flag is true on key down and false on key up.
        Root.PreviewKeyDown += (_, e) => PhotoCentre.OnWindowSpace(e, true);
        Root.PreviewKeyUp += (_, e) => PhotoCentre.OnWindowSpace(e, false);
        // If the Photo tab is already selected when this runs, the photo is refreshed straight
        // away.
        if (Panels.SelectedItem as ListViewItem == PhotoTab) ShowPhoto();
    }

    public void HideForScreenGrab()
    {
        HideForGrab();
        UpdatePreviewVisibility();
    }

    private void ShowPhoto() => ViewModel?.Photo.Refresh();

    // Switch to the Photo tab and load an image into it.
    public async Task OpenInPhotoAsync(string path)
    {
        // Without a view model nothing is shown or loaded. Otherwise the window is brought up and
        // the Photo tab selected before the file loads, so the image opens in view.
        if (ViewModel is not { } vm) return;
        ShowAndActivate();
        Panels.SelectedItem = PhotoTab;
        await vm.Photo.OpenFileAsync(path);
    }
}
