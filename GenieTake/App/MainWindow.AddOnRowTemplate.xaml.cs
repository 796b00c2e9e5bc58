/*
 * Builds, in code, the visual for one add-on list item: a wrapping name line, a "size · status"
 * caption and a Remove button. Each built tree follows its DataContext. When that becomes an
 * AddOnRow, the name, size and button target are copied once, and the row's change events are
 * subscribed so status text and button visibility stay current. A local flag shares subscription
 * state between the DataContext, Loaded and Unloaded handlers so the handler is attached at most
 * once.
 */
using System.ComponentModel;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every invocation of the factory runs BuildAddOnRowItem again, so each item gets its own
    /// controls and its own closure state below.
    /// </summary>
    private DataTemplate CreateAddOnRowTemplate() => CodeTemplate(() => BuildAddOnRowItem());

    private UIElement BuildAddOnRowItem()
    {
        var root = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 3, 0, 3) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var nameText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (FindTemplateResource("SkinText") is Brush skinText) nameText.Foreground = skinText;
        textPanel.Children.Add(nameText);

        var sizeRun = new Run();
        var statusRun = new Run();
        var detailsText = new TextBlock();
        detailsText.Inlines.Add(sizeRun);
        detailsText.Inlines.Add(new Run { Text = " · " });
        detailsText.Inlines.Add(statusRun);
        if (FindTemplateResource("MutedCaptionStyle") is Style mutedCaption) detailsText.Style = mutedCaption;
        // A polite live setting lets screen readers announce status changes without interrupting
        // the user.
        AutomationProperties.SetLiveSetting(detailsText, AutomationLiveSetting.Polite);
        textPanel.Children.Add(detailsText);

        root.Children.Add(textPanel);

        var removeButton = new Button { Content = "Remove" };
        Grid.SetColumn(removeButton, 1);
        // The button's Tag is set to the bound row when the DataContext changes, giving the shared
        // handler a way to reach the item from the sender.
        removeButton.Click += OnRemoveAddOnClick;
        root.Children.Add(removeButton);

        AddOnRow? row = null;
        var tracking = false;

        void OnRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (row is null) return;
            // A null or empty property name conventionally means every property changed, so both
            // values refresh in that case.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(AddOnRow.StatusText))
                statusRun.Text = row.StatusText;
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(AddOnRow.IsInstalled))
                removeButton.Visibility = VisibleIfTrue(row.IsInstalled);
        }

        void StopTracking()
        {
            // The flag stops a handler that was never added from being removed, and stops a second
            // StartTracking from adding it twice.
            if (tracking && row is INotifyPropertyChanged observed) observed.PropertyChanged -= OnRowChanged;
            tracking = false;
        }

        void StartTracking()
        {
            // Values are refreshed even when already tracking, so Loaded re-syncs anything that
            // changed while the element was unloaded.
            if (row is null) return;
            statusRun.Text = row.StatusText;
            removeButton.Visibility = VisibleIfTrue(row.IsInstalled);
            if (!tracking && row is INotifyPropertyChanged observed)
            {
                observed.PropertyChanged += OnRowChanged;
                tracking = true;
            }
        }

        root.DataContextChanged += (_, args) =>
        {
            // Detach from the previous row first so a reused element stops reacting to an item it
            // no longer shows.
            StopTracking();
            row = args.NewValue as AddOnRow;
            // A null or non-AddOnRow context leaves the earlier texts in place but untracked.
            if (row is null) return;
            nameText.Text = row.Name;
            sizeRun.Text = row.SizeText;
            removeButton.Tag = row;
            AutomationProperties.SetName(removeButton, RemoveAddOnName(row.Name));
            StartTracking();
        };
        root.Loaded += (_, _) => StartTracking();
        root.Unloaded += (_, _) => StopTracking();

        return root;
    }

    private object? FindTemplateResource(string key)
    {
        // Resources on the window's root content win over application-wide ones; a key found in
        // neither yields null.
        if (Content is FrameworkElement { Resources: { } local } && local.TryGetValue(key, out var found))
            return found;
        return Application.Current.Resources.TryGetValue(key, out var shared) ? shared : null;
    }
}
