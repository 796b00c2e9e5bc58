/*
 * Drives the hotkey settings rows of the main window. A row template built in code binds each
 * HotkeyRow to a title, a status line, a combo button and a reset button, and redraws whenever the
 * row raises PropertyChanged. Clicking the combo button puts an editable row into recording, and
 * key presses are decoded into preview modifiers, key and combo text. Losing focus saves the combo
 * into the app config and re-registers all three global hotkeys. TryRegister hands each
 * registration result back through the static _lastRegistered flag, so the caller must read it
 * right after each call.
 */
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using GenieTake.App.Services;
using GenieTake.App.ViewModels;
using Uno.Resizetizer;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static list shared by every window. Row titles are matched against the HotkeyBindings names
    /// when saving and when reporting bound status.
    /// </summary>
    public static IReadOnlyList<HotkeyRow> Hotkeys { get; } =
        [new("Take Screenshot"), new("Annotate Background"), new("Zoom Toggle")];

    public MainWindow()
    {
        InitializeComponent();
        AppConfig = App.Current.AppConfig;
        Overlay = new OverlayService(App.Current.OverlayWindow);
    }

    public AppConfigService AppConfig { get; }
    public OverlayService Overlay { get; }

    /// <summary>
    /// Makes OnMainLoaded run its backdrop and title-bar setup once until OnHotkeyLostFocus clears
    /// it.
    /// </summary>
    private bool _setup;
    /// <summary>
    /// Written by every TryRegister call, so it holds only the result of the latest registration.
    /// </summary>
    private static bool _lastRegistered;

    private void OnMainLoaded(object sender, RoutedEventArgs e)
    {
        if (_setup)
        {
            return;
        }

        _setup = true;
        // ??= keeps any backdrop that is already set.
        SystemBackdrop ??= new MicaBackdrop();

        ExtendsContentIntoTitleBar = true;
    }

    private void OnHotkeyClick(object sender, RoutedEventArgs e) => FocusHotkeyField(sender, true);

    private void OnHotkeyPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Key events are left unhandled for senders without a HotkeyRow tag and for rows that are
        // not editable.
        if (sender is not Button { Tag: HotkeyRow row} || !row.IsEditable)
        {
            return;
        }

        var modifierOverride = App.Current.AppConfig.Config.ModifierOverride;
        // The key is decoded together with the configured modifier override into modifiers, a
        // virtual key and a name.
        var (mods, vk, name) = DlFallbackInterop.DecodeKeyDown(e.Key, modifierOverride);
        row.PreviewMods = mods;
        row.PreviewVk = vk;
        row.PreviewComboText = DlFallbackInterop.ComboText(row.PreviewMods, row.PreviewVk);

        // Marking the event handled stops the key from also acting on the button itself.
        e.Handled = true;
    }




    private void OnHotkeyLostFocus(object sender, RoutedEventArgs e)
    {
        foreach (var r in Hotkeys)
        {
            FocusHotkeyField(sender, false);
        }

        if (sender is Button { Tag: HotkeyRow changed})
        {
            SaveHotkeyToProfile(changed);
        }

        // Each hotkey is disposed before a new one is registered. Its bound flag is captured right
        // away because the next TryRegister overwrites _lastRegistered.
        var config = App.Current.AppConfig.Config;
        App.Current.TakeScreenshotHotkey?.Dispose();
        App.Current.TakeScreenshotHotkey = TryRegister(config.TakeScreenshot);
        var screenshotBound = _lastRegistered;

        App.Current.AnnotateBgHotkey.Dispose();
        App.Current.AnnotateBgHotkey = TryRegister(config.AnnotateBg);
        var annotateBound = _lastRegistered;

        App.Current.ZoomHotkey.Dispose();
        App.Current.ZoomHotkey = TryRegister(config.ZoomToggle);
        var zoomBound = _lastRegistered;

        if (sender is not Button { Tag: HotkeyRow row})
        {
            return;
        }

        // Picks the flag for this row's title, and an unmatched title counts as bound. For
        // example, if the zoom combo failed to register, the zoom row reads "Already in use: "
        // followed by its combo.
        var bound = row.Title == HotkeyBindings.TakeScreenshot ? screenshotBound
            : row.Title == HotkeyBindings.AnnotateBg ? annotateBound
            : row.Title == HotkeyBindings.ZoomToggle ? zoomBound
            : true;
        row.Status = bound ? $"Bound: {row.ComboText}" : $"Already in use: {row.ComboText}";
        row.IsRecording = false;
        row.IsDefault = false;

        _setup = false;
    }


    private void OnResetHotkeyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HotkeyRow row})
        {
            return;
        }

        // Reset makes the row editable again, then reuses the lost-focus path so the config is
        // saved and the hotkeys are re-registered.
        row.IsEditable = true;
        row.IsDefault = false;

        OnHotkeyLostFocus(sender, e);
    }


    private void FocusHotkeyField(object sender, bool gotFocus)
    {

        if (sender is not Button { Tag: HotkeyRow row})
        {
            return;
        }

        // Recording starts only when the row gains focus and is editable. Losing focus always
        // clears it.
        var isRecording = gotFocus && row.IsEditable;
        row.IsRecording = isRecording;
        if (isRecording)
        {
            row.Status = "Press a key combination...";
       }
    }

    /// <summary>
    /// A null or empty string collapses the element.
    /// </summary>
    private static Microsoft.UI.Xaml.Visibility VisibleIf(string s) => string.IsNullOrEmpty(s) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    private static Microsoft.UI.Xaml.Visibility VisibleIfTrue(bool b) => b ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Gives screen readers "(unbound)" when no combo is set.
    /// </summary>
    private static string HotkeyButtonName(string title, string combo) => string.IsNullOrEmpty(combo) ? $"{title} (unbound)" : $"{title} {combo}";
    private static string ResetHotkeyName(string title) => $"Reset hotkey for {title}";

    private DataTemplate BuildHotkeyRowTemplate() => new(() =>
    {
        var header = new TextBlock();
        var title = new TextBlock();
        var status = new TextBlock();

        var hotkeyButton = new Button();
        hotkeyButton.Click += OnHotkeyClick;
        hotkeyButton.PreviewKeyDown += OnHotkeyPreviewKeyDown;
        hotkeyButton.PreviewKeyUp += OnHotkeyPreviewKeyUp;
        hotkeyButton.LostFocus += OnHotkeyLostFocus;
        Grid.SetColumn(hotkeyButton, 1);

        var resetButton = new Button();
        resetButton.Click += OnResetHotkeyClick;
        Grid.SetColumn(resetButton, 2);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                new StackPanel { Children = { title, status } },
                hotkeyButton,
                resetButton,
            },
        };

        var root = new StackPanel { Children = { header, grid } };

        // Each template instance has its own copies of current and observed, and Refresh and the
        // DataContext handler share them.
        HotkeyRow? current = null;
        INotifyPropertyChanged? observed = null;

        void Refresh()
        {
            if (current is null)
            {
                return;
            }

            header.Text = current.Header;
            header.Visibility = VisibleIf(current.Header);
            title.Text = current.Title;
            status.Text = current.Status;
            status.Visibility = VisibleIf(current.Status);

            hotkeyButton.Content = current.ComboText;
            hotkeyButton.Tag = current;
            hotkeyButton.IsEnabled = current.IsEditable;
            AutomationProperties.SetName(hotkeyButton, HotkeyButtonName(current.Title, current.ComboText));

            resetButton.Tag = current;
            resetButton.Visibility = VisibleIfTrue(current.IsEditable);
            AutomationProperties.SetName(resetButton, ResetHotkeyName(current.Title));
        }

        void OnRowPropertyChanged(object? s, PropertyChangedEventArgs args) => Refresh();

        // The old row is unsubscribed before the new one is hooked up, so a reused container stops
        // redrawing for its previous row. A DataContext that is not a HotkeyRow leaves current
        // null, and Refresh then does nothing.
        root.DataContextChanged += (_, args) =>
        {
            if (observed is not null)
            {
                observed.PropertyChanged -= OnRowPropertyChanged;
            }

            current = args.NewValue as HotkeyRow;
            observed = args.NewValue as INotifyPropertyChanged;

            if (observed is not null)
            {
                observed.PropertyChanged += OnRowPropertyChanged;
            }

            Refresh();
        };

        return root;
    });

    private void SaveHotkeyToProfile(HotkeyRow row)
    {
        // Nothing is saved until a key preview has been recorded for the row.
        if (row.PreviewComboText.Length == 0)
        {
            return;
        }

        var config = App.Current.AppConfig.Config;
        // Animations are switched off while the config fields change, then restored to their
        // earlier value.
        var animationsWere = config.Animations;
        config.Animations = false;

        // The row's ComboText goes into the config field whose binding name matches the title. A
        // title that matches none of them changes nothing.
        if (row.Title ==  HotkeyBindings.TakeScreenshot)
        {
            config.TakeScreenshot = row.ComboText;
        }

        if (row.Title == HotkeyBindings.AnnotateBg)
        {
            config.AnnotateBg = row.ComboText;
        }

        if (row.Title == HotkeyBindings.ZoomToggle)
        {
                config.ZoomToggle = row.ComboText;
            }

        config.Animations = animationsWere;
    }

    private static bool Register(GlobalHotkey.GlobalHotkey hotkey, string combo)
    {

        // The combo string is parsed into modifiers and a virtual key, and the bool that
        // GlobalHotkey.Register returns becomes the result.
        HotkeyEntry.TryParse(combo, out var entry);

        return hotkey.Register(entry.Modifiers, entry.VirtualKey);
    }

    private static GlobalHotkey.GlobalHotkey TryRegister(string combo )
    {
        var hotkey = new GlobalHotkey.GlobalHotkey();

        // If the requested combo fails, the same hotkey object retries with TakeScreenshotDefault.
        // _lastRegistered stays false, so the row still reports the combo as already in use.
        _lastRegistered = Register(hotkey, combo);
        if (!_lastRegistered)
        {
            Register(hotkey, HotkeyBindings.TakeScreenshotDefault);
        }

        return hotkey;
    }
}
