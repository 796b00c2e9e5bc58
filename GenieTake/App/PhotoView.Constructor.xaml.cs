using System;
using System.Collections.Generic;
using Windows.System;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace GenieTake.App;

public sealed partial class PhotoView : UserControl
{
    // The main keyboard's plus/equals and minus keys have no named VirtualKey member.
    const VirtualKey PlusKey = (VirtualKey)187;
    const VirtualKey MinusKey = (VirtualKey)189;

    readonly List<(double, double)> _stroke = new();
    readonly PinchGesture _touches = new();
    readonly StylusHold _stylus = new();

    public PhotoView()
    {
        InitializeComponent();
        CommandKey.ForPlatform(KeyboardAccelerators);

        // Registered with handledEventsToo so the release still commits after the ruler's own
        // handling has marked it handled.
        Ruler.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => Photo?.Commit()), true);
        Strip.AddHandler(KeyDownEvent, new KeyEventHandler(OnStripKeyDown), true);
        // handledEventsToo lets the wheel reach this handler even when the scroll viewer has
        // already handled it.
        Viewer.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnViewerWheel), true);

        // Zoom shortcuts on both the main keyboard and the number pad.
        foreach (var (key, zoom) in new (VirtualKey, Action<PhotoViewModel>)[]
        {
            (PlusKey, p => p.ZoomIn()),
            (VirtualKey.Add, p => p.ZoomIn()),
            (MinusKey, p => p.ZoomOut()),
            (VirtualKey.Subtract, p => p.ZoomOut()),
            (VirtualKey.Number0, p => p.ZoomToFit()),
            (VirtualKey.NumberPad0, p => p.ZoomToFit()),
            (VirtualKey.Number1, p => p.ZoomToActualPixels()),
            (VirtualKey.NumberPad1, p => p.ZoomToActualPixels()),
        })
            AddZoomKey(key, CommandKey.Modifier, zoom);
        // Typing a plus on the main keyboard usually needs Shift, so Shift with the modifier must
        // zoom in as well.
        AddZoomKey(PlusKey, CommandKey.Modifier | VirtualKeyModifiers.Shift, p => p.ZoomIn());

        foreach (var tool in "TPHAREBNCXVI")
            AddToolKey(tool);

        PictureHost.Margin = new Thickness(PictureMargin);
        // Also registered for handled events, so panning can start even when a child has already
        // handled the press.
        Viewer.AddHandler(PointerPressedEvent, new PointerEventHandler(OnPanPressed), true);
        Viewer.PointerMoved += OnPanMoved;
        Viewer.PointerReleased += OnPanReleased;
        Viewer.PointerCaptureLost += OnPanCaptureLost;
        Viewer.ViewChanged += (_, _) => LayoutOverview();
        Viewer.SizeChanged += (_, _) => LayoutOverview();
        PictureHost.SizeChanged += (_, _) => LayoutOverview();
        HookStylusHold();
        PointerEntered += (_, _) => RefreshPanCursor();

        // The root is kept so Unloaded unsubscribes from the same XamlRoot it subscribed to, even
        // if XamlRoot has changed or cleared by then.
        XamlRoot? root = null;
        Loaded += (_, _) =>
        {
            root = XamlRoot;
            if (root != null)
                root.Changed += OnXamlRootChanged;
        };
        Unloaded += (_, _) =>
        {
            if (root != null)
                root.Changed -= OnXamlRootChanged;
            root = null;
        };
    }

    /// <summary>
    /// Redraw when the window moves to a display whose scale differs from the one the view
    /// model last rendered for.
    /// </summary>
    void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs e)
    {
        // Redraw only when the scale really differs, so other root changes (size, visibility) cost
        // nothing.
        if (Photo is { } photo && sender.RasterizationScale != photo.DisplayScale)
            Update();
    }

    /// <summary>
    /// Register a zoom shortcut that zooms around the view's centre, when the keys are ours.
    /// </summary>
    void AddZoomKey(VirtualKey key, VirtualKeyModifiers modifiers, Action<PhotoViewModel> zoom)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            if (KeysAreOurs(args))
                ZoomAround(zoom, null);
        };
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Place and size each of the group's pasted pattern rectangles from their
    /// photo coordinates (scaled to view pixels), then pivot each on its centre
    /// and rotate it by its angle.
    /// </summary>
    void LayoutGroup()
    {
        // With no usable scale or no group, the list is empty and every rectangle gets removed
        // below.
        var poses = _scale <= 0 || Photo is not { HasGroup: true } ? Array.Empty<PastedPose>() : Photo.GroupPoses;

        // Trim surplus rectangles (the group shrank, or cleared).
        while (GroupLayer.Children.Count > poses.Count)
            GroupLayer.Children.RemoveAt(GroupLayer.Children.Count - 1);

        // Grow to the right count, each a bare dashed outline in the marquee's
        // stroke, laid out by its pose transform.
        while (GroupLayer.Children.Count < poses.Count)
            GroupLayer.Children.Add(new Rectangle
            {
                Stroke = Marquee.Stroke,
                StrokeThickness = 2,
                StrokeDashArray = [3, 2],
                RenderTransform = new RotateTransform(),
            });

        for (int i = 0; i < poses.Count; i++)
        {
            var p = poses[i];
            var rect = (Rectangle)GroupLayer.Children[i];
            var w = p.Width * _scale;
            var h = p.Height * _scale;
            var tf = (RotateTransform)rect.RenderTransform;
            // The rotation centre is relative to the rectangle, so the middle is half its scaled
            // size.
            tf.CenterX = w / 2;
            tf.CenterY = h / 2;
            tf.Angle = p.Angle;
            // The pose point is the centre. X=100, Width=40 at scale 0.5 gives w=20,
            // left=50-10=40.
            Place(rect, p.X * _scale - w / 2, p.Y * _scale - h / 2, w, h);
        }
    }

    /// <summary>
    /// Align by the <see cref="PhotoAlign"/> value the menu's Align choices pass by name as
    /// their tag.
    /// </summary>
    void OnAlignClick(object sender, RoutedEventArgs e)
    {
        // A tag that isn't a PhotoAlign name does nothing; parsing is case-sensitive.
        if (sender is MenuFlyoutItem { Tag: string tag } && Enum.TryParse<PhotoAlign>(tag, out var align))
            Photo?.Align(align);
    }

    /// <summary>
    /// Crop the photo to the marquee (Image ▸ Crop to Selection); when it crops, the aspect
    /// picker follows the aspect the view model now has.
    /// </summary>
    void OnCropToSelectionClick(object sender, RoutedEventArgs e)
    {
        var photo = Photo;
        // The picker's item order must follow the aspect enum, since its value is used as the
        // index.
        if (photo?.CropToSelection() == true)
            AspectPicker.SelectedIndex = (int)photo.Aspect;
    }
}
