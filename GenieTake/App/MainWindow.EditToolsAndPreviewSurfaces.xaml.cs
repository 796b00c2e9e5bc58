/*
 * Finishes wiring controls of the main window that are built in code. Each SetUp method takes a
 * control that has already been created, gives it a Name and stores it in the matching window
 * field. It then attaches any event handlers, automation properties, tooltips, styles or bindings.
 * Bindings all go through ViewModelBinding, which reads ViewModel when it runs. The binding SetUp
 * methods therefore need ViewModel assigned first, and they will not follow a later replacement of
 * it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using GenieTake.App.ViewModels;
using System;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    // ---- Edit timeline tools --------------------------------------------------------

    private void SetUpEditLinkButton(Button button)
    {
        // The Name and the field let other window code reach this button through EditLinkButton.
        // The automation id repeats the Name, so UI automation finds the button under the same
        // string.
        button.Name = "EditLinkButton";
        EditLinkButton = button;
        button.Click += CommandLink_Clicked;
        AutomationProperties.SetAutomationId(button, "EditLinkButton");
        AutomationProperties.SetHelpText(button, "Ties the selected Segments so they move, trim, split and delete as one");
        ToolTipService.SetToolTip(button, "Link the selected Segments (Ctrl+L on the timeline)");
    }

    private void SetUpEditUnlinkButton(Button button)
    {
        button.Name = "EditUnlinkButton";
        EditUnlinkButton = button;
        button.Click += CommandUnlink_Clicked;
        AutomationProperties.SetAutomationId(button, "EditUnlinkButton");
        AutomationProperties.SetHelpText(button, "Unties the selected Links, so a sound can be slid against its pictures");
        ToolTipService.SetToolTip(button, "Unlink the selected Segments (Ctrl+Shift+L on the timeline)");
    }

    private void SetUpEditFitButton(Button button)
    {
        button.Name = "EditFitButton";
        EditFitButton = button;
        button.Click += CommandFit_Clicked;
        AutomationProperties.SetAutomationId(button, "EditFitButton");
        AutomationProperties.SetHelpText(button, "Zooms the timeline out so the whole Project fits");
        ToolTipService.SetToolTip(button, "Zoom the timeline so the whole Project fits");
    }

    /// <summary>
    /// Only the grid column is set here; the panel's children are added elsewhere.
    /// </summary>
    private void SetUpEditTools(StackPanel panel)
    {
        panel.Name = "EditTools";
        EditTools = panel;
        Grid.SetColumn(panel, 2);
    }

    private void SetUpEditTransport(Grid grid)
    {
        grid.Name = "EditTransport";
        EditTransport = grid;
        // Row 1 places the transport under whatever occupies row 0 of the parent grid.
        Grid.SetRow(grid, 1);
    }

    private void SetUpEditTimeline(EditTimelineView timeline)
    {
        timeline.Name = "EditTimeline";
        EditTimeline = timeline;
        AutomationProperties.SetAutomationId(timeline, "EditTimeline");
    }

    // ---- Centre panels --------------------------------------------------------------

    private void SetUpEditCentre(Grid grid)
    {
        grid.Name = "EditCentre";
        EditCentre = grid;
    }

    private void SetUpPhotoCentre(PhotoView view)
    {
        view.Name = "PhotoCentre";
        PhotoCentre = view;
    }

    // ---- Preview surfaces -----------------------------------------------------------

    private void SetUpPreviewSurface(Image image)
    {
        image.Name = "PreviewSurface";
        PreviewSurface = image;
        // The Raw view keeps the image out of the control and content views of the automation
        // tree. The same applies to the ghost and live-over images below.
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
    }

    private void SetUpGhostSurface(Image image)
    {
        image.Name = "GhostSurface";
        GhostSurface = image;
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
    }

    private void SetUpLiveOverSurface(Image image)
    {
        image.Name = "LiveOverSurface";
        LiveOverSurface = image;
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
    }

    private void SetUpPreviewPlaceholder(TextBlock text)
    {
        text.Name = "PreviewPlaceholder";
        PreviewPlaceholder = text;
        // The direct cast throws if the resource is missing or is not a Style.
        text.Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"];
    }

    private void SetUpGhostCaption(TextBlock text)
    {
        // The text updates one way from GhostCaption on the view model.
        text.SetBinding(TextBlock.TextProperty, ViewModelBinding(nameof(MainViewModel.GhostCaption)));
        AutomationProperties.SetAutomationId(text, "GhostCaption");
        // The Polite setting lets screen readers announce a changed caption without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
    }

    private void SetUpGhostCaptionBorder(Border border)
    {
        // Visibility follows GhostCaption through VisibleWhenSetConverter. Collapsed is the
        // fallback, so the border stays hidden when the path cannot be resolved.
        border.SetBinding(
            UIElement.VisibilityProperty,
            ViewModelBinding(nameof(MainViewModel.GhostCaption), Visibility.Collapsed, new VisibleWhenSetConverter()));
    }

    // ---- Recording level ------------------------------------------------------------

    private void SetUpRecordingAudioLevel(ProgressBar bar)
    {
        // The bar's Value is fed from MicrophoneLevel, so the level shown is kept within the bar's
        // Minimum and Maximum range.
        bar.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, ViewModelBinding(nameof(MainViewModel.MicrophoneLevel)));
        AutomationProperties.SetAutomationId(bar, "RecordingAudioLevel");
        AutomationProperties.SetName(bar, "Recorded microphone level");
    }

    private void SetUpRecordingAudioLevelBorder(Border border)
    {
        border.SetBinding(
            UIElement.VisibilityProperty,
            ViewModelBinding(nameof(MainViewModel.IsRecordingAudioLevelVisible), Visibility.Collapsed, new VisibleWhenSetConverter()));
    }

    // ---- Overlay selection box and its handles --------------------------------------

    private void SetUpSelectionBox(Border border)
    {
        border.Name = "SelectionBox";
        SelectionBox = border;
        border.BorderBrush = (Brush)Application.Current.Resources["SkinAccent"];
        // The box shares the Preview_ pointer and right-tap handlers. Presses that land on the
        // border therefore reach the same code as presses on the preview.
        border.RightTapped += PreviewSurface_RightTapped;
        border.PointerPressed += Preview_PointerPressed;
        border.PointerMoved += Preview_PointerMoved;
        border.PointerReleased += Preview_PointerReleased;
        border.PointerCaptureLost += Preview_CaptureLost;
        // The tooltip shows SelectedOverlayPosition and refreshes whenever the view model raises a
        // change for it.
        border.SetBinding(ToolTipService.ToolTipProperty, ViewModelBinding(nameof(MainViewModel.SelectedOverlayPosition)));
    }

    private void SetUpHandleTopLeft(Border border)
    {
        border.Name = "HandleTopLeft";
        HandleTopLeft = border;
        border.Style = (Style)Application.Current.Resources["HandleStyle"];
        // Handles use their own Handle_ pointer handlers, separate from the box, but share the
        // preview's right-tap handler.
        border.PointerPressed += Handle_PointerPressed;
        border.PointerMoved += Handle_PointerMoved;
        border.PointerReleased += Handle_PointerReleased;
        border.PointerCaptureLost += Handle_CaptureLost;
        border.RightTapped += PreviewSurface_RightTapped;
    }

    // ---- Binding helpers ------------------------------------------------------------

    private Binding ViewModelBinding(string path, object? fallbackValue = null, IValueConverter? converter = null)
    {
        // OneWay sends view-model changes to the control and never writes control changes back.
        var binding = new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay
        };
        // A null argument leaves FallbackValue at its default, so null cannot be chosen as an
        // explicit fallback. For example, ViewModelBinding("GhostCaption") sets neither a fallback
        // nor a converter.
        if (fallbackValue is not null)
        {
            binding.FallbackValue = fallbackValue;
        }
        if (converter is not null)
        {
            binding.Converter = converter;
        }
        return binding;
    }
}
