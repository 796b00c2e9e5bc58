/*
 * Wires up the main window's screen-ink settings controls in code. Each SetUp method stores its
 * control in a field and applies a style. Most of them also bind a control property to a
 * "ViewModel.…" path on this window and give it UI Automation ids. Captions bind OneWay,
 * user-editable values bind TwoWay, and colour lists bind OneTime. BindToWindow sets the binding
 * source to the window itself. ApplyStyle only changes an element when its key resolves to a Style
 * in application resources.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Each field stays null until its SetUp method runs and receives the control, so code that
	/// reads these fields must allow for null.
	/// </summary>
	private TextBlock? _fadeHotkeyText;
	private TextBlock? _wheelHotkeyText;
	private TextBlock? _captureTextHotkeyText;
	private Border? _penCard;
	private ComboBox? _penColorPicker;
	private Slider? _penWidthSlider;
	private ToggleSwitch? _fadeToggle;
	private TextBlock? _fadeHotkeyCombo;
	private Slider? _fadeSecondsSlider;
	private Slider? _textSizeSlider;
	private Slider? _whiteboardPercentSlider;
	private ComboBox? _waveColorPicker;
	private Border? _sectionCard;
	private TextBlock? _sectionHeader;

	/// <summary>Caption showing the hotkey that toggles fading strokes.</summary>
	private void SetUpFadeHotkeyText(TextBlock text)
	{
		_fadeHotkeyText = text;
		BindToWindow(text, TextBlock.TextProperty, "ViewModel.FadeHotkeyText", BindingMode.OneWay);
		ApplyStyle(text, "MutedCaptionStyle");
		AutomationProperties.SetAutomationId(text, "FadeHotkeyText");
	}

	/// <summary>Caption showing the hotkey for the wheel.</summary>
	private void SetUpWheelHotkeyText(TextBlock text)
	{
		_wheelHotkeyText = text;
		BindToWindow(text, TextBlock.TextProperty, "ViewModel.WheelHotkeyText", BindingMode.OneWay);
		ApplyStyle(text, "MutedCaptionStyle");
		AutomationProperties.SetAutomationId(text, "WheelHotkeyText");
	}

	/// <summary>Caption showing the hotkey that captures text.</summary>
	private void SetUpCaptureTextHotkeyText(TextBlock text)
	{
		_captureTextHotkeyText = text;
		BindToWindow(text, TextBlock.TextProperty, "ViewModel.CaptureTextHotkeyText", BindingMode.OneWay);
		ApplyStyle(text, "MutedCaptionStyle");
		AutomationProperties.SetAutomationId(text, "CaptureTextHotkeyText");
	}

	private void SetUpPenCard(Border card)
	{
		_penCard = card;
		ApplyStyle(card, "CardStyle");
	}

	private void SetUpPenColorPicker(ComboBox picker)
	{
		_penColorPicker = picker;
		// OneTime reads the list once, so later assigning a new list to PenColors does not reach
		// the picker. The items are bound before SelectedIndex so the index has entries to point
		// into.
		BindToWindow(picker, ItemsControl.ItemsSourceProperty, "ViewModel.PenColors", BindingMode.OneTime);
		// TwoWay sends the user's choice back to PenColorIndex. An index of -1, meaning no
		// selection, flows back the same way.
		BindToWindow(picker, Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, "ViewModel.PenColorIndex", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(picker, "PenColorPicker");
		AutomationProperties.SetName(picker, "Pen colour");
	}

	private void SetUpPenWidthSlider(Slider slider)
	{
		_penWidthSlider = slider;
		// The Slider keeps Value within its own Minimum and Maximum. A TwoWay binding can
		// therefore see the value it writes to PenWidth differ from the one it read.
		BindToWindow(slider, Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, "ViewModel.PenWidth", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(slider, "PenWidth");
		AutomationProperties.SetName(slider, "Pen width in pixels");
	}

	private void SetUpFadeToggle(ToggleSwitch toggle)
	{
		_fadeToggle = toggle;
		BindToWindow(toggle, ToggleSwitch.IsOnProperty, "ViewModel.Fade", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(toggle, "FadeToggle");
		AutomationProperties.SetName(toggle, "Fade new strokes");
		// This binds the same FadeHotkeyCombo text that the caption shows to the toggle's
		// accelerator key, so assistive tools can announce the shortcut alongside the control.
		BindToWindow(toggle, AutomationProperties.AcceleratorKeyProperty, "ViewModel.FadeHotkeyCombo", BindingMode.OneWay);
	}

	private void SetUpFadeHotkeyCombo(TextBlock text)
	{
		_fadeHotkeyCombo = text;
		// The column is an attached property that only takes effect when the caption sits in a
		// Grid. With it set, the caption lands in the Grid's second column, beside the toggle.
		Grid.SetColumn(text, 1);
		BindToWindow(text, TextBlock.TextProperty, "ViewModel.FadeHotkeyCombo", BindingMode.OneWay);
		ApplyStyle(text, "MutedCaptionStyle");
		AutomationProperties.SetAutomationId(text, "FadeHotkeyCombo");
	}

	private void SetUpFadeSecondsSlider(Slider slider)
	{
		_fadeSecondsSlider = slider;
		BindToWindow(slider, Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, "ViewModel.FadeSeconds", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(slider, "FadeSeconds");
		AutomationProperties.SetName(slider, "Fading draw lasts, in seconds");
	}

	private void SetUpTextSizeSlider(Slider slider)
	{
		_textSizeSlider = slider;
		BindToWindow(slider, Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, "ViewModel.TextSize", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(slider, "TextSize");
		AutomationProperties.SetName(slider, "Text size in pixels");
	}

	private void SetUpWhiteboardPercentSlider(Slider slider)
	{
		_whiteboardPercentSlider = slider;
		BindToWindow(slider, Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, "ViewModel.WhiteboardPercent", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(slider, "WhiteboardPercent");
		AutomationProperties.SetName(slider, "Whiteboard size in percent of the screen");
	}

	private void SetUpWaveColorPicker(ComboBox picker)
	{
		_waveColorPicker = picker;
		// Same order and rule as the pen picker. WaveColorIndex is a position in InkColorNames.
		BindToWindow(picker, ItemsControl.ItemsSourceProperty, "ViewModel.InkColorNames", BindingMode.OneTime);
		// If WaveColorIndex is 2, the third name in InkColorNames is shown as selected.
		BindToWindow(picker, Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, "ViewModel.WaveColorIndex", BindingMode.TwoWay);
		AutomationProperties.SetAutomationId(picker, "WaveColorPicker");
		AutomationProperties.SetName(picker, "Click wave colour");
	}

	private void SetUpSectionCard(Border card)
	{
		_sectionCard = card;
		ApplyStyle(card, "CardStyle");
	}

	private void SetUpSectionHeader(TextBlock text)
	{
		_sectionHeader = text;
		ApplyStyle(text, "SectionHeaderStyle");
	}

	/// <summary>Binds a control property to a path on this window.</summary>
	private void BindToWindow(FrameworkElement target, DependencyProperty property, string path, BindingMode mode)
	{
		// The path is resolved against the window object rather than the element's DataContext. So
		// "ViewModel.PenWidth" reads the window's ViewModel property first, then PenWidth on that
		// object.
		target.SetBinding(property, new Binding
		{
			Source = this,
			Path = new PropertyPath(path),
			Mode = mode,
		});
	}

	/// <summary>Applies an application-wide style by its resource key.</summary>
	private static void ApplyStyle(FrameworkElement element, string key)
	{
		// Three checks must all pass before the style is set: a current application exists, the
		// key is found, and the value is a Style. If any fails, for example a key that maps to a
		// brush, the element keeps its existing style and nothing is thrown.
		if (Application.Current?.Resources is { } resources
			&& resources.TryGetValue(key, out object? value)
			&& value is Style style)
		{
			element.Style = style;
		}
	}
}
