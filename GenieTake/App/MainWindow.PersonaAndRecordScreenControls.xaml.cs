/*
 * Builds the main window's Persona and screen-recording controls in code and binds each one to the
 * window's ViewModel. Factory methods create each control and keep some in fields for later use.
 * They bind the controls' state, enablement and visibility, and set automation IDs and help text.
 * Visibility bindings share one converter that collapses an element when its value is false,
 * empty, null or not Visible. The microphone-denied bar rebinds IsOpen whenever the denied flag
 * changes, so a bar the user closed can open again.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

using GenieTake.App.ViewModels;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
	private const string NeutralPoseHint =
		"Look straight at the camera with a relaxed face first: Persona takes that as your neutral pose.";

	private const string RecordScreenHint =
		"Asks which screen or window to record, with your last choice selected. Windows shows a yellow border around what is being recorded.";

	/// <summary>
	/// One shared, stateless converter instance serves every binding that BindVisibility creates.
	/// </summary>
	private static readonly IValueConverter VisibleWhenSet = new VisibleWhenSetConverter();

	private ToggleSwitch PersonaSwitch;
	private Button ResetPoseButton;
	private Button RecordScreenButton;

	public MainWindow()
	{
		this.InitializeComponent();
	}

	private void OnResetPoseClicked(object sender, RoutedEventArgs e)
		=> ViewModel.ResetPose();

	/// <summary>
	/// The source is the window itself rather than a DataContext, so every path must start with
	/// "ViewModel.". Bindings default to OneWay.
	/// </summary>
	private Binding BindToViewModel(string path, BindingMode mode = BindingMode.OneWay)
		=> new Binding { Source = this, Path = new PropertyPath(path), Mode = mode };

	private Binding BindVisibility(string path)
		=> new Binding
		{
			Source = this,
			Path = new PropertyPath(path),
			Mode = BindingMode.OneWay,
			Converter = VisibleWhenSet,
			FallbackValue = Visibility.Collapsed,
		};

	private ToggleSwitch CreatePersonaSwitch()
	{
		PersonaSwitch = new ToggleSwitch { Name = "PersonaSwitch" };
		// TwoWay, so flipping the switch writes UsePersona back to the view model. This is the
		// only binding in the file that does so.
		PersonaSwitch.SetBinding(ToggleSwitch.IsOnProperty, BindToViewModel("ViewModel.UsePersona", BindingMode.TwoWay));
		PersonaSwitch.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanTogglePersona"));
		AutomationProperties.SetAutomationId(PersonaSwitch, "PersonaSwitch");
		AutomationProperties.SetName(PersonaSwitch, "Use Persona");
		// Screen readers read the unavailable reason as help text, which explains a disabled
		// switch.
		PersonaSwitch.SetBinding(AutomationProperties.HelpTextProperty, BindToViewModel("ViewModel.PersonaUnavailableReason"));
		return PersonaSwitch;
	}

	private static Border CreateCard()
		=> new Border { Style = FindStyle("CardStyle") };

	private TextBlock CreatePersonaUnavailableReason()
	{
		var text = new TextBlock { Style = FindStyle("CaptionTextBlockStyle") };
		text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.PersonaUnavailableReason"));
		// The same string drives visibility: text such as "Camera busy" shows the caption, while
		// null or "" collapses it.
		text.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.PersonaUnavailableReason"));
		AutomationProperties.SetAutomationId(text, "PersonaUnavailableReason");
		return text;
	}

	private TextBlock CreatePersonaStatus()
	{
		var text = new TextBlock();
		text.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.PersonaStatus"));
		text.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.PersonaStatus"));
		AutomationProperties.SetAutomationId(text, "PersonaStatus");
		// Marks the status as a polite live region, so narrators can announce changes without
		// cutting off current speech.
		AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
		return text;
	}

	private Button CreateResetPoseButton()
	{
		ResetPoseButton = new Button { Name = "ResetPoseButton" };
		ResetPoseButton.Click += OnResetPoseClicked;
		ResetPoseButton.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanResetPose"));
		AutomationProperties.SetAutomationId(ResetPoseButton, "ResetPoseButton");
		AutomationProperties.SetHelpText(ResetPoseButton, NeutralPoseHint);
		// The same hint serves as help text and as the tooltip, so mouse and screen-reader users
		// get the same guidance.
		ToolTipService.SetToolTip(ResetPoseButton, NeutralPoseHint);
		return ResetPoseButton;
	}

	private StackPanel CreatePersonaControlsPanel()
	{
		var panel = new StackPanel();
		// The whole Persona panel collapses unless PersonaOffered is true.
		panel.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.PersonaOffered"));
		return panel;
	}

	private Grid CreateCameraPanel()
	{
		CameraPanel = new Grid { Name = "CameraPanel" };
		return CameraPanel;
	}

	private static TextBlock CreateSectionHeader()
		=> new TextBlock { Style = FindStyle("SectionHeaderStyle") };

	private Button CreateRecordScreenButton()
	{
		RecordScreenButton = new Button { Name = "RecordScreenButton" };
		// The label comes from the view model, so it can change without rebuilding the button.
		RecordScreenButton.SetBinding(ContentControl.ContentProperty, BindToViewModel("ViewModel.ScreenRecordButtonText"));
		RecordScreenButton.Click += OnRecordScreenClicked;
		RecordScreenButton.Style = FindStyle("PillAccentButtonStyle");
		RecordScreenButton.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanRecordScreen"));
		AutomationProperties.SetAutomationId(RecordScreenButton, "RecordScreenButton");
		AutomationProperties.SetHelpText(RecordScreenButton, RecordScreenHint);
		return RecordScreenButton;
	}

	private InfoBar CreateMicrophoneDeniedBar()
	{
		var recordWithoutMicrophone = new Button();
		recordWithoutMicrophone.Click += OnRecordWithoutMicrophoneClicked;
		AutomationProperties.SetAutomationId(recordWithoutMicrophone, "RecordWithoutMicrophoneButton");

		var privacyLink = new HyperlinkButton();
		privacyLink.Click += OnMicrophonePrivacyLinkClicked;
		AutomationProperties.SetAutomationId(privacyLink, "MicrophonePrivacyLink");

		var bar = new InfoBar
		{
			ActionButton = recordWithoutMicrophone,
			Content = privacyLink,
		};
		bar.SetBinding(InfoBar.IsOpenProperty, BindToViewModel("ViewModel.IsMicrophoneDenied"));
		// Closing the bar sets IsOpen locally; Tag keeps tracking the flag so its next change
		// restores the IsOpen binding.
		bar.SetBinding(FrameworkElement.TagProperty, BindToViewModel("ViewModel.IsMicrophoneDenied"));
		// Each change of Tag replaces any local IsOpen value with a fresh binding. The flag goes
		// true and the bar opens. The user closes it, which leaves a local false. Later the flag
		// goes false and then true again, so Tag changes twice, the binding returns and the bar
		// reopens.
		bar.RegisterPropertyChangedCallback(FrameworkElement.TagProperty,
			(sender, property) => bar.SetBinding(InfoBar.IsOpenProperty, BindToViewModel("ViewModel.IsMicrophoneDenied")));
		AutomationProperties.SetAutomationId(bar, "MicrophoneDeniedBar");
		return bar;
	}

	private sealed class VisibleWhenSetConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, string language)
		{
			// A bool passes through unchanged, and a string counts as set only when it is
			// non-empty. Any other non-null value counts as set, so a boxed 0 gives Visible.
			bool visible = value switch
			{
				bool flag => flag,
				string text => !string.IsNullOrEmpty(text),
				Visibility visibility => visibility == Visibility.Visible,
				_ => value != null,
			};
			return visible ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Maps Visible back to true; every other value, including Collapsed or a non-Visibility
		/// value, gives false.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, string language)
			=> value is Visibility visibility && visibility == Visibility.Visible;
	}
}
