using System.Collections.Concurrent;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using DataTemplate = Microsoft.UI.Xaml.DataTemplate;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    private static Style StyleResource(string key) => (Style)Application.Current.Resources[key];

    private static Brush BrushResource(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Every binding uses the window itself as its source, so paths such as "ViewModel.AddOns.Rows"
    /// resolve from this window's properties. A fallback is applied only when one is given, and it
    /// is shown whenever the path cannot be resolved.
    /// </summary>
    private void Bind(DependencyObject target, DependencyProperty property, string path, BindingMode mode, object? fallback)
    {
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = mode,
        };
        if (fallback is not null)
        {
            binding.FallbackValue = fallback;
        }
        BindingOperations.SetBinding(target, property, binding);
    }

    /// <summary>
    /// The order of these calls is the top-to-bottom order of the settings footer.
    /// </summary>
    private void BuildSettingsFooter(StackPanel settingsStack)
    {
        settingsStack.Children.Add(BuildAddOnsCard());
        settingsStack.Children.Add(BuildAboutCard());
        settingsStack.Children.Add(BuildRestartToUpdateButton());
        settingsStack.Children.Add(BuildQuitButton());
    }

    private Border BuildAddOnsCard()
    {
        var header = new TextBlock { Style = StyleResource("SectionHeaderStyle") };
        var caption = new TextBlock { Style = StyleResource("MutedCaptionStyle") };

        var addOnList = new ItemsControl();
        Bind(addOnList, ItemsControl.ItemsSourceProperty, "ViewModel.AddOns.Rows", BindingMode.OneWay);
        AutomationProperties.SetAutomationId(addOnList, "AddOnList");
        AutomationProperties.SetName(addOnList, "Add-ons");

        var message = new TextBlock();
        Bind(message, TextBlock.TextProperty, "ViewModel.AddOns.Message", BindingMode.OneWay);
        message.Foreground = BrushResource("SystemFillColorCautionBrush");
        // The Collapsed fallback keeps the warning hidden while the message path cannot be
        // resolved.
        message.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.AddOns.Message"));
        AutomationProperties.SetAutomationId(message, "AddOnMessage");
        // Assertive makes screen readers announce a changed warning at once. The update notice and
        // the chooser total use Polite, which waits for the reader to finish.
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Assertive);

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(caption);
        content.Children.Add(addOnList);
        content.Children.Add(message);

        return new Border { Style = StyleResource("CardStyle"), Child = content };
    }

    private Border BuildAboutCard()
    {
        var header = new TextBlock { Style = StyleResource("SectionHeaderStyle") };

        var versionRun = new Run();
        // OneTime reads the version once, when the binding is set. Later changes to AppVersion are
        // not shown.
        Bind(versionRun, Run.TextProperty, "ViewModel.AppVersion", BindingMode.OneTime);

        var versionText = new TextBlock { Foreground = BrushResource("SkinText") };
        versionText.Inlines.Add(versionRun);
        AutomationProperties.SetAutomationId(versionText, "AppVersionText");

        var updateNotice = new TextBlock();
        Bind(updateNotice, TextBlock.TextProperty, "ViewModel.UpdateNotice", BindingMode.OneWay);
        updateNotice.Foreground = BrushResource("SkinText");
        updateNotice.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.UpdateNotice"));
        AutomationProperties.SetAutomationId(updateNotice, "UpdateNoticeText");
        AutomationProperties.SetLiveSetting(updateNotice, AutomationLiveSetting.Polite);

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(versionText);
        content.Children.Add(updateNotice);

        return new Border { Style = StyleResource("CardStyle"), Child = content };
    }

    private Button BuildRestartToUpdateButton()
    {
        var restartButton = new Button();
        restartButton.Click += RestartToUpdateButton_Click;
        AutomationProperties.SetAutomationId(restartButton, "RestartToUpdateButton");
        AutomationProperties.SetName(restartButton, "Restart now to install the update");
        Bind(restartButton, UIElement.VisibilityProperty, "ViewModel.IsUpdateReady", BindingMode.OneWay, Visibility.Collapsed);
        return restartButton;
    }

    private Button BuildQuitButton()
    {
        // This assigns the QuitButton member rather than a local, so the button stays reachable
        // after the footer is built.
        QuitButton = new Button();
        QuitButton.Click += QuitButton_Click;
        AutomationProperties.SetAutomationId(QuitButton, "QuitButton");
        return QuitButton;
    }

    private void BuildPanels(Grid root)
    {
        SettingsPanel = new Grid();
        // The settings panel is added before the main surface, so where they share a cell the main
        // surface draws on top.
        root.Children.Add(SettingsPanel);
        root.Children.Add(BuildMainSurface());
    }

    private Border BuildMainSurface()
    {
        var title = new TextBlock
        {
            Foreground = BrushResource("SkinText"),
            Style = StyleResource("SubtitleTextBlockStyle"),
        };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

        var intro = new TextBlock { Foreground = BrushResource("SkinText") };

        ChooserList = new ItemsControl();
        Bind(ChooserList, ItemsControl.ItemsSourceProperty, "Chooser.Choices", BindingMode.OneWay);
        // The false fallback keeps the chooser disabled until Chooser.CanChange resolves.
        Bind(ChooserList, Control.IsEnabledProperty, "Chooser.CanChange", BindingMode.OneWay, false);
        AutomationProperties.SetAutomationId(ChooserList, "AddOnChooserList");
        // This shares the name "Add-ons" with the settings list, so the two lists are told apart
        // only by their automation IDs.
        AutomationProperties.SetName(ChooserList, "Add-ons");

        var total = new TextBlock();
        Bind(total, TextBlock.TextProperty, "Chooser.TotalText", BindingMode.OneWay);
        total.Foreground = BrushResource("SkinText");
        AutomationProperties.SetAutomationId(total, "AddOnChooserTotal");
        AutomationProperties.SetLiveSetting(total, AutomationLiveSetting.Polite);

        var content = new StackPanel();
        content.Children.Add(title);
        content.Children.Add(intro);
        content.Children.Add(ChooserList);
        content.Children.Add(total);

        MainPanel = new Grid();
        MainPanel.Children.Add(content);

        var surface = new Border { Style = StyleResource("SurfaceStyle"), Child = MainPanel };
        // The root grid needs at least two rows and three columns. Out-of-range indexes are
        // clamped to the last row or column.
        Grid.SetRow(surface, 1);
        Grid.SetColumn(surface, 2);
        return surface;
    }
}
