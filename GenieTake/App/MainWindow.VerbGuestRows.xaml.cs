/*
 * Builds and drives the host's guest list for a markup session. PopulateGuestRows rebuilds the row
 * collection from the game's guests. The code-built template turns each row into a grid of labels
 * and action controls. The click handlers turn presses into verbs sent through the markup panel.
 * After each sent verb the whole list is rebuilt, so the template, which reads a row only when the
 * row is assigned, gets fresh rows rather than updating old ones.
 */
using GenieTake.App.ViewModels;
using GenieTake.Core.Models;
using GenieTake.Core.Protocol;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

/// <summary>
/// Guest list of the markup session: one row per guest with the actions the host can take on it.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clearing and refilling happen between BeginGuestGame and EndGuestGame, so the rebuild is
    /// bracketed as one step. The clear also drops rows for guests no longer in the game.
    /// </summary>
    private void PopulateGuestRows()
    {
        _markupPanel.BeginGuestGame();
        _markupPanel.GuestRows.Clear();
        foreach (MarkupGuestInfo guest in _markupPanel.Game.Guests)
        {
            // Guests whose user number is zero or negative get no row, so a guest numbered 3 is
            // listed and one numbered 0 is skipped.
            if (guest.UserNumber <= 0)
                continue;
            _markupPanel.GuestRows.Add(new MarkupGuestRow(guest.UserNumber, guest.Name, guest.Color));
        }
        _markupPanel.EndGuestGame();
    }

    /// <summary>
    /// Row template of the guest list. Values are read once, when the row gets its guest.
    /// </summary>
    private DataTemplate BuildMarkupGuestTemplate() => new(() =>
    {
        // Each call of the factory makes its own set of controls, so the closures in the
        // DataContextChanged handler below capture the controls of one row only.
        var name = new TextBlock();
        var state = new TextBlock();
        var unverified = new TextBlock { Text = "unverified" };
        var color = new TextBlock();

        var allow = new Button { Content = "Allow" };
        allow.Click += OnAllowGuestClick;
        var deny = new Button { Content = "Deny" };
        deny.Click += OnDenyGuestClick;
        var waiting = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { allow, deny },
        };

        var remove = new Button { Content = "Remove" };
        remove.Click += OnRemoveGuestClick;

        var canDraw = new CheckBox { Content = "Can draw" };
        canDraw.Click += OnCanDrawGuestClick;
        var clear = new Button { Content = "Clear" };
        clear.Click += OnClearGuestClick;
        var drawing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { canDraw, clear },
        };

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { name, state, unverified },
        };

        // Column 0 takes the remaining width for name, state and the unverified tag. The other
        // four size to their content, so a collapsed control leaves its Auto column at zero width.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children = { info, color, waiting, remove, drawing },
        };
        // The info panel stays in column 0 by default, so only the other four children are placed.
        Grid.SetColumn(color, 1);
        Grid.SetColumn(waiting, 2);
        Grid.SetColumn(remove, 3);
        Grid.SetColumn(drawing, 4);

        grid.DataContextChanged += (_, args) =>
        {
            // Any other data context, including null, leaves the controls showing their last
            // values.
            if (args.NewValue is not MarkupGuestRow row)
                return;

            name.Text = row.Name;
            state.Text = row.StateText;
            unverified.Visibility = VisibleIfTrue(row.IsUnverified);
            // Greyed returns Visible when the guest has left, so the colour name is shown only for
            // guests who have left.
            color.Visibility = Greyed(row.IsLeft);
            color.Text = row.ColorName;

            allow.Tag = row;
            // Every row shares the same button captions, so the accessible name adds the guest's
            // name, such as "Deny Guest".
            AutomationProperties.SetName(allow, GuestAction("Allow", row.Name));
            deny.Tag = row;
            AutomationProperties.SetName(deny, GuestAction("Deny", row.Name));
            waiting.Visibility = VisibleIfTrue(row.IsWaiting);

            remove.Tag = row;
            remove.Visibility = VisibleIfTrue(row.CanRemove);
            AutomationProperties.SetName(remove, GuestAction("Remove", row.Name));

            canDraw.IsChecked = row.CanDraw;
            canDraw.Tag = row;
            drawing.Visibility = VisibleIfTrue(row.ShowsCanDraw);
            AutomationProperties.SetName(canDraw, GuestAction("Can draw:", row.Name));

            clear.Tag = row;
            clear.Visibility = VisibleIfTrue(row.CanClear);
            AutomationProperties.SetName(clear, GuestAction("Clear the markup of", row.Name));
        };

        return grid;
    });

    /// <summary>
    /// Items panel that wraps fixed 34x34 tiles into horizontal rows.
    /// </summary>
    private static ItemsPanelTemplate BuildTilePanelTemplate() => new(() => new VariableSizedWrapGrid
    {
        Orientation = Orientation.Horizontal,
        ItemWidth = 34d,
        ItemHeight = 34d,
    });

    private static Visibility Greyed(bool left) => left ? Visibility.Visible : Visibility.Collapsed;
    private static Visibility VisibleIfTrue(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Joins with one space, so "Can draw:" and the name "Guest" give "Can draw: Guest".
    /// </summary>
    private static string GuestAction(string action, string name) => $"{action} {name}";

    private void OnAllowGuestClick(object sender, RoutedEventArgs e) => GuestClick(sender, VerbUc.Allow);
    private void OnDenyGuestClick(object sender, RoutedEventArgs e) => GuestClick(sender, VerbUc.Deny);
    private void OnRemoveGuestClick(object sender, RoutedEventArgs e) => GuestClick(sender, VerbUc.Remove);
    private void OnCanDrawGuestClick(object sender, RoutedEventArgs e)
    {
        // Only the local row changes here: no verb is sent and the list is not rebuilt. The new
        // checkbox state stays on the existing row, and RaiseDisplayChanged announces it.
        if (sender is CheckBox box && box.DataContext is MarkupGuestRow row)
        {
            row.CanDraw = box.IsChecked == true;
            row.RaiseDisplayChanged();
        }
    }

    private void OnClearGuestClick(object sender, RoutedEventArgs e) => GuestClick(sender, VerbUc.Clear);

    private void GuestClick(object sender, VerbUc verb)
    {
        // The row is reached through the DataContext that the clicked control inherits from its
        // row grid. A click with no guest row does nothing.
        if (sender is not FrameworkElement element || element.DataContext is not MarkupGuestRow row)
            return;
        _markupPanel.SendGuestVerb(row, verb);
        // Rebuilding after the verb gives the template new row objects, because it reads values
        // only when a row's DataContext changes.
        PopulateGuestRows();
    }
}
