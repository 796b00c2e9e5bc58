/*
 * Wires the Markup controls of the main window to view-model state and click handlers, covering
 * the Host side (start, status, Join Code, link, guest list, clear and stop) and the Guest join
 * form. Each SetUp method takes one already-built control and applies some mix of a named style, a
 * Click handler, bindings, and automation id, name or help text. Every binding goes through
 * BindToViewModel, which uses the window itself as the binding source. That is why each path
 * starts with "ViewModel." and resolves through the window's ViewModel property.
 */
namespace GenieTake.App;

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Uno.UI;
using Uno.UI.Xaml.Controls;
using GenieTake.App.ViewModels;
public sealed partial class MainWindow : Window
{
    private void SetUpMarkupIntro(TextBlock intro)
    {
        ApplyStyle(intro, "MutedCaptionStyle");
    }

    private void SetUpStartMarkupButton(Button button)
    {
        button.Click += OnStartMarkupClick;
        // IsEnabled follows CanStartMarkup one way, so the button is disabled whenever the view
        // model reports that a session cannot start.
        BindToViewModel(button, Control.IsEnabledProperty, "ViewModel.CanStartMarkup");
        AutomationProperties.SetAutomationId(button, "StartMarkupButton");
        AutomationProperties.SetHelpText(button, "Asks which display or window to share for Markup, then shows a link and a Join Code.");
    }

    private void SetUpMarkupStatus(TextBlock status)
    {
        BindToViewModel(status, TextBlock.TextProperty, "ViewModel.MarkupStatus");
        ApplyStyle(status, "MutedCaptionStyle");
        // Visibility is derived from the same MarkupStatus value through VisibleWhenSetConverter,
        // so the text and whether it is shown change together.
        BindToViewModel(status, UIElement.VisibilityProperty, "ViewModel.MarkupStatus", converter: new VisibleWhenSetConverter());
        AutomationProperties.SetAutomationId(status, "MarkupStatus");
        // A polite live setting lets screen readers announce status changes after current speech,
        // without interrupting it.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
    }

    private void SetUpMarkupCode(TextBlock code)
    {
        BindToViewModel(code, TextBlock.TextProperty, "ViewModel.MarkupCode");
        // The brush is looked up once at setup and assigned directly, so it is not a live resource
        // reference.
        code.Foreground = (Brush)Application.Current.Resources["SkinText"];
        AutomationProperties.SetAutomationId(code, "MarkupCode");
        AutomationProperties.SetName(code, "Join Code");
    }

    private void SetUpMarkupLink(TextBox link)
    {
        BindToViewModel(link, TextBox.TextProperty, "ViewModel.MarkupLink");
        AutomationProperties.SetAutomationId(link, "MarkupLink");
        AutomationProperties.SetName(link, "Markup link");
    }

    private void SetUpNewMarkupCodeButton(Button button)
    {
        button.Click += OnNewMarkupCodeClick;
        AutomationProperties.SetAutomationId(button, "NewMarkupCodeButton");
        AutomationProperties.SetHelpText(button, "Replaces the Join Code so nobody else can join with the old one. Guests already in stay.");
    }

    private void SetUpMarkupCodePanel(StackPanel panel)
    {
        // The whole panel shows or hides with MarkupCode through the converter, independent of the
        // panel's children.
        BindToViewModel(panel, UIElement.VisibilityProperty, "ViewModel.MarkupCode", converter: new VisibleWhenSetConverter());
    }

    private void SetUpMarkupGuestList(ItemsControl guestList)
    {
        // OneTime sets ItemsSource only once, so later guest changes appear only if that same
        // collection reports its own changes.
        BindToViewModel(guestList, ItemsControl.ItemsSourceProperty, "ViewModel.MarkupGuests", BindingMode.OneTime);
        AutomationProperties.SetAutomationId(guestList, "MarkupGuestList");
        AutomationProperties.SetName(guestList, "Guests");
    }

    private void SetUpClearAllMarkupButton(Button button)
    {
        button.Click += OnClearAllMarkupClick;
        // Clear All and Stop both take their visibility from IsMarkupOn, so they appear and
        // disappear together.
        BindToViewModel(button, UIElement.VisibilityProperty, "ViewModel.IsMarkupOn", converter: new VisibleWhenSetConverter());
        AutomationProperties.SetAutomationId(button, "ClearAllMarkupButton");
        AutomationProperties.SetHelpText(button, "Clears every Guest's Markup from your screen, including theirs who left.");
    }

    private void SetUpStopMarkupButton(Button button)
    {
        button.Click += OnStopMarkupClick;
        BindToViewModel(button, UIElement.VisibilityProperty, "ViewModel.IsMarkupOn", converter: new VisibleWhenSetConverter());
        AutomationProperties.SetAutomationId(button, "StopMarkupButton");
        AutomationProperties.SetHelpText(button, "Ends the Markup Session for every Guest.");
    }

    private void SetUpJoinMarkupCard(Border card)
    {
        ApplyStyle(card, "CardStyle");
    }

    private void SetUpJoinMarkupHeader(TextBlock header)
    {
        ApplyStyle(header, "SectionHeaderStyle");
    }

    private void SetUpJoinMarkupIntro(TextBlock intro)
    {
        ApplyStyle(intro, "MutedCaptionStyle");
    }

    private void SetUpMarkupJoinCode(TextBox joinCode)
    {
        // TwoWay with a PropertyChanged trigger pushes every keystroke into MarkupJoinCode rather
        // than waiting for focus to leave the box.
        BindToViewModel(joinCode, TextBox.TextProperty, "ViewModel.MarkupJoinCode", BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged);
        AutomationProperties.SetAutomationId(joinCode, "MarkupJoinCode");
        AutomationProperties.SetName(joinCode, "Join Code");
    }

    private void SetUpMarkupGuestName(TextBox guestName)
    {
        BindToViewModel(guestName, TextBox.TextProperty, "ViewModel.MarkupGuestName", BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged);
        AutomationProperties.SetAutomationId(guestName, "MarkupGuestName");
        AutomationProperties.SetName(guestName, "Your name");
        AutomationProperties.SetHelpText(guestName, "The Host sees this name, marked as unverified.");
    }

    /// <summary>
    /// Creates a binding from the window to one property of target. By default it is one-way, uses
    /// the default update trigger and has no converter, so a call that omits the optional arguments
    /// gets display-only behaviour.
    /// </summary>
    private void BindToViewModel(
        DependencyObject target,
        DependencyProperty property,
        string path,
        BindingMode mode = BindingMode.OneWay,
        UpdateSourceTrigger trigger = UpdateSourceTrigger.Default,
        IValueConverter converter = null)
    {
        // Source is the window itself rather than a DataContext, so the binding works no matter
        // what DataContext the control inherits.
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = mode,
            UpdateSourceTrigger = trigger,
            Converter = converter,
        };
        // Setting the binding replaces any binding or local value already on that property.
        BindingOperations.SetBinding(target, property, binding);
    }
}
