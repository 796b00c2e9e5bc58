/*
 * Builds the item template for the markup-guest list in code. Each realized item gets a fresh
 * two-row grid whose controls take their text, visibility, opacity and accessible names from the
 * item through one-time bindings. No binding sets a Source, so each one resolves against the
 * element's inherited DataContext, which the list sets to the item. The buttons and the check box
 * also bind their Tag to the item itself, so the shared Click handlers can tell which guest was
 * acted on. The Allow/Deny pair and the Remove button share one grid cell, and their bound
 * visibilities decide which of them shows.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

public sealed partial class MainWindow
{
    // Item template for the list of markup guests.
    private DataTemplate CreateMarkupGuestRowTemplate() => new DataTemplate(() => BuildMarkupGuestRow());

    /// <summary>
    /// The template factory calls this once per realized item, so no control is shared between
    /// rows. Row 0 holds the identity stack in the star column, then the detail text and the
    /// actions in two auto-sized columns. Row 1 holds the markup controls across all three columns.
    /// </summary>
    private UIElement BuildMarkupGuestRow()
    {
        var grid = new Grid { ColumnSpacing = 8d, Padding = new Thickness(0d, 4d, 0d, 0d) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Auto) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Auto) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Auto) });

        // Name, status and the unverified-name hint.
        var nameText = new TextBlock { Foreground = (Brush)Application.Current.Resources["SkinText"] };
        BindToRow(nameText, TextBlock.TextProperty, "DisplayName");

        var statusText = new TextBlock { Style = MutedCaptionStyle() };
        BindToRow(statusText, TextBlock.TextProperty, "StatusText");

        var unverifiedText = new TextBlock { Text = "unverified: they chose this name", Style = MutedCaptionStyle() };
        BindToRow(unverifiedText, UIElement.VisibilityProperty, "UnverifiedVisibility");

        var identityPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identityPanel.Children.Add(nameText);
        identityPanel.Children.Add(statusText);
        identityPanel.Children.Add(unverifiedText);
        // The opacity binding is on the whole stack, so the name, the status and the hint dim
        // together.
        BindToRow(identityPanel, UIElement.OpacityProperty, "RowOpacity");
        grid.Children.Add(identityPanel);

        var detailText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Style = MutedCaptionStyle() };
        Grid.SetColumn(detailText, 1);
        BindToRow(detailText, TextBlock.TextProperty, "DetailText");
        grid.Children.Add(detailText);

        // Join request: Allow / Deny.
        var allowButton = new Button { Content = "Allow" };
        allowButton.Click += OnMarkupGuestAllowClick;
        // A null path puts the whole item into Tag. The Allow handler reads it back to know which
        // guest the click was for.
        BindToRow(allowButton, FrameworkElement.TagProperty, null);
        BindToRow(allowButton, AutomationProperties.NameProperty, "AllowAutomationName");

        var denyButton = new Button { Content = "Deny" };
        denyButton.Click += OnMarkupGuestDenyClick;
        BindToRow(denyButton, FrameworkElement.TagProperty, null);
        BindToRow(denyButton, AutomationProperties.NameProperty, "DenyAutomationName");

        var requestPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
        requestPanel.Children.Add(allowButton);
        requestPanel.Children.Add(denyButton);
        // Column 2 is also used by the Remove button. PendingVisibility and AdmittedVisibility
        // decide which of the two appears.
        Grid.SetColumn(requestPanel, 2);
        BindToRow(requestPanel, UIElement.VisibilityProperty, "PendingVisibility");
        grid.Children.Add(requestPanel);

        var removeButton = new Button { Content = "Remove" };
        Grid.SetColumn(removeButton, 2);
        removeButton.Click += OnMarkupGuestRemoveClick;
        BindToRow(removeButton, FrameworkElement.TagProperty, null);
        BindToRow(removeButton, UIElement.VisibilityProperty, "AdmittedVisibility");
        BindToRow(removeButton, AutomationProperties.NameProperty, "RemoveAutomationName");
        AutomationProperties.SetHelpText(removeButton, "Disconnects them. They can ask to join again.");
        grid.Children.Add(removeButton);

        // Drawing permission and clearing.
        var canDrawCheckBox = new CheckBox { Content = "Can draw" };
        // IsChecked is set once from CanDraw. A one-time binding writes nothing back to the row,
        // so any change the user makes has to be carried by the Click handler.
        BindToRow(canDrawCheckBox, ToggleButton.IsCheckedProperty, "CanDraw");
        canDrawCheckBox.Click += OnMarkupGuestCanDrawClick;
        BindToRow(canDrawCheckBox, FrameworkElement.TagProperty, null);
        BindToRow(canDrawCheckBox, UIElement.VisibilityProperty, "AdmittedVisibility");
        BindToRow(canDrawCheckBox, AutomationProperties.NameProperty, "CanDrawAutomationName");
        AutomationProperties.SetHelpText(canDrawCheckBox, "Unticked, they keep watching but can't draw, type or point.");

        var clearButton = new Button { Content = "Clear their markup" };
        clearButton.Click += OnMarkupGuestClearMarkupClick;
        BindToRow(clearButton, FrameworkElement.TagProperty, null);
        BindToRow(clearButton, UIElement.VisibilityProperty, "AdmittedVisibility");
        BindToRow(clearButton, AutomationProperties.NameProperty, "ClearMarkupAutomationName");

        var markupPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
        markupPanel.Children.Add(canDrawCheckBox);
        markupPanel.Children.Add(clearButton);
        Grid.SetRow(markupPanel, 1);
        // The span lets the markup controls use the full row width instead of only the star
        // column.
        Grid.SetColumnSpan(markupPanel, 3);
        grid.Children.Add(markupPanel);

        return grid;
    }

    /// <summary>
    /// Fetched from the application resources on every call, so all muted captions in every row use
    /// the same Style instance.
    /// </summary>
    private static Style MutedCaptionStyle() => (Style)Application.Current.Resources["MutedCaptionStyle"];

    // Binds once to the row's MarkupGuestRow; a null path binds the row itself.
    private static void BindToRow(FrameworkElement target, DependencyProperty property, string? path)
    {
        // OneTime reads each value when the data context is applied and does not follow later
        // property change notifications from the row.
        var binding = new Binding { Mode = BindingMode.OneTime };
        if (path is not null)
        {
            binding.Path = new PropertyPath(path);
        }
        target.SetBinding(property, binding);
    }
}
