/*
 * Routes pointer and keyboard input on a photo editing surface to a PhotoViewModel: eyedropper
 * picks, annotation tools, area brush painting, wheel resizing of a pasted image, AI progress
 * display and Escape. Positions arrive in view pixels and are divided by _scale to get picture
 * coordinates before any view-model call, while live previews are drawn in view pixels on overlay
 * shapes. A tool gesture runs PressTool, then MoveTool for each move, then EndTool or
 * CancelToolDrag, and _toolDrag holds the press point for the whole gesture. The eyedropper has
 * its own press/release pair and a short quiet period that keeps later presses away from the
 * tools.
 */
using System;
using System.ComponentModel;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Color = Windows.UI.Color;
using Point = Windows.Foundation.Point;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{
    private bool _painting;
    /// <summary>
    /// Id of the pointer whose press began a colour pick; set only for a left press on the picture,
    /// and the pick happens when that same pointer is released.
    /// </summary>
    private uint? _eyedropperPointer;
    /// <summary>
    /// Environment.TickCount64 deadline after a pick; until then presses still count as eyedropper
    /// presses.
    /// </summary>
    private long _eyedropperQuietUntil;
    private bool _crossShown;
    /// <summary>
    /// Largest move in view pixels, on each axis, that a callout drag still treats as a plain
    /// click.
    /// </summary>
    private const double ClickReach = 8;
    /// <summary>
    /// Press point in view pixels of the running tool gesture, or null when none; the eraser moves
    /// it forward after each erased segment.
    /// </summary>
    private Point? _toolDrag;
    /// <summary>
    /// Wheel delta not yet spent on a whole 120-unit notch.
    /// </summary>
    private int _wheelRest;
    /// <summary>
    /// True while StrokePreview shows a straight or curved line from the start rather than the
    /// freehand path.
    /// </summary>
    private bool _straightPreview;
    private bool _hearsShift;
    private const double OverviewCardAround = 30;
    private (Point Grip, double StartX, double StartY)? _overviewDrag;
    private double _roomX;
    private double _roomY;
    private (Point Start, double H, double V)? _pan;
    private PanCursor _panCursor;
    private bool _keyRepeat;
    private (double StartScale, double AnchorX, double AnchorY)? _pinch;
    private (uint Pointer, PhotoState State)? _touchPlaced;
    private (Point A, Point B, bool Add)? _marquee;
    private (Point Start, bool Moved)? _groupDrag;
    private const double HandleReach = 16;
    private const int ThumbnailHeight = 144;
    private const double RotateHandleGap = 24;
    private const double PictureMargin = 24;
    /// <summary>
    /// View pixels per picture pixel; tool methods do nothing, or stop early, while it is zero or
    /// less.
    /// </summary>
    private double _scale;
    private bool _updating;
    private ulong _zoomedWheel;
    private int _zoomWheelRest;
    private object? _renderedKey;
    private bool _rendering;
    private bool _renderAgain;
    private bool _settingRuler;
    private (Point, PhotoRect, CropHandle)? _cropDrag;
    private (Point, PastedPose, PastedHandle?, bool)? _pastedDrag;

    private static long DoubleClickTime() => GenieTake.Mac.Native.DoubleClickMilliseconds();

    /// <summary>
    /// True while the eyedropper is on, a pick press is held, or the quiet period after a pick has
    /// not run out; OnCropDoubleTapped also checks it, so the second click after a pick does not
    /// edit text.
    /// </summary>
    private bool EyedropperOwnsPresses
    {
        get
        {
            PhotoViewModel photo = Photo;
            return photo is { IsEyedropperOn: true } || _eyedropperPointer.HasValue || Environment.TickCount64 < _eyedropperQuietUntil;
        }
    }

    /// <summary>
    /// Returns true when the press is used up here. A press that comes while picking is off or a
    /// pick is already held is swallowed. Scroll bar presses and left-button pan presses go back to
    /// normal handling. Any other press off the picture, or without the left button, cancels the
    /// eyedropper.
    /// </summary>
    private bool PressEyedropper(PointerRoutedEventArgs e)
    {
        if (!EyedropperOwnsPresses) return false;
        e.Handled = true;
        PhotoViewModel photo = Photo;
        if (photo is not { IsEyedropperOn: true } || _eyedropperPointer is not null) return true;

        bool onPicture = Within(e.OriginalSource, d => ReferenceEquals(d, PictureHost));
        if (!onPicture && Within(e.OriginalSource, static d => d is ScrollBar))
        {
            e.Handled = false;
            return false;
        }

        if (IsPanPress(e) && e.GetCurrentPoint(Viewer).Properties.IsLeftButtonPressed)
        {
            e.Handled = false;
            return false;
        }

        if (!onPicture || !e.GetCurrentPoint(Viewer).Properties.IsLeftButtonPressed)
        {
            photo.CancelEyedropper();
            return true;
        }

        _eyedropperPointer = e.Pointer.PointerId;
        // Capture keeps the release on Viewer even if the pointer leaves the picture before it is
        // let go.
        Viewer.CapturePointer(e.Pointer);
        return true;
    }

    private bool ReleaseEyedropper(PointerRoutedEventArgs e)
    {
        // Ignores releases from pointers that did not start the pick.
        if (_eyedropperPointer != e.Pointer.PointerId) return false;
        _eyedropperPointer = null;
        Viewer.ReleasePointerCapture(e.Pointer);
        Point at = e.GetCurrentPoint(CropLayer).Position;
        PhotoViewModel photo = Photo;
        // Example: a release at (300, 150) with _scale 1.5 picks the colour at picture point (200,
        // 100).
        if (photo is not null && _scale > 0) photo.PickColorAt(at.X / _scale, at.Y / _scale);
        _eyedropperQuietUntil = Environment.TickCount64 + DoubleClickMs;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Walks from the source up through its visual-tree ancestors, testing the source itself first;
    /// a source that is not a DependencyObject never matches.
    /// </summary>
    private static bool Within(object source, Func<DependencyObject, bool> match)
    {
        for (DependencyObject? node = source as DependencyObject; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (match(node)) return true;
        }
        return false;
    }

    private void OnEyedropperChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PhotoViewModel.IsEyedropperOn)) RefreshPanCursor();
    }

    private static bool IsDrawing(PhotoTool tool)
        => tool is PhotoTool.Pen or PhotoTool.Highlighter or PhotoTool.Arrow or PhotoTool.Rectangle or PhotoTool.Ellipse;

    /// <summary>
    /// Starts a gesture for the current tool and returns false for tools it does not handle, so the
    /// caller can treat the press some other way.
    /// </summary>
    private bool PressTool(PhotoViewModel photo, Point p)
    {
        if (_scale <= 0) return false;
        switch (photo.Tool)
        {
            case PhotoTool.Blur:
                _toolDrag = p;
                LayoutToolDrag(p);
                return true;
            case PhotoTool.Eraser:
                _toolDrag = p;
                photo.EraseAlong(p.X / _scale, p.Y / _scale, p.X / _scale, p.Y / _scale);
                return true;
            case PhotoTool.Rectangle or PhotoTool.Arrow or PhotoTool.Ellipse or PhotoTool.Highlighter or PhotoTool.Pen:
                _toolDrag = p;
                _stroke.Clear();
                _stroke.Add((p.X / _scale, p.Y / _scale));
                StylePreviews(photo);
                StrokePreview.Points.Clear();
                _straightPreview = false;
                HearShift();
                LayoutToolDrag(p);
                return true;
            case PhotoTool.Number or PhotoTool.Callout or PhotoTool.Text:
                // Callout and Text first try the selected mark's handles. A click on an existing
                // mark selects it and starts moving it, and only then does Number or Text place a
                // new mark at once; Callout falls through to a drag.
                if (photo.Tool != PhotoTool.Number && PressSelectedHandle(photo, p)) return true;
                if (photo.SelectMarkAt(p.X / _scale, p.Y / _scale) && photo.SelectedPastedPose is { } pose)
                {
                    _pastedDrag = (p, pose, null, false);
                    return true;
                }
                if (photo.Tool == PhotoTool.Number)
                {
                    photo.PlaceNumberAt(p.X / _scale, p.Y / _scale);
                    return true;
                }
                if (photo.Tool == PhotoTool.Text)
                {
                    photo.PlaceTextAt(p.X / _scale, p.Y / _scale);
                    return true;
                }
                _toolDrag = p;
                LayoutToolDrag(p);
                return true;
        }
        return false;
    }

    private void OnCropDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        Point at = e.GetPosition(CropLayer);
        if (!EyedropperOwnsPresses && Photo is { } photo && _scale > 0 && photo.EditTextAt(at.X / _scale, at.Y / _scale))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The eraser erases the segment from the last point to this one and moves the start forward,
    /// so each move erases only new ground; drawing tools just add the point to _stroke.
    /// </summary>
    private bool MoveTool(Point p)
    {
        if (_toolDrag is not { } from) return false;
        if (Photo is { Tool: PhotoTool.Eraser } eraser)
        {
            if (_scale <= 0) return true;
            eraser.EraseAlong(from.X / _scale, from.Y / _scale, p.X / _scale, p.Y / _scale);
            _toolDrag = p;
            return true;
        }
        if (Photo is { } photo && IsDrawing(photo.Tool)) _stroke.Add((p.X / _scale, p.Y / _scale));
        LayoutToolDrag(p);
        return true;
    }

    /// <summary>
    /// A null position ends the gesture without applying it; the eraser then cancels the strokes it
    /// has already made instead of committing them.
    /// </summary>
    private void EndTool(Point? at)
    {
        if (_toolDrag is not { } from) return;
        _toolDrag = null;
        HideToolDrag();
        if (Photo is { Tool: PhotoTool.Eraser } eraser)
        {
            if (at is { } end && _scale > 0)
            {
                eraser.EraseAlong(from.X / _scale, from.Y / _scale, end.X / _scale, end.Y / _scale);
                eraser.Commit();
                return;
            }
            eraser.CancelDrag();
            return;
        }

        if (at is not { } to || Photo is not { } photo || _scale <= 0) return;

        if (IsDrawing(photo.Tool))
        {
            _stroke.Add((to.X / _scale, to.Y / _scale));
            // Shift is read at release time, so the placed shape follows the key state at that
            // moment rather than the state during the drag.
            photo.PlaceShape(_stroke.ToArray(), ShiftDown());
            return;
        }

        if (photo.Tool == PhotoTool.Blur)
        {
            // The corners are ordered so a drag up or to the left still gives a positive size.
            // Example: from (100, 80) to (40, 20) at _scale 2 gives the rect (20, 10, 30, 30).
            double left = Math.Min(from.X, to.X);
            double top = Math.Min(from.Y, to.Y);
            photo.BlurAsync(new PhotoRect(left / _scale, top / _scale, Math.Abs(to.X - from.X) / _scale, Math.Abs(to.Y - from.Y) / _scale));
            return;
        }

        if (photo.Tool == PhotoTool.Callout)
        {
            // A callout with almost no drag gets a default tip 90 view pixels right of and 70
            // above the press; a click at (200, 200) puts the tip at (290, 130).
            Point tip = Math.Abs(to.X - from.X) > ClickReach || Math.Abs(to.Y - from.Y) > ClickReach
                ? to
                : new Point(from.X + 90, from.Y - 70);
            photo.PlaceCallout(from.X / _scale, from.Y / _scale, tip.X / _scale, tip.Y / _scale);
        }
    }

    /// <summary>
    /// Returns whether a gesture was running, which lets Escape fall back to other cancels.
    /// </summary>
    private bool CancelToolDrag()
    {
        if (_toolDrag is null) return false;
        _toolDrag = null;
        HideToolDrag();
        if (Photo is { Tool: PhotoTool.Eraser } photo) photo.CancelDrag();
        return true;
    }

    /// <summary>
    /// Reads the live key state, so it is right even while the pointer holds still.
    /// </summary>
    private static bool ShiftDown()
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// Subscribes only once. It listens on the root content with handledEventsToo set, so Shift
    /// changes reach the preview even when another element has already handled the key.
    /// </summary>
    private void HearShift()
    {
        if (_hearsShift || XamlRoot?.Content is not { } root) return;
        root.AddHandler(KeyDownEvent, new KeyEventHandler(OnShiftKey), true);
        root.AddHandler(KeyUpEvent, new KeyEventHandler(OnShiftKey), true);
        _hearsShift = true;
    }

    /// <summary>
    /// Lays the preview out again at the last stroke point (turned back into view pixels), so
    /// pressing or releasing Shift snaps or unsnaps the line without moving the pointer.
    /// </summary>
    private void OnShiftKey(object sender, KeyRoutedEventArgs e)
    {
        bool shift = e.Key is VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift;
        if (shift && _toolDrag.HasValue && _stroke.Count > 0 && Photo is { } photo && IsDrawing(photo.Tool))
        {
            var (x, y) = _stroke[_stroke.Count - 1];
            LayoutToolDrag(new Point(x * _scale, y * _scale));
        }
    }

    private void HideToolDrag()
    {
        BlurBox.Visibility = CalloutLine.Visibility = StrokePreview.Visibility =
            RectanglePreview.Visibility = EllipsePreview.Visibility = Visibility.Collapsed;
    }

    private void StylePreviews(PhotoViewModel photo)
    {
        PhotoColor ink = photo.ShapeInk;
        var stroke = new SolidColorBrush(Color.FromArgb(255, ink.R, ink.G, ink.B));
        // Thickness is scaled to view pixels and kept at least 1 so thin strokes stay visible when
        // zoomed out.
        double thickness = Math.Max(1, photo.ShapeThickness * _scale);
        foreach (Shape shape in new Shape[] { StrokePreview, RectanglePreview, EllipsePreview })
        {
            shape.Stroke = stroke;
            shape.StrokeThickness = thickness;
            shape.Opacity = photo.Tool == PhotoTool.Highlighter ? 0.4 : 1;
        }

        // Only rectangle and ellipse previews take the fill; with no fill colour they are left as
        // outlines.
        SolidColorBrush? fill = photo.ShapeFill is { } color
            ? new SolidColorBrush(Color.FromArgb(255, color.R, color.G, color.B))
            : null;
        RectanglePreview.Fill = EllipsePreview.Fill = fill;
    }

    private void LayoutToolDrag(Point to)
    {
        if (_toolDrag is not { } from || Photo is not { } photo) return;
        switch (photo.Tool)
        {
            case PhotoTool.Blur:
                Place(BlurBox, Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
                BlurBox.Visibility = Visibility.Visible;
                return;
            case PhotoTool.Callout:
                CalloutLine.X1 = from.X;
                CalloutLine.Y1 = from.Y;
                CalloutLine.X2 = to.X;
                CalloutLine.Y2 = to.Y;
                CalloutLine.Visibility = Visibility.Visible;
                return;
            // An arrow, or any of these tools with Shift held, redraws a line from the start
            // point; only an arrow with Shift snaps to 45 degrees. When Shift is let go after such
            // a line, the full freehand path is rebuilt from _stroke, and otherwise each move just
            // appends a point.
            case PhotoTool.Pen or PhotoTool.Highlighter or PhotoTool.Arrow:
            {
                PointCollection points = StrokePreview.Points;
                bool shift = ShiftDown();
                bool arrow = photo.Tool == PhotoTool.Arrow;
                if (arrow || shift)
                {
                    (double X, double Y) end = arrow && shift
                        ? ShapeConstraint.Snap45((from.X, from.Y), (to.X, to.Y))
                        : (to.X, to.Y);
                    points.Clear();
                    points.Add(from);
                    if (arrow && photo.ArrowStyle == ArrowStyle.Curved)
                    {
                        var control = ArrowGeometry.CurveControl((from.X, from.Y), end);
                        // A curved arrow samples 15 inner points at t = 1/16 … 15/16, so the
                        // preview has 17 points with both ends included.
                        for (int i = 1; i < 16; i++)
                        {
                            var (x, y) = ArrowGeometry.CurveAt((from.X, from.Y), control, end, i / 16.0);
                            points.Add(new Point(x, y));
                        }
                    }
                    points.Add(new Point(end.X, end.Y));
                    _straightPreview = true;
                }
                else if (_straightPreview)
                {
                    points.Clear();
                    foreach (var (x, y) in _stroke) points.Add(new Point(x * _scale, y * _scale));
                    _straightPreview = false;
                }
                else
                {
                    points.Add(to);
                }
                StrokePreview.Visibility = Visibility.Visible;
                return;
            }
            case PhotoTool.Rectangle or PhotoTool.Ellipse:
            {
                if (ShiftDown())
                {
                    var (x, y) = ShapeConstraint.Square((from.X, from.Y), (to.X, to.Y));
                    to = new Point(x, y);
                }
                Shape shape = photo.Tool == PhotoTool.Rectangle ? RectanglePreview : EllipsePreview;
                // The box is grown by half the stroke on each side so the stroke sits centred on
                // the dragged outline. Thickness 4 and a drag from (10, 10) to (50, 30) place the
                // shape at (8, 8), size 44 × 24.
                double half = shape.StrokeThickness / 2;
                Place(shape, Math.Min(from.X, to.X) - half, Math.Min(from.Y, to.Y) - half,
                    Math.Abs(to.X - from.X) + 2 * half, Math.Abs(to.Y - from.Y) + 2 * half);
                shape.Visibility = Visibility.Visible;
                return;
            }
        }
    }

    private void OnCropWheel(object sender, PointerRoutedEventArgs e)
    {
        // Zoom gets the wheel first; after that only a wheel over the selected pasted image's own
        // mark resizes it.
        if (WheelZoom(e)) return;
        if (Photo is not { } photo || photo.SelectedPastedImage is not { Mark: not null } pasted || _scale <= 0) return;

        var point = e.GetCurrentPoint(CropLayer);
        Guid? under = photo.Current?.MarkAt(point.Position.X / _scale, point.Position.Y / _scale, 0, false)?.Id;
        if (under != pasted.Id) return;

        e.Handled = true;
        _wheelRest += point.Properties.MouseWheelDelta;
        // One step per 120 units, with the remainder kept. Example: 60 gives 0 steps and leaves
        // 60, then 90 more makes 150, which gives 1 step and leaves 30. Division truncates toward
        // zero, so -150 gives -1 and leaves -30.
        int steps = _wheelRest / 120;
        _wheelRest %= 120;
        if (steps != 0) photo.StepMarkSize(steps);
    }

    /// <summary>
    /// Returns false when the area brush is off so the press can go to other handlers; after a
    /// paint press, MoveBrush keeps painting while _painting is set.
    /// </summary>
    private bool PressBrush(Point p)
    {
        if (Photo is not { IsBrushOn: true } || _scale <= 0) return false;
        Photo.PaintAt(p.X / _scale, p.Y / _scale);
        _painting = true;
        return true;
    }

    private bool MoveBrush(Point p)
    {
        if (!_painting || Photo is null) return false;
        Photo.PaintTo(p.X / _scale, p.Y / _scale);
        return true;
    }

    private void OnAiChanged(string property)
    {
        if (property == nameof(PhotoViewModel.AreaStrokes))
            LayoutStrokes();
        else if (property == nameof(PhotoViewModel.AiProgress) && Photo is { } photo)
        {
            // A null progress hides the bar; any value shows it.
            DownloadBar.Visibility = photo.AiProgress is null ? Visibility.Collapsed : Visibility.Visible;
            DownloadBar.Value = photo.AiProgress ?? 0;
        }
    }

    /// <summary>
    /// Rebuilds every area stroke from scratch, so it must run again whenever the strokes or _scale
    /// change.
    /// </summary>
    private void LayoutStrokes()
    {
        AreaLayer.Children.Clear();
        if (Photo is not { } photo || _scale <= 0) return;

        var accent = (Brush)Application.Current.Resources["SkinAccent"];
        foreach (AreaStroke stroke in photo.AreaStrokes)
        {
            var line = new Polyline
            {
                Stroke = accent,
                StrokeThickness = stroke.Size * _scale,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            foreach (var (x, y) in stroke.Points) line.Points.Add(new Point(x * _scale, y * _scale));
            // A one-point stroke gets a duplicate point so its round caps draw a dot instead of
            // nothing.
            if (stroke.Points.Count == 1) line.Points.Add(line.Points[0]);
            AreaLayer.Children.Add(line);
        }
    }

    private void OnEscapeInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Leaves early when nothing is waiting to be escaped (no marquee and no photo, or an idle
        // one) or the keys belong to something else. Otherwise a running tool gesture is cancelled
        // first, then a selection drag, and only if neither runs does the view model handle
        // Escape.
        if (_marquee is null && Photo is null or { IsEyedropperOn: false, HasAreaMask: false, CanRetryAi: false, Tool: PhotoTool.None, HasSelection: false }
            || !KeysAreOurs(args)) return;
        if (!CancelToolDrag() && !CancelSelectionDrag()) Photo?.Escape();
    }

    private async void OnRetryAiClick(object sender, RoutedEventArgs e)
    {
        if (Photo is { } photo) await photo.RetryAiAsync();
    }

    private void OnSnapshotClick(object sender, RoutedEventArgs e)
    {
        Main?.TakeSnapshot();
    }

    private void OnGrabTextClick(object sender, RoutedEventArgs e)
    {
        Main?.GrabText();
    }
}
