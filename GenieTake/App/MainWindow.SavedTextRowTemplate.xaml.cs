/*
 * Builds in code the view for one saved text row: a header with the title, a "Next" marker and the
 * bound Keys label, above a multi-line text box two-way bound to Text. The view follows the
 * SavedTextRow in its DataContext, and Refresh runs when that row raises PropertyChanged. Refresh
 * updates the marker's visibility and the text box's accessible name. The view listens to the row
 * only while the panel is loaded, and stops on unload or when the DataContext changes.
 */
using System.ComponentModel;
using GenieTake.Core;
using GenieTake.App.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    private static DataTemplate CreateSavedTextRowTemplate() => CodeTemplate(CreateSavedTextRowView);

    private static FrameworkElement CreateSavedTextRowView()
    {
        var panel = new StackPanel { Padding = new Thickness(0, 6, 0, 0), Spacing = 4 };

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The title is not bound. It is set once per DataContext change, so a later Title change
        // reaches only the accessible name, through Refresh.
        var title = new TextBlock { Foreground = Application.Current.Resources["SkinText"] as Brush };
        header.Children.Add(title);

        var next = new TextBlock
        {
            Text = "Next",
            FontWeight = FontWeights.SemiBold,
            Foreground = Application.Current.Resources["SkinAccent"] as Brush,
        };
        Grid.SetColumn(next, 1);
        header.Children.Add(next);

        var keys = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = Application.Current.Resources["MutedCaptionStyle"] as Style,
        };
        Grid.SetColumn(keys, 2);
        keys.SetBinding(TextBlock.TextProperty, new Binding
        {
            Path = new PropertyPath(nameof(SavedTextRow.Keys)),
            Mode = BindingMode.OneWay,
        });
        header.Children.Add(keys);

        panel.Children.Add(header);

        // Text is capped at 10000 characters, and past 160 pixels of height it scrolls inside the
        // box because of the scroll bar setting below.
        var text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 10000,
            MaxHeight = 160,
        };
        // The PropertyChanged trigger writes each keystroke to row.Text instead of waiting for
        // focus loss.
        text.SetBinding(TextBox.TextProperty, new Binding
        {
            Path = new PropertyPath(nameof(SavedTextRow.Text)),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        panel.Children.Add(text);

        // This row and flag are captured by the local functions and handlers, so each created view
        // keeps its own pair.
        SavedTextRow? row = null;
        var tracking = false;

        void Refresh()
        {
            if (row == null)
            {
                return;
            }

            next.Visibility = VisibleIfTrue(row.IsNext);
            AutomationProperties.SetName(text, SavedTextName(row.Title, row.Keys, row.IsNext));
        }

        void OnRowChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

        void StartTracking()
        {
            if (!tracking && row is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += OnRowChanged;
                tracking = true;
            }
        }

        void StopTracking()
        {
            if (tracking && row is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged -= OnRowChanged;
            }
            // The flag is cleared even when the row has no PropertyChanged event to detach from.
            tracking = false;
        }

        panel.DataContextChanged += (_, args) =>
        {
            // This must run before row is replaced, or the handler would stay attached to the
            // previous row. A non-SavedTextRow context leaves row null, so the old title and
            // marker stay visible.
            StopTracking();
            row = args.NewValue as SavedTextRow;
            if (row == null)
            {
                return;
            }

            title.Text = row.Title;
            Refresh();
            // When the context arrives before loading, the Loaded handler subscribes instead, and
            // the flag prevents a double subscription.
            if (panel.IsLoaded)
            {
                StartTracking();
            }
        };
        panel.Loaded += (_, _) =>
        {
            Refresh();
            StartTracking();
        };
        panel.Unloaded += (_, _) => StopTracking();

        return panel;
    }
}
