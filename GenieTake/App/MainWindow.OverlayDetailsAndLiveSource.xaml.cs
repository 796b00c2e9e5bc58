/*
 * Builds the overlay details panel and the live source picker of the main window in code. Each
 * Configure method takes a control that already exists and binds its properties to paths under
 * ViewModel, using the window as the binding source. The methods also apply styles from the
 * application resources, hook click or selection handlers, and set accessibility names and
 * automation ids. Two of the methods also store the control in a window field and give it a Name.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The source is the window itself, so each path starts at a window member. For example,
    /// "ViewModel.EditX" reads EditX from the window's ViewModel, and in TwoWay mode edits are
    /// written back to it.
    /// </summary>
    private Binding ViewModelBinding(string path, BindingMode mode)
        => new Binding { Source = this, Path = new PropertyPath(path), Mode = mode };

    /// <summary>
    /// The resource is looked up once, at call time, and set as a plain value rather than a
    /// binding.
    /// </summary>
    private static void ApplyStaticResource(FrameworkElement element, DependencyProperty property, string key)
        => element.SetValue(property, Application.Current.Resources[key]);

    private void ConfigureOpacitySlider(Slider slider)
    {
        // TwoWay, so moving the slider writes EditOpacity back to the view model.
        slider.SetBinding(RangeBase.ValueProperty, ViewModelBinding("ViewModel.EditOpacity", BindingMode.TwoWay));
        AutomationProperties.SetName(slider, "Opacity in percent");
    }

    private void ConfigureXBox(NumberBox box)
    {
        box.SetBinding(NumberBox.ValueProperty, ViewModelBinding("ViewModel.EditX", BindingMode.TwoWay));
        AutomationProperties.SetName(box, "X position in pixels");
    }

    private void ConfigureYBox(NumberBox box)
    {
        // Column 1 puts Y beside X in column 0. Width and Height take row 1 below them, which
        // forms a two-by-two grid.
        Grid.SetColumn(box, 1);
        box.SetBinding(NumberBox.ValueProperty, ViewModelBinding("ViewModel.EditY", BindingMode.TwoWay));
        AutomationProperties.SetName(box, "Y position in pixels");
    }

    private void ConfigureWidthBox(NumberBox box)
    {
        Grid.SetRow(box, 1);
        box.SetBinding(NumberBox.ValueProperty, ViewModelBinding("ViewModel.EditWidth", BindingMode.TwoWay));
        AutomationProperties.SetName(box, "Width in pixels");
    }

    private void ConfigureHeightBox(NumberBox box)
    {
        Grid.SetRow(box, 1);
        Grid.SetColumn(box, 1);
        box.SetBinding(NumberBox.ValueProperty, ViewModelBinding("ViewModel.EditHeight", BindingMode.TwoWay));
        AutomationProperties.SetName(box, "Height in pixels");
    }

    private void ConfigureOverlayHint(TextBlock textBlock)
    {
        ApplyStaticResource(textBlock, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        ApplyStaticResource(textBlock, TextBlock.ForegroundProperty, "SkinMuted");
    }

    private void ConfigureDeleteOverlayButton(Button button)
    {
        button.Click += DeleteOverlayButton_Click;
        AutomationProperties.SetAutomationId(button, "DeleteOverlayButton");
        AutomationProperties.SetName(button, "Delete the selected Overlay");
    }

    private void ConfigureOverlayDetails(StackPanel panel)
    {
        // The VisibleWhenSet converter maps HasSelectedOverlay to the panel's Visibility.
        var binding = ViewModelBinding("ViewModel.HasSelectedOverlay", BindingMode.OneWay);
        binding.Converter = VisibleWhenSet;
        panel.SetBinding(UIElement.VisibilityProperty, binding);
    }

    private void ConfigureOverlaysPanel(Grid grid)
    {
        // Stores the grid in the OverlaysPanel field so other code can reach it by that member.
        grid.Name = "OverlaysPanel";
        OverlaysPanel = grid;
    }

    private void ConfigureLiveSourcePicker(ComboBox picker)
    {
        picker.Name = "LiveSourcePicker";
        LiveSourcePicker = picker;
        // OneTime means LiveSources is read only once. The selection is bound OneWay, so the view
        // model drives the picker, while the user's choices reach the view model only through
        // LiveSourcePicker_SelectionChanged.
        picker.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ViewModel.LiveSources", BindingMode.OneTime));
        picker.SetBinding(Selector.SelectedItemProperty, ViewModelBinding("ViewModel.SelectedLiveSource", BindingMode.OneWay));
        picker.SelectionChanged += LiveSourcePicker_SelectionChanged;
        // The picker is enabled or disabled as CanChangeLiveSource changes.
        picker.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel.CanChangeLiveSource", BindingMode.OneWay));
        AutomationProperties.SetAutomationId(picker, "LiveSourcePicker");
        AutomationProperties.SetName(picker, "Live Source camera");
    }

    private void ConfigureLiveSourceCaption(TextBlock textBlock)
    {
        textBlock.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.LiveSourceCaption", BindingMode.OneWay));
        ApplyStaticResource(textBlock, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        // A second binding on the same path drives Visibility. FallbackValue keeps the caption
        // collapsed when the path cannot be resolved.
        var visibility = ViewModelBinding("ViewModel.LiveSourceCaption", BindingMode.OneWay);
        visibility.Converter = VisibleWhenSet;
        visibility.FallbackValue = Visibility.Collapsed;
        textBlock.SetBinding(UIElement.VisibilityProperty, visibility);
    }

    private void ConfigureLiveSourceSharingCaption(TextBlock textBlock)
    {
        textBlock.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.LiveSourceSharingCaption", BindingMode.OneWay));
        ApplyStaticResource(textBlock, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        // Same text and visibility pattern as the live source caption, plus an automation id.
        var visibility = ViewModelBinding("ViewModel.LiveSourceSharingCaption", BindingMode.OneWay);
        visibility.Converter = VisibleWhenSet;
        visibility.FallbackValue = Visibility.Collapsed;
        textBlock.SetBinding(UIElement.VisibilityProperty, visibility);
        AutomationProperties.SetAutomationId(textBlock, "LiveSourceSharingCaption");
    }

    private void ConfigureLiveSourceHint(TextBlock textBlock)
    {
        ApplyStaticResource(textBlock, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
        ApplyStaticResource(textBlock, TextBlock.ForegroundProperty, "SkinMuted");
    }

    private void ConfigureLiveSourceButton(Button button)
    {
        // Only the click handler is wired here; no style or accessibility name is set.
        button.Click += LiveSourceButton_Click;
    }
}
