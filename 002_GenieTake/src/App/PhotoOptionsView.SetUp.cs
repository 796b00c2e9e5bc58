using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

/// <summary>Runs the side panel's set-up helpers over the elements its XAML builds.</summary>
public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>
    /// The panel's own button, combo box and swatch-grid looks, then each element's bindings,
    /// handlers and automation; run once, right after InitializeComponent.
    /// </summary>
    private void SetUpParts()
    {
        Resources[typeof(Button)] = CreatePillButtonStyle();
        Resources[typeof(ComboBox)] = CreateRoundedComboBoxStyle();
        Resources[typeof(VariableSizedWrapGrid)] = CreateWrapGridStyle();
        ApplyScrollViewer(OptionsScroller);
        ApplySectionHeader(SaveHeader);
        ApplySaveButton(SaveButton);
        ApplyCopyButton(CopyButton);
        ApplyDragOutBorder(DragOutBorder);
        ApplyRawButton(DragOutGrip);
        ApplyStatusText(StatusText);
        FormatPanel.Children.Add(CreateJpegNote());
        FormatPanel.Children.Add(CreateEstimatedSize());
        SetUpAnnotationCard(AnnotationCard);
        SetUpAnnotationHeader(AnnotationHeader);
        SetUpBlurToggle(BlurToggle);
        SetUpNumberToggle(NumberToggle);
        SetUpCalloutToggle(CalloutToggle);
        ApplyRemoveBackgroundButton(RemoveBackgroundButton);
        SetUpBrushToggle(BrushToggle);
        SetUpBrushSizeSlider(BrushSizeSlider);
        SetUpBrushPanel(BrushPanel);
        SetUpApplyAreaButton(ApplyAreaButton);
        SetUpClearAreaButton(ClearAreaButton);
    }
}
