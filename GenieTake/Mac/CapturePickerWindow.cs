using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace GenieTake.Mac;

/// <summary>
/// The screen-recording picker: a window of its own listing the displays, a part of a screen and
/// the windows, with the picker's own confirm button. Closing it any other way cancels.
/// </summary>
internal static class CapturePickerWindow
{
    /// <param name="picker">What to offer and where the choice goes.</param>
    /// <param name="owner">The window it is shown for; 0 for none.</param>
    /// <param name="log">Where a picker that cannot be shown is reported.</param>
    public static void Show(CapturePickerViewModel picker, nint owner, Action<string> log)
    {
        try
        {
            var window = new Window { Title = picker.Title };
            var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
            foreach (var item in picker.Items)
            {
                var row = new StackPanel { Padding = new Thickness(4) };
                row.Children.Add(new TextBlock { Text = item.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                row.Children.Add(new TextBlock { Text = item.Detail, Opacity = 0.7 });
                var line = new ListViewItem { Content = row, Tag = item };
                AutomationProperties.SetName(line, item.AccessibleName);
                list.Items.Add(line);
            }
            // The picker may already hold a remembered line.
            list.SelectedIndex = picker.Selected is { } selected ? picker.Items.ToList().IndexOf(selected) : -1;
            list.SelectionChanged += (_, _) =>
                picker.Selected = (list.SelectedItem as ListViewItem)?.Tag as CapturePickerItem;

            var confirm = new Button { Content = picker.ConfirmText, IsEnabled = picker.CanConfirm };
            var cancel = new Button { Content = "Cancel" };
            picker.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CapturePickerViewModel.CanConfirm)) confirm.IsEnabled = picker.CanConfirm;
            };
            confirm.Click += (_, _) =>
            {
                picker.Confirm();
                window.Close();
            };
            // A double click on a line chooses it.
            list.DoubleTapped += (_, _) =>
            {
                if (!picker.CanConfirm) return;
                picker.Confirm();
                window.Close();
            };
            cancel.Click += (_, _) => window.Close();
            // However it closes, a picker not yet confirmed is cancelled; after Confirm this does nothing.
            window.Closed += (_, _) => picker.Cancel();

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(confirm);

            var page = new Grid { Padding = new Thickness(16), RowSpacing = 12 };
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var title = new TextBlock { Text = picker.Title, FontSize = 20 };
            Grid.SetRow(list, 1);
            Grid.SetRow(buttons, 2);
            page.Children.Add(title);
            page.Children.Add(list);
            page.Children.Add(buttons);

            window.Content = page;
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 480));
            window.Activate();
        }
        catch (Exception e)
        {
            // Nothing is shown, so nothing can be chosen.
            log($"Screen recording: the picker could not be shown: {e.Message}");
            picker.Cancel();
        }
    }
}
