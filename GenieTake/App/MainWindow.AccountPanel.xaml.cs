/*
 * Builds the account section of the main window in code: a vertical stack of text blocks and
 * buttons whose text and visibility are bound to properties reached through the window's
 * ViewModel.Account and ViewModel.Access objects. Two helpers create the bindings. One carries
 * plain one-way values, and the other routes a value through the VisibleWhenSet converter to drive
 * Visibility. The sign-in, cancel and sign-out buttons forward their clicks to the account view
 * model. The panel then shows whichever controls the bound SignedIn, CanSignIn and SigningIn
 * values select.
 */
using System;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using GenieTake.Core;
using GenieTake.App.ViewModels;
using Windows.Graphics;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// The binding's path is resolved from the window itself. A path such as
    /// ViewModel.Account.Message walks the window's ViewModel property, then Account, then Message.
    /// </summary>
    private Binding BindToViewModel(string path)
    {
        return new Binding
        {
            Path = new PropertyPath(path),
            Source = this,
            Mode = BindingMode.OneWay,
        };
    }

    /// <summary>
    /// Uses the same source and path handling as BindToViewModel, but the value passes through
    /// VisibleWhenSet before reaching a Visibility property. FallbackValue Collapsed keeps the
    /// element hidden whenever the binding cannot produce a value from its path.
    /// </summary>
    private Binding BindVisibilityToViewModel(string path)
    {
        return new Binding
        {
            Path = new PropertyPath(path),
            Source = this,
            Mode = BindingMode.OneWay,
            Converter = VisibleWhenSet,
            FallbackValue = Visibility.Collapsed,
        };
    }

    /// <summary>
    /// Every show or hide in this panel comes from the bindings set here, since no visibility is
    /// changed imperatively. Each FindResource result is cast directly, so a resource of another
    /// type makes the cast throw InvalidCastException while the panel is being built.
    /// </summary>
    private StackPanel CreateAccountPanel()
    {
        var accountText = new TextBlock { Foreground = (Brush)FindResource("SkinText") };
        accountText.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.Account.SignedInText"));
        // The line's text comes from SignedInText, but whether it is shown is decided by the
        // separate SignedIn property.
        accountText.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.SignedIn"));
        AutomationProperties.SetAutomationId(accountText, "AccountText");
        // With a polite live setting, screen readers announce text changes after their current
        // speech instead of interrupting it.
        AutomationProperties.SetLiveSetting(accountText, AutomationLiveSetting.Polite);

        var accessKindText = new TextBlock { Foreground = (Brush)FindResource("SkinText") };
        accessKindText.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.Access.KindText"));
        // Text and visibility share one path here, so the line appears only when the kind text
        // itself converts to visible. The same pattern is used for both notices and the account
        // message.
        accessKindText.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Access.KindText"));
        AutomationProperties.SetAutomationId(accessKindText, "AccessKindText");
        AutomationProperties.SetLiveSetting(accessKindText, AutomationLiveSetting.Polite);

        var accessOfflineNotice = new TextBlock { Foreground = (Brush)FindResource("SystemFillColorCautionBrush") };
        accessOfflineNotice.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.Access.OfflineNotice"));
        accessOfflineNotice.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Access.OfflineNotice"));
        AutomationProperties.SetAutomationId(accessOfflineNotice, "AccessOfflineNotice");
        AutomationProperties.SetLiveSetting(accessOfflineNotice, AutomationLiveSetting.Polite);

        var accessNotice = new TextBlock { Foreground = (Brush)FindResource("SystemFillColorCautionBrush") };
        accessNotice.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.Access.Notice"));
        accessNotice.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Access.Notice"));
        AutomationProperties.SetAutomationId(accessNotice, "AccessNotice");

        var signOutButton = new Button();
        signOutButton.Click += AccountSignOut_Click;
        AutomationProperties.SetAutomationId(signOutButton, "SignOutButton");
        // Sign-out shares the SignedIn path with the account line, so both appear and disappear
        // together.
        signOutButton.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.SignedIn"));

        var signInCaption = new TextBlock { Style = (Style)FindResource("MutedCaptionStyle") };
        // The caption and the sign-in button both follow CanSignIn, which keeps the prompt and its
        // action in step.
        signInCaption.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.CanSignIn"));

        var signInButton = new Button { Style = (Style)FindResource("AccentButtonStyle") };
        signInButton.Click += AccountSignIn_Click;
        AutomationProperties.SetAutomationId(signInButton, "SignInButton");
        signInButton.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.CanSignIn"));

        var signingInText = new TextBlock { Foreground = (Brush)FindResource("SkinText") };
        AutomationProperties.SetAutomationId(signingInText, "SigningInText");

        var cancelSignInButton = new Button();
        cancelSignInButton.Click += AccountCancelSignIn_Click;
        AutomationProperties.SetAutomationId(cancelSignInButton, "CancelSignInButton");
        // Gives assistive tools a name for the button, since this method assigns it no content.
        AutomationProperties.SetName(cancelSignInButton, "Cancel sign-in");

        var signingInPanel = new StackPanel();
        signingInPanel.Children.Add(signingInText);
        signingInPanel.Children.Add(cancelSignInButton);
        // Visibility is set on the container, so the text and the cancel button inside it appear
        // only while SigningIn converts to visible.
        signingInPanel.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.SigningIn"));

        var accountMessage = new TextBlock { Foreground = (Brush)FindResource("SystemFillColorCautionBrush") };
        accountMessage.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.Account.Message"));
        accountMessage.SetBinding(UIElement.VisibilityProperty, BindVisibilityToViewModel("ViewModel.Account.Message"));
        AutomationProperties.SetAutomationId(accountMessage, "AccountMessage");
        // Assertive makes screen readers interrupt their current speech for account messages,
        // unlike the polite notices above.
        AutomationProperties.SetLiveSetting(accountMessage, AutomationLiveSetting.Assertive);

        // Child order is the on-screen order, top to bottom. Collapsed children take no space, so
        // the visible items close up.
        var panel = new StackPanel();
        panel.Children.Add(accountText);
        panel.Children.Add(accessKindText);
        panel.Children.Add(accessOfflineNotice);
        panel.Children.Add(accessNotice);
        panel.Children.Add(signOutButton);
        panel.Children.Add(signInCaption);
        panel.Children.Add(signInButton);
        panel.Children.Add(signingInPanel);
        panel.Children.Add(accountMessage);
        return panel;
    }

    private void AccountSignIn_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded, so the handler returns at once without awaiting sign-in
        // and does not observe any exception the task ends with.
        _ = ViewModel.Account.SignInAsync();
    }

    private void AccountCancelSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other two handlers, this call is synchronous and leaves no task to discard.
        ViewModel.Account.CancelSignIn();
    }

    private void AccountSignOut_Click(object sender, RoutedEventArgs e)
    {
        // Like sign-in, this is fire-and-forget: controls bound to SignedIn change only when the
        // view model updates that property.
        _ = ViewModel.Account.SignOutAsync();
    }
}
