using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace GenieTake.App
{
	public sealed partial class MainWindow : Window
	{
		private void SetUpEditOverlayFrame(Border frame)
		{
			EditOverlayFrame = frame;
			frame.BorderBrush = FindResource<Brush>("AccentFillColorDefaultBrush");
			// Capture can end without a release, so CaptureLost is wired alongside Released.
			frame.PointerPressed += EditOverlayFrame_PointerPressed;
			frame.PointerMoved += EditOverlayFrame_PointerMoved;
			frame.PointerReleased += EditOverlayFrame_PointerReleased;
			frame.PointerCaptureLost += EditOverlayFrame_PointerCaptureLost;
			// Automation IDs give UI tests a fixed handle that doesn't depend on display text.
			AutomationProperties.SetAutomationId(frame, "EditOverlayFrame");
			AutomationProperties.SetName(frame, "Selected picture in picture. Its place and size are also in the right column.");
		}

		private void SetUpEditOverlayCanvas(Canvas canvas)
		{
			EditOverlayCanvas = canvas;
			canvas.SizeChanged += EditOverlayCanvas_SizeChanged;
		}

		private void SetUpEditBlurFrame(Rectangle frame)
		{
			EditBlurFrame = frame;
		}

		private void SetUpEditBlurCanvas(Canvas canvas)
		{
			EditBlurCanvas = canvas;
			// Collapsed as the fallback keeps the blur canvas hidden, and out of hit testing,
			// whenever the binding can't resolve.
			BindToViewModel(canvas, UIElement.VisibilityProperty, "ViewModel.EditBlurAreaOn", Visibility.Collapsed);
			// Wires the same four pointer events as the overlay frame, including CaptureLost.
			canvas.PointerPressed += EditBlurCanvas_PointerPressed;
			canvas.PointerMoved += EditBlurCanvas_PointerMoved;
			canvas.PointerReleased += EditBlurCanvas_PointerReleased;
			canvas.PointerCaptureLost += EditBlurCanvas_PointerCaptureLost;
			AutomationProperties.SetAutomationId(canvas, "EditBlurCanvas");
			AutomationProperties.SetName(canvas, "Drag over the preview to draw the area to blur. Its place and size are also in the right column.");
		}

		private void SetUpEditEmptyText(TextBlock text)
		{
			BindToViewModel(text, TextBlock.TextProperty, "ViewModel.EditEmptyText");
			text.Style = FindResource<Style>("BodyStrongTextBlockStyle");
			text.SetBinding(UIElement.VisibilityProperty, ViewModelThrough("ViewModel.EditShowsPreview", shown => CollapsedIfTrue(shown is true)));
			AutomationProperties.SetAutomationId(text, "EditEmptyText");
		}

		private void SetUpEditPlayIcon(FontIcon icon)
		{
			icon.SetBinding(FontIcon.GlyphProperty, ViewModelThrough("ViewModel.EditPlaying", playing => PlayGlyph(playing is true)));
		}

		private void SetUpEditPlayText(TextBlock text)
		{
			BindToViewModel(text, TextBlock.TextProperty, "ViewModel.EditPlayButtonText");
		}

		private void SetUpEditPlayButton(Button button)
		{
			EditPlayButton = button;
			button.Click += EditPlayButton_Click;
			BindToViewModel(button, Control.IsEnabledProperty, "ViewModel.CanPlayEdit");
			AutomationProperties.SetAutomationId(button, "EditPlayButton");
			// The accessible name follows the same text as the visible label, so both change
			// together.
			BindToViewModel(button, AutomationProperties.NameProperty, "ViewModel.EditPlayButtonText");
			ToolTipService.SetToolTip(button, "Play or pause (Space on the timeline)");
		}

		private void SetUpEditTimeText(TextBlock text)
		{
			Grid.SetColumn(text, 1);
			BindToViewModel(text, TextBlock.TextProperty, "ViewModel.EditTimeText");
			text.Foreground = FindResource<Brush>("SkinText");
			AutomationProperties.SetAutomationId(text, "EditTimeText");
		}

		private void SetUpEditSplitButton(Button button)
		{
			EditSplitButton = button;
			button.Click += EditSplitButton_Click;
			AutomationProperties.SetAutomationId(button, "EditSplitButton");
			AutomationProperties.SetHelpText(button, "Cuts every Segment under the playhead in two");
			ToolTipService.SetToolTip(button, "Split at the playhead (S on the timeline)");
		}

		private void SetUpEditJoinButton(Button button)
		{
			EditJoinButton = button;
			button.Click += EditJoinButton_Click;
			AutomationProperties.SetAutomationId(button, "EditJoinButton");
			AutomationProperties.SetHelpText(button, "Joins the selected Segment with the pieces it was split from");
			ToolTipService.SetToolTip(button, "Join the selected piece with the ones it was split from (J on the timeline)");
		}

		private void SetUpEditDeleteButton(Button button)
		{
			EditDeleteButton = button;
			button.Click += EditDeleteButton_Click;
			AutomationProperties.SetAutomationId(button, "EditDeleteButton");
			AutomationProperties.SetHelpText(button, "Removes the selected Segments and their Links, leaving a gap");
			ToolTipService.SetToolTip(button, "Delete the selected Segments (Delete on the timeline)");
		}

		/// <summary>
		/// Binds to this window rather than the DataContext, so every path starts at the ViewModel
		/// property. OneWay means the control never writes back to the view model. The fallback
		/// shows whenever the path can't be resolved, and defaults to null.
		/// </summary>
		private void BindToViewModel(FrameworkElement target, DependencyProperty property, string path, object fallback = null)
		{
			target.SetBinding(property, new Binding
			{
				Source = this,
				Path = new PropertyPath(path),
				Mode = BindingMode.OneWay,
				FallbackValue = fallback,
			});
		}

		/// <summary>
		/// Looks only in the application-level dictionary. Returns null when the key is missing or
		/// the value isn't a T, so callers then assign null.
		/// </summary>
		private static T FindResource<T>(string key) where T : class
		{
			return Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;
		}
	}
}
