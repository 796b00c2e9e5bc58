/*
 * Builds and wires the main window. It sets the title by test mode, binds three image surfaces to
 * their bitmaps, sizes the window for the display scale, and hooks the closing, activation,
 * visibility and layout events. A half-second dispatcher timer refreshes recording times, and a
 * background thread runs the preview loop off the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GenieTake.App;
using GenieTake.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;

namespace GenieTake.App
{
    public sealed partial class MainWindow : Window
    {
        public MainWindow(bool testMode)
        {
            InitializeComponent();
            SetUpElements();
            Panels.SelectedItem = ClipsTab;
            InitializeAppearance();
            // Passing true delivers key presses to the handler even after the list has already
            // marked them handled.
            FootageList.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFootageListKeyDown), true);
            Title = testMode ? "GenieTake (test mode)" : "GenieTake";
            PreviewSurface.Source = _bitmap;
            GhostSurface.Source = _ghostBitmap;
            LiveOverSurface.Source = _liveOverBitmap;

            double scale = WindowScale();
            // Sizes are in DIPs scaled to pixels and truncated, so a width of 800 at scale 1.25
            // becomes 1000 pixels.
            AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(StartWidth * scale), (int)(StartHeight * scale)));
            _presenter.PreferredMinimumWidth = (int)(MinWidthDips * scale);
            _presenter.PreferredMinimumHeight = (int)(MinHeightDips * scale);
            AppWindow.SetPresenter(_presenter);

            // Closing the window only hides it; quitting goes through the explicit quit path.
            AppWindow.Closing += (_, e) =>
            {
                // Only once _quitting is set does the close go ahead.
                if (_quitting) return;
                e.Cancel = true;
                Chooser?.Dismiss();
                HideOnClose();
                UpdatePreviewVisibility();
            };

            PresentPanel.LayoutUpdated += (_, _) => PublishPresentPanel();

            Activated += (_, e) =>
            {
                if (e.WindowActivationState == WindowActivationState.Deactivated)
                {
                    // Losing focus ends any hotkey capture in progress.
                    ViewModel?.EndHotkeyCapture();
                    return;
                }
                PhotoCentre.RefreshPanCursor();
            };

            AppWindow.Changed += (_, e) =>
            {
                if (e.DidVisibilityChange || e.DidPresenterChange)
                    UpdatePreviewVisibility();
            };

            _recordingTimer = DispatcherQueue.CreateTimer();
            _recordingTimer.Interval = TimeSpan.FromMilliseconds(500);
            _recordingTimer.Tick += (_, _) =>
            {
                ViewModel?.RefreshRecordingTime();
                ViewModel?.RefreshScreenRecordingTime();
            };

            // As a background thread, it does not keep the process alive at exit.
            new Thread(PreviewLoop) { IsBackground = true, Name = "GenieTake preview" }.Start();
        }
    }
}
