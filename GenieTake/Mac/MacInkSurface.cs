using System.Diagnostics;
using Microsoft.UI.Dispatching;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Markup;
using SkiaSharp;
using Windows.Foundation;
using static GenieTake.App.App;
using static GenieTake.Core.ScreenInk;

namespace GenieTake.Mac;

/// <summary>
/// One Screen Ink panel: a window over a display, shown only while ink is on, its picture the
/// shared layers. The ink is one document, so the panel moves to the display the pointer is on.
/// </summary>
internal sealed class MacInkSurface : IDisposable
{
    public event Action<ScreenInkMode>? ModeChanged;
    public event Action<InkWheel, int, bool>? Wheeled;
    public event Action<ScreenChoice?>? SelectionEnded;
    public event Action<string>? Failed;
    public event Action<IReadOnlyList<string>>? HostInkChanged;

    private const float EraserRadius = 10;
    private const float WaveRadius = 46;
    private const int MinPartSide = 64;
    /// <summary>Key codes polled while a choice is open.</summary>
    private const ushort EscKey = 53, ReturnKey = 36, EnterKey = 76;
    /// <summary>The side of the pen cursor's bitmap, in pixels.</summary>
    private const int CursorPixels = 48;
    /// <summary>The present panel's place within the app's content, in dips, or none.</summary>
    private static InkRect? _presentPanel;

    public static void SetPresentPanel(InkRect? dips) => _presentPanel = dips;

    public MacDisplay Display => _display;
    public uint WindowNumber => _panel.WindowNumber;
    public ScreenInkMode Mode => _mode;
    public bool IsTyping => _typing;

    private readonly ScreenInk _ink = new();
    private readonly long _epoch = System.Diagnostics.Stopwatch.GetTimestamp();
    private readonly MacInkLayers _layers = new();
    private readonly MacWindowPanel _panel;
    private readonly DispatcherQueueTimer _animation, _tracking, _grabbed, _frame;
    private static readonly TimeSpan GrabFallback = TimeSpan.FromSeconds(5);
    /// <summary>Set when a picture is asked for before the next frame.</summary>
    private bool _dirty, _escDown, _enterDown, _enterArmed;
    /// <summary>
    /// -1 matches no cursor kind, so the first SetCursor always reaches the panel.
    /// </summary>
    private int _cursor = -1;
    private ScreenInkSettings _settings;
    private MacDisplay _display;
    private SKBitmap? _picture;
    private bool _shown, _catching, _drawing, _erasing, _moving, _choosing, _wasSelecting, _typing, _snapshot, _choosingPart, _failed, _disposed;
    private ScreenChoiceKind _choiceKind;
    private InkRect? _excluded;
    private int _colorWheel, _sizeWheel;
    private double _wheelRest;
    private InkWheel? _lastWheel;
    private ScreenChoice? _choice;
    private InkColor? _cursorColor;
    private HostInkMirror? _mirror;
    private InkRect? _guestRect;
    private ScreenInkMode _mode;
    private bool _hiddenForGrab;

    public MacInkSurface(MacDisplay display, ScreenInkSettings settings, DispatcherQueue ui)
    {
        _display = display;
        _settings = settings;
        _ink.FadingLife = TimeSpan.FromSeconds(settings.FadeSeconds);
        _ink.Fade = settings.Fade;
        // The ink window starts click-through, so the Host's own buttons underneath it keep
        // working until the ink catches the mouse.
        _panel = MacWindowPanel.Create(MacWindowPanel.InkLevel, MacPanelMouse.Through, false);
        _panel.Place(display.Frame.X, display.Frame.Y, display.Frame.Width, display.Frame.Height);
        _panel.Event += e => Guarded(() => OnEvent(e));

        _animation = ui.CreateTimer();
        _animation.Interval = TimeSpan.FromMilliseconds(33);
        // Expired ink is pruned before the update, so NeedsAnimation sees only what remains.
        _animation.Tick += (_, _) => Guarded(() => { var now = Now; _ink.Prune(now); Update(now); });
        _grabbed = ui.CreateTimer();
        _grabbed.Interval = GrabFallback;
        _grabbed.IsRepeating = false;
        _grabbed.Tick += (_, _) => GrabDone();
        // Started by the first Invalidate after the window has been asleep.
        _frame = ui.CreateTimer();
        _frame.Interval = TimeSpan.FromMilliseconds(16);
        _frame.IsRepeating = false;
        // A render on first appearance has already cleared _dirty, so a tick that follows it does
        // nothing.
        _frame.Tick += (_, _) => Guarded(() => { if (_dirty && _shown) Render(Now); });
        _tracking = ui.CreateTimer();
        _tracking.Interval = TimeSpan.FromMilliseconds(20);
        _tracking.Tick += (_, _) => Guarded(() =>
        {
            // While a choice is open, the chooser's Esc and Enter are polled here.
            if (_ink.Selecting && PollKeys()) return;
            // A redraw follows only when the hole has moved, for example when the app's window is
            // dragged.
            var presented = PresentHole();
            if (presented != _excluded) Update(Now);
        });
    }

    private TimeSpan Now => Stopwatch.GetElapsedTime(_epoch);
    private int Width => (int)_display.Frame.Width;
    private int Height => (int)_display.Frame.Height;

    /// <summary>The display the pointer is on: the panel follows it.</summary>
    public void MoveTo(MacDisplay display)
    {
        if (display == _display) return;
        // The same frame under another display value still drops the picture below, so the next
        // render sizes it for the new scale while keeping the ink.
        var moved = display.Frame != _display.Frame;
        _display = display;
        if (moved)
        {
            // On a display with another frame the ink is ended and cleared before the panel moves.
            if (_ink.Mode is not ScreenInkMode.None) RunCommand(ScreenInkCommand.Stop);
            _ink.Clear();
            _panel.Place(display.Frame.X, display.Frame.Y, display.Frame.Width, display.Frame.Height);
        }
        _picture?.Dispose();
        _picture = null;
        Update(Now);
    }

    public void Command(ScreenInkCommand command) => Guarded(() => RunCommand(command));

    /// <summary>Whether the ink's hotkey is held down.</summary>
    public void SetHolding(bool held) => Guarded(() =>
    {
        var now = Now;
        _ink.SetHolding(held, now);
        // A stroke in flight ends once the mouse is no longer caught.
        if (!held && _drawing && !_ink.CatchesMouse) _drawing = false;
        Update(now);
    });

    public void Apply(ScreenInkSettings settings) => Guarded(() =>
    {
        _settings = settings;
        _ink.FadingLife = TimeSpan.FromSeconds(settings.FadeSeconds);
        _ink.Fade = settings.Fade;
        _ink.Restyle(settings.PenColor, (float)settings.TextSize);
        Update(Now);
    });

    /// <summary>The modifiers that turn the mouse wheel into the colour and size wheels.</summary>
    public void SetWheels(HotkeySettings hotkeys) =>
        (_colorWheel, _sizeWheel) = (hotkeys.Get(HotkeyAction.ColorWheel).Modifiers,
            hotkeys.Get(HotkeyAction.SizeWheel).Modifiers);

    /// <summary>A note centred on a point given in screen coordinates.</summary>
    public void ShowNote(double x, double y, string text) => Guarded(() =>
    {
        // Screen coordinates become this display's coordinates by subtracting its origin.
        _ink.ShowNote(new InkPoint((float)(x - _display.Frame.X), (float)(y - _display.Frame.Y)), text, Now);
        Update(Now);
    });

    /// <summary>The Guest's strokes, placed in the Guest's target.</summary>
    public void ShowGuestMarkup(IReadOnlyList<GuestStroke> markup) => Guarded(() =>
    {
        _ink.ShowGuestMarkup(markup, GuestRect);
        Update(Now);
    });

    /// <summary>The region everything from the Guest is placed inside, or none at all.</summary>
    public void PlaceGuestTarget(InkRect? onSurface) => Guarded(() =>
    {
        // The mirror is reset only when a new, different target arrives. A null target leaves
        // _guestRect as it was.
        if (onSurface is { } target && target != _guestRect)
        {
            _guestRect = target;
            _mirror?.Reset();
        }
        // The Guest's markup is placed again in the current target on every call, even when the
        // target is unchanged.
        _ink.ShowGuestMarkup(_ink.GuestMarkup, GuestRect);
        _ink.PlaceGuestTarget(onSurface is null ? null : GuestRect);
        Update(Now);
    });

    /// <summary>Whether the Guest's own stroke and text are drawn, or only its pointers.</summary>
    public void ShowGuestOverlay(GuestOverlay overlay) => Guarded(() =>
    {
        _ink.ShowGuestOverlay(overlay);
        Update(Now);
    });

    /// <summary>The Guest's moments, added to the ink.</summary>
    public void AddGuestMoments(GuestMoments moments) => Guarded(() =>
    {
        var now = Now;
        _ink.AddGuestMoments(moments, now);
        Update(now);
    });

    /// <summary>Whether the Host's ink changes are sent on to Guests.</summary>
    public void MirrorHostInk(bool on) => Guarded(() =>
    {
        // Turning mirroring on when it is already on resets the existing mirror rather than making
        // a new one.
        if (on) (_mirror ??= new HostInkMirror()).Reset();
        else _mirror = null;
        Update(Now);
    });

    /// <summary>
    /// Ends the hiding for a capture and brings the ink back.
    /// </summary>
    public void GrabDone() => Guarded(() =>
    {
        // The timer is stopped on every call, and a later call after the fallback returns here
        // without any effect.
        _grabbed.Stop();
        if (!_hiddenForGrab) return;
        _hiddenForGrab = false;
        Update(Now);
    });

    public void Dispose()
    {
        // Dispose may be called more than once, and Guarded and Update check _disposed, so timer
        // ticks after disposal do nothing.
        if (_disposed) return;
        _disposed = true;
        _animation.Stop();
        _tracking.Stop();
        _grabbed.Stop();
        _frame.Stop();
        // The keyboard goes back to the Host if a text was being typed.
        if (_typing) _panel.TakeKeyboard(false);
        _panel.Dispose();
        _picture?.Dispose();
        _layers.Dispose();
    }

    // ---- Commands and events ---------------------------------------------------

    private void Guarded(Action work)
    {
        // A stray exception would otherwise take the Host down and leave the panel up,
        // owning the mouse. One failure closes this panel and is reported.
        if (_disposed || _failed) return;
        try
        {
            work();
        }
        catch (Exception e)
        {
            // The flag is set before the cleanup, so calls made during it or afterwards are
            // ignored and Failed is raised once.
            _failed = true;
            Log($"Screen Ink failed and was closed: {e}");
            try
            {
                _panel.Show(false);
                _panel.SetMouse(MacPanelMouse.Through);
            }
            catch
            {
                // The failure is still reported below.
            }
            Failed?.Invoke(e.Message);
        }
    }

    private void RunCommand(ScreenInkCommand command)
    {
        var now = Now;
        switch (command)
        {
            case ScreenInkCommand.Draw:
                _ink.ToggleDraw();
                break;
            case ScreenInkCommand.Whiteboard:
                _ink.ToggleWhiteboard(Width, Height, _settings.WhiteboardPercent);
                break;
            case ScreenInkCommand.Stop:
                if (_ink.Mode is ScreenInkMode.DrawOnScreen) _ink.ToggleDraw();
                else if (_ink.Mode is ScreenInkMode.Whiteboard)
                    _ink.ToggleWhiteboard(Width, Height, _settings.WhiteboardPercent);
                break;
            case ScreenInkCommand.WriteText:
                if (_ink.Typing is not null) _ink.EndText();
                else
                {
                    // A text begun with no ink mode turns drawing on first, so the text has a
                    // visible ink to sit in.
                    if (_ink.Mode is ScreenInkMode.None) _ink.ToggleDraw();
                    // The text begins at the pointer on this display.
                    if (_ink.BeginText(PointerHere(), _settings.PenColor, (float)_settings.TextSize))
                        TakeKeyboard();
                }

                break;
            case ScreenInkCommand.CaptureText or ScreenInkCommand.Snapshot
                or ScreenInkCommand.ChoosePart:
                _ink.StartSelecting();
                _snapshot = command is ScreenInkCommand.Snapshot;
                _choosingPart = command is ScreenInkCommand.ChoosePart;
                _choiceKind = command switch
                {
                    ScreenInkCommand.Snapshot => ScreenChoiceKind.Snapshot,
                    ScreenInkCommand.ChoosePart => ScreenChoiceKind.Part,
                    _ => ScreenChoiceKind.Text,
                };
                // Enter confirms only on the display the pointer is on, and keys already down
                // when the choice begins are not read as presses.
                _enterArmed = PointerOnThisDisplay();
                (_escDown, _enterDown) = KeysDown();
                break;
            case ScreenInkCommand.CancelCapture:
                CancelChoosing();
                break;
            case ScreenInkCommand.ClickWave:
                _ink.AddWave(PointerHere(), _settings.WaveColor, now);
                break;
            case ScreenInkCommand.ClearStrokes:
                _ink.Clear();
                break;
            case ScreenInkCommand.UndoStroke:
                _ink.Undo();
                break;
            case ScreenInkCommand.CycleColor:
                // One notch of the colour wheel.
                Wheeled?.Invoke(InkWheel.Color, 1, _ink.Typing is not null);
                break;
            case ScreenInkCommand.CycleWidth:
                // One notch of the size wheel; from the widest pen, or the largest text while typing,
                // it goes round to the smallest.
                bool typing = _ink.Typing is not null;
                Wheeled?.Invoke(InkWheel.Size, typing
                    ? _settings.TextSize >= ScreenInkSettings.MaxTextSize ? (ScreenInkSettings.MinTextSize - ScreenInkSettings.MaxTextSize) / ScreenInkSettings.TextSizeStep : 1
                    : _settings.PenWidth >= ScreenInkSettings.MaxPenWidth ? ScreenInkSettings.MinPenWidth - ScreenInkSettings.MaxPenWidth : 1, typing);
                break;
            case ScreenInkCommand.ToggleStraightLine:
                _ink.Straight = !_ink.Straight;
                break;
            default:
                break;
        }

        // A stroke or erase in flight ends once the mouse is no longer caught.
        if ((_drawing || _erasing) && !_ink.CatchesMouse) _drawing = _erasing = false;
        Update(now);
        // The geometry is logged so a multi-display report shows where the panel sits.
        if (_mode != _ink.Mode)
        {
            Log($"Screen Ink: {command}, now {_ink.Mode}, {Width}x{Height} points at ({_display.Frame.X}, {_display.Frame.Y}), scale {_display.Scale}.");
            _mode = _ink.Mode;
            ModeChanged?.Invoke(_mode);
        }
    }

    /// <summary>The pointer's place in this display's coordinates.</summary>
    private InkPoint PointerHere()
    {
        var (x, y) = MacWindowPanel.Pointer();
        return new InkPoint((float)(x - _display.Frame.X), (float)(y - _display.Frame.Y));
    }

    /// <summary>Whether the pointer is on this display.</summary>
    private bool PointerOnThisDisplay()
    {
        var (x, y) = MacWindowPanel.Pointer();
        return _display.Contains(x, y);
    }

    private void TakeKeyboard()
    {
        _typing = true;
        _panel.TakeKeyboard(true);
    }

    private void ReleaseKeyboard()
    {
        if (!_typing) return;
        _typing = false;
        _panel.TakeKeyboard(false);
    }

    private static (bool Esc, bool Enter) KeysDown() => (
        MacWindowPanel.KeyDown(EscKey),
        MacWindowPanel.KeyDown(ReturnKey) || MacWindowPanel.KeyDown(EnterKey));

    /// <summary>True when a key press ended the choice.</summary>
    private bool PollKeys()
    {
        var (esc, enter) = KeysDown();
        // Only a change from up to down counts as a press. Holding a key across several polls
        // therefore fires once, and keys already down when the choice began are ignored.
        var cancel = esc && !_escDown;
        var finish = enter && !_enterDown;
        (_escDown, _enterDown) = (esc, enter);
        if (cancel) CancelChoosing();
        else if (finish && _enterArmed && _snapshot && !_choosing) FinishChoosing();
        else return false;
        Update(Now);
        return true;
    }

    private void CancelChoosing()
    {
        _choosing = false;
        _ink.CancelSelecting();
    }

    private void FinishChoosing()
    {
        var region = _ink.FinishSelection();
        // A snapshot with no region drawn takes the whole display.
        if (_snapshot) region ??= new InkRect(0, 0, Width, Height);
        // A part smaller than MinPartSide device pixels on either side is dropped. For example, 40
        // points at scale 2 is 80 pixels and is kept, while at scale 1 it is 40 pixels and is
        // dropped.
        if (_choosingPart &&
            (region is not { } picked || picked.Width * _display.Scale < MinPartSide ||
                                         picked.Height * _display.Scale < MinPartSide))
            region = null;
        // A region with a zero side yields no choice, so SelectionEnded receives null.
        if (region is { Width: > 0, Height: > 0 } r)
            _choice = new ScreenChoice(_choiceKind, _display.Frame.X + r.X, _display.Frame.Y + r.Y,
                r.Width, r.Height, _display.Id);
        Update(Now);
    }

    private void OnEvent(MacPanelEvent e)
    {
        var at = new InkPoint((float)e.X, (float)e.Y);
        switch (e.Kind)
        {
            case MacWindowEvent.Key when _typing:
                // Escape ends the text.
                if (e.Code == 27) _ink.EndText();
                else _ink.Type((char)e.Code);
                Update(Now);
                break;
            case MacWindowEvent.LostKeyboard when _typing:
                // Losing the keyboard ends the text.
                _ink.EndText();
                Update(Now);
                break;
            case MacWindowEvent.Wheel:
                Wheel(e.Modifiers, e.Delta);
                break;
            // The first matching case wins, so a left press goes to the chooser first, then to
            // moving a text under the pointer, then to placing a new text while typing, and only
            // then to a new stroke.
            case MacWindowEvent.LeftDown when _ink.Selecting:
                _choosing = true;
                _ink.PressSelection(at);
                Invalidate();
                break;
            // BeginMove runs inside the guard, so it is only tried when no choice is open and no
            // erase is in flight. When it returns false, the press falls through to the cases
            // below.
            case MacWindowEvent.LeftDown when !_erasing && _ink.BeginMove(at):
                _moving = true;
                SetCursor(2);
                break;
            case MacWindowEvent.LeftDown when _typing:
                _ink.BeginText(at, _settings.PenColor, (float)_settings.TextSize);
                Update(Now);
                break;
            case MacWindowEvent.LeftDown when !_erasing:
                _drawing = _ink.BeginStroke(at, _settings.PenColor, (float)_settings.PenWidth);
                if (_drawing) Invalidate();
                break;
            case MacWindowEvent.RightDown when _ink.Selecting:
                CancelChoosing();
                Update(Now);
                break;
            // An erase never starts during a stroke or a move.
            case MacWindowEvent.RightDown when !_drawing && !_moving:
                _erasing = true;
                Erase(at);
                break;
            case MacWindowEvent.LeftDrag when _choosing:
                _ink.DragSelection(new InkPoint(
                    Math.Clamp(at.X, 0, Width), Math.Clamp(at.Y, 0, Height)));
                Invalidate();
                break;
            case MacWindowEvent.LeftDrag when _moving:
                _ink.MoveTo(at, new InkRect(0, 0, Width, Height));
                Invalidate();
                break;
            case MacWindowEvent.LeftDrag when _drawing:
                _ink.ExtendStroke(at);
                Invalidate();
                break;
            case MacWindowEvent.LeftUp when _choosing:
                _choosing = false;
                FinishChoosing();
                break;
            case MacWindowEvent.LeftUp when _moving:
                _moving = false;
                _ink.EndMove();
                Update(Now);
                break;
            case MacWindowEvent.RightDrag when _erasing:
                Erase(at);
                break;
            // Either button's release ends a stroke or an erase in flight; only a stroke is ended
            // in the ink.
            case MacWindowEvent.LeftUp or MacWindowEvent.RightUp when _drawing || _erasing:
                var now = Now;
                if (_drawing) _ink.EndStroke(now);
                _drawing = _erasing = false;
                Update(now);
                break;
            case MacWindowEvent.Move when _ink.CatchesMouse && !_ink.Selecting:
                UpdateCursor(at);
                break;
        }
    }

    private void Erase(InkPoint at)
    {
        if (_ink.Erase(at, EraserRadius)) Update(Now);
    }

    private void Wheel(int modifiers, double delta)
    {
        // A zero modifier set never selects a wheel, so a plain scroll with no modifiers is never
        // taken for the colour or size wheel, even when either hotkey has no modifiers.
        InkWheel? which = modifiers != 0 && modifiers == _colorWheel ? InkWheel.Color
            : modifiers != 0 && modifiers == _sizeWheel ? InkWheel.Size : null;
        if (which != _lastWheel) _wheelRest = 0; // A different wheel starts afresh.
        _lastWheel = which;
        if (which is not { } wheel) return;
        _wheelRest += delta;
        // The wheel deltas add up and only whole multiples of 120 are passed on; the rest carries
        // over to the next event. For example, deltas of 40, 40 and 50 give a rest of 130, so the
        // count is 1 and 10 is kept. The cast truncates toward zero, so a rest of -130 gives -1
        // and keeps -10.
        var count = (int)(_wheelRest / 120);
        _wheelRest -= count * 120;
        if (count != 0) Wheeled?.Invoke(wheel, count, _ink.Typing is not null);
    }

    // ---- Mouse and picture -----------------------------------------------------

    private void UpdateCursor(InkPoint? over)
    {
        if (_ink.Selecting)
        {
            SetCursor(1);
            return;
        }

        // && binds before ||, so moving always shows this cursor, while hovering over a text shows
        // it only when an ink mode is on.
        if (_moving || over is { } point && _ink.Mode is not ScreenInkMode.None && _ink.TextAt(point) is not null)
        {
            SetCursor(2);
            return;
        }

        // The pen cursor bitmap is rebuilt only when the pen colour has changed since it was last
        // set.
        if (_cursor == 4 && _cursorColor == _settings.PenColor) return;
        _panel.SetCursor(ScreenInk.CursorPixels(Argb(_settings.PenColor), CursorPixels), CursorPixels, 24);
        _cursor = 4;
        _cursorColor = _settings.PenColor;
    }

    private void SetCursor(int kind)
    {
        if (_cursor == kind) return;
        _panel.SetCursor(kind);
        _cursor = kind;
    }

    /// <summary>The present panel's place on this display, as a click-through hole, or none.</summary>
    private InkRect? PresentHole()
    {
        if (_presentPanel is not { } panel || MacWindowPanel.AppContent() is not { } content) return null;
        // The present panel is in dips relative to the app's content, so the content's origin is
        // added and the display's origin is subtracted.
        var onDisplay = new InkRect(content.X + panel.X - _display.Frame.X, content.Y + panel.Y - _display.Frame.Y,
            panel.Width, panel.Height);
        return ClickThrough(Width, Height, true, onDisplay);
    }

    private InkRect WorkArea => new(_display.Work.X - _display.Frame.X, _display.Work.Y - _display.Frame.Y,
        _display.Work.Width, _display.Work.Height);

    private InkRect GuestRect => _guestRect ?? new InkRect(0, 0, Width, Height);

    /// <summary>Called whenever the ink's geometry changes.</summary>
    private void Update(TimeSpan now)
    {
        if (_disposed) return; // A timer can still land after the window is gone.
        // The keyboard goes back to the Host once the ink has no text being typed, whatever ended
        // the text.
        if (_typing && _ink.Typing is null) ReleaseKeyboard();
        // The whole choice ends with the selection.
        if (_wasSelecting && !_ink.Selecting)
        {
            // The choice is taken and cleared before the event, so each choice is reported once,
            // and a cancelled or empty choice is reported as null.
            var picked = _choice;
            _choice = null;
            _snapshot = _choosingPart = _choosing = false;
            if (picked is { Kind: ScreenChoiceKind.Snapshot })
            {
                // A snapshot captures the screen without the ink: the panel hides until the
                // capture is done, or until the fallback timer fires.
                _panel.Show(false);
                _shown = false;
                _hiddenForGrab = true;
                _grabbed.Start();
            }
            else if (_ink.IsVisible) Render(now);
            // This is cleared before SelectionEnded runs, so a handler that calls back into this
            // panel and reaches Update does not end the same choice a second time.
            _wasSelecting = false;
            SelectionEnded?.Invoke(picked);
        }
        _wasSelecting = _ink.Selecting;
        // A new choice begun while hidden for a capture brings the panel back.
        if (_ink.Selecting && _hiddenForGrab)
        {
            _hiddenForGrab = false;
            _grabbed.Stop();
        }
        MirrorChanges(now);
        var catching = _ink.CatchesMouse;
        // The mouse mode is set only when catching changes. The tracking timer runs only while the
        // ink catches the mouse, since both the key polling and the hole tracking are needed only
        // then.
        if (catching != _catching)
        {
            _panel.SetMouse(catching ? MacPanelMouse.Capture : MacPanelMouse.Through);
            _catching = catching;
            if (catching) _tracking.Start();
            else _tracking.Stop();
        }

        if (catching) UpdateCursor(null);
        // The present panel's hole applies only while the mouse is caught; otherwise the whole
        // window passes clicks through.
        _excluded = catching ? PresentHole() : null;

        var animate = _ink.NeedsAnimation(now);
        if (animate != _animation.IsRunning)
        {
            if (animate) _animation.Start();
            else _animation.Stop();
        }

        // The panel stays hidden while nothing is visible and while hidden for a capture.
        if (!_ink.IsVisible || _hiddenForGrab)
        {
            if (_shown) _panel.Show(false);
            _shown = false;
            return;
        }

        // While the panel is shown, the picture is redrawn on the next frame tick rather than
        // here.
        if (_shown) { Invalidate(); return; }

        // First appearance: rendered before showing, so the window comes up with its picture.
        Render(now);
        _panel.Show(true);
        _shown = true;
    }

    /// <summary>Asks for a picture at the next frame tick, at most one a frame.</summary>
    private void Invalidate()
    {
        // The frame timer does not repeat, so any number of Invalidate calls within one 16 ms
        // interval produce a single render.
        _dirty = true;
        if (!_frame.IsRunning) _frame.Start();
    }

    /// <summary>
    /// What the Host's ink changed since the last look, sent on so the Guests' copy matches.
    /// </summary>
    private void MirrorChanges(TimeSpan now)
    {
        if (_mirror is null) return;
        try
        {
            // A mirror failure stops only the mirroring. The ink and the panel go on.
            var changes = _mirror.Changes(_ink, GuestRect, 1, now);
            if (changes.Count > 0) HostInkChanged?.Invoke(changes);
        }
        catch (Exception e)
        {
            _mirror = null;
            Log($"Screen Ink: the Host's ink is no longer sent to Guests: {e}");
        }
    }

    private void Render(TimeSpan now)
    {
        _dirty = false;
        // Strokes, drags and moves only reach Render through Invalidate, so their changes are
        // mirrored from here and not only from Update.
        MirrorChanges(now);
        if (Width <= 0 || Height <= 0) return;
        var scale = (float)_display.Scale;
        // The picture is in device pixels, rounded up. For example, 1001 points at scale 1.5 is
        // 1501.5, which becomes 1502.
        var w = (int)Math.Ceiling(Width * scale);
        var h = (int)Math.Ceiling(Height * scale);
        // The bitmap is kept across frames and replaced only when its pixel size changes.
        if (_picture is null || _picture.Width != w || _picture.Height != h)
        {
            _picture?.Dispose();
            _picture = MacWindowDrawing.NewBitmap(w, h);
        }

        // The shared layers first, then this panel's own drawing above them.
        _layers.Draw(_picture, _ink, scale, _ink.CatchesMouse ? (byte)1 : (byte)0, now);
        using var canvas = new SKCanvas(_picture);
        canvas.Scale(scale);
        Draw(canvas, now);

        // The areas the mouse passes through are cleared.
        foreach (var area in ClickThroughAreas(Width, Height, _ink.CatchesMouse, _excluded, WorkArea, InkEdges.None))
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(area.X, area.Y, area.X + area.Width, area.Y + area.Height),
                SKClipOperation.Intersect);
            canvas.Clear(SKColors.Transparent);
            canvas.Restore();
        }

        _panel.SetImage(_picture.GetPixelSpan(), w, h);
    }

    private void Draw(SKCanvas canvas, TimeSpan now)
    {
        // The board clips only the Host's texts; the Guest's marks, waves, chooser and notes drawn
        // below are not clipped.
        if (_ink.Board is { } board)
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(board.X, board.Y, board.X + board.Width, board.Y + board.Height),
                SKClipOperation.Intersect);
        }

        foreach (var text in _ink.Texts) DrawText(canvas, text);
        if (_ink.Board is not null) canvas.Restore();

        // The Guest's strokes, texts and pointers, unless hidden.
        var hidden = _ink.GuestHidden;
        foreach (var stroke in hidden ? Array.Empty<GuestStroke>() : _ink.GuestMarkup)
            DrawGuestStroke(canvas, stroke, 1);
        foreach (var fading in hidden ? Array.Empty<ScreenInk.FadingGuestStroke>() : _ink.GuestFading)
            DrawGuestStroke(canvas, fading.Stroke, _ink.Alpha(fading, now));

        foreach (var text in hidden ? Array.Empty<GuestText>() : _ink.GuestTexts)
            DrawLines(canvas, text.Text, ToSurface(text.At, _ink.GuestTarget), text.Size, Argb(text.Color), 1);

        // Each click wave's rings.
        foreach (var wave in _ink.Waves)
        foreach (var ring in Rings(wave, now, WaveRadius))
        {
            using var paint = MacWindowDrawing.Paint(Argb(wave.Color), ring.Alpha, 4);
            canvas.DrawCircle(wave.Center.X, wave.Center.Y, ring.Radius, paint);
        }

        // The chooser, the notes and the Guest's pointers above the rest.
        if (_ink.Selecting) DrawSelection(canvas);
        foreach (var note in _ink.Notes) DrawNote(canvas, note, Alpha(note, now));
        foreach (var pointer in hidden ? Array.Empty<GuestPointer>() : _ink.GuestPointers) DrawGuestPointer(canvas, pointer);
    }

    /// <summary>
    /// These are offsets from the pointer's tip, which is the first vertex.
    /// </summary>
    private static readonly (float X, float Y)[] Arrow =
    [
        (0, 0), (0, 21), (5, 16), (9, 25), (12, 24), (8, 15), (15, 15),
    ];

    /// <summary>A Guest stroke, placed on the surface.</summary>
    private void DrawGuestStroke(SKCanvas canvas, GuestStroke stroke, float alpha) =>
        MacInkLayers.DrawPath(canvas, Argb(stroke.Color), alpha, stroke.Width,
            stroke.Points.Select(p => ToSurface(p, _ink.GuestTarget)).ToList());

    /// <summary>Draws a text line by line and returns its size.</summary>
    private static InkSize DrawLines(SKCanvas canvas, string text, InkPoint at, float size, uint argb, float alpha)
    {
        using var font = MacWindowDrawing.Font(size);
        using var paint = MacWindowDrawing.Paint(argb, alpha);
        var lines = text.Split('\n');
        var width = 0f;
        for (var i = 0; i < lines.Length; i++)
        {
            // Skia's ascent is negative, so subtracting it places the first line's top at at.Y.
            // For example, at.Y 100, spacing 24 and ascent -18 give baselines at 118 and 142.
            canvas.DrawText(lines[i], at.X, at.Y + i * font.Spacing - font.Metrics.Ascent, SKTextAlign.Left, font, paint);
            width = Math.Max(width, font.MeasureText(lines[i]));
        }

        return new InkSize(width, lines.Length * font.Spacing);
    }

    private void DrawText(SKCanvas canvas, InkText text)
    {
        var content = text.Text;
        // The size kept for hit testing: the glyphs as drawn, at least half a size wide and
        // one size high.
        var shown = DrawLines(canvas, content, text.At, text.Size, Argb(text.Color), 1);
        // For example, a 20-size text whose glyphs measure 4 by 24 is kept as 10 by 24.
        text.Measured = new InkSize(Math.Max(shown.Width, text.Size / 2), Math.Max(shown.Height, text.Size));
        if (!ReferenceEquals(text, _ink.Typing)) return;
        // The text cursor: a bar after the last line, where the next key lands.
        using var font = MacWindowDrawing.Font(text.Size);
        var lines = content.Split('\n');
        // Split always returns at least one line. After a trailing newline the last line is empty,
        // so the bar sits at the text's left edge on the new line.
        var x = text.At.X + font.MeasureText(lines[^1]);
        var top = text.At.Y + (lines.Length - 1) * font.Spacing;
        using var paint = MacWindowDrawing.Paint(Argb(text.Color));
        canvas.DrawRect(new SKRect(x, top, x + 2, top + font.Spacing), paint);
    }

    /// <summary>The Guest's pointer, its arrow and its name, drawn where the Guest's own marks sit.</summary>
    private void DrawGuestPointer(SKCanvas canvas, GuestPointer pointer)
    {
        var point = ToSurface(pointer.At, _ink.GuestTarget);
        using var arrow = new SKPath();
        arrow.MoveTo(point.X, point.Y);
        foreach (var (dx, dy) in Arrow.Skip(1)) arrow.LineTo(point.X + dx, point.Y + dy);
        arrow.Close();
        using (var fill = MacWindowDrawing.Paint(Argb(pointer.Color)))
            canvas.DrawPath(arrow, fill);
        using (var rim = MacWindowDrawing.Paint(0xFFFFFFFF, 1, 1.5f))
            canvas.DrawPath(arrow, rim);

        using var font = MacWindowDrawing.Font(14);
        const float padding = 4;
        // The name badge sits above the pointer's tip, with its bottom padding above the tip.
        var (left, bottom) = (point.X, point.Y - padding);
        var width = font.MeasureText(pointer.Name);
        using (var badge = MacWindowDrawing.Paint(0xFF202020, 0.85f))
            canvas.DrawRoundRect(new SKRect(left - padding, bottom - font.Spacing - 2 * padding,
                left + width + padding, bottom), 4, 4, badge);
        using var paint = MacWindowDrawing.Paint(Argb(pointer.Color));
        canvas.DrawText(pointer.Name, left, bottom - padding - font.Spacing - font.Metrics.Ascent,
            SKTextAlign.Left, font, paint);
    }

    /// <summary>The chooser: the screen under a fade, the chosen region cleared, and its border
    /// drawn in opaque white.</summary>
    private void DrawSelection(SKCanvas canvas)
    {
        using (var fade = MacWindowDrawing.Paint(0xFF000000, 0.35f))
            canvas.DrawRect(new SKRect(0, 0, Width, Height), fade);
        if (_ink.Selection is not { } region) return;
        var rect = new SKRect(region.X, region.Y, region.X + region.Width, region.Y + region.Height);
        // The region is cleared to an almost transparent colour, while the rest stays darkened.
        canvas.Save();
        canvas.ClipRect(rect, SKClipOperation.Intersect);
        canvas.Clear(new SKColor(0, 0, 0, 1));
        canvas.Restore();
        using var border = MacWindowDrawing.Paint(0xFFFFFFFF, 1, 1);
        canvas.DrawRect(rect, border);
    }

    private static void DrawNote(SKCanvas canvas, InkNote note, float alpha)
    {
        // Fully faded notes are skipped.
        if (alpha <= 0) return;
        using var font = MacWindowDrawing.Font(18);
        const float padding = 10;
        // The note is centred on its point both ways.
        var left = note.At.X - font.MeasureText(note.Text) / 2;
        var top = note.At.Y - font.Spacing / 2;
        var width = font.MeasureText(note.Text);
        var height = font.Spacing;
        using (var background = MacWindowDrawing.Paint(0xFF202020, 0.85f * alpha))
            canvas.DrawRoundRect(new SKRect(left - padding, top - padding,
                left + width + padding, top + height + padding), 8, 8, background);
        using var paint = MacWindowDrawing.Paint(0xFFFFFFFF, alpha);
        canvas.DrawText(note.Text, left, top - font.Metrics.Ascent, SKTextAlign.Left, font, paint);
    }
}
