/*
 * Builds the template for guest colour choices. Each instance is a round 28-pixel swatch button
 * wired to the click handler, and it is restyled from its GuestColourChoice whenever its data
 * context changes.
 */
namespace GenieTake.App;

using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// The main application window.
/// </summary>
public sealed partial class MainWindow : Window
{
    // =========== Guest colour choice template ===========
    //
    // Each guest colour choice is shown as a round swatch button.

    private DataTemplate CreateGuestColourChoiceTemplate()
        => CodeTemplate(() =>
        {
            var button = new Button
            {
                Width = 28d,
                Height = 28d,
                Padding = new Thickness(0d),
                CornerRadius = new CornerRadius(14d),
            };

            button.Click += OnGuestColourClick;

            // The border brush is only set when a "SkinText" resource exists and is a Brush.
            // Otherwise the button keeps its default border.
            if (Application.Current.Resources.TryGetValue("SkinText", out var skinText) && skinText is Brush skinTextBrush)
                button.BorderBrush = skinTextBrush;

            // Styling is reapplied on each data context change rather than once at creation.
            button.DataContextChanged += (_, args) => ApplyGuestColourChoice(button, args.NewValue as GuestColourChoice);
            return button;
        });

    private static void ApplyGuestColourChoice(Button button, GuestColourChoice? choice)
    {
        // A null or non-GuestColourChoice context leaves the button's previous styling untouched.
        if (choice is null)
            return;

        button.Tag = choice;
        button.Background = RgbBrush(choice.Rgb);
        button.IsEnabled = choice.CanChoose;
        button.BorderThickness = MineBorder(choice.IsMine);
        button.Opacity = TakenOpacity(choice.CanChoose, choice.IsMine);
        // The same label serves as both the tooltip and the accessible name.
        ToolTipService.SetToolTip(button, choice.Label);
        AutomationProperties.SetName(button, choice.Label);
    }
}
