/*
 * Binds the window to its view model and output-feed engine, switches the screen between the
 * add-on chooser, the startup or access screen and the main camera panels, and keeps the live
 * preview and the overlay selection box on screen. A preview loop, blocking on its own thread,
 * reads NV12 frames about 30 times a second, converts them to BGRA and hands each one to the UI
 * thread through the dispatcher queue. The _framePending flag lets only one frame wait there at a
 * time. _engine and _previewVisible link the loop to UI code that attaches the engine or pauses
 * the preview. Until Attach runs, ViewModel and _engine are null, so no frames are read and
 * handlers return early.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Windows.UI;

namespace GenieTake.App;

/// <summary>The native, accessible GenieTake window.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set only by Attach; it is null before then despite the non-nullable type, which is why the
    /// handlers below test ViewModel for null.
    /// </summary>
    public MainViewModel ViewModel { get; private set; } = default!;

    /// <summary>Publishes the present panel's window bounds whenever they change.</summary>
    private void PublishPresentPanel()
    {
        // Bounds stay null when the main or present panel is hidden, the full-screen guest host is
        // shown, the panel has no size yet, or it is not in a live tree.
        InkRect? current = null;
        if (MainPanel.Visibility == Visibility.Visible
            && PresentPanel.Visibility == Visibility.Visible
            && GuestFullScreenHost.Visibility != Visibility.Visible
            && PresentPanel.ActualWidth > 0 && PresentPanel.ActualHeight > 0
            && PresentPanel.XamlRoot is not null)
        {
            // Transforming to a null visual gives the panel's top-left corner in window-root
            // coordinates.
            Windows.Foundation.Point origin = PresentPanel.TransformToVisual(null).TransformPoint(default);
            current = new InkRect((float)origin.X, (float)origin.Y, (float)PresentPanel.ActualWidth, (float)PresentPanel.ActualHeight);
        }
        // Equal values, including null after null, return early, so repeated layout passes with
        // unchanged bounds raise no event.
        if (current == _presentPanel)
            return;
        _presentPanel = current;
        PresentPanelChanged?.Invoke(current);
    }

    public event Action<InkRect?>? PresentPanelChanged;
    public event Action? QuitRequested;
    public event Action? RetryRequested;
    public event Action? CameraRetryRequested;
    public event Action? AccessActionRequested;

    /// <summary>
    /// Compares the enum's name text with name, so a kind whose name matches the given string gives
    /// Visible and every other kind gives Collapsed.
    /// </summary>
    public static Visibility VisibleFor(IndicatorKind kind, string name) =>
        kind.ToString() == name ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility VisibleIf(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A color that does not parse gives a brush with the default Color, whose channels are all
    /// zero, so it paints nothing visible.
    /// </summary>
    public static SolidColorBrush BrushOf(string? color) =>
        new(!Overlay.TryParseColor(color, out (byte a, byte r, byte g, byte b) parsed)
            ? default
            : Color.FromArgb(parsed.a, parsed.r, parsed.g, parsed.b));

    private void OnOverlayColorFlyoutOpening(object sender, object e)
    {
        if (ViewModel is null || !Overlay.TryParseColor(ViewModel.EditColor, out (byte a, byte r, byte g, byte b) color))
            return;
        // The flag stops OnOverlayColorChanged from writing back the value set here; the picker
        // gets alpha 255 because alpha is kept only in EditColor.
        _settingOverlayColor = true;
        OverlayColorPicker.Color = Color.FromArgb(255, color.r, color.g, color.b);
        _settingOverlayColor = false;
    }

    private void OnOverlayColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (_settingOverlayColor || ViewModel is not { } model)
            return;
        // The old alpha is kept only when it parses and is not 255. For example, an EditColor with
        // alpha 80 stays "#80" plus the new RGB, while an opaque one becomes a six-digit
        // "#RRGGBB".
        string alpha = Overlay.TryParseColor(model.EditColor, out (byte a, byte r, byte g, byte b) current) && current.a != 255
            ? $"{current.a:X2}"
            : "";
        model.EditColor = $"#{alpha}{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
    }
    public static string ShowName(string title) => "Show " + title;

    /// <summary>The first-start add-on chooser, if one is shown.</summary>
    public AddOnChooser? Chooser { get; private set; }

    public void ShowAddOnChooser(AddOnChooser chooser)
    {
        Chooser = chooser;
        // Refreshes the compiled bindings so chooser elements read the new Chooser before the
        // panel is shown.
        Bindings.Update();
        MainPanel.Visibility = Visibility.Collapsed;
        StartupPanel.Visibility = Visibility.Collapsed;
        ChooserPanel.Visibility = Visibility.Visible;
        // Low priority defers focus until the chooser panel has become visible. The Skip button
        // takes focus when there is no focusable control or focusing it fails.
        _ = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (FocusManager.FindFirstFocusableElement(ChooserContent) is not Control first ||
                !first.Focus(FocusState.Programmatic))
                _ = ChooserSkipButton.Focus(FocusState.Programmatic);
        });
    }

    private async void OnChooserDownloadClick(object sender, RoutedEventArgs e)
    {
        // A local copy keeps this handler working with the same chooser even if Chooser is
        // replaced during the await.
        AddOnChooser? chooser = Chooser; if (chooser is null) return;
        // The task is started before awaiting so the Cancel button can be focused while the
        // download runs.
        Task working = chooser.DownloadAsync();
        // Focus the Cancel button while the download runs.
        _ = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => ChooserCancelButton.Focus(FocusState.Programmatic));
        await working;
        // When the chooser's Done task has completed, the chooser flow is over and focus is left
        // alone.
        if (chooser.Done.IsCompleted) return;
        // Land on the failure note (so the error is announced), else on the next usable button.
        _ = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (chooser.Message is null || !ChooserMessage.Focus(FocusState.Programmatic))
                _ = (chooser.CanDownload ? ChooserDownloadButton : ChooserSkipButton).Focus(FocusState.Programmatic);
        });
    }
    private void OnChooserCancelClick(object sender, RoutedEventArgs e) => Chooser?.Cancel();
    private void OnChooserSkipClick(object sender, RoutedEventArgs e) => Chooser?.Skip();

    /// <summary>Show the startup/error screen instead of the camera panels.</summary>
    public void ShowStarting()
    {
        // Resets every startup element, including the Retry label, which ShowAccessGate changes to
        // "Check again".
        ChooserPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Collapsed;
        StartupPanel.Visibility = Visibility.Visible;
        StartupProgress.IsActive = true;
        StartupProgress.Visibility = Visibility.Visible;
        StartupTitle.Text = "Starting GenieTake…";
        StartupMessage.Text = "";
        RetryButton.Visibility = Visibility.Collapsed;
        RetryButton.Content = "Retry";
        AccessActionButton.Visibility = Visibility.Collapsed;
    }

    public void ShowAccessGate(string title, string message, GateAction action)
    {
        // Reuses the startup panel as a gate with no spinner; Retry becomes a re-check of access.
        MainPanel.Visibility = Visibility.Collapsed;
        StartupPanel.Visibility = Visibility.Visible;
        StartupProgress.IsActive = false;
        StartupProgress.Visibility = Visibility.Collapsed;
        StartupTitle.Text = title;
        StartupMessage.Text = message;
        RetryButton.Content = "Check again";
        RetryButton.Visibility = Visibility.Visible;
        // Action values not listed get an empty label.
        AccessActionButton.Content = action switch
        {
            GateAction.SignIn => "Sign in",
            GateAction.Subscribe => "Subscribe",
            GateAction.ManageDevices => "Manage devices",
            _ => "",
        };
        // With no action (None), only the Check again button shows and takes focus.
        AccessActionButton.Visibility = action == GateAction.None ? Visibility.Collapsed : Visibility.Visible;
        (action == GateAction.None ? RetryButton : AccessActionButton).Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Changes only the startup panel's contents and leaves panel visibility as it is.
    /// </summary>
    public void ShowStartupError(string message)
    {
        StartupProgress.IsActive = false;
        StartupProgress.Visibility = Visibility.Collapsed;
        StartupTitle.Text = "GenieTake could not start";
        RetryButton.Content = "Retry";
        AccessActionButton.Visibility = Visibility.Collapsed;
        // An ordinal prefix match on the camera-creation failure adds a hint ahead of the original
        // message.
        StartupMessage.Text = message.StartsWith("Could not create the GenieTake virtual camera", StringComparison.Ordinal)
            ? "Another GenieTake (or a developer tool such as GenieTake.Host) may already be running the camera. "
              + "Quit it, then Retry.\n\n" + message
            : message;
        RetryButton.Visibility = Visibility.Visible;
        RetryButton.Focus(FocusState.Programmatic);
    }

    public void Attach(MainViewModel viewModel, IOutputFeedPreview engine)
    {
        // The view model is stored first so SetUpViewModelElements, Bindings.Update and the Attach
        // helpers all see it.
        ViewModel = viewModel;
        SetUpViewModelElements();
        // Volatile publish so the preview loop's Volatile.Read on its own thread sees the engine.
        Volatile.Write(ref _engine, engine);
        viewModel.PropertyChanged += OnViewModelChanged;
        Bindings.Update();
        AttachEdit(viewModel);
        AttachMarkupGuest(viewModel);
        AttachPhoto(viewModel);
        ApplyAppearance(viewModel.Appearance);
        StartupPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        UpdateSelectionBox();

        // Restores the saved rail tab by its automation name and falls back to ClipsTab when none
        // matches.
        Panels.SelectedItem = Panels.Items.OfType<ListViewItem>().FirstOrDefault(tab => AutomationProperties.GetName(tab) == viewModel.SelectedRailTab) ?? ClipsTab;
        viewModel.ClipsPanelOpen = Panels.SelectedItem is ListViewItem selection && selection == ClipsTab;
        UpdateGhost();
        UpdateLiveOver();
        UpdatePreviewVisibility();
        // Focus goes to the Switch button once the main panel is shown.
        SwitchButton.Focus(FocusState.Programmatic);
    }

    public void ShowAndActivate()
    {
        // A minimized window is restored before it is shown, because UpdatePreviewVisibility keeps
        // the preview paused while minimized.
        if (_presenter.State == OverlappedPresenterState.Minimized) _presenter.Restore();
        AppWindow.Show();
        Activate();
        BringToFront();
        UpdatePreviewVisibility();
    }

    public void PrepareToQuit()
    {
        // With _quitting set, any later UpdatePreviewVisibility resets _previewVisible instead of
        // resuming.
        _quitting = true;
        // Cancelling ends PreviewLoop through OperationCanceledException; setting _previewVisible
        // afterwards leaves nothing parked on it.
        _stopPreview.Cancel();
        _previewVisible.Set();
        _recordingTimer.Stop();
        ViewModel?.SetRecordingPanelOpen(false);
        EditPreview.SetMediaPlayer(null);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the properties listed here need window work; all others are ignored.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IndicatorAnnouncement):
                // Raises a live region event so screen readers announce the new indicator text.
                // Uno gives a Grid no peer, and then there is nothing to raise it on.
                FrameworkElementAutomationPeer.CreatePeerForElement(Indicator)
                    ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                break;
            case nameof(MainViewModel.Appearance):
                ApplyAppearance(ViewModel.Appearance);
                break;
            case nameof(MainViewModel.SelectedOverlayRect):
                UpdateSelectionBox();
                break;
            case nameof(MainViewModel.GhostFrame):
                UpdateGhost();
                break;
            case nameof(MainViewModel.ShowLiveOverClip):
                UpdateLiveOver();
                break;
            // The recording timer runs while either camera or screen recording is active and stops
            // only when both are off.
            case nameof(MainViewModel.IsRecording) or nameof(MainViewModel.IsScreenRecording):
                if (ViewModel.IsRecording || ViewModel.IsScreenRecording) _recordingTimer.Start();
                else _recordingTimer.Stop();
                break;
        }
    }

    private void UpdatePreviewVisibility()
    {
        // The preview runs only while not quitting, with an engine attached, and with the window
        // shown and not minimized.
        bool visible = !_quitting && _engine is not null && AppWindow.IsVisible
            && _presenter.State != OverlappedPresenterState.Minimized;
        // Reset parks PreviewLoop in Wait, so no frames are read while the window is hidden.
        if (visible) _previewVisible.Set(); else _previewVisible.Reset();
        UpdateLivePreviewWanted();
        // Panel state is reported as open only when the preview is visible and that tab is
        // selected.
        ViewModel?.SetRecordingPanelOpen(visible && Panels.SelectedItem is ListViewItem selection && selection == RecordingTab);
        ViewModel?.SetEditShown(visible && Panels.SelectedItem is ListViewItem shown && shown == EditTab);
    }

    private void PreviewLoop()
    {
        // One tick every 1/30 s, about 33 ms, caps the preview near 30 frames per second.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / 30.0));
        try
        {
            while (!_stopPreview.IsCancellationRequested)
            {
                // Blocks while the preview is paused; cancellation throws here and ends the loop.
                _previewVisible.Wait(_stopPreview.Token);
                timer.WaitForNextTickAsync(_stopPreview.Token).AsTask().GetAwaiter().GetResult();
                IOutputFeedPreview? engine = Volatile.Read(ref _engine);
                // While a frame is still queued for Present, nothing is read, so _bgra and
                // _liveBgra are not overwritten while the UI thread copies them.
                if (engine is null || Volatile.Read(ref _framePending) != 0) continue;
                var status = engine.ReadOutputFeed(_nv12);
                if (status == FrameReadStatus.Available)
                    PreviewImage.FromNv12(_nv12, _bgra);
                // The live picture is read only while the live-over view is wanted, and used only
                // when the engine reports a frame.
                bool liveOver = _liveOver && engine.ReadLivePreview(_liveNv12);
                if (liveOver)
                    PreviewImage.FromNv12(_liveNv12, _liveBgra);
                Volatile.Write(ref _framePending, 1);
                // If the dispatcher refuses the work item, the flag is cleared so the loop does
                // not stop reading for good.
                if (!DispatcherQueue.TryEnqueue(() => Present(status, liveOver)))
                    Volatile.Write(ref _framePending, 0);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs on the UI thread and copies the converted buffers into the bitmaps. Clearing
    /// _framePending last lets the loop read the next frame.
    /// </summary>
    private void Present(FrameReadStatus status, bool liveOver)
    {
        if (status == FrameReadStatus.Available)
        {
            _bgra.CopyTo(_bitmap.PixelBuffer);
            _bitmap.Invalidate();
        }
        if (liveOver)
        {
            _liveBgra.CopyTo(_liveOverBitmap.PixelBuffer);
            _liveOverBitmap.Invalidate();
        }
        // Other statuses leave the placeholder and opacity as they were. For example, NoFrameYet
        // shows the placeholder and dims the surface to 0.25.
        if (status is FrameReadStatus.Available or FrameReadStatus.NoFrameYet or FrameReadStatus.Stale)
        {
            bool waiting = status != FrameReadStatus.Available;
            PreviewPlaceholder.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
            PreviewSurface.Opacity = waiting ? 0.25 : 1;
        }
        // _liveOver is checked again because the view may have been turned off after the frame was
        // read.
        LiveOverSurface.Visibility = liveOver && _liveOver && PreviewPlaceholder.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        Volatile.Write(ref _framePending, 0);
    }

    private void UpdateLiveOver()
    {
        _liveOver = ViewModel?.ShowLiveOverClip == true;
        UpdateLivePreviewWanted();
        // Turning the view off hides the surface at once rather than waiting for the next Present.
        if (!_liveOver)
            LiveOverSurface.Visibility = Visibility.Collapsed;
    }

    private void UpdateLivePreviewWanted()
    {
        IOutputFeedPreview? engine = Volatile.Read(ref _engine);
        // The engine is asked for live frames only while the live-over view is wanted and the
        // preview is running.
        if (engine is not null)
            engine.LivePreviewWanted = _liveOver && _previewVisible.IsSet;
    }

    private void UpdateGhost()
    {
        ReadOnlyMemory<byte>? frame = ViewModel?.GhostFrame;
        // ReadOnlyMemory equality compares the same buffer, offset and length, so the same frame
        // is not converted twice.
        if (frame is { } nv12 && !nv12.Equals(_ghost))
        {
            // Each new ghost frame gets its own BGRA buffer sized for one preview image.
            byte[] bgra = new byte[PreviewImage.ByteCount];
            PreviewImage.FromNv12(nv12.Span, bgra);
            bgra.CopyTo(_ghostBitmap.PixelBuffer);
            _ghostBitmap.Invalidate();
            _ghost = frame;
        }
        // Visibility follows whether a frame exists, even when the frame has not changed.
        GhostSurface.Visibility = frame is null ? Visibility.Collapsed : Visibility.Visible;
    }
    private void OnPreviewHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Fits a 16:9 box inside the host. For example, 1000×400 gives min(1000, 711.1) = 711.1 by
        // 400, and 800×600 gives 800 by 450.
        double size = Math.Min(e.NewSize.Width, e.NewSize.Height * 16 / 9);
        PreviewFocus.Width = Math.Max(0, size);
        PreviewFocus.Height = Math.Max(0, size * 9 / 16);
        PreviewArea.Width = PreviewFocus.Width;
        PreviewArea.Height = PreviewFocus.Height;
        UpdateSelectionBox();
    }

    private void UpdateSelectionBox()
    {
        PixelRect? rect = ViewModel?.SelectedOverlayRect;
        var handles = new[] { HandleTopLeft, HandleTopRight, HandleBottomLeft, HandleBottomRight };
        Visibility visibility = rect is null ? Visibility.Collapsed : Visibility.Visible;
        SelectionBox.Visibility = visibility;
        foreach (Border handle in handles) handle.Visibility = visibility;
        if (rect is null)
            return;
        (double x, double y, double width, double height) = OverlayGeometry.ToPreview(
            rect.GetValueOrDefault(), PreviewArea.Width, PreviewArea.Height);
        Canvas.SetLeft(SelectionBox, x);
        Canvas.SetTop(SelectionBox, y);
        // A 2-unit minimum keeps a very small overlay's box visible.
        SelectionBox.Width = Math.Max(width, 2);
        SelectionBox.Height = Math.Max(height, 2);
        // Half the top-left handle's width is used to center each corner handle.
        double half = HandleTopLeft.Width / 2;
        PlaceOverlayHandle(HandleTopLeft, x, y);
        PlaceOverlayHandle(HandleTopRight, x + width, y);
        PlaceOverlayHandle(HandleBottomLeft, x, y + height);
        PlaceOverlayHandle(HandleBottomRight, x + width, y + height);
        // Center each handle on its preview corner.
        void PlaceOverlayHandle(Border handle, double px, double py)
        {
            Canvas.SetLeft(handle, px - half);
            Canvas.SetTop(handle, py - half);
        }
    }

    private void OnDragPressed(object sender, PointerRoutedEventArgs e)
    {
        // Starts a drag only for the left button on an element whose Tag parses as a DragHandle
        // name.
        if (ViewModel is null || sender is not FrameworkElement element ||
            element.Tag is not string value || !Enum.TryParse(value, out DragHandle handle) ||
            !e.GetCurrentPoint(element).Properties.IsLeftButtonPressed)
            return;
        _dragHandle = handle;
        // The origin is in PreviewArea coordinates, the same space OnDragMoved measures in.
        _dragOrigin = e.GetCurrentPoint(PreviewArea).Position;
        ViewModel.BeginDrag();
        // Capture keeps move events arriving when the pointer leaves the handle.
        _ = element.CapturePointer(e.Pointer);
        _ = PreviewFocus.Focus(FocusState.Pointer);
        e.Handled = true;
    }

    private void OnDragMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_dragHandle is not { } handle || ViewModel is null)
            return;
        Windows.Foundation.Point point = e.GetCurrentPoint(PreviewArea).Position;
        // Deltas are measured from the press point, not the last move, and sent with the preview
        // size so the view model can scale them.
        ViewModel.DragSelectedOverlay(handle, point.X - _dragOrigin.X, point.Y - _dragOrigin.Y, PreviewArea.Width, PreviewArea.Height);
        e.Handled = true;
    }

    private void OnDragReleased(object sender, PointerRoutedEventArgs e)
    {
        _dragHandle = null;
        ViewModel?.EndDrag();
        ((UIElement)sender).ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnDragCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Ends the drag when capture is lost without a release.
        _dragHandle = null;
        ViewModel?.EndDrag();
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is handled only when it actually stopped drawing; otherwise it falls through and,
        // not being an arrow, is ignored.
        if (e.Key == Windows.System.VirtualKey.Escape && StopDrawingOnEscape())
        {
            e.Handled = true;
            return;
        }
        (int dx, int dy) step = e.Key switch
        {
            Windows.System.VirtualKey.Left => (-1, 0),
            Windows.System.VirtualKey.Right => (1, 0),
            Windows.System.VirtualKey.Up => (0, -1),
            Windows.System.VirtualKey.Down => (0, 1),
            _ => default,
        };
        // Non-arrow keys give the (0, 0) step and are ignored.
        if ((step.dx | step.dy) == 0
            || ViewModel is not { } model)
            return;
        // Holding Shift is passed as single; the key counts as handled only when the model reports
        // that it nudged the overlay.
        bool single = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        e.Handled = model.NudgeSelectedOverlay(step.dx, step.dy, single);
    }

    private void OnClipSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so the view model keeps its last clip.
        if (ViewModel is not null && ClipList.SelectedItem is ClipItemViewModel clip)
            ViewModel.SelectedClip = clip;
    }

    private void OnPanelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Panels.SelectedItem is not ListViewItem tab)
        {
            // If the selection is cleared, the removed tab is selected again so that a tab always
            // stays selected.
            if (e.RemovedItems.FirstOrDefault() is ListViewItem previous)
                Panels.SelectedItem = previous;
            return;
        }
        ShowPanel(tab);
        ViewModel?.StopOverlayDrawing();
        if (ViewModel is { } model)
        {
            // Saves the tab's automation name, which Attach uses to restore the tab next time.
            model.SelectedRailTab = AutomationProperties.GetName(tab);
            model.ClipsPanelOpen = Panels.SelectedItem is ListViewItem selection && selection == ClipsTab;
            UpdatePreviewVisibility();
        }
    }

    private async void OnRecordWithoutMicrophoneClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
            await ViewModel.RecordWithoutMicrophoneAsync();
    }

    private void OnMicrophonePrivacyClick(object sender, RoutedEventArgs e) => ViewModel?.OpenMicrophonePrivacySettings();

    public static Visibility VisibleIfTrue(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;
}
