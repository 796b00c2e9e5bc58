/*
 * Sets up the photo pane's controls. Each Init method takes one element and often stores it in a
 * property of the same name. It then applies skin brushes from the application resources, sets
 * automation ids and names, and wires pointer events. The crop layer and overview canvas send
 * their pointer input to the OnCrop and OnOverview handlers. The AI status elements bind one way
 * to paths under Photo on this control through BindOneWay. Each brush lookup casts a resource
 * straight to Brush, so the Skin keys must be present when these methods run.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using Windows.UI;

namespace GenieTake.App;

/// <summary>
/// View code for the photo pane: the scrollable picture with its crop layer,
/// the overview navigator and the AI background removal status (busy ring,
/// status text, model download bar and error text).
/// </summary>
public sealed partial class PhotoView : UserControl
{
    /// <summary>
    /// The same text is the accessible name of both the overview image and the overview canvas, and
    /// it is also the tooltip content, so spoken and hover hints match.
    /// </summary>
    private const string OverviewHint = "Overview: click or drag to move around the picture";

    // The crop layer on top of the picture takes all pointer input for cropping.
    private void InitCropLayer(Canvas cropLayer)
    {
        CropLayer = cropLayer;
        cropLayer.PointerPressed += OnCropPressed;
        cropLayer.PointerMoved += OnCropMoved;
        cropLayer.PointerReleased += OnCropReleased;
        cropLayer.PointerCaptureLost += OnCropCaptureLost;
        // PointerCanceled goes to the capture-lost handler, so a cancelled crop drag ends the same
        // way as one whose capture was lost.
        cropLayer.PointerCanceled += OnCropCaptureLost;
        cropLayer.PointerWheelChanged += OnCropWheel;
        cropLayer.DoubleTapped += OnCropDoubleTapped;
    }

    private void InitPictureHost(Grid pictureHost)
    {
        PictureHost = pictureHost;
    }

    private void InitViewer(ScrollViewer viewer)
    {
        Viewer = viewer;
        // The ScrollViewer's own zoom is turned off, while scrolling stays automatic on both axes
        // and bars appear only when the content overflows the viewport.
        ScrollViewer.SetZoomMode(viewer, ZoomMode.Disabled);
        ScrollViewer.SetHorizontalScrollMode(viewer, ScrollMode.Auto);
        ScrollViewer.SetVerticalScrollMode(viewer, ScrollMode.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(viewer, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(viewer, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(viewer, "PhotoViewer");
    }

    private void InitEmptyText(TextBlock emptyText)
    {
        EmptyText = emptyText;
        BindOneWay(emptyText, TextBlock.TextProperty, "Photo.EmptyText");
        emptyText.Foreground = (Brush)Application.Current.Resources["SkinMuted"];
        // This binding is built inline rather than through BindOneWay because it needs a
        // converter. The Visible fallback keeps the empty-state text showing whenever
        // Photo.HasPicture cannot be resolved.
        emptyText.SetBinding(UIElement.VisibilityProperty, new Binding { Source = this, Path = new PropertyPath("Photo.HasPicture"), Mode = BindingMode.OneWay, Converter = new HiddenWhenTrue(), FallbackValue = Visibility.Visible });
        AutomationProperties.SetAutomationId(emptyText, "PhotoEmptyText");
    }

    private void InitOverviewImage(Image overviewImage)
    {
        OverviewImage = overviewImage;
        AutomationProperties.SetAutomationId(overviewImage, "PhotoOverview");
        AutomationProperties.SetName(overviewImage, OverviewHint);

        var overviewTip = new ToolTip
        {
            Name = "OverviewTip",
            Content = OverviewHint,
        };
        OverviewTip = overviewTip;
        ToolTipService.SetToolTip(overviewImage, overviewTip);
    }

    private void InitOverviewOutline(Border overviewOutline)
    {
        OverviewOutline = overviewOutline;
        overviewOutline.BorderBrush = (Brush)Application.Current.Resources["SkinAccent"];
    }

    // The overview canvas lets the user click or drag to move around the picture.
    private void InitOverviewCanvas(Canvas overviewCanvas)
    {
        OverviewCanvas = overviewCanvas;
        // The canvas gets the same name as the overview image but no automation id of its own.
        AutomationProperties.SetName(overviewCanvas, OverviewHint);
        overviewCanvas.PointerPressed += OnOverviewPressed;
        overviewCanvas.PointerMoved += OnOverviewMoved;
        overviewCanvas.PointerReleased += OnOverviewReleased;
        overviewCanvas.PointerCaptureLost += OnOverviewCaptureLost;
        overviewCanvas.PointerCanceled += OnOverviewCaptureLost;
    }

    private void InitOverview(Border overview)
    {
        Overview = overview;
        overview.Background = (Brush)Application.Current.Resources["SkinSurface"];
        overview.BorderBrush = (Brush)Application.Current.Resources["SkinBorder"];
        // The wheel handler sits on the whole overview border rather than the canvas, so wheel
        // input over the border's edge is handled too.
        overview.PointerWheelChanged += OnOverviewWheel;
    }

    private void InitAiBusyRing(ProgressRing aiBusyRing)
    {
        // The ring and the busy panel both read Photo.IsAiBusy, so they show and hide together;
        // the fallback keeps the ring inactive when the path does not resolve.
        BindOneWay(aiBusyRing, ProgressRing.IsActiveProperty, "Photo.IsAiBusy", "False");
    }

    private void InitAiStatusText(TextBlock aiStatusText)
    {
        BindOneWay(aiStatusText, TextBlock.TextProperty, "Photo.AiStatus");
        aiStatusText.Foreground = (Brush)Application.Current.Resources["SkinText"];
        AutomationProperties.SetAutomationId(aiStatusText, "PhotoAiStatus");
        // A polite live setting lets screen readers announce status changes once they are idle.
        AutomationProperties.SetLiveSetting(aiStatusText, AutomationLiveSetting.Polite);
    }

    private void InitDownloadBar(ProgressBar downloadBar)
    {
        DownloadBar = downloadBar;
        AutomationProperties.SetAutomationId(downloadBar, "PhotoAiDownload");
        AutomationProperties.SetName(downloadBar, "Model download");
    }

    private void InitAiBusyPanel(Border aiBusyPanel)
    {
        aiBusyPanel.Background = (Brush)Application.Current.Resources["SkinSurface"];
        aiBusyPanel.BorderBrush = (Brush)Application.Current.Resources["SkinBorder"];
        BindOneWay(aiBusyPanel, UIElement.VisibilityProperty, "Photo.IsAiBusy", "Collapsed");
    }

    private void InitAiErrorText(TextBlock aiErrorText)
    {
        BindOneWay(aiErrorText, TextBlock.TextProperty, "Photo.AiError");
        aiErrorText.Foreground = (Brush)Application.Current.Resources["SkinText"];
        AutomationProperties.SetAutomationId(aiErrorText, "PhotoAiError");
        // An assertive live setting interrupts current speech, so errors are heard before routine
        // status text.
        AutomationProperties.SetLiveSetting(aiErrorText, AutomationLiveSetting.Assertive);
    }

    /// <summary>
    /// The binding's source is this control, so every path starts at its Photo property and follows
    /// changes one way from source to target only.
    /// </summary>
    private void BindOneWay(DependencyObject target, DependencyProperty property, string path, object fallbackValue = null)
    {
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
        };
        // Passing null leaves FallbackValue unset, so the target keeps its default behaviour when
        // the path fails, as with the status and error texts.
        if (fallbackValue != null)
        {
            binding.FallbackValue = fallbackValue;
        }
        BindingOperations.SetBinding(target, property, binding);
    }
}
