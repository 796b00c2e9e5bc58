using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GenieTake.App.Services;
using GenieTake.App.ViewModels;
using GenieTake.Geniereceiver;
using GenieTake.UiCommon;
using Windows.Graphics;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Appearance is configured before the shell is assigned, and the shell then becomes the
    /// window's whole Content.
    /// </summary>
    public MainWindow()
    {
        ConfigureWindowAppearance();
        // Track the window's real render size so the geniereceiver embeds its stage at the exact
        // painted pixel size (99% width, height able to exceed the window).
        Content = new MainShellRebuild { ViewportSizeChanged = s => OuterAndroidEmbedSizes.UpdateReceiverStageFromWindow(s.Width, s.Height) };
    }
}
