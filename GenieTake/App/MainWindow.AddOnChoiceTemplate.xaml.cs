/*
 * Builds in code the item template that shows each AddOnChoice as a checkbox with a status caption
 * below it. Every control is created inside the lambda passed to CodeTemplate and binds to
 * properties of the item. IsChosen is the only binding that writes back to the item. The nested
 * converter turns the status text into a Visibility value for the caption.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    // Item template for the add-on choices: a checkbox labelled "name · size" with a
    // muted status caption underneath that only shows while there is a status.
    private static DataTemplate CreateAddOnChoiceTemplate() => CodeTemplate(() =>
    {
        // Name and size bind OneTime, so the label keeps the values read when the item is bound
        // and does not follow later changes.
        var nameRun = new Run();
        BindingOperations.SetBinding(nameRun, Run.TextProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.Name)), Mode = BindingMode.OneTime });

        var sizeRun = new Run();
        BindingOperations.SetBinding(sizeRun, Run.TextProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.SizeText)), Mode = BindingMode.OneTime });

        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Inlines.Add(nameRun);
        label.Inlines.Add(new Run { Text = " · " });
        label.Inlines.Add(sizeRun);

        // IsChosen is TwoWay, so ticking the box sets the item's IsChosen, while CanChoose can
        // only enable or disable the box.
        var check = new CheckBox { Content = label };
        BindingOperations.SetBinding(check, ToggleButton.IsCheckedProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.IsChosen)), Mode = BindingMode.TwoWay });
        BindingOperations.SetBinding(check, Control.IsEnabledProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.CanChoose)), Mode = BindingMode.OneWay });
        // Sets the checkbox's accessible name from the item's AutomationName and updates it
        // whenever that property changes.
        BindingOperations.SetBinding(check, AutomationProperties.NameProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.AutomationName)), Mode = BindingMode.OneWay });

        var status = new TextBlock
        {
            Margin = new Thickness(32, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["MutedCaptionStyle"]
        };
        BindingOperations.SetBinding(status, TextBlock.TextProperty,
            new Binding { Path = new PropertyPath(nameof(AddOnChoice.StatusText)), Mode = BindingMode.OneWay });
        // Visibility comes from the same StatusText as the caption's text, through the converter,
        // so the text and its visibility change together.
        BindingOperations.SetBinding(status, UIElement.VisibilityProperty,
            new Binding
            {
                Path = new PropertyPath(nameof(AddOnChoice.StatusText)),
                Mode = BindingMode.OneWay,
                Converter = new VisibleIfConverter()
            });
        // Marks the caption as a polite live region for assistive technology.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        var panel = new StackPanel { Padding = new Thickness(0, 3, 0, 3) };
        panel.Children.Add(check);
        panel.Children.Add(status);
        return panel;
    });

    private sealed class VisibleIfConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a string becomes null through the as cast before it reaches
        /// VisibleIf.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
            => VisibleIf(value as string);

        /// <summary>
        /// The converter is used only in a OneWay binding, and UnsetValue tells the binding there
        /// is no value to write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => DependencyProperty.UnsetValue;
    }
}
