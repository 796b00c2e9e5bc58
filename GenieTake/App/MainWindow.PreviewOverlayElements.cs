/*
 * Sets up the window's preview overlay elements in code. Each Initialize method stores its element
 * in a field, then may apply styles or brushes from a resource lookup, bind properties one-way to
 * the view model, or attach pointer and key handlers. The three corner handles share one setup
 * routine, so they get the same style and handlers. Resources are looked up in the root content's
 * resources first, then the application's.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.ViewModels;

namespace GenieTake.App
{
    public sealed partial class MainWindow : Window
    {
		private void InitializeHandleTopRight(Border handle)
		{
			HandleTopRight = handle;
			InitializeHandle(handle);
		}

		private void InitializeHandleBottomLeft(Border handle)
		{
			HandleBottomLeft = handle;
			InitializeHandle(handle);
		}

		private void InitializeHandleBottomRight(Border handle)
		{
			HandleBottomRight = handle;
			InitializeHandle(handle);
		}

		/// <summary>
		/// Shared by every corner handle. PointerCaptureLost is subscribed next to PointerReleased
		/// so a drag also hears when pointer capture is taken away, not only when the button is
		/// released.
		/// </summary>
		private void InitializeHandle(Border handle)
		{
			handle.Style = (Style)FindLayoutResource("HandleStyle");
			handle.PointerPressed += Handle_PointerPressed;
			handle.PointerMoved += Handle_PointerMoved;
			handle.PointerReleased += Handle_PointerReleased;
			handle.PointerCaptureLost += Handle_PointerCaptureLost;
			handle.RightTapped += Handle_RightTapped;
		}

		private void InitializeOverlayCanvas(Canvas canvas)
		{
			OverlayCanvas = canvas;
		}

		private void InitializeDrawStrokeLine(Polyline line)
		{
			DrawStrokeLine = line;
		}

		private void InitializeDrawLayer(Canvas canvas)
		{
			DrawLayer = canvas;
			var visibilityBinding = CreateViewModelBinding("IsDrawingOverlay");
			// If the path cannot resolve, such as while ViewModel is null, the draw layer stays
			// collapsed and so cannot catch pointer input.
			visibilityBinding.FallbackValue = Visibility.Collapsed;
			BindingOperations.SetBinding(canvas, UIElement.VisibilityProperty, visibilityBinding);
			canvas.PointerPressed += DrawLayer_PointerPressed;
			canvas.PointerMoved += DrawLayer_PointerMoved;
			canvas.PointerReleased += DrawLayer_PointerReleased;
			canvas.PointerCaptureLost += DrawLayer_PointerCaptureLost;
			// Raw view keeps this input-only canvas out of the control and content views that UI
			// Automation clients normally walk.
			AutomationProperties.SetAccessibilityView(canvas, AccessibilityView.Raw);
		}

		private void InitializePreviewArea(Grid grid)
		{
			PreviewArea = grid;
		}

		private void InitializePreviewFocus(ContentControl control)
		{
			PreviewFocus = control;
			control.KeyDown += PreviewFocus_KeyDown;
			BindingOperations.SetBinding(control, AutomationProperties.NameProperty, CreateViewModelBinding("PreviewAccessibleName"));
			AutomationProperties.SetHelpText(control, "With an Overlay selected, arrow keys move it by 1 pixel, Shift and an arrow key by 10.");
		}

		private void InitializePreviewHost(Grid grid)
		{
			PreviewHost = grid;
			grid.SizeChanged += PreviewHost_SizeChanged;
		}

		private void InitializeLiveStateIcon(FontIcon icon)
		{
			icon.Foreground = (Brush)FindLayoutResource("LiveStateForeground");
		}

		private void InitializeLiveStateLabel(TextBlock label)
		{
			label.Style = (Style)FindLayoutResource("StateLabelStyle");
			label.Foreground = (Brush)FindLayoutResource("LiveStateForeground");
		}

		private void InitializeLiveStateDetail(TextBlock detail)
		{
			BindingOperations.SetBinding(detail, TextBlock.TextProperty, CreateViewModelBinding("IndicatorDetail"));
			detail.Foreground = (Brush)FindLayoutResource("LiveStateForeground");
		}

		private Binding CreateViewModelBinding(string path)
		{
			// The source is the window and the path runs through ViewModel, so each binding
			// depends on that property. OneWay pushes values from the view model to the element
			// only.
			return new Binding
			{
				Source = this,
				Path = new PropertyPath("ViewModel." + path),
				Mode = BindingMode.OneWay
			};
		}

		private object FindLayoutResource(string key)
		{
			// Falls through to the application resources when Content is not a FrameworkElement or
			// its dictionary lacks the key.
			if (Content is FrameworkElement root && root.Resources.TryGetValue(key, out var value))
			{
				return value;
			}
			return Application.Current.Resources[key];
		}
    }
}
