using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
	internal void SetUpMirrorCameraSwitch(ToggleSwitch mirrorCameraSwitch)
	{
		// The binding is two-way so the switch and the view model stay in step either way.
		mirrorCameraSwitch.SetBinding(ToggleSwitch.IsOnProperty, BindToViewModel("ViewModel.MirrorCamera", BindingMode.TwoWay));
		AutomationProperties.SetAutomationId(mirrorCameraSwitch, "MirrorCameraSwitch");
		AutomationProperties.SetName(mirrorCameraSwitch, "Mirror the camera");
		AutomationProperties.SetHelpText(mirrorCameraSwitch, "Meeting apps get the camera flipped left to right, background picture included. Overlays and their text are not flipped, and recorded Clips are kept as the camera sees.");
	}

	internal void SetUpBackgroundsHeader(TextBlock backgroundsHeader)
	{
		backgroundsHeader.Style = FindResource<Style>("SectionHeaderStyle");
	}

	internal void SetUpBackgroundOptions(RadioButtons backgroundOptions)
	{
		BackgroundOptions = backgroundOptions;
		backgroundOptions.SetBinding(RadioButtons.SelectedIndexProperty, BindToViewModel("ViewModel.BackgroundIndex", BindingMode.TwoWay));
		// The same flag also gates the background picture button, so both lock together.
		backgroundOptions.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanChangeBackground", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(backgroundOptions, "BackgroundOptions");
		AutomationProperties.SetName(backgroundOptions, "Background effect");
		// The help text follows the same note shown below the options, so screen readers hear what
		// sighted users read.
		backgroundOptions.SetBinding(AutomationProperties.HelpTextProperty, BindToViewModel("ViewModel.BackgroundNote", BindingMode.OneWay));
	}

	internal void SetUpBlurStrengthSlider(Slider blurStrengthSlider)
	{
		BlurStrengthSlider = blurStrengthSlider;
		// The binding is two-way so dragging the slider writes the value back, and view model
		// changes move the thumb.
		blurStrengthSlider.SetBinding(RangeBase.ValueProperty, BindToViewModel("ViewModel.BlurStrength", BindingMode.TwoWay));
		blurStrengthSlider.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanChangeBlurStrength", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(blurStrengthSlider, "BlurStrength");
		AutomationProperties.SetName(blurStrengthSlider, "Blur strength in percent");
	}

	internal void SetUpBackgroundImageButton(Button backgroundImageButton)
	{
		BackgroundImageButton = backgroundImageButton;
		backgroundImageButton.Click += SelectBackground_Click;
		backgroundImageButton.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanChangeBackground", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(backgroundImageButton, "BackgroundImageButton");
		AutomationProperties.SetName(backgroundImageButton, "Choose the background picture");
	}

	internal void SetUpBackgroundImageName(TextBlock backgroundImageName)
	{
		Grid.SetColumn(backgroundImageName, 1);
		backgroundImageName.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.BackgroundImageName", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(backgroundImageName, "BackgroundImageName");
	}

	internal void SetUpBackgroundNote(TextBlock backgroundNote)
	{
		backgroundNote.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.BackgroundNote", BindingMode.OneWay));
		backgroundNote.Style = FindResource<Style>("CaptionTextBlockStyle");
		// The visibility needs its own Binding object so the fallback applies only to it and not
		// to the text binding. If the path gives no value, the note stays collapsed.
		var visibilityBinding = BindToViewModel("ViewModel.BackgroundNote", BindingMode.OneWay);
		visibilityBinding.Converter = VisibleWhenSet;
		visibilityBinding.FallbackValue = Visibility.Collapsed;
		backgroundNote.SetBinding(UIElement.VisibilityProperty, visibilityBinding);
		AutomationProperties.SetAutomationId(backgroundNote, "BackgroundNote");
	}

	internal void SetUpCameraDisabledNote(TextBlock cameraDisabledNote)
	{
		cameraDisabledNote.Style = FindResource<Style>("CaptionTextBlockStyle");
		cameraDisabledNote.Foreground = FindResource<Brush>("SkinMuted");
	}

	internal void SetUpPersonaHeader(TextBlock personaHeader)
	{
		personaHeader.Style = FindResource<Style>("SectionHeaderStyle");
	}

	internal void SetUpPersonaNote(TextBlock personaNote)
	{
		personaNote.Style = FindResource<Style>("CaptionTextBlockStyle");
		personaNote.Foreground = FindResource<Brush>("SkinMuted");
	}

	internal void SetUpPersonaPhotoButton(Button personaPhotoButton)
	{
		PersonaPhotoButton = personaPhotoButton;
		personaPhotoButton.Click += SelectPersonaPhoto_Click;
		personaPhotoButton.SetBinding(Control.IsEnabledProperty, BindToViewModel("ViewModel.CanChoosePersonaPhoto", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(personaPhotoButton, "PersonaPhotoButton");
		AutomationProperties.SetName(personaPhotoButton, "Choose the Persona photo");
	}

	internal void SetUpPersonaPhotoName(TextBlock personaPhotoName)
	{
		Grid.SetColumn(personaPhotoName, 1);
		personaPhotoName.SetBinding(TextBlock.TextProperty, BindToViewModel("ViewModel.PersonaPhotoName", BindingMode.OneWay));
		AutomationProperties.SetAutomationId(personaPhotoName, "PersonaPhotoName");
	}
}
