using Microsoft.UI.Xaml.Controls;

namespace GenieTake.App;

/// <summary>Runs the side panel's set-up helpers over the elements its XAML builds.</summary>
public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>The panel's own button, combo box and swatch-grid looks; run right after InitializeComponent.</summary>
    private void SetUpLooks()
    {
        Resources[typeof(Button)] = CreatePillButtonStyle();
        Resources[typeof(ComboBox)] = CreateRoundedComboBoxStyle();
        Resources[typeof(VariableSizedWrapGrid)] = CreateWrapGridStyle();
    }

    /// <summary>
    /// Each element's bindings, handlers and automation. Their bindings read through
    /// <see cref="Photo"/>, which tells no one when it is set, so this runs once Attach has set it.
    /// </summary>
    private void SetUpParts()
    {
        ApplyScrollViewer(OptionsScroller);
        ApplySectionHeader(SaveHeader);
        ApplySaveButton(SaveButton);
        ApplyCopyButton(CopyButton);
        ApplyDragOutBorder(DragOutBorder);
        ApplyDragOutGrip(DragOutGrip);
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
