/*
 * Sets the window title and adds styles, keyed by type, to RootGrid. Buttons and combo boxes
 * inside it pick these up when they set no style of their own. Each style builds on the app's
 * default, so only the listed properties change. The backdrop is hidden from assistive technology.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

public sealed partial class MainWindow
{
    private void ApplyLayoutParts()
    {
        Title = "GenieTake";

        RootGrid.Resources[typeof(Button)] = CreateButtonStyle();
        RootGrid.Resources[typeof(ComboBox)] = CreateComboBoxStyle();

        // The animated backdrop and its blobs are decoration only.
        AutomationProperties.SetAccessibilityView(Backdrop, AccessibilityView.Raw);
    }

    /// <summary>
    /// A corner radius of 17 on a minimum height of 34 is half the height, so a button at minimum
    /// height gets fully rounded ends.
    /// </summary>
    private static Style CreateButtonStyle()
    {
        var style = new Style(typeof(Button))
        {
            BasedOn = (Style)Application.Current.Resources["DefaultButtonStyle"],
        };
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(17)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34d));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 6, 16, 6)));
        return style;
    }

    private static Style CreateComboBoxStyle()
    {
        var style = new Style(typeof(ComboBox))
        {
            BasedOn = (Style)Application.Current.Resources["DefaultComboBoxStyle"],
        };
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        return style;
    }
}
