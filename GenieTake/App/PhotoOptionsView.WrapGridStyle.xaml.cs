/*
 * Builds a style that lays out a VariableSizedWrapGrid's items left to right in fixed 32 by 32
 * cells, wrapping to a new row when one fills.
 */
using GenieTake.Core.Photo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>
    /// Each call builds a new Style object, so callers do not share one instance.
    /// </summary>
    private static Style CreateWrapGridStyle()
    {
        var style = new Style { TargetType = typeof(VariableSizedWrapGrid) };
        style.Setters.Add(new Setter { Property = VariableSizedWrapGrid.OrientationProperty, Value = Orientation.Horizontal });
        // The d suffix keeps these values doubles, matching the double-typed width and height
        // properties.
        style.Setters.Add(new Setter { Property = VariableSizedWrapGrid.ItemWidthProperty, Value = 32d });
        style.Setters.Add(new Setter { Property = VariableSizedWrapGrid.ItemHeightProperty, Value = 32d });
        return style;
    }
}
