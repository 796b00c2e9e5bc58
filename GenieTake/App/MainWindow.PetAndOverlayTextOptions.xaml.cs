using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace GenieTake.App
{
	public sealed partial class MainWindow : Window
	{
		private sealed partial class LayoutBuilder
		{
			private const string PetClimbsHelp = "It walks to your shoulder, naps, plays ball on your head, and falls off when you shake your head. Drag it away and it comes back: turn this off to leave it somewhere.";

			private Binding Bind(string path, BindingMode mode)
			{
				// The source is the window itself, not the DataContext, so every path here starts
				// at its ViewModel property.
				return new Binding
				{
					Source = __that,
					Path = new PropertyPath(path),
					Mode = mode
				};
			}

			private Binding BindVisibility(string path)
			{
				// If the path cannot be resolved, for example while ViewModel is null, the
				// fallback keeps the element collapsed instead of showing an empty note.
				return new Binding
				{
					Source = __that,
					Path = new PropertyPath(path),
					Mode = BindingMode.OneWay,
					Converter = VisibleWhenSet,
					FallbackValue = Visibility.Collapsed
				};
			}

			private static object Resource(string key)
			{
				return Application.Current.Resources[key];
			}

			internal void SetUpPetReactionsText(TextBlock textBlock)
			{
				textBlock.SetBinding(TextBlock.TextProperty, Bind("ViewModel.SelectedPetReactions", BindingMode.OneWay));
				textBlock.Style = (Style)Resource("CaptionTextBlockStyle");
				textBlock.Foreground = (Brush)Resource("SkinMuted");
			}

			internal void SetUpPetClimbsSwitch(ToggleSwitch toggle)
			{
				toggle.SetBinding(ToggleSwitch.IsOnProperty, Bind("ViewModel.SelectedPetClimbs", BindingMode.TwoWay));
				// The switch keeps its two-way value but is greyed out whenever CanToggleClimbs is
				// false.
				toggle.SetBinding(Control.IsEnabledProperty, Bind("ViewModel.CanToggleClimbs", BindingMode.OneWay));
				// The same text serves as the tooltip and the screen-reader help, so the two
				// cannot drift apart.
				ToolTipService.SetToolTip(toggle, PetClimbsHelp);
				AutomationProperties.SetAutomationId(toggle, "PetClimbs");
				AutomationProperties.SetName(toggle, "Lives on me");
				AutomationProperties.SetHelpText(toggle, PetClimbsHelp);
			}

			internal void SetUpCard(Border border)
			{
				border.Style = (Style)Resource("CardStyle");
			}

			internal void SetUpPetClimbNote(TextBlock textBlock)
			{
				textBlock.SetBinding(TextBlock.TextProperty, Bind("ViewModel.PetClimbNote", BindingMode.OneWay));
				textBlock.Style = (Style)Resource("CaptionTextBlockStyle");
				textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.PetClimbNote"));
			}

			internal void SetUpFaceSensingNote(TextBlock textBlock)
			{
				textBlock.SetBinding(TextBlock.TextProperty, Bind("ViewModel.FaceSensingNote", BindingMode.OneWay));
				textBlock.Style = (Style)Resource("CaptionTextBlockStyle");
				textBlock.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.FaceSensingNote"));
			}

			internal void SetUpPetPanel(StackPanel panel)
			{
				panel.SetBinding(UIElement.VisibilityProperty, Bind("ViewModel.IsPetSelected", BindingMode.OneWay));
			}

			internal void SetUpOverlayTextBox(TextBox textBox)
			{
				textBox.SetBinding(TextBox.TextProperty, Bind("ViewModel.EditText", BindingMode.TwoWay));
				// This shares the IsTextOverlaySelected binding with the options grid, so the text
				// box and the options show and hide together.
				textBox.SetBinding(UIElement.VisibilityProperty, Bind("ViewModel.IsTextOverlaySelected", BindingMode.OneWay));
				AutomationProperties.SetAutomationId(textBox, "OverlayText");
				AutomationProperties.SetName(textBox, "Overlay text");
			}

			internal void SetUpFontSizeBox(NumberBox numberBox)
			{
				numberBox.SetBinding(NumberBox.ValueProperty, Bind("ViewModel.EditFontSize", BindingMode.TwoWay));
				AutomationProperties.SetName(numberBox, "Font size");
			}

			internal void SetUpOverlayColorPicker(ColorPicker picker)
			{
				picker.Name = "OverlayColorPicker";
				__that.OverlayColorPicker = picker;
				// The element name and the window field are set together, so code that reaches the
				// picker by either route finds the same instance.
				picker.ColorChanged += edc.OverlayColorPicker_ColorChanged;
				AutomationProperties.SetName(picker, "Text colour");
			}

			internal void SetUpOverlayColorFlyout(Flyout flyout)
			{
				// Opening fires on every open, so the handler runs before the picker is shown each
				// time.
				flyout.Opening += edc.OverlayColorButton_Opening;
			}

			internal void SetUpColorSwatch(Border border)
			{
				border.BorderBrush = (Brush)Resource("SkinBorder");
				border.SetBinding(Border.BackgroundProperty, Bind("ViewModel.EditColor", BindingMode.OneWay));
			}

			internal void SetUpColorText(TextBlock textBlock)
			{
				textBlock.SetBinding(TextBlock.TextProperty, Bind("ViewModel.EditColor", BindingMode.OneWay));
			}

			internal void SetUpOverlayColorButton(Button button)
			{
				button.Name = "OverlayColorButton";
				__that.OverlayColorButton = button;
				AutomationProperties.SetAutomationId(button, "OverlayColor");
				AutomationProperties.SetName(button, "Text colour");
			}

			internal void SetUpOverlayOptions(Grid grid)
			{
				grid.SetBinding(UIElement.VisibilityProperty, Bind("ViewModel.IsTextOverlaySelected", BindingMode.OneWay));
			}
		}
	}
}
