/*
 * Wires the screen-recording and microphone controls of the main window in code rather than
 * markup. Each SetUp method takes one control, binds its properties to "ViewModel.…" paths through
 * ViewModelBinding or ViewModelVisibilityBinding, applies styles and brushes looked up from the
 * application resources, and gives it automation IDs, names or live settings. Text elements that
 * carry notices are hidden through TextToVisibility whenever their bound text is empty.
 */
using System;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Uno.UI;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One stateless converter instance is shared by every visibility binding built below.
    /// </summary>
    private static readonly IValueConverter TextToVisibility = new TextVisibilityConverter();

    // Shows a text element only while its bound text is non-empty.
    private sealed class TextVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a string, including null, counts as empty: "" gives Collapsed and
        /// "Saved" gives Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
            => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Within this code the converter is used only by the one-way bindings from
        /// ViewModelVisibilityBinding, so this is never reached.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }

    private Binding ViewModelVisibilityBinding(string path)
    {
        // With the window itself as Source, a path such as "ViewModel.MicrophoneNote" is resolved
        // starting from the window. FallbackValue keeps the element hidden when the path cannot be
        // resolved.
        return new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
            Converter = TextToVisibility,
            FallbackValue = Visibility.Collapsed,
        };
    }

    /// <summary>
    /// The callers cast the result, so a resource of another type under that key makes the cast
    /// throw.
    /// </summary>
    private static object AppResource(string key)
    {
        return Application.Current.Resources[key];
    }

    /// <summary>
    /// Text and visibility come from the same property, so the notice shows exactly when it has a
    /// message. The assertive live setting has screen readers announce a change at once.
    /// </summary>
    private void SetUpScreenRecordingNotice(TextBlock notice)
    {
        notice.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.ScreenRecordingNotice", BindingMode.OneWay));
        notice.Foreground = (Brush)AppResource("SystemFillColorCautionBrush");
        notice.SetBinding(UIElement.VisibilityProperty, ViewModelVisibilityBinding("ViewModel.ScreenRecordingNotice"));
        AutomationProperties.SetAutomationId(notice, "ScreenRecordingNotice");
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Assertive);
    }

    /// <summary>
    /// Follows the same pattern as the recording notice, but for messages about the recordings
    /// folder.
    /// </summary>
    private void SetUpScreenRecordingsFolderNotice(TextBlock notice)
    {
        notice.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.ScreenRecordingsFolderNotice", BindingMode.OneWay));
        notice.Foreground = (Brush)AppResource("SystemFillColorCautionBrush");
        notice.SetBinding(UIElement.VisibilityProperty, ViewModelVisibilityBinding("ViewModel.ScreenRecordingsFolderNotice"));
        AutomationProperties.SetAutomationId(notice, "ScreenRecordingsFolderNotice");
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Assertive);
    }

    /// <summary>
    /// Unlike the notices, the status uses a polite live setting, so announcements wait for current
    /// speech to finish.
    /// </summary>
    private void SetUpScreenRecordingStatus(TextBlock status)
    {
        status.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.ScreenRecordingStatus", BindingMode.OneWay));
        status.Style = (Style)AppResource("BodyStrongTextBlockStyle");
        status.SetBinding(UIElement.VisibilityProperty, ViewModelVisibilityBinding("ViewModel.ScreenRecordingStatus"));
        AutomationProperties.SetAutomationId(status, "ScreenRecordingStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
    }

    private void SetUpOpenRecordingsFolder(HyperlinkButton openFolder)
    {
        openFolder.Click += OpenRecordingsFolder_Click;
        // The tooltip shows the folder path, so the user can see where the link leads before
        // clicking it.
        openFolder.SetBinding(ToolTipService.ToolTipProperty, ViewModelBinding("ViewModel.ScreenRecordingsFolder", BindingMode.OneWay));
        AutomationProperties.SetAutomationId(openFolder, "OpenRecordingsFolder");
        AutomationProperties.SetName(openFolder, "Open the screen recordings folder");
    }

    /// <summary>
    /// The hotkey text is never collapsed and has no automation ID.
    /// </summary>
    private void SetUpScreenRecordingHotkey(TextBlock hotkey)
    {
        hotkey.Style = (Style)AppResource("CaptionTextBlockStyle");
        hotkey.Foreground = (Brush)AppResource("SkinMuted");
        hotkey.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.ScreenRecordingHotkeyText", BindingMode.OneWay));
    }

    private void SetUpRecordMicrophoneSwitch(ToggleSwitch recordMicrophone)
    {
        // The two-way binding writes the user's choice back. IsEnabled locks the switch whenever
        // the view model disallows option changes.
        recordMicrophone.SetBinding(ToggleSwitch.IsOnProperty, ViewModelBinding("ViewModel.RecordMicrophone", BindingMode.TwoWay));
        recordMicrophone.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel.CanChangeScreenRecordingOptions", BindingMode.OneWay));
        AutomationProperties.SetAutomationId(recordMicrophone, "RecordMicrophoneSwitch");
        AutomationProperties.SetName(recordMicrophone, "Record the microphone");
    }

    private void SetUpMicrophonePicker(ComboBox picker)
    {
        MicrophonePicker = picker;
        // A one-time binding reads the list once, when the binding is applied.
        picker.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ViewModel.Microphones", BindingMode.OneTime));
        // The selection is stored as an index into that list, in both directions.
        picker.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, ViewModelBinding("ViewModel.MicrophoneIndex", BindingMode.TwoWay));
        picker.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel.CanChangeScreenRecordingOptions", BindingMode.OneWay));
        AutomationProperties.SetAutomationId(picker, "MicrophonePicker");
        AutomationProperties.SetName(picker, "Microphone to record");
    }

    private void SetUpMicrophoneLevel(ProgressBar level)
    {
        // The bar's range is the level's, 0 to 1 (set in the XAML): a level of 0.5 fills half the
        // bar, and values outside the range are clamped.
        level.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, ViewModelBinding("ViewModel.MicrophoneLevel", BindingMode.OneWay));
        // No live setting is set, so level changes are not announced.
        AutomationProperties.SetAutomationId(level, "MicrophoneLevel");
        AutomationProperties.SetName(level, "Microphone level");
    }

    private void SetUpMicrophoneNote(TextBlock note)
    {
        note.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.MicrophoneNote", BindingMode.OneWay));
        note.Style = (Style)AppResource("CaptionTextBlockStyle");
        // The note collapses when it is empty, like the notices, but it gets no automation ID or
        // live setting.
        note.SetBinding(UIElement.VisibilityProperty, ViewModelVisibilityBinding("ViewModel.MicrophoneNote"));
    }
}
