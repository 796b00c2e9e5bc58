/*
 * Builds the main window and keeps its visuals in step with the view model. The constructor loads
 * the XAML, applies layout styles, and subscribes to view model, close, backdrop and activation
 * events. It then shows any skipped startup step in the status text. After that,
 * OnViewModelPropertyChanged routes each changed property to the refresh it needs: presentation,
 * window region, dock appearance, or a full particle rebuild.
 */
using GenieTake.App.Services.Stripping;
using System.Collections.Concurrent;
using System.ComponentModel;
using SkiaSharp;
using GenieTake.App.Services;
using GenieTake.App.Services.UpdateCheck;
using GenieTake.App.ViewModels;
using GenieTake.App.Views;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // This runs after InitializeComponent because it touches RootGrid and Backdrop, which only
        // exist once the XAML has loaded.
        ApplyLayoutParts();

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        RootGrid.DataContext = ViewModel;
        Closed += OnClosed;
        // The window region follows the backdrop, so it is recomputed when the backdrop first
        // loads and on every size change.
        Backdrop.Loaded += (_, _) => UpdateWindowRegion();
        Backdrop.SizeChanged += (_, _) => UpdateWindowRegion();
        Activated += (_, _) => ApplyWindowBackdrop();
        WindowTraits.ApplyChrome(this);

        ApplyStartupDiagnostics();

        FilesButton.AllowDrop = false;
    }

    // ---- Startup diagnostics ---------------------------------------------

    private void ApplyStartupDiagnostics()
    {
        // A reported skip clears the busy state, so the status shows "Couldn't" plus the action,
        // with the reason as detail.
        if (ViewModel.TryConsumeStartupSkip(out var what, out var reason))
        {
            ViewModel.IsBusy = false;
            ViewModel.StatusText = $"Couldn't {what}";
            ViewModel.StatusDetail = reason;
        }
    }

    private void OnClosed(object sender, WindowEventArgs args) => _updateTimer.Dispose();

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ViewModel.ProcessingState) or nameof(ViewModel.IsBusy))
        {
            ApplyProcessingPresentation();
            UpdateWindowRegion();
        }
        else if (e.PropertyName is nameof(ViewModel.AppIconSource) or nameof(ViewModel.AppName))
        {
            ApplyDockAppearance();
        }
        else if (e.PropertyName == nameof(ViewModel.DockAppearance))
        {
            // Both DockPanel and _blobs are emptied before BuildParticles, so the rebuild starts
            // from an empty panel and list.
            ApplyProcessingPresentation();
            ApplyDockAppearance();
            DockPanel.Children.Clear();
            _blobs.Clear();
            BuildParticles();
        }
        else if (e.PropertyName == nameof(ViewModel.BlobCount))
        {
            ApplyProcessingPresentation();
            DockPanel.Children.Clear();
            _blobs.Clear();
            BuildParticles();
        }
    }
}
