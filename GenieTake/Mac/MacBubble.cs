using Microsoft.UI.Dispatching;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Persona;
using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>
/// The platform's Bubble: a borderless panel you drag by any point, with a right-click menu, that draws the shared Bubble rendering (the shared crop, the shared image math, the
/// shared follow smoothing) into its own layer. Its placement math is the shared one.
///
/// Every member must be called on the main thread.
/// </summary>
internal sealed class MacBubble
{
    private readonly DispatcherQueue _ui;
    private readonly MacFeedRead _read;
    private readonly Func<FaceBox?> _face;

    private MacWindowPanel? _panel, _wave, _badge;
    private DispatcherQueueTimer? _timer;
    private MainViewModel? _vm;
    private BubbleSettings _settings;
    private readonly BubbleFaceFollow _follow = new();
    private byte[] _nv12;          // the frame being drawn: the last one that arrived, or the dark placeholder
    /// <summary>
    /// 1920 × 1080 luma bytes plus half as many chroma bytes is 3,110,400, one 1080p NV12 frame. A
    /// read fills this second buffer, so the frame being drawn is never overwritten mid-read.
    /// </summary>
    private byte[] _reading = new byte[Nv12Blend.FrameBytes];
    private byte[]? _placeholder;  // drawn once, shared read-only, until a frame arrives
    private bool _hasFrame;
    private double _x, _y, _side;
    private double _scale = 1;
    private InkRect _work;
    private SKBitmap? _picture;
    private long _lastFrame = System.Diagnostics.Stopwatch.GetTimestamp();
    // The drag, and panning inside the circle: which of the two point moves gathered the events, where the window is, and how the settings were at the start.
    private bool _dragging, _panning;
    private BubbleSettings _panStart = default!;
    private (double X, double Y) _grab, _panFrom;
    // The sound wave under the Bubble: its own little non-activating panel so the frames draw into exactly the area beneath the circle, and only while the microphone is being recorded.
    private double _waveLevel, _wavePhase;
    private byte[] _waveBgra = [];
    // The badge naming the marked-up screen: painted once and redrawn only when the name or the size changes, so an idle shared screen costs nothing.
    private (string Name, double Scale) _badgeDrawn = ("", 0);
    private (double W, double H) _badgeSize;
    // Drawing the badge is the only thing here that can throw: a font problem on this machine must not end the demo, so it is logged once and the Bubble goes on without it.
    private bool _badgeFailed;
    /// <summary>Scroll wheel turns not yet applied: they are summed and applied on the next redraw tick.</summary>
    private int _wheel;

    // The right-click menu's entries, in order; the "-" separators take the indices in between.
    private const int MenuCircle = 0, MenuRoundedSquare = 1, MenuMirror = 3, MenuSnap = 4, MenuRecord = 6, MenuStopMarkup = 7, MenuHide = 8;

    public MacBubble(DispatcherQueue ui, MacFeedRead read, Func<FaceBox?> face)
    {
        _ui = ui;
        _read = read;
        _face = face;
        // These only matter until Open, whose Place replaces them with the view model's settings.
        _settings = new(BubbleShape.Circle, 200, null, null, BubbleCrop.Center, false, 1.0, 0.5, 0.5, true);
        _nv12 = new byte[Nv12Blend.FrameBytes];
    }

    public bool IsOpen => _panel != null;

    public void Update(MainViewModel vm)
    {
        _vm = vm;
        if (!vm.BubbleOpen) { Close(); return; }
        if (_panel != null) { Apply(vm.Bubble); return; }
        // The panel already exists, so only the settings Apply takes change. Otherwise the Bubble
        // opens.
        try { Open(vm.Bubble); }
        catch (Exception e)
        {
            // Open can throw after creating panels or subscribing, so Close undoes whatever part
            // of it ran.
            Close();
            App.App.Log($"Could not open the Bubble: {e}");
            vm.ShowError("Could not open the Bubble: " + e.Message);
            // Turned off so the next Update does not try to open it again.
            vm.BubbleOpen = false;
        }
    }

    /// <summary>Closes the Bubble, whatever it was doing: the close button, the main window going away, or the app ending. The feed belongs to the tool, not to the Bubble.</summary>
    public void Close()
    {
        _timer?.Stop();
        _timer = null;
        _panel?.Dispose();
        _wave?.Dispose();
        _badge?.Dispose();
        _panel = null;
        _wave = null;
        _badge = null;
        _picture?.Dispose();
        _picture = null;
        _dragging = _panning = false;
        // Close can run more than once; removing a handler that is not subscribed does nothing.
        MacWindowPanel.ScreensChanged -= OnScreensChanged;
    }

    private void Open(BubbleSettings settings)
    {
        // Fully transparent outside the circle, so only the shape is there: the surrounding rectangle is never painted with anything.
        _panel = MacWindowPanel.Create(MacWindow.Modal, MacPanelMouse.WhereDrawn, false);
        _panel.SetCursor(MacCursor.OpenHand);
        _panel.Event += OnEvent;
        // The wave and the badge do not reach a click, and being separate little panels is what lets each show its own pixels underneath the main panel without covering it.
        try
        {
            _wave = MacWindowPanel.Create(MacWindow.Modal, MacPanelMouse.Through, true);
            _badge = MacWindowPanel.Create(MacWindow.Modal, MacPanelMouse.Through, true);
        }
        catch (Exception e)
        {
            // Two extra transparent panels; without them the Bubble still runs, it just has no wave or badge.
            App.App.Log("The Bubble's sound wave and sharing badge could not be made: " + e.Message);
        }
        _badgeFailed = false;
        // No drawable badge matches this, because an empty name returns before the comparison. The
        // first real name is therefore always drawn.
        _badgeDrawn = ("", 0);
        MacWindowPanel.ScreensChanged += OnScreensChanged;
        // Placed and drawn before Show, so the panel first appears at its place with a picture.
        Place(settings, keepPlace: false);
        Render();
        _panel.Show(true);

        _timer = _ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1.0 / 30);
        // The wheel resize runs before Render, so the tick draws at the new size. Guarded confines
        // a failure to the Bubble.
        _timer.Tick += (_, _) => Guarded(() => { ResizeByWheel(); Render(); });
        _timer.Start();
    }

    /// <summary>New settings from the main thread: snapping turning on at runtime snaps to the nearest corner.</summary>
    private void Apply(BubbleSettings pending)
    {
        // Worked out before the line below, because after it both sides would agree.
        bool snapJustTurnedOn = pending.SnapToCorner && !_settings.SnapToCorner;
        // Only these four come from the view model. Position, size, zoom and pan stay as the
        // Bubble has them.
        _settings = _settings with
        {
            Shape = pending.Shape,
            Mirror = pending.Mirror,
            Crop = pending.Crop,
            SnapToCorner = pending.SnapToCorner,
        };
        // During a drag the release's Settle does the snapping.
        if (snapJustTurnedOn && !_dragging) Settle(); else Render();
    }

    /// <summary>A drawing or geometry failure ends the Bubble alone, with the reason and the original exception in the diagnostics log; the demo and the main window stay up.</summary>
    private void Guarded(Action work)
    {
        // A tick or event queued before Close finds no panel and does nothing.
        if (_panel == null) return;
        try { work(); }
        catch (Exception e)
        {
            App.App.Log($"The Bubble failed and was closed: {e}");
            Close();
            if (_vm is { } v) { v.ShowError("The Bubble stopped: " + e.Message); v.BubbleOpen = false; }
        }
    }

    /// <summary>A display change re-places the Bubble from where it was rather than from its default corner.</summary>
    private void OnScreensChanged() => Guarded(() =>
    {
        if (_dragging) return; // the drag's end re-places in full
        Place(_settings, keepPlace: true);
        Render();
        _vm?.MoveBubble((int)Math.Round(_x), (int)Math.Round(_y));
    });

    /// <summary>
    /// Places the window by the shared rules: the position is what <see cref="BubbleGeometry.Snap"/> answers, on the work area of the display it is on.
    /// The display's scale turns the size into pixels.
    /// </summary>
    private void Place(BubbleSettings settings, bool keepPlace)
    {
        _settings = settings;
        var displays = MacWindowPanel.Displays();
        // MainDisplay is never null: a Mac has a main display, and whoever asks without one is wrong. Saying so beats a "?." hiding a System.NullReferenceException.
        var main = MacWindowPanel.MainDisplay(displays) ?? throw new InvalidOperationException("macOS has no display to show it on.");
        // Keeping the place needs a size already placed. On the first Place, _side is 0 and the
        // stored settings are used.
        bool kept = keepPlace && _side > 0;
        bool restored = kept || settings is { X: not null, Y: not null };
        double size = settings.Size;
        (double X, double Y) center = kept ? (_x + _side / 2, _y + _side / 2)
            : (settings.X.GetValueOrDefault() + size / 2, settings.Y.GetValueOrDefault() + size / 2);
        int containing = restored ? MacWindowGeometry.DisplayAt(displays, center.X, center.Y) : -1;
        // The display under the centre. If the centre is on none, for example a display was
        // removed, the nearest one is used. With nothing to restore, the main display is used.
        var display = containing >= 0 ? displays[containing] : restored ? Nearest(displays, center.X, center.Y) : main;
        _side = size;
        _scale = display.Scale;
        _work = display.Work;
        var work = new ScreenRect((int)_work.X, (int)_work.Y, (int)_work.Width, (int)_work.Height);
        int px = (int)Math.Round(size);
        (_x, _y) = BubbleGeometry.Snap(restored
            ? new ScreenRect((int)Math.Round(center.X - size / 2), (int)Math.Round(center.Y - size / 2), px, px)
            : new ScreenRect(work.X + work.Width - px, work.Y + work.Height - px, px, px), // bottom right, as the other platforms start it
            work, 1, settings.SnapToCorner);
        _panel?.Place(_x, _y, _side, _side);
    }

    /// <summary>The display whose frame is nearest the point.</summary>
    private static MacDisplay Nearest(IReadOnlyList<MacDisplay> displays, double x, double y) =>
        // Nearest by the squared distance to each display's frame: zero for the one it is on.
        displays.MinBy(d =>
        {
            // Clamping gives the frame's nearest point. Comparing squared distances keeps the
            // order without a square root. For example, (2000, 100) against a frame from 0 to 1440
            // gives 560² = 313,600.
            double cx = Math.Clamp(x, d.Frame.X, d.Frame.X + d.Frame.Width), cy = Math.Clamp(y, d.Frame.Y, d.Frame.Y + d.Frame.Height);
            return Math.Pow(cx - x, 2) + Math.Pow(cy - y, 2);
        });

    /// <summary>Puts the window at its settled place: the same rule the launch position goes through, which is what moves it off a display it no longer fits on.</summary>
    private void Settle()
    {
        Place(_settings, keepPlace: true);
        // Keeps the settings' position equal to the one reported to the view model below.
        _settings = _settings with { X = (int)Math.Round(_x), Y = (int)Math.Round(_y) };
        Render();
        _vm?.MoveBubble((int)Math.Round(_x), (int)Math.Round(_y));
    }

    /// <summary>
    /// Draws the newest frame, or the dark placeholder when the feed is stale or unavailable, then the sound wave and the badge.
    /// </summary>
    private void Render()
    {
        if (_panel == null || _side <= 0) return;
        var status = _read(_reading);
        // Swapping instead of copying: the old drawn buffer becomes the next read target.
        if (status is FrameReadStatus.New) { (_nv12, _reading) = (_reading, _nv12); _hasFrame = true; }
        else if (status is FrameReadStatus.Stale or FrameReadStatus.Unavailable || !_hasFrame)
        {
            (_placeholder ??= DarkFrame()).CopyTo(_nv12, 0);
            _hasFrame = false;
        }

        // At least one pixel. For example, a 200 side at scale 2 gives 400.
        int px = Math.Max(1, (int)Math.Round(_side * _scale));
        // Square, so the width alone tells whether the pixel size changed.
        if (_picture == null || _picture.Width != px)
        {
            _picture?.Dispose();
            _picture = MacWindowDrawing.NewBitmap(px, px);
        }

        // The shared rules: face follow smooths the face box's centre toward where one is, and each shape crops its own square (a macOS camera is NV12; no conversion
        // ever happens on the Mac feed). Premultiplied so the transparent outside the shape stays transparent.
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        double seconds = (double)(now - _lastFrame) / System.Diagnostics.Stopwatch.Frequency;
        _lastFrame = now;
        (double X, double Y)? follow = _settings.Crop == BubbleCrop.FollowFace
            ? _follow.Step(_face(), seconds) : null;
        // The placeholder uses the centre crop. Follow still steps, so its smoothing stays
        // current.
        var crop = _hasFrame ? BubbleGeometry.Crop(_settings, follow) : BubbleGeometry.CenterCrop;
        // A capture that stopped leaves its last picture in the shared buffer with no way to say so any more; the dark frame is what makes the circle look off,
        // rather than an old picture looking live.
        BubbleImage.Render(_nv12, crop, px, mirror: _settings.Mirror && _hasFrame, _settings.Shape, _picture.GetPixelSpan());
        if (!_hasFrame) MacWindowDrawing.PlaceholderText(_picture, px);
        _panel.SetImage(_picture.GetPixelSpan(), px, px);
        RenderWave(seconds);
        RenderBadge();
    }

    /// <summary>The dark frame drawn until a frame arrives.</summary>
    private static byte[] DarkFrame()
    {
        // The same 3,110,400 bytes as the frame buffers, so CopyTo fills _nv12 exactly.
        var f = new byte[Nv12Blend.FrameBytes];
        f.AsSpan(0, Nv12Blend.LumaBytes).Fill(18);     // luma: dark
        f.AsSpan(Nv12Blend.LumaBytes).Fill(128);       // chroma: neutral
        return f;
    }

    /// <summary>The wave's height in logical points: a fifth of the Bubble, so it reads in proportion at any size.</summary>
    private double WaveHeight => Math.Max(20, _side / 5);

    /// <summary>
    /// The sound wave beneath the Bubble while the microphone is being recorded. It draws in pixels, like every other drawing here, so on a screen scaled above 100 percent
    /// it is as crisp as the Bubble itself.
    /// </summary>
    private void RenderWave(double seconds)
    {
        if (_wave == null || _vm == null) return;
        double target = _vm.IsRecordingAudioLevelVisible ? _vm.MicrophoneLevel : -1;
        if (target < 0)
        {
            _wave.Show(false);
            _waveLevel = 0;
            return;
        }
        int px = (int)Math.Round(_side * _scale), pw = (int)Math.Round(WaveHeight * _scale);
        // Reallocated only when the size changes. For example, side 200, scale 2 and wave 40 give
        // 400 × 80 × 4 = 128,000 bytes.
        if (_waveBgra.Length != px * pw * 4) _waveBgra = new byte[px * pw * 4];
        _waveLevel = AudioWave.Follow(_waveLevel, target, seconds);
        // Advances 4 radians per second, wrapped at 20π to keep the value small.
        _wavePhase = (_wavePhase + seconds * 4) % (20 * Math.PI);
        AudioWave.Render(_waveBgra, px, pw, _waveLevel, _wavePhase);
        _wave.SetImage(_waveBgra, px, pw);
        // Below the Bubble, and above it when the Bubble sits against the bottom edge of the work area.
        bool below = _y + _side + WaveHeight <= _work.Y + _work.Height;
        _wave.Place(_x, below ? _y + _side : _y - WaveHeight, _side, WaveHeight);
        _wave.Show(true);
    }

    /// <summary>
    /// The badge naming the marked-up screen, placed by the shared rule beside the Bubble. Redrawn only when the name or the scale actually changes.
    /// </summary>
    private void RenderBadge()
    {
        if (_badge == null || _vm == null || _badgeFailed) return;
        string name = _vm.BubbleMarkupBadge;
        if (name.Length == 0) { _badge.Show(false); return; }
        if (_badgeDrawn != (name, _scale))
        {
            try
            {
                var (bitmap, w, h) = MacWindowDrawing.Badge(name, _scale);
                using (bitmap) _badge.SetImage(bitmap.GetPixelSpan(), bitmap.Width, bitmap.Height);
                (_badgeSize, _badgeDrawn) = ((w, h), (name, _scale));
            }
            catch (Exception e)
            {
                // Showing the Bubble without its badge is correct; failing to show the shared Bubble over it because drawing a tag failed was not.
                _badgeFailed = true;
                _badge.Show(false);
                App.App.Log("Drawing the Bubble's sharing badge failed, showing the Bubble without it: " + e.Message);
                return;
            }
        }
        int bottom = (int)(_work.Y + _work.Height);
        int top = BubbleGeometry.BadgeY((int)Math.Round(_y), (int)Math.Round(_side), (int)Math.Ceiling(_badgeSize.H), (int)Math.Round(WaveHeight), (int)_work.Y, bottom);
        // Centred under the Bubble: x + (side − badge width) / 2.
        _badge.Place(_x + (_side - _badgeSize.W) / 2, top, _badgeSize.W, _badgeSize.H);
        _badge.Show(true);
    }

    private void OnEvent(MacPanelEvent e) => Guarded(() =>
    {
        switch (e.Kind)
        {
            case MacWindowEvent.LeftDown:
                // Where the window is, where the click was within it, and how the settings were: an Option drag on a manual crop pans inside the circle, every other drag moves the window.
                _grab = (e.ScreenX - _x, e.ScreenY - _y);
                // Option is read only at the press, so it decides pan or move for the whole drag.
                _panning = (e.Modifiers & MacModifiers.Option) != 0 && _settings.Crop == BubbleCrop.Manual;
                _panStart = _settings;
                _panFrom = (e.X, e.Y);
                _dragging = true;
                break;
            case MacWindowEvent.LeftDrag:
                if (_dragging && _panning)
                {
                    // Worked from the start settings and the total offset since the press, so
                    // rounding does not build up. The offset goes from points to pixels by the
                    // scale.
                    var (panX, panY) = BubbleGeometry.Pan(_panStart, (int)Math.Round((e.X - _panFrom.X) * _scale), (int)Math.Round((e.Y - _panFrom.Y) * _scale), (int)Math.Round(_side * _scale));
                    _settings = _settings with { PanX = panX, PanY = panY };
                    Render();
                }
                else if (_dragging) { _x = e.ScreenX - _grab.X; _y = e.ScreenY - _grab.Y; _panel?.Place(_x, _y, _side, _side); RenderWave(0); RenderBadge(); }
                break;
            case MacWindowEvent.LeftUp:
                if (_dragging)
                {
                    _dragging = false;
                    // A pan changes no geometry: it settles as its own command, not a move, and does not snap to a corner (which only the window move does).
                    if (_panning) _vm?.SetBubbleView(_settings.Zoom, _settings.PanX, _settings.PanY); else Settle();
                    _panning = false;
                }
                break;
            case MacWindowEvent.Wheel:
                // Without Option, or in the Center crop, the wheel resizes instead.
                if ((e.Modifiers & MacModifiers.Option) != 0 && _settings.Crop != BubbleCrop.Center)
                {
                    double zoom = BubbleGeometry.ZoomBy(_settings.Zoom, (int)Math.Round(e.Delta));
                    if (zoom != _settings.Zoom) { _settings = _settings with { Zoom = zoom }; Render(); _vm?.SetBubbleView(_settings.Zoom, _settings.PanX, _settings.PanY); }
                }
                else if (!_dragging) _wheel += (int)Math.Round(e.Delta);
                break;
            case MacWindowEvent.RightUp:
                if (!_dragging) ShowMenu();
                break;
            case MacWindowEvent.Menu:
                OnMenu(e.Code);
                break;
        }
    });

    // The wheel's turns resize by their sum, not one step per notch: a fast spin is many notches inside one redraw tick.
    private void ResizeByWheel()
    {
        if (_wheel == 0) return;
        int size = BubbleGeometry.Wheel(_settings.Size, _wheel);
        _wheel = 0;
        // An unchanged size, such as one already at its limit, places and reports nothing.
        if (size == _settings.Size) return;
        _settings = _settings with { Size = size };
        // Place keeps the old centre. For example, x 100 and side 200 give centre 200, so size 240
        // starts at x 80 before snapping.
        Place(_settings, keepPlace: true);
        _vm?.ResizeBubble(size);
        _vm?.MoveBubble((int)Math.Round(_x), (int)Math.Round(_y));
    }

    private void ShowMenu()
    {
        // A checkmark on the current shape and on each toggle that is on; "Stop recording"/"Record screen…" by whether a recording is on, "Stop sharing" only while sharing.
        string Check(bool on, string text) => (on ? "*" : "") + text;
        // With no view model the comparison is false.
        bool sharing = _vm?.BubbleMarkupBadge.Length > 0;

        _panel?.Menu([Check(_settings.Shape == BubbleShape.Circle, "Circle"),
            Check(_settings.Shape == BubbleShape.RoundedSquare, "Rounded square"),
            "-",
            Check(_settings.Mirror, "Mirror"),
            Check(_settings.SnapToCorner, "Snap to a corner"),
            "-",
            _vm?.IsScreenRecording == true ? "Stop recording" : "Record screen…",
            sharing ? "Stop sharing" : "",
            "Hide the Bubble"]);
    }

    private void OnMenu(int chosen)
    {
        if (_vm is not { } vm) return;
        switch (chosen)
        {
            case MenuCircle: vm.BubbleShapeIndex = 0; break;
            case MenuRoundedSquare: vm.BubbleShapeIndex = 1; break;
            case MenuMirror: vm.BubbleMirror = !vm.BubbleMirror; break;
            case MenuSnap: vm.BubbleSnapToCorner = !vm.BubbleSnapToCorner; break;
            case MenuRecord: _ = vm.StartOrStopScreenRecordingAsync(); break;
            case MenuStopMarkup: vm.StopMarkup(); break;
            case MenuHide: vm.BubbleOpen = false; break;
        }
    }
}
