/*
 * Builds in code the item template for the overlay list, with each row being a two-column grid
 * that holds a check box two-way bound to an item's Visible flag and a text block showing its
 * Title. The row and the check box both take their accessible names from Title, the check box
 * through a converter that trims the title and cuts it to 16 characters.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Windows.Storage;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml.Input;

namespace GenieTake.App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Saturates instead of wrapping: 40000 gives 32767, where a plain cast would give -25536.
        /// </summary>
        private static short ClampToShort(int v) => v switch
        {
            < short.MinValue => short.MinValue,
            > short.MaxValue => short.MaxValue,
            _ => (short)v,
        };

        private static string ShortTitle(string? name)
        {
            // Null, empty or whitespace-only names give an empty string.
            if (string.IsNullOrWhiteSpace(name))
                return "";
            name = name.Trim();
            // The cut can end in spaces, which are removed, so the result may be shorter than 16
            // characters.
            return name.Length > 16 ? name[..16].TrimEnd() : name;
        }

        // Row of the overlay list: a check box that shows the overlay on the output feed, and its title.
        private static DataTemplate CreateOverlayItemTemplate() => CodeTemplate(() =>
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column takes the leftover width, so a long title is trimmed with an
            // ellipsis instead of widening the row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.SetBinding(AutomationProperties.NameProperty, new Binding
            {
                Path = new PropertyPath(nameof(OverlayItemViewModel.Title)),
                Mode = BindingMode.OneWay,
            });

            // With MinWidth at 0, the Auto column fits just the box.
            var visibleBox = new CheckBox { MinWidth = 0, IsTabStop = false };
            // Two-way, so ticking the box writes back to the item's Visible flag.
            visibleBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding
            {
                Path = new PropertyPath(nameof(OverlayItemViewModel.Visible)),
                Mode = BindingMode.TwoWay,
            });
            // Gives the check box a shortened title as its own name, separate from the row's full
            // title.
            visibleBox.SetBinding(AutomationProperties.NameProperty, new Binding
            {
                Path = new PropertyPath(nameof(OverlayItemViewModel.Title)),
                Mode = BindingMode.OneWay,
                Converter = new ShowNameConverter(),
            });
            ToolTipService.SetToolTip(visibleBox, "Shown on the Output Feed");
            row.Children.Add(visibleBox);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(title, 1);
            title.SetBinding(TextBlock.TextProperty, new Binding
            {
                Path = new PropertyPath(nameof(OverlayItemViewModel.Title)),
                Mode = BindingMode.OneWay,
            });
            row.Children.Add(title);

            return row;
        });

        private sealed class ShowNameConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, string language)
                => ShortTitle(value as string);

            /// <summary>
            /// Only ever used by the one-way binding above, so converting back is never needed.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, string language)
                => throw new NotSupportedException();
        }
    }
}
