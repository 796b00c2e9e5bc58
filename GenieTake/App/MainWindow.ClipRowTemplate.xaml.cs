/*
 * Builds the visual for one row of the clip list in code rather than in XAML, and hands the
 * builder to CodeTemplate to make a DataTemplate. Each row is a five-column Grid holding a check
 * icon, the clip name with a "Selected" caption, a duration text, and rename and delete buttons.
 * All values come from the row's item through ClipBinding, which makes OneTime bindings. Those
 * values are read when the row receives its item and are not refreshed by later property changes.
 * Both buttons carry the item itself in Tag and raise click handlers defined on the window.
 */
using System.Diagnostics.CodeAnalysis;


using System.Runtime.CompilerServices;

using Microsoft.UI;

using Microsoft.UI.Input;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;

using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;

using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

using Windows.UI.ViewManagement;

using Windows.UI.ViewManagement.Core;


using GenieTake.App.ViewModels;

namespace GenieTake.App
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// The method group is passed, not a built row, so CodeTemplate receives the factory and
        /// decides when to call it.
        /// </summary>
        private DataTemplate CreateClipItemTemplate() => CodeTemplate(CreateClipItemView);

        private UIElement CreateClipItemView()
        {
            var root = new Grid
            {
                ColumnSpacing = 8d,
                Padding = new Thickness(0d, 6d, 0d, 6d),
            };
            // Column 0 is a fixed 20 pixels for the check icon. Column 1 takes all remaining width
            // for the title, and columns 2 to 4 size themselves to the duration text and the two
            // buttons.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20d, GridUnitType.Pixel) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Naming the whole row after the clip lets accessibility tools announce the row by
            // that name.
            root.SetBinding(AutomationProperties.NameProperty, ClipBinding(nameof(ClipItemViewModel.Name)));

            var selectedIcon = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 14d,
            };
            // The icon has no Grid.SetColumn, so it stays in column 0.
            selectedIcon.SetBinding(UIElement.VisibilityProperty, ClipBinding(nameof(ClipItemViewModel.IsSelected), GuestVisibility));
            root.Children.Add(selectedIcon);

            var titlePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(titlePanel, 1);

            // Character ellipsis cuts a name wider than the star column instead of letting it
            // overflow into the auto-sized columns.
            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            nameText.SetBinding(TextBlock.TextProperty, ClipBinding(nameof(ClipItemViewModel.Name)));
            titlePanel.Children.Add(nameText);

            var selectedText = new TextBlock
            {
                Text = "Selected",
            };
            // If the resource is missing or is not a Style, the caption keeps the default
            // TextBlock look.
            if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var captionStyle) && captionStyle is Style style)
            {
                selectedText.Style = style;
            }
            // This uses the same IsSelected path and converter as the icon, so the caption and the
            // check mark show or hide together.
            selectedText.SetBinding(UIElement.VisibilityProperty, ClipBinding(nameof(ClipItemViewModel.IsSelected), GuestVisibility));
            titlePanel.Children.Add(selectedText);
            root.Children.Add(titlePanel);

            var detailText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(detailText, 2);
            detailText.SetBinding(TextBlock.TextProperty, ClipBinding("DurationText"));
            // As with the caption style, the default foreground stays when this brush resource is
            // absent or has another type.
            if (Application.Current.Resources.TryGetValue("SkinMuted", out var mutedBrush) && mutedBrush is Brush brush)
            {
                detailText.Foreground = brush;
            }
            root.Children.Add(detailText);

            // IsTabStop false keeps both buttons out of the Tab order, and their tooltips name F2
            // and the Delete key instead.
            var renameButton = new Button
            {
                Padding = new Thickness(6d),
                IsTabStop = false,
                Content = new FontIcon { Glyph = "\uE8AC", FontSize = 14d },
            };
            Grid.SetColumn(renameButton, 3);
            renameButton.Click += OnRenameClipClick;
            // A Binding with no Path targets the data context itself, so Tag holds the row's clip
            // item for the click handler to read from the sender.
            renameButton.SetBinding(FrameworkElement.TagProperty, new Binding { Mode = BindingMode.OneTime });
            AutomationProperties.SetName(renameButton, "Rename");
            ToolTipService.SetToolTip(renameButton, "Rename (F2)");
            root.Children.Add(renameButton);

            var deleteButton = new Button
            {
                Padding = new Thickness(6d),
                IsTabStop = false,
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 14d },
            };
            Grid.SetColumn(deleteButton, 4);
            deleteButton.Click += OnDeleteClipClick;
            deleteButton.SetBinding(FrameworkElement.TagProperty, new Binding { Mode = BindingMode.OneTime });
            AutomationProperties.SetName(deleteButton, "Delete");
            ToolTipService.SetToolTip(deleteButton, "Delete (Delete key)");
            root.Children.Add(deleteButton);

            return root;
        }

        /// <summary>
        /// The path is resolved against the row's data context. With no converter, the property
        /// value is passed through unchanged.
        /// </summary>
        private static Binding ClipBinding(string path, IValueConverter? converter = null) => new Binding
        {
            Path = new PropertyPath(path),
            Mode = BindingMode.OneTime,
            Converter = converter,
        };
    }
}
