/*
 * Builds in code the row template for the projects list: a four-column grid with an open marker,
 * the project name, and rename and delete icon buttons. Each row's controls are filled from the
 * bound EditProjectItem whenever its DataContext changes, and both buttons keep that item in their
 * Tag for the shared click handlers.
 */
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    // Row layout of the projects list: open marker, name, rename and delete.
    private DataTemplate CreateProjectItemTemplate() => CodeTemplate(() =>
    {
        var root = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(0, 6),
        };
        // The fixed 20-pixel first column keeps its width even when the marker is collapsed, so
        // names line up across open and closed rows.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Pixel) });
        // The star column takes whatever width the two auto-sized button columns leave, which is
        // where the name trims with an ellipsis.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var openIcon = new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 14,
        };
        root.Children.Add(openIcon);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(nameText, 1);
        root.Children.Add(nameText);

        var renameButton = CreateProjectItemButton("\uE8AC", "Rename", "Rename (F2)", 2, RenameProjectClick);
        root.Children.Add(renameButton);

        var deleteButton = CreateProjectItemButton("\uE74D", "Delete", "Delete (Delete key)", 3, DeleteProjectClick);
        root.Children.Add(deleteButton);

        // Values are taken once per bound item, like a one-time binding.
        root.DataContextChanged += (sender, args) =>
        {
            // A null or non-project context returns early and leaves the controls showing whatever
            // they held before.
            if (args.NewValue is not EditProjectItem item)
            {
                return;
            }

            openIcon.Visibility = item.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            nameText.Text = item.Name;
            // The click handlers are attached once when the button is built, so the Tag is the
            // only link from a click to the current item.
            renameButton.Tag = item;
            deleteButton.Tag = item;
            AutomationProperties.SetName(root, item.AccessibleName);
        };

        return root;
    });

    private static Button CreateProjectItemButton(string glyph, string automationName, string toolTip, int column, RoutedEventHandler click)
    {
        // With IsTabStop false the buttons stay out of keyboard tab order.
        var button = new Button
        {
            Padding = new Thickness(6),
            IsTabStop = false,
            Content = new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
            },
        };
        Grid.SetColumn(button, column);
        button.Click += click;
        AutomationProperties.SetName(button, automationName);
        ToolTipService.SetToolTip(button, toolTip);
        return button;
    }
}
