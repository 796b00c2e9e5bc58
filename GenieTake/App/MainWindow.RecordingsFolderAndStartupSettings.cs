/*
 * Sets up the main window's recordings-folder, start-with-Windows and keep-running controls in
 * code. Each SetUp method takes an existing control and binds its properties with BindToViewModel,
 * which uses the window itself as the binding source. It applies styles or brushes looked up by
 * key through ApplyResource, and on some controls sets automation ids and names. The two folder
 * buttons also attach this class's click handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App
{
	public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
	{
		private void SetUpScreenRecordingsFolderText(TextBlock text)
		{
			text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.ScreenRecordingsFolder"));
			ApplyResource(text, TextBlock.ForegroundProperty, "SkinText");
			AutomationProperties.SetAutomationId(text, "ScreenRecordingsFolderText");
			AutomationProperties.SetName(text, "Screen recordings folder");
		}

		private void SetUpChooseRecordingsFolderButton(Button button)
		{
			// The handler is added, never removed, so calling this twice on the same button runs
			// OnChooseRecordingsFolderClick twice per click.
			button.Click += OnChooseRecordingsFolderClick;
			AutomationProperties.SetAutomationId(button, "ChooseRecordingsFolderButton");
			AutomationProperties.SetName(button, "Change the screen recordings folder");
		}

		private void SetUpDefaultRecordingsFolderButton(Button button)
		{
			button.Click += OnDefaultRecordingsFolderClick;
			AutomationProperties.SetAutomationId(button, "DefaultRecordingsFolderButton");
			// No converter is given, so the source value goes to Visibility as it is.
			button.SetBinding(UIElement.VisibilityProperty, BindToViewModel("ViewModel.IsScreenRecordingsFolderChosen"));
			AutomationProperties.SetName(button, "Save screen recordings to Videos\\GenieTake");
		}

		private void SetUpMutedCaption(TextBlock text)
		{
			ApplyResource(text, FrameworkElement.StyleProperty, "MutedCaptionStyle");
		}

		private void SetUpStartupCard(Border card)
		{
			ApplyResource(card, FrameworkElement.StyleProperty, "CardStyle");
		}

		private void SetUpStartupHeader(TextBlock text)
		{
			ApplyResource(text, FrameworkElement.StyleProperty, "SectionHeaderStyle");
		}

		private void SetUpStartWithWindowsToggle(ToggleSwitch toggle)
		{
			toggle.SetBinding(ToggleSwitch.HeaderProperty, BindToViewModel("ViewModel.StartAtLoginText"));
			// This is the only TwoWay binding here, so flipping the switch writes StartWithWindows
			// back. Every other binding only flows from the view model to the control.
			toggle.SetBinding(ToggleSwitch.IsOnProperty, BindToViewModel("ViewModel.StartWithWindows", BindingMode.TwoWay));
			// Binding the automation name to the header text keeps the announced name equal to the
			// visible label.
			toggle.SetBinding(AutomationProperties.NameProperty, BindToViewModel("ViewModel.StartAtLoginText"));
		}

		private void SetUpStartupNotice(TextBlock text)
		{
			text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.StartupNotice"));
			ApplyResource(text, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
			// Visibility is bound to the notice string itself. "Collapsed" is used only when the
			// binding cannot produce a value.
			text.SetBinding(UIElement.VisibilityProperty, BindToViewModel("ViewModel.StartupNotice", fallbackValue: "Collapsed"));
		}

		private void SetUpStartWithWindowsCaption(TextBlock text)
		{
			text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.StartWithWindowsCaption"));
			ApplyResource(text, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
			text.SetBinding(UIElement.VisibilityProperty, BindToViewModel("ViewModel.StartWithWindowsCaption", fallbackValue: "Collapsed"));
			AutomationProperties.SetAutomationId(text, "StartWithWindowsCaption");
		}

		private void SetUpKeepRunningCheckBox(CheckBox checkBox)
		{
			checkBox.SetBinding(ContentControl.ContentProperty, BindToViewModel("ViewModel.KeepRunningText"));
		}

		private void SetUpKeepRunningCard(Border card)
		{
			ApplyResource(card, FrameworkElement.StyleProperty, "CardStyle");
		}

		private void SetUpKeepRunningNote(TextBlock text)
		{
			ApplyResource(text, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
			ApplyResource(text, TextBlock.ForegroundProperty, "SkinMuted");
			text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.KeepRunningNote"));
		}

		private void SetUpFollowingSectionHeader(TextBlock text)
		{
			ApplyResource(text, FrameworkElement.StyleProperty, "SectionHeaderStyle");
		}

		/// <summary>
		/// Paths start at this window, so each one starts with "ViewModel.", as the other pieces' do
		/// (their one- and two-argument forms take these calls' place).
		/// </summary>
		private Binding BindToViewModel(string path, BindingMode mode = BindingMode.OneWay, object fallbackValue = null)
		{
			// With Source set to the window, a path such as "ViewModel.StartupNotice" is resolved
			// from this window's ViewModel property.
			var binding = new Binding
			{
				Source = this,
				Path = new PropertyPath(path),
				Mode = mode
			};
			// A null fallback leaves FallbackValue unset, so callers cannot ask for null as an
			// explicit fallback.
			if (fallbackValue != null)
			{
				binding.FallbackValue = fallbackValue;
			}
			return binding;
		}

		private static void ApplyResource(DependencyObject target, DependencyProperty property, string key)
		{
			// If there is no current application, no resources, or no entry for the key, nothing
			// happens. The control keeps its current value; for example, a missing "SkinMuted"
			// leaves the default foreground.
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var value))
			{
				target.SetValue(property, value);
			}
		}
	}
}
