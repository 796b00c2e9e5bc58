/*
 * Builds the user control, loading its XAML-defined layout on construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

public sealed partial class PhotoOptionsView : UserControl
{
    public PhotoOptionsView()
    {
        // Named XAML elements stay null until this call runs.
        InitializeComponent();
    }
}
