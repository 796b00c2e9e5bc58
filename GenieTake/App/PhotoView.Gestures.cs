using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;

namespace GenieTake.App;

/// <summary>
/// The photo room. One ScrollViewer hosts the picture and scrolls when the picture is bigger than the
/// window; space plus a drag (or the middle button always) pans it, two fingers pinch-zoom it, and a
/// mini-picture walks it. The selection tool picks, marquee-selects and moves objects.
/// </summary>
public sealed partial class PhotoView : UserControl
{
    // ─── The layer's own hold ─────────────────────────────────

    /// <summary>
    /// Hooks the crop layer's pointer events with handledEventsToo, so the press and its end are seen
    /// even when an element below has already handled them.
    /// </summary>
    private void HookStylusHold()
    {
        // Entering goes to the press handler too, so the layer can claim its hold before any press
        // reaches it.
        CropLayer.AddHandler(PointerEnteredEvent, new PointerEventHandler(OnCanvasPointerEntered), true);
        CropLayer.AddHandler(PointerPressedEvent, new PointerEventHandler(OnCanvasPointerEntered), true);
        CropLayer.AddHandler(PointerReleasedEvent, new PointerEventHandler(OnCanvasPointerExited), true);
        CropLayer.AddHandler(PointerCaptureLostEvent, new PointerEventHandler(OnCanvasPointerExited), true);
        CropLayer.AddHandler(PointerCanceledEvent, new PointerEventHandler(OnCanvasPointerExited), true);
        // Leaving the layer ends the hold only for a pointer not in contact, so a pressed stylus
        // dragging out keeps it.
        CropLayer.AddHandler(PointerExitedEvent, new PointerEventHandler((s, e) =>
        { if (!e.Pointer.IsInContact) OnCanvasPointerExited(s, e); }), true);
    }

    /// <summary>
    /// The layer keeps its manipulations from the viewer while the stylus asks for it; otherwise the
    /// system handles them.
    /// </summary>
    private void UpdateStylusHold()
    {
        // With None the viewer cannot turn the layer's gestures into scrolling.
        CropLayer.ManipulationMode = _stylus.KeepsFromViewer ? ManipulationModes.None : ManipulationModes.System;
    }

    // ─── Touch: one finger writes, two fingers do everything ──

    /// <summary>
    /// Remembers a placement a touch made with a placing tool, so a second finger landing on the same
    /// press can roll it back.
    /// </summary>
    private void RememberTouchPlacement(PointerRoutedEventArgs e, PhotoState before)
    {
        // Only a touch with Text or Stamp counts, and only when the press actually produced a new
        // state.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Touch
            && Photo is { Tool: PhotoTool.Text or PhotoTool.Number, Current: { } after }
            && !ReferenceEquals(after, before))
            _touchPlaced = (e.Pointer.PointerId, after);
    }

    /// <summary>
    /// Down toward the renderer. True when the press is two fingers' start: the first finger's one-touch
    /// gesture is rolled back and the pinch takes over.
    /// </summary>
    private bool PressTouch(PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != PointerDeviceType.Touch)
            return false;
        // While the card is being dragged, every touch is reported as taken, so it starts nothing
        // else.
        if (_overviewDrag is not null)
            return true;
        var pos = e.GetCurrentPoint(Viewer).Position;
        CropLayer.CapturePointer(e.Pointer);
        if (_touches.Down(e.Pointer.PointerId, pos.X, pos.Y))
        {
            var pinch = _touches.Move(e.Pointer.PointerId, pos.X, pos.Y);
            if (pinch is { } p && _scale > 0)
            {
                // The one-finger placement is retracted only if its finger is still one of the
                // two.
                if (_touchPlaced is { } placed && _touches.Has(placed.Pointer))
                    Photo?.RetractPlacement(placed.State);
                _touchPlaced = null;
                CancelDrags();
                // The anchor is the pinch's start point in picture units: host origin at viewer x
                // -176, start x 300 and scale 2 give (300 + 176) / 2 = 238.
                var shift = PictureHost.TransformToVisual(Viewer).TransformPoint(new Point(0, 0));
                _pinch = (_scale, (p.StartX - shift.X) / _scale, (p.StartY - shift.Y) / _scale);
            }
        }
        return _touches.Count > 1;
    }

    /// <summary>Behind a pinch. True when the press is two of this control's fingers.</summary>
    private bool MoveTouch(PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != PointerDeviceType.Touch)
            return false;
        var pos = e.GetCurrentPoint(Viewer).Position;
        if (_touches.Move(e.Pointer.PointerId, pos.X, pos.Y) is { } p && _pinch is { } pin
            && Photo is { } photo)
        {
            // The zoom is always relative to the scale at the pinch's start, so the factors never
            // compound from move to move.
            photo.ZoomTo(pin.StartScale * p.Factor);
            Viewer.UpdateLayout();
            // Puts the anchored picture point back under the pinch's current point.
            Viewer.ChangeView(PhotoViewModel.ScrollToKeep(pin.AnchorX, _scale, PictureMargin, p.X),
                              PhotoViewModel.ScrollToKeep(pin.AnchorY, _scale, PictureMargin, p.Y),
                              null, disableAnimation: true);
        }
        // While two or more fingers are down, the caller skips its one-finger handling.
        return _touches.Count > 1;
    }

    /// <summary>Behind a finger's lift.</summary>
    private void LiftTouch(PointerRoutedEventArgs e)
    {
        _touches.Up(e.Pointer.PointerId);
        // Once its finger lifts, a placement can no longer be retracted by a later finger.
        if (_touchPlaced?.Pointer == e.Pointer.PointerId)
            _touchPlaced = null;
        // A new pinch takes a fresh start scale and anchor.
        if (!_touches.IsPinching)
            _pinch = null;
    }

    /// <summary>
    /// Drops every gesture in flight before a pinch acts: the tool drag, the marquee and the group move,
    /// a crop or pasted drag, and the renderer's drag.
    /// </summary>
    private void CancelDrags()
    {
        CancelToolDrag();
        CancelSelectionDrag();
        _painting = false;
        _cropDrag = null;
        _pastedDrag = null;
        Photo?.CancelDrag();
    }

    /// <summary>
    /// The selection starts with the press: with ctrl it toggles the object under it, or starts an additive
    /// marquee over nothing; without, a press on an object owns the gesture until the lift.
    /// </summary>
    private bool PressSelection(PhotoViewModel photo, Point p, bool ctrl)
    {
        if (photo.Tool != PhotoTool.None || _scale <= 0)
            return false;
        if (ctrl)
        {
            // A ctrl press is always consumed: it toggles an object, or over nothing starts an
            // additive marquee.
            if (!photo.ToggleSelectionAt(p.X / _scale, p.Y / _scale))
                StartMarquee(p, add: true);
            return true;
        }
        // Without ctrl, a press on nothing is left to the other gestures.
        if (!photo.GroupAt(p.X / _scale, p.Y / _scale))
            return false;
        _groupDrag = (p, false);
        return true;
    }

    /// <summary>
    /// With the selection tool, a press starts a marquee instead of a crop gesture when it grabs no crop
    /// handle on a crop that fills the canvas, or when it grabs nothing at all.
    /// </summary>
    private static bool MarqueeInsteadOfCrop(PhotoViewModel photo, PhotoState state, CropHandle? handle)
    {
        if (photo == null || photo.Tool != PhotoTool.None)
            return false;
        var (cw, ch) = state.Frame.CanvasSize;
        // Half a unit of slack, so a crop 1199.6 wide on a 1200 canvas still counts as filling it.
        var canvasFilled = state.Frame.Crop.Width >= cw - 0.5 && state.Frame.Crop.Height >= ch - 0.5;
        // With no handle the press always marquees; a handle that grabs nothing marquees only on a
        // filled canvas.
        return handle is { } h ? h == CropHandle.None && canvasFilled : true;
    }

    private void StartMarquee(Point p, bool add)
    {
        _marquee = (p, p, add);
        LayoutMarquee();
    }

    /// <summary>The moving: the marquee follows at once, the group move once past its threshold.</summary>
    private bool MoveSelection(PhotoViewModel photo, Point p)
    {
        if (_marquee is { } m)
        { _marquee = m with { B = p }; LayoutMarquee(); return true; }
        if (_groupDrag is not { } g)
            return false;
        var (dx, dy) = (p.X - g.Start.X, p.Y - g.Start.Y);
        // An 8-unit dead zone on each axis, in view units. Once passed, the move stays live even
        // back inside it: dx 5 and dy 9 move.
        if (!g.Moved && Math.Abs(dx) <= 8 && Math.Abs(dy) <= 8)
            return true;
        _groupDrag = g with { Moved = true };
        // The offset is measured from the press, not the last move, and converted to picture
        // units.
        photo.PreviewGroupMove(dx / _scale, dy / _scale);
        return true;
    }

    /// <summary>
    /// Commits at the lift: a marquee selects what it enclosed; a group press is released, moved or not.
    /// Without apply, a moved group is committed as it stands.
    /// </summary>
    private void EndSelection(bool apply)
    {
        if (_marquee is { } m)
        {
            _marquee = null;
            Marquee.Visibility = Visibility.Collapsed;
            // A cancelled marquee or a zero scale selects nothing.
            if (apply && _scale > 0)
                Photo?.SelectInMarquee(m.A.X / _scale, m.A.Y / _scale, m.B.X / _scale, m.B.Y / _scale, m.Add);
        }
        if (_groupDrag is { } g)
        {
            _groupDrag = null;
            if (apply && _scale > 0)
                Photo?.ReleaseGroup(g.Start.X / _scale, g.Start.Y / _scale, g.Moved);
            else if (g.Moved)
                Photo?.Commit();
        }
    }

    private bool CancelSelectionDrag()
    {
        // Reports whether any selection gesture was in progress.
        var dragged = _marquee is not null || _groupDrag is not null;
        _marquee = null;
        Marquee.Visibility = Visibility.Collapsed;
        if (_groupDrag is not null)
        {
            _groupDrag = null;
            // Rolls back the group's previewed move.
            Photo?.CancelDrag();
        }
        return dragged;
    }

    private void LayoutMarquee()
    {
        if (_marquee is not { } m)
            return;
        Marquee.Visibility = Visibility.Visible;
        // Normalised so drags up or left still give positive sizes.
        Place(Marquee, Math.Min(m.A.X, m.B.X), Math.Min(m.A.Y, m.B.Y), Math.Abs(m.B.X - m.A.X), Math.Abs(m.B.Y - m.A.Y));
    }

    // ─── The mini-picture ──────────────────────────────────────

    /// <summary>
    /// Places the overview's outline to match what the scroll is showing, and pads the scroll with room
    /// for the card. When the outline covers the whole picture, or there is no picture, the card hides.
    /// </summary>
    private void LayoutOverview()
    {
        // With no picture, no overview or a zero scale, the card hides and its room goes.
        if (Photo is not { ShowsOverview: true, Current: { } state } || _scale <= 0)
        { HideOverview(); return; }
        var (cw, ch) = state.Frame.CanvasSize;
        var (w, h) = PhotoViewModel.OverviewSize(cw, ch);
        // Canvas and image are kept the same size so the outline's coordinates fall on the image.
        OverviewCanvas.Width = OverviewImage.Width = w;
        OverviewCanvas.Height = OverviewImage.Height = h;
        var (ox, ow) = PhotoViewModel.OverviewSpan(cw, _scale, Viewer.ViewportWidth, Viewer.HorizontalOffset, PictureMargin, w);
        var (oy, oh) = PhotoViewModel.OverviewSpan(ch, _scale, Viewer.ViewportHeight, Viewer.VerticalOffset, PictureMargin, h);
        Canvas.SetLeft(OverviewOutline, ox);
        Canvas.SetTop(OverviewOutline, oy);
        OverviewOutline.Width = ow;
        OverviewOutline.Height = oh;
        // The rectangle covers the whole picture: no scroll is left worth opening the card for.
        if (ox < 0.01 && oy < 0.01 && ow > w - 0.01 && oh > h - 0.01)
        { HideOverview(); return; }
        Overview.Visibility = Visibility.Visible;
        // The room covers the card plus its surround, so every part of the picture can be scrolled
        // out from under it.
        SetRoom(PhotoViewModel.OverviewRoom(cw, _scale, Viewer.ViewportWidth, PictureMargin, w + OverviewCardAround),
                PhotoViewModel.OverviewRoom(ch, _scale, Viewer.ViewportHeight, PictureMargin, h + OverviewCardAround));
    }

    /// <summary>Closes the card and removes the room it padded the scroll with.</summary>
    private void HideOverview()
    {
        Overview.Visibility = Visibility.Collapsed;
        SetRoom(0, 0);
    }

    /// <summary>Pads the picture host's right and bottom margins with the card's room.</summary>
    private void SetRoom(double x, double y)
    {
        // An unchanged room leaves the margin alone.
        if (x == _roomX && y == _roomY)
            return;
        _roomX = x;
        _roomY = y;
        // The base PictureMargin is the same padding the overview calculations take as their margin.
        PictureHost.Margin = new Thickness(PictureMargin, PictureMargin, PictureMargin + x, PictureMargin + y);
    }

    /// <summary>
    /// A left press on the outline grabs it where it is; off it, the view first centres on the pressed
    /// point, and the drag goes on from there.
    /// </summary>
    private void OnOverviewPressed(object sender, PointerRoutedEventArgs e)
    {
        EndZoomEdit(true);
        var pointer = e.GetCurrentPoint(OverviewCanvas);
        // Only a left press starts the card's drag, and never over another running gesture.
        if (Photo?.Current is not { } st || !pointer.Properties.IsLeftButtonPressed || _toolDrag is not null || _cropDrag is not null || _pastedDrag is not null
            || _painting || _pan is not null || _pinch is not null || _overviewDrag is not null)
            return;
        var p = pointer.Position;
        var (hOff, vOff) = (Viewer.HorizontalOffset, Viewer.VerticalOffset);
        var onOutline = p.X >= Canvas.GetLeft(OverviewOutline) && p.X <= Canvas.GetLeft(OverviewOutline) + OverviewOutline.Width
                     && p.Y >= Canvas.GetTop(OverviewOutline) && p.Y <= Canvas.GetTop(OverviewOutline) + OverviewOutline.Height;
        if (!onOutline)
        {
            var (cw, ch) = st.Frame.CanvasSize;
            // The room is passed in because it lengthens the scroll extent.
            hOff = PhotoViewModel.OverviewCentre(cw, _scale, Viewer.ViewportWidth, PictureMargin, OverviewCanvas.Width, p.X, _roomX);
            vOff = PhotoViewModel.OverviewCentre(ch, _scale, Viewer.ViewportHeight, PictureMargin, OverviewCanvas.Height, p.Y, _roomY);
            Viewer.ChangeView(hOff, vOff, null, disableAnimation: true);
        }
        // The drag stores its grip and starting offsets, so every move is absolute from the press.
        _overviewDrag = (p, hOff, vOff);
        OverviewCanvas.CapturePointer(e.Pointer);
        // The tooltip stays shut and disabled for the whole drag; EndOverviewDrag enables it
        // again.
        OverviewTip.IsOpen = false;
        OverviewTip.IsEnabled = false;
        e.Handled = true;
    }

    /// <summary>Scrolls by the cursor's travel since the press, mapped from the card to the picture.</summary>
    private void OnOverviewMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_overviewDrag is not { } g || Photo?.Current is not { } st)
            return;
        var p = e.GetCurrentPoint(OverviewCanvas).Position;
        var (cw, ch) = st.Frame.CanvasSize;
        Viewer.ChangeView(PhotoViewModel.OverviewDrag(g.StartX, g.Grip.X, p.X, cw, _scale, Viewer.ViewportWidth, PictureMargin, OverviewCanvas.Width, _roomX),
                          PhotoViewModel.OverviewDrag(g.StartY, g.Grip.Y, p.Y, ch, _scale, Viewer.ViewportHeight, PictureMargin, OverviewCanvas.Height, _roomY), null, disableAnimation: true);
        e.Handled = true;
    }

    private void OnOverviewReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_overviewDrag is null)
            return;
        OverviewCanvas.ReleasePointerCapture(e.Pointer);
        EndOverviewDrag();
        e.Handled = true;
    }

    /// <summary>
    /// A lost capture ends the drag with no release to handle.
    /// </summary>
    private void OnOverviewCaptureLost(object sender, PointerRoutedEventArgs e) => EndOverviewDrag();

    /// <summary>Ends the card's drag at the lift and at the capture's loss, and lets its tooltip show again.</summary>
    private void EndOverviewDrag()
    {
        _overviewDrag = null;
        OverviewTip.IsEnabled = true;
    }

    /// <summary>
    /// The wheel over the card scrolls the picture: vertical by default, horizontal with shift or with a
    /// horizontal wheel; a zooming wheel is handled first.
    /// </summary>
    private void OnOverviewWheel(object sender, PointerRoutedEventArgs e)
    {
        if (WheelZoom(e))
            return;
        var pt = e.GetCurrentPoint(Viewer);
        var clicks = pt.Properties.MouseWheelDelta; // 120 per click, signed
        // A horizontal wheel adds its delta, so a positive one scrolls right. Shift and the plain
        // wheel subtract: one click up (+120) scrolls 120 left or up.
        if (pt.Properties.IsHorizontalMouseWheel)
            Viewer.ChangeView(Viewer.HorizontalOffset + clicks, null, null);
        else if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
            Viewer.ChangeView(Viewer.HorizontalOffset - clicks, null, null);
        else
            Viewer.ChangeView(null, Viewer.VerticalOffset - clicks, null);
        e.Handled = true;
    }

    // ─── Space's, and middle's ────────────────────────────────
    //
    // Space plus a left drag is the viewer's pan; a middle drag is the same gesture with no key. The cursor
    // says which: a hand while space is down, the four arrows while the drag is walking.

    /// <summary>Whether a held space belongs to this view: it is shown, has a picture, and the focus allows it.</summary>
    private bool SpaceIsOurs => PhotoViewModel.SpaceIsOurs(Visibility == Visibility.Visible, Photo is { HasPicture: true }, SpaceFocus);

    /// <summary>What holds the keyboard focus, as far as the space key is concerned.</summary>
    private SpaceFocus SpaceFocus
    {
        get
        {
            if (XamlRoot is not { } root)
                return SpaceFocus.Nothing;
            // Buttons and list items get their own kinds because space also acts on them.
            return FocusManager.GetFocusedElement(root) switch
            {
                null => SpaceFocus.Nothing,
                var f when ReferenceEquals(f, this) || ReferenceEquals(f, Viewer) => SpaceFocus.Photo,
                ButtonBase => SpaceFocus.Button,
                ListViewItem => SpaceFocus.ListItem,
                _ => SpaceFocus.Other,
            };
        }
    }

    /// <summary>
    /// Reads the key's live state on this thread, independent of any event.
    /// </summary>
    private static bool SpaceDown =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Space).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>A mouse press that pans: the middle button, or the left one with our space held.</summary>
    private bool IsPanPress(PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse)
            return false;
        var props = e.GetCurrentPoint(Viewer).Properties;
        // A left press pans only while space is held and belongs to this view.
        return PhotoViewModel.IsPanPress(props.IsLeftButtonPressed, props.IsMiddleButtonPressed, props.IsRightButtonPressed,
                                         props.IsLeftButtonPressed && SpaceDown && SpaceIsOurs);
    }

    /// <summary>The window's key events: tracks key repeat, and for space takes the key and updates the cursor.</summary>
    public void OnWindowSpace(KeyRoutedEventArgs e, bool down)
    {
        if (down)
            _keyRepeat = e.KeyStatus.WasKeyDown;
        if (e.Key != VirtualKey.Space)
            return;
        // Space is taken only when ours, so a focused button or list item still receives it.
        e.Handled = SpaceIsOurs;
        ShowPanCursor(down);
    }

    public void RefreshPanCursor() => ShowPanCursor(SpaceDown);

    // What the cursor shows: the pan's two faces while it is held or walked, the eyedropper's cross while
    // it is on, the default otherwise.
    private void ShowPanCursor(bool spaceDown)
    {
        var pan = PhotoViewModel.PanCursorFor(_pan is not null, spaceDown, SpaceIsOurs);
        var cross = Photo?.IsEyedropperOn ?? false;
        // The cursor is assigned only when the pan face or the cross changes.
        if (pan == _panCursor && cross == _crossShown)
            return;
        _panCursor = pan;
        _crossShown = cross;
        // A pan face wins over the eyedropper's cross.
        ProtectedCursor = pan switch
        {
            PanCursor.Hand => InputSystemCursor.Create(InputSystemCursorShape.Hand),
            PanCursor.Move => InputSystemCursor.Create(InputSystemCursorShape.SizeAll),
            _ => cross ? InputSystemCursor.Create(InputSystemCursorShape.Cross) : null,
        };
    }

    /// <summary>A pan press: a middle button always, a left one with space; never from a finger.</summary>
    private void OnPanPressed(object sender, PointerRoutedEventArgs e)
    {
        EndZoomEdit(true);
        // The eyedropper gets the press first and consumes it.
        if (PressEyedropper(e))
            return;
        // A pan never starts over another gesture, nor from a non-mouse pointer.
        if (Photo is not { HasPicture: true } || !IsPanPress(e) || _toolDrag is not null || _cropDrag is not null || _pastedDrag is not null
            || _painting || _overviewDrag is not null)
            return;
        _pan = (e.GetCurrentPoint(Viewer).Position, Viewer.HorizontalOffset, Viewer.VerticalOffset);
        Viewer.CapturePointer(e.Pointer);
        // With the pan now set, the cursor turns to the walking arrows.
        ShowPanCursor(SpaceDown);
        e.Handled = true;
    }

    private void OnPanMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_pan is not { } g)
            return;
        var p = e.GetCurrentPoint(Viewer).Position;
        Viewer.ChangeView(PhotoViewModel.PanTo(g.H, g.Start.X, p.X), PhotoViewModel.PanTo(g.V, g.Start.Y, p.Y), null, disableAnimation: true);
        e.Handled = true;
    }

    private void OnPanReleased(object sender, PointerRoutedEventArgs e)
    {
        // The eyedropper gets the release first.
        if (ReleaseEyedropper(e))
            return;
        if (_pan is null)
            return;
        Viewer.ReleasePointerCapture(e.Pointer);
        EndPan();
        e.Handled = true;
    }

    private void OnPanCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // A lost capture ends an eyedropper press as well as the pan.
        _eyedropperPointer = null;
        EndPan();
    }

    private void EndPan()
    {
        _pan = null;
        // With the pan cleared, the cursor falls back to the hand if space is still held.
        ShowPanCursor(SpaceDown);
    }
}
