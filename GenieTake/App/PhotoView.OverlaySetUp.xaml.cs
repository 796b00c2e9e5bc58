/*
 * Wires up the photo view's overlay elements when they are built in code rather than declared in
 * markup. Each SetUp method names an element, stores it in the matching member of the partial
 * class so the rest of the view can reach it, and applies shared brushes or styles looked up by
 * key in the application resources. The three toolbar buttons also get click handlers, automation
 * ids, tooltips and a visibility binding resolved against this control, so they show or hide as
 * the selection changes.
 */
using System.IO;
using System.Runtime.CompilerServices;
using GenieTake.App.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Core;
using SkiaSharp;
using Uno.UI.Extensions;
using Uno.Foundation.Logging;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{

	/// <summary>
	/// Yields null, not a cast failure, when the DataContext is missing or is some other type.
	/// </summary>
	public PhotoViewModel ViewModel => DataContext as PhotoViewModel;

	/// <summary>
	/// Reads the application-wide resource dictionary; callers cast the result, so a resource of
	/// another type under that key fails the cast at run time.
	/// </summary>
	private static object AppResource(string key) => Application.Current.Resources[key];

	private void BindVisibility(FrameworkElement element, string path)
	{
		// The source is this control, not its DataContext, so a path like
		// Photo.HasSelectedPastedImage is read from the view's own Photo member. FallbackValue
		// keeps the element collapsed while the path cannot resolve, for example when Photo is
		// null.
		element.SetBinding(UIElement.VisibilityProperty, new Binding
		{
			Source = this,
			Path = new PropertyPath(path),
			Mode = BindingMode.OneWay,
			FallbackValue = Visibility.Collapsed,
		});
	}

	private void SetUpBringToFrontButton(Button button)
	{
		button.Click += OnBringToFrontClick;
		// Both layer-order buttons show only while a pasted image is selected.
		BindVisibility(button, "Photo.HasSelectedPastedImage");
		AutomationProperties.SetAutomationId(button, "PhotoBringToFrontButton");
		AutomationProperties.SetName(button, "Bring to front");
		ToolTipService.SetToolTip(button, "Bring the pasted image to the front");
	}

	private void SetUpSendToBackButton(Button button)
	{
		button.Click += OnSendToBackClick;
		BindVisibility(button, "Photo.HasSelectedPastedImage");
		AutomationProperties.SetAutomationId(button, "PhotoSendToBackButton");
		AutomationProperties.SetName(button, "Send to back");
		ToolTipService.SetToolTip(button, "Send the pasted image to the back");
	}

	private void SetUpRemovePastedButton(Button button)
	{
		button.Click += OnRemovePastedClick;
		// Unlike the layer-order buttons, this binds to HasSelection, so it shows for any
		// selection, not just a pasted image.
		BindVisibility(button, "Photo.HasSelection");
		AutomationProperties.SetAutomationId(button, "PhotoRemovePastedButton");
		AutomationProperties.SetName(button, "Remove the selected");
		ToolTipService.SetToolTip(button, "Remove the selected (Delete)");
	}

	private void SetUpPicture(Image image)
	{
		image.Name = "Picture";
		Picture = image;
		AutomationProperties.SetAutomationId(image, "PhotoPicture");
		AutomationProperties.SetName(image, "The picture");
	}

	private void SetUpAreaLayer(Canvas canvas)
	{
		canvas.Name = "AreaLayer";
		AreaLayer = canvas;
	}

	private void SetUpDims(Rectangle top, Rectangle bottom, Rectangle left, Rectangle right)
	{
		top.Name = "DimTop";
		DimTop = top;
		bottom.Name = "DimBottom";
		DimBottom = bottom;
		left.Name = "DimLeft";
		DimLeft = left;
		right.Name = "DimRight";
		DimRight = right;

		// All four dim rectangles share one scrim brush, so they render as a single uniform shade.
		foreach (var dim in new[] { top, bottom, left, right })
		{
			dim.Fill = (Brush)AppResource("SkinScrim");
		}
	}

	private void SetUpCropFrame(Border frame)
	{
		frame.Name = "CropFrame";
		CropFrame = frame;
		frame.BorderBrush = (Brush)AppResource("SkinAccent");
	}

	private void SetUpCropHandles(Border topLeft, Border topRight, Border bottomLeft, Border bottomRight)
	{
		topLeft.Name = "HandleTopLeft";
		HandleTopLeft = topLeft;
		topRight.Name = "HandleTopRight";
		HandleTopRight = topRight;
		bottomLeft.Name = "HandleBottomLeft";
		HandleBottomLeft = bottomLeft;
		bottomRight.Name = "HandleBottomRight";
		HandleBottomRight = bottomRight;

		foreach (var handle in new[] { topLeft, topRight, bottomLeft, bottomRight })
		{
			handle.Style = (Style)AppResource("HandleStyle");
		}
	}

	private void SetUpPastedOutline(Border outline, RotateTransform turn)
	{
		// The transform is only stored here; this method does not attach it to the outline.
		PastedOutlineTurn = turn;
		outline.Name = "PastedOutline";
		PastedOutline = outline;
		outline.BorderBrush = (Brush)AppResource("SkinAccent");
	}

	private void SetUpPastedHandles(Border topLeft, Border topRight, Border bottomLeft, Border bottomRight, Border rotate)
	{
		topLeft.Name = "PastedTopLeft";
		PastedTopLeft = topLeft;
		topRight.Name = "PastedTopRight";
		PastedTopRight = topRight;
		bottomLeft.Name = "PastedBottomLeft";
		PastedBottomLeft = bottomLeft;
		bottomRight.Name = "PastedBottomRight";
		PastedBottomRight = bottomRight;
		rotate.Name = "PastedRotate";
		PastedRotate = rotate;

		// The rotate handle takes the same HandleStyle as the four corner handles.
		foreach (var handle in new[] { topLeft, topRight, bottomLeft, bottomRight, rotate })
		{
			handle.Style = (Style)AppResource("HandleStyle");
		}
	}

	private void SetUpBlurBox(Rectangle box)
	{
		box.Name = "BlurBox";
		BlurBox = box;
		// The blur box gets both the accent stroke and the scrim fill, while the marquee below
		// gets only a stroke.
		box.Stroke = (Brush)AppResource("SkinAccent");
		box.Fill = (Brush)AppResource("SkinScrim");
	}

	private void SetUpGroupLayer(Canvas canvas)
	{
		canvas.Name = "GroupLayer";
		GroupLayer = canvas;
	}

	private void SetUpMarquee(Rectangle marquee)
	{
		marquee.Name = "Marquee";
		Marquee = marquee;
		marquee.Stroke = (Brush)AppResource("SkinAccent");
	}

	private void SetUpCalloutLine(Line line)
	{
		line.Name = "CalloutLine";
		CalloutLine = line;
		line.Stroke = (Brush)AppResource("SkinAccent");
	}

	/// <summary>
	/// The previews only get names and stored references; no brush or style is applied to them
	/// here.
	/// </summary>
	private void SetUpPreviews(Polyline stroke, Rectangle rectangle, Ellipse ellipse)
	{
		stroke.Name = "StrokePreview";
		StrokePreview = stroke;
		rectangle.Name = "RectanglePreview";
		RectanglePreview = rectangle;
		ellipse.Name = "EllipsePreview";
		EllipsePreview = ellipse;
	}
}
