using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;

namespace GenieTake.App;

/// <summary>
/// The single Window. It hosts the capture chrome and the edit surface.
/// The Bubble is not hosted here; it is its own window, see <see cref="BubbleWindow"/>.
/// </summary>
public sealed partial class MainWindow : Window
{
    // One second is plenty for the elapsed readout; the recorder owns the real clock.
    private readonly DispatcherQueueTimer _clock;

    // The same Avalonia-free settings file the shell reads, so the window reopens
    // where the user last left it. A Take recording opens mid-session; the user can
    // still move and resize it — they own it.
    private readonly WindowPlacementStore _placement = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GenieTake",
            "window.settings"));

    public MainWindow(CaptureCoordinator capture, DesktopBubble? bubble = null)
    {
        // The view model is built before InitializeComponent because the x:Bind bindings read
        // ViewModel while the page initializes.
        ViewModel = new MainWindowViewModel(capture, new AppDispatcherQueue(DispatcherQueue), bubble);
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        AutomationProperties.SetName(Content, "GenieTake");

        // GenieTake is dark-only and leaves title bar chrome to the application.
        if (AppWindow.TitleBar is { } titleBar)
        {
            // An alpha of 0 makes the caption buttons transparent over the extended content.
            titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            titleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        }

        _clock = DispatcherQueue.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(1);
        _clock.Tick += (_, _) => ViewModel.Tick();
        _clock.IsRepeating = true;

        if (_placement.HasSavedBounds)
        {
            // HasSavedBounds is taken to mean all four values are set. Reading Value on a null one
            // throws.
            AppWindow.MoveAndResize(new RectInt32(
                (int)_placement.Left!.Value,
                (int)_placement.Top!.Value,
                (int)_placement.Width!.Value,
                (int)_placement.Height!.Value));
        }

        bool starting = true;
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidPositionChange || args.DidSizeChange)
            {
                // Every move or resize is saved, including the first one from the launch maximize.
                _placement.Save(AppWindow.Position.X, AppWindow.Position.Y,
                    AppWindow.Size.Width, AppWindow.Size.Height);
            }

            // The window opens maximized; a Take recording starts in the middle
            // of the user's working position, wherever they put it. They move
            // and resize it after that; the app never does again.
            if (starting)
            {
                // Cleared before the restore call, so a Changed event raised by the restore itself
                // does not run it a second time.
                starting = false;
                Win32Window.RestoreAfterLaunchMaximize(this);
            }
        };

        Closed += (_, _) =>
        {
            // Stopped so Tick no longer reaches the view model after the window closes.
            _clock.Stop();
            // The final bounds are saved once more on close.
            _placement.Save(AppWindow.Position.X, AppWindow.Position.Y,
                AppWindow.Size.Width, AppWindow.Size.Height);
        };

        AppWindow.Closing += (_, args) =>
        {
            // Returning without cancelling lets the close go ahead.
            if (ViewModel.CanDiscardBeforeClosing())
            {
                return;
            }

            // Cancelling lets the asynchronous discard finish first. DiscardAndCloseAsync then
            // calls Close, which raises Closing again.
            args.Cancel = true;
            _ = DiscardAndCloseAsync();
        };

        // Handle clicks on text input before the control sees them. Fluent text
        // boxes otherwise respond to a neighbouring label but leave the caret off.
        Microsoft.UI.Xaml.Input.PointerEventHandler inputStarted =
            (_, e) => _ = FocusInputAsync(e.OriginalSource as Control);
        Microsoft.UI.Xaml.Input.TappedEventHandler inputTapped =
            (_, e) => _ = FocusInputAsync(e.OriginalSource as Control);
        // handledEventsToo is true so these handlers still run when a text control marks the event
        // handled.
        Content.AddHandler(UIElement.PointerPressedEvent, inputStarted, handledEventsToo: true);
        Content.AddHandler(UIElement.TappedEvent, inputTapped, handledEventsToo: true);

        // A wide range with fractional steps is awkward; a whole number of seconds reads nicely.
        AudioFadeSeconds.Value = Math.Round(ViewModel.AudioFadeSeconds);
        AudioFadeSeconds.ValueChanged += (_, _) =>
        {
            ViewModel.AudioFadeSeconds = AudioFadeSeconds.Value;
            UpdateFadeControls();
        };
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.AudioFadeInAndOut)
                || e.PropertyName == nameof(MainWindowViewModel.AudioFadeSeconds))
            {
                UpdateFadeControls();
            }

            if (e.PropertyName == nameof(MainWindowViewModel.IsRecording))
            {
                UpdateCaptureDot();
            }
        };
        // PropertyChanged only reports later changes, so the controls are synced once here.
        UpdateFadeControls();
        UpdateCaptureDot();

        // First run only. Later launches still reveal the tooltips under their
        // controls on hover, but the Bubble tip and the intro GIF do not
        // repeat: GenieTake explains itself once, not every day.
        _ = ShowTourAsync();
    }

    /// <summary>
    /// GenieTake is a daily driver, so its first-run explanation happens once.
    /// </summary>
    private async Task ShowTourAsync()
    {
        var settings = new FirstRunSettings(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GenieTake",
                "firstrun.settings"));
        // A seen explainer also skips loading the intro loop source below.
        if (settings.ExplainerSeen)
        {
            return;
        }

        void ShowTip()
        {
            // Returns while either button is unmeasured. A later SizeChanged retries.
            if (NewProjectButton.ActualWidth <= 0 || EditExportButton.ActualWidth <= 0)
            {
                return;
            }

            // The tip for whichever step is current. Step one follows the Bubble's state.
            BubbleTip.Title = ViewModel.BubbleEnabled ? BubbleOnTitle : BubbleOffTitle;
            BubbleTip.Subtitle = BubbleBody;
            // _tourStep indexes TourTips, so it must stay within that list.
            TourTips[_tourStep].IsOpen = true;
        }

        // Do not draw the tip in the first callback: the buttons have not
        // been measured then and the tip would open detached in the corner.
        // Retry on their SizeChanged until they have a real position. The
        // tip then stays visible as long as the user needs: Next, or the X.
        var shown = DispatcherQueue.CreateTimer();
        shown.Interval = TimeSpan.FromMilliseconds(100);
        shown.Tick += (_, _) =>
        {
            // Stopped first so each restart gives exactly one attempt.
            shown.Stop();
            ShowTip();
        };
        // Each size change restarts the 100 ms timer, so the tip opens only once layout has
        // settled.
        NewProjectButton.SizeChanged += (_, _) => { shown.Stop(); shown.Start(); };
        EditExportButton.SizeChanged += (_, _) => { shown.Stop(); shown.Start(); };

        // Ready on disk for the Settings explainer. The card is not looping
        // here: the per-surface intro appears later, when someone picks a video.
        IntroLoopSource ??= await ViewModel.Player.EnsureIntroLoopSource();
    }

    public MainWindowViewModel ViewModel { get; }

    /// <summary>
    /// Shows the Bubble crop note only while it has something to say.
    /// </summary>
    public static Visibility VisibleWhenSet(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The small green/grey dot in the chrome: steady grey when not capturing,
    /// green while a Take records. Set in code, since a dynamic brush does not
    /// copy safely through Uno's x:Bind code generation.
    /// </summary>
    private void UpdateCaptureDot()
    {
        CaptureDot.Color = ViewModel.IsRecording
            ? ColorHelper.FromArgb(0xFF, 0x2E, 0xA0, 0x4E)   // green while recording
            : ColorHelper.FromArgb(0xFF, 0x55, 0x55, 0x55);  // grey at rest

        // The automation name changes with the colour, starting from the XAML value "Recording
        // idle".
        AutomationProperties.SetName(CaptureDot, ViewModel.IsRecording ? "Recording" : "Recording idle");
    }

    /// <summary>
    /// Waits on the three-step tour.
    /// Returns when none of the tips is open.
    /// </summary>
    private async Task WaitForTourTipsClosedAsync()
    {
        while (TourTips.Any(tip => tip.IsOpen))
        {
            await Task.Delay(25);
        }
    }

    private async Task DiscardAndCloseAsync()
    {
        // Open tour tips are shut first, so the discard and the close do not wait on them.
        foreach (var tip in TourTips)
        {
            tip.IsOpen = false;
        }
        await WaitForTourTipsClosedAsync();
        ViewModel.DiscardCurrentForClosing();
        Close();
    }
}
