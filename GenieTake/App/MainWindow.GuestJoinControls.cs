/*
 * Sets up the guest-join controls of MainWindow by binding each one to a property under ViewModel,
 * adding click handlers and giving it an automation id. Each SetUp method receives a control that
 * already exists and configures it. Every binding goes through Bind, which uses the window itself
 * as the binding source. The tool picker, pen width slider and fade toggle are all enabled by
 * CanGuestDraw. Every visibility binding here shares one VisibilityConverter, which accepts either
 * a bool or a string.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The converter keeps no state, so one static instance serves every visibility binding.
    /// </summary>
    private static readonly IValueConverter GuestVisibility = new VisibilityConverter();

    private void SetUpJoinMarkupButton(Button button)
    {
        button.Click += OnJoinMarkupClick;
        Bind(button, Control.IsEnabledProperty, "ViewModel.CanJoinMarkup");
        AutomationProperties.SetAutomationId(button, "JoinMarkupButton");
    }

    private void SetUpJoinBox(StackPanel panel)
    {
        Bind(panel, UIElement.VisibilityProperty, "ViewModel.ShowsJoinBox", converter: GuestVisibility);
    }

    private void SetUpGuestStatus(TextBlock text)
    {
        Bind(text, TextBlock.TextProperty, "ViewModel.GuestStatus");
        text.Style = Application.Current.Resources["MutedCaptionStyle"] as Style;
        // GuestStatus feeds both the text and the visibility, so a null or empty status collapses
        // the caption instead of leaving an empty gap.
        Bind(text, UIElement.VisibilityProperty, "ViewModel.GuestStatus", converter: GuestVisibility);
        AutomationProperties.SetAutomationId(text, "GuestStatus");
        // Polite makes screen readers announce a status change without interrupting what they are
        // reading.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
    }

    private void SetUpCancelJoinMarkupButton(Button button)
    {
        button.Click += OnCancelJoinMarkupClick;
        Bind(button, UIElement.VisibilityProperty, "ViewModel.ShowsGuestCancel", converter: GuestVisibility);
        AutomationProperties.SetAutomationId(button, "CancelJoinMarkupButton");
    }

    private void SetUpGuestToolPicker(RadioButtons picker)
    {
        // TwoWay writes the user's choice back to GuestToolIndex as well as showing the model's
        // value.
        Bind(picker, RadioButtons.SelectedIndexProperty, "ViewModel.GuestToolIndex", BindingMode.TwoWay);
        Bind(picker, Control.IsEnabledProperty, "ViewModel.CanGuestDraw");
        AutomationProperties.SetAutomationId(picker, "GuestToolPicker");
        AutomationProperties.SetName(picker, "Tool");
    }

    private void SetUpGuestPenWidth(Slider slider)
    {
        Bind(slider, Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, "ViewModel.GuestPenWidth", BindingMode.TwoWay);
        Bind(slider, Control.IsEnabledProperty, "ViewModel.CanGuestDraw");
        AutomationProperties.SetAutomationId(slider, "GuestPenWidth");
        AutomationProperties.SetName(slider, "Pen width in pixels");
    }

    private void SetUpGuestFadeToggle(ToggleSwitch toggle)
    {
        Bind(toggle, ToggleSwitch.IsOnProperty, "ViewModel.GuestFade", BindingMode.TwoWay);
        Bind(toggle, Control.IsEnabledProperty, "ViewModel.CanGuestDraw");
        AutomationProperties.SetAutomationId(toggle, "GuestFadeToggle");
        AutomationProperties.SetName(toggle, "Fade my strokes");
    }

    private void SetUpGuestCaption(TextBlock text)
    {
        text.Style = Application.Current.Resources["MutedCaptionStyle"] as Style;
    }

    private void SetUpGuestColourChoice(ItemsControl choice)
    {
        // Assigned once rather than bound, so the list of choices is read when this method runs.
        choice.ItemsSource = GuestColourChoices;
        AutomationProperties.SetAutomationId(choice, "GuestColourChoice");
        AutomationProperties.SetName(choice, "Your colour");
    }

    private void SetUpClearMyMarkupButton(Button button)
    {
        button.Click += OnClearMyMarkupClick;
        AutomationProperties.SetAutomationId(button, "ClearMyMarkupButton");
        AutomationProperties.SetHelpText(button, "Removes your own Markup, nobody else's.");
    }

    private void SetUpGuestFullScreenButton(Button button)
    {
        // Kept in a field so other members of the window can reach the button later.
        GuestFullScreenButton = button;
        Grid.SetColumn(button, 1);
        // on is true treats null or any non-bool value as false, so FullScreenText(false) is the
        // fallback.
        Bind(button, ContentControl.ContentProperty, "ViewModel.IsGuestFullScreen", converter: new ThroughConverter(on => FullScreenText(on is true)));
        button.Click += OnGuestFullScreenClick;
        AutomationProperties.SetAutomationId(button, "GuestFullScreenButton");
    }

    /// <summary>
    /// Because Source is this, each path starts at the window, for example
    /// "ViewModel.CanJoinMarkup". Without a mode argument the binding is OneWay with no converter.
    /// </summary>
    private void Bind(DependencyObject target, DependencyProperty property, string path,
        BindingMode mode = BindingMode.OneWay, IValueConverter? converter = null)
        => BindingOperations.SetBinding(target, property, new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = mode,
            Converter = converter,
        });

    private sealed class VisibilityConverter : IValueConverter
    {
        /// <summary>
        /// true gives Visible and false gives Collapsed. A null or empty string gives Collapsed,
        /// and any other string gives Visible. A null value or any other type matches only the
        /// discard and gives Collapsed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
            => value switch
            {
                bool shown => shown ? Visibility.Visible : Visibility.Collapsed,
                string text => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible,
                _ => Visibility.Collapsed,
            };

        /// <summary>
        /// Returns UnsetValue, so nothing is written back to the source. Every binding that uses
        /// this converter is OneWay.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => DependencyProperty.UnsetValue;
    }
}
