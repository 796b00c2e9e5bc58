/*
 * Builds the photo options tab's three cards in code: colour adjustments, resize, and save format.
 * Each builder creates its controls, stores them in fields, wires their change events to the
 * class's handlers, and labels them for automation through Describe. Only the adjustments card's
 * controls are bound to Photo.HasPicture, so the resize and format controls stay enabled with no
 * picture open. The headers and caption get a style here but no text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Windows.Storage;
using GenieTake;

namespace GenieTake.App;

/// <summary>
/// 「写真オプション」タブ。
///
/// 開いた写真に、明るさ / コントラスト / 彩度 / シャープネス と
/// 白黒化・リサイズを足し、保存形式と品質を選ぶ。
///
/// 「色の調整」は、写真がない間は動かないように Enabled を落とす
/// (Photo.HasPicture)。
/// </summary>
public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>
    /// Each of these fields stays null until the Build method that creates it has run.
    /// </summary>
    private Slider BrightnessSlider;
    private Slider ContrastSlider;
    private Slider SaturationSlider;
    private Slider SharpenSlider;
    private ToggleSwitch GrayscaleSwitch;
    private RadioButtons ScaleBy;
    private NumberBox ScaleValue;
    private ComboBox FormatPicker;
    private Slider QualitySlider;

    /// <summary>
    /// Looks the key up in the application-wide resources; the cast fails if the stored value is
    /// not a Style.
    /// </summary>
    private static Style FindStyle(string key) => (Style)Application.Current.Resources[key];

    /// <summary>写真があるときだけ操作できるようにする。</summary>
    private void BindToHasPicture(Control control)
    {
        // The source is this view, and the path goes through its Photo property. OneWay means the
        // control never writes back. FallbackValue false keeps the control disabled when the path
        // cannot be resolved, for example while Photo is null.
        control.SetBinding(Control.IsEnabledProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath("Photo.HasPicture"),
            Mode = BindingMode.OneWay,
            FallbackValue = false,
        });
    }

    /// <summary>
    /// The automation ID is always set. A null name or tooltip leaves that property untouched. For
    /// example, ScaleValue passes null for both, so it gets only its ID.
    /// </summary>
    private static void Describe(FrameworkElement element, string automationId, string name, string toolTip)
    {
        AutomationProperties.SetAutomationId(element, automationId);
        if (name != null)
        {
            AutomationProperties.SetName(element, name);
        }
        if (toolTip != null)
        {
            ToolTipService.SetToolTip(element, toolTip);
        }
    }

    /// <summary>「色の調整」のカード。</summary>
    private Border BuildAdjustmentsCard()
    {
        var header = new TextBlock { Style = FindStyle("SectionHeaderStyle") };

        BrightnessSlider = new Slider();
        // Each slider's handler runs for any Value change, including ones made from code.
        BrightnessSlider.ValueChanged += OnBrightnessChanged;
        BindToHasPicture(BrightnessSlider);
        Describe(BrightnessSlider, "PhotoBrightness", "Brightness", "Lighter or darker. 0 leaves the picture as it is.");

        ContrastSlider = new Slider();
        ContrastSlider.ValueChanged += OnContrastChanged;
        BindToHasPicture(ContrastSlider);
        Describe(ContrastSlider, "PhotoContrast", "Contrast", "More or less difference between light and dark. 0 leaves the picture as it is.");

        SaturationSlider = new Slider();
        SaturationSlider.ValueChanged += OnSaturationChanged;
        BindToHasPicture(SaturationSlider);
        Describe(SaturationSlider, "PhotoSaturation", "Saturation", "Stronger or paler colours. -100 is black and white.");

        SharpenSlider = new Slider();
        SharpenSlider.ValueChanged += OnSharpenChanged;
        BindToHasPicture(SharpenSlider);
        Describe(SharpenSlider, "PhotoSharpen", "Sharpen", "Crisper edges. 0 leaves the picture as it is.");

        GrayscaleSwitch = new ToggleSwitch();
        GrayscaleSwitch.Toggled += OnGrayscaleToggled;
        BindToHasPicture(GrayscaleSwitch);
        Describe(GrayscaleSwitch, "PhotoGrayscale", "Grayscale", "Show the picture in shades of grey");

        // Like the sliders, the reset button is disabled until a picture is open, because it goes
        // through the same binding.
        var resetButton = new Button();
        resetButton.Click += OnResetAdjustmentsClick;
        BindToHasPicture(resetButton);
        Describe(resetButton, "PhotoResetAdjustments", "Reset adjustments", "Put every adjustment back to 0");

        // The StackPanel shows its children top to bottom in the order they are listed.
        return new Border
        {
            Style = FindStyle("CardStyle"),
            Child = new StackPanel
            {
                Children =
                {
                    header,
                    BrightnessSlider,
                    ContrastSlider,
                    SaturationSlider,
                    SharpenSlider,
                    GrayscaleSwitch,
                    resetButton,
                },
            },
        };
    }

    /// <summary>リサイズのカード。</summary>
    private Border BuildResizeCard()
    {
        var header = new TextBlock { Style = FindStyle("SectionHeaderStyle") };

        // No HasPicture binding is set on the resize controls, so they can be changed before a
        // picture is loaded.
        ScaleBy = new RadioButtons();
        ScaleBy.SelectionChanged += OnScaleByChanged;
        Describe(ScaleBy, "PhotoScaleBy", "Scale by", null);

        ScaleValue = new NumberBox();
        ScaleValue.ValueChanged += OnScaleValueChanged;
        // Passing null for both leaves the box with only an automation ID and no accessible name
        // or tooltip.
        Describe(ScaleValue, "PhotoScaleValue", null, null);

        var caption = new TextBlock { Style = FindStyle("MutedCaptionStyle") };

        return new Border
        {
            Style = FindStyle("CardStyle"),
            Child = new StackPanel
            {
                Children =
                {
                    header,
                    ScaleBy,
                    ScaleValue,
                    caption,
                },
            },
        };
    }

    /// <summary>保存形式のカード。</summary>
    private Border BuildFormatCard()
    {
        var header = new TextBlock { Style = FindStyle("SectionHeaderStyle") };

        FormatPicker = new ComboBox();
        FormatPicker.SelectionChanged += OnFormatChanged;
        Describe(FormatPicker, "PhotoFormatPicker", "Format", null);

        // QualitySlider is not bound to HasPicture either, so it stays enabled without a picture.
        QualitySlider = new Slider();
        QualitySlider.ValueChanged += OnQualityChanged;
        Describe(QualitySlider, "PhotoQualitySlider", "Quality", null);

        return new Border
        {
            Style = FindStyle("CardStyle"),
            Child = new StackPanel
            {
                Children =
                {
                    header,
                    FormatPicker,
                    QualitySlider,
                },
            },
        };
    }
}
