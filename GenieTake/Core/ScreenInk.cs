/*
 * Holds the screen overlay's mutable state: local strokes, typed texts, notes, click waves, a drag
 * selection and an optional whiteboard rectangle, plus guest markup that arrives from outside in
 * 0..1 coordinates and is mapped onto a target rectangle. Input code drives paired calls:
 * BeginStroke/ExtendStroke/EndStroke, StartSelecting/PressSelection/DragSelection/FinishSelection
 * and BeginMove/MoveTo/EndMove. A renderer reads the lists and asks for per-item alpha using a
 * `now` timestamp. Prune and NeedsAnimation take the same timestamp to drop expired items and to
 * decide whether more frames are needed. Static helpers compute the rectangles where clicks pass
 * through the overlay, from the work area, auto-hidden edges and a hole over the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GenieTake.Core.Markup;

namespace GenieTake.Core;

/// <summary>Drawing, text, whiteboard and click-wave state of the screen overlay.</summary>
public sealed class ScreenInk
{
    /// <summary>
    /// FinishSelection drops a selection narrower or shorter than this, so a click without a real
    /// drag yields no rectangle.
    /// </summary>
    private const float MinSelection = 4f;
    /// <summary>
    /// BoardRect clamps its percentage into this range, so 30 becomes 40 and 100 becomes 95.
    /// </summary>
    public const int MinBoardPercent = 40;
    public const int MaxBoardPercent = 95;
    /// <summary>
    /// ClickThroughAreas adds a strip this thick along each edge flagged in InkEdges.
    /// </summary>
    public const float AutoHideStrip = 2f;

    /// <summary>
    /// Last part of every timed item's life, over which each Alpha overload ramps from 1 down to 0.
    /// </summary>
    public static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(0.5);
    public static readonly TimeSpan WaveDuration = TimeSpan.FromSeconds(0.6);
    public static readonly TimeSpan NoteLife = TimeSpan.FromSeconds(1.8);
    /// <summary>
    /// The second ring of a click wave starts this late and runs over the remaining 0.45 s of
    /// WaveDuration.
    /// </summary>
    private static readonly TimeSpan SecondRingDelay = TimeSpan.FromSeconds(0.15);

    private readonly List<InkStroke> _strokes = new List<InkStroke>();
    private readonly List<ClickWave> _waves = new List<ClickWave>();
    private readonly List<InkText> _texts = new List<InkText>();
    private readonly List<InkNote> _notes = new List<InkNote>();
    /// <summary>
    /// Ended guest strokes, each stamped with the local time it was reported; AddGuestMoments
    /// clears them per guest and Prune drops them once their alpha reaches 0.
    /// </summary>
    private readonly List<FadingGuestStroke> _guestFading = new List<FadingGuestStroke>();
    /// <summary>
    /// Marks which entries of _waves came from guests, for IsFromGuest; Prune applies the same age
    /// test here as to _waves.
    /// </summary>
    private readonly HashSet<ClickWave> _fromGuests = new HashSet<ClickWave>();

    /// <summary>
    /// Start corner of the drag. It stays null until a press lands while Selecting, and while it is
    /// null Selection is null too.
    /// </summary>
    private InkPoint? _selectFrom;
    private InkPoint _selectTo;
    private InkText _moving;
    /// <summary>
    /// Offset from the text's top-left corner to the grab point, so the text does not jump under
    /// the pointer on the first MoveTo.
    /// </summary>
    private InkPoint _moveOffset;
    /// <summary>
    /// The stroke being drawn. It is also in _strokes, and Undo and Erase skip it.
    /// </summary>
    private InkStroke _current;

    public ScreenInkMode Mode { get; private set; }

    /// <summary>
    /// Lets strokes begin while Mode is Off; such strokes always fade, because BeginStroke marks
    /// every stroke fading when Mode is Off.
    /// </summary>
    public bool Holding { get; private set; }

    /// <summary>
    /// Set only in Whiteboard mode. Strokes and texts may start only inside it, and stroke points
    /// and moved texts are clamped to it.
    /// </summary>
    public InkRect? Board { get; private set; }

    public IReadOnlyList<InkStroke> Strokes => _strokes;

    public IReadOnlyList<ClickWave> Waves => _waves;

    public IReadOnlyList<InkText> Texts => _texts;

    public IReadOnlyList<InkNote> Notes => _notes;

    public bool Selecting { get; private set; }

    /// <summary>
    /// Span normalises the two corners, so dragging up or to the left still gives a positive width
    /// and height.
    /// </summary>
    public InkRect? Selection => _selectFrom is { } from ? Span(from, _selectTo) : null;

    public bool Moving => _moving != null;

    /// <summary>
    /// Text receiving keystrokes. It is also in _texts, and Erase skips it.
    /// </summary>
    public InkText Typing { get; private set; }

    /// <summary>
    /// When set, strokes begun in Draw or Whiteboard mode fade as well, once EndStroke has stamped
    /// them.
    /// </summary>
    public bool Fade { get; set; }

    /// <summary>While set, a stroke is a straight line from where it began to the pointer.</summary>
    public bool Straight { get; set; }

    /// <summary>
    /// How long a fading stroke or fading guest stroke lasts after it ends; the last FadeOut of
    /// this time is the fade itself.
    /// </summary>
    public TimeSpan FadingLife { get; set; } = TimeSpan.FromSeconds(4);

    public bool CatchesMouse => Mode != ScreenInkMode.Off || Holding || Selecting;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so GuestHidden gates only the guest terms and local
    /// content stays visible.
    /// </summary>
    public bool IsVisible =>
        CatchesMouse || _strokes.Count > 0 || _waves.Count > 0 || _texts.Count > 0 || _notes.Count > 0
        || !GuestHidden && (GuestMarkup.Count > 0 || GuestTexts.Count > 0 || GuestPointers.Count > 0 || _guestFading.Count > 0);

    public IReadOnlyList<GuestStroke> GuestMarkup { get; private set; } = Array.Empty<GuestStroke>();

    public IReadOnlyList<GuestText> GuestTexts { get; private set; } = Array.Empty<GuestText>();

    public IReadOnlyList<GuestPointer> GuestPointers { get; private set; } = Array.Empty<GuestPointer>();

    public InkRect GuestTarget { get; private set; }

    public bool GuestHidden { get; private set; }

    public IReadOnlyList<FadingGuestStroke> GuestFading => _guestFading;

    /// <summary>
    /// Replaces the list reference and the target but leaves GuestHidden as it is.
    /// </summary>
    public void ShowGuestMarkup(IReadOnlyList<GuestStroke> markup, InkRect target)
    {
        GuestMarkup = markup;
        GuestTarget = target;
    }

    /// <summary>
    /// A null target hides guest content and keeps the last GuestTarget; a value shows guest
    /// content and moves it.
    /// </summary>
    public void PlaceGuestTarget(InkRect? target)
    {
        GuestHidden = !target.HasValue;
        if (target is { } placed)
        {
            GuestTarget = placed;
        }
    }

    public void ShowGuestOverlay(GuestOverlay overlay)
    {
        GuestTexts = overlay.Texts;
        GuestPointers = overlay.Pointers;
    }

    /// <summary>
    /// Cleared guests lose their fading strokes before the new faded ones are appended, so a stroke
    /// reported in the same call survives the clear. Waves are skipped while guests are hidden and
    /// are mapped with the current GuestTarget.
    /// </summary>
    public void AddGuestMoments(GuestMoments moments, TimeSpan now)
    {
        _guestFading.RemoveAll(f => moments.Cleared.Contains(f.Stroke.Guest));
        _guestFading.AddRange(moments.Faded.Select(s => new FadingGuestStroke(s, now)));
        IReadOnlyList<GuestWave> waves = GuestHidden ? Array.Empty<GuestWave>() : moments.Waves;
        foreach (GuestWave wave in waves)
        {
            var click = new ClickWave(ToSurface(wave.At, GuestTarget), wave.Color, now);
            _waves.Add(click);
            _fromGuests.Add(click);
        }
    }

    public bool IsFromGuest(ClickWave wave) => _fromGuests.Contains(wave);

    /// <summary>
    /// With FadingLife 4 s and FadeOut 0.5 s, alpha stays 1 until 3.5 s after the end; at 3.8 s,
    /// 0.2 s is left, giving 0.4.
    /// </summary>
    public float Alpha(FadingGuestStroke stroke, TimeSpan now)
    {
        TimeSpan left = FadingLife - (now - stroke.EndedAt);
        return left <= TimeSpan.Zero ? 0f : (float)Math.Min(1d, left / FadeOut);
    }

    /// <summary>Maps a point in 0..1 guest coordinates onto the target rectangle.</summary>
    public static InkPoint ToSurface(InkPoint point, InkRect target) =>
        new InkPoint(target.X + point.X * target.Width, target.Y + point.Y * target.Height);

    /// <summary>Whiteboard wins over drawing, drawing over off.</summary>
    public static ScreenInkMode Combined(IEnumerable<ScreenInkMode> modes)
    {
        ScreenInkMode combined = ScreenInkMode.Off;
        foreach (ScreenInkMode mode in modes)
        {
            // A Whiteboard anywhere in the sequence wins whatever the order, Draw only replaces
            // Off, and an empty sequence yields Off.
            if (mode == ScreenInkMode.Whiteboard || mode == ScreenInkMode.Draw && combined == ScreenInkMode.Off)
            {
                combined = mode;
            }
        }
        return combined;
    }

    private static InkRect Span(InkPoint a, InkPoint b) =>
        new InkRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Forgets any earlier start corner, so no Selection shows until the next press.
    /// </summary>
    public void StartSelecting()
    {
        Selecting = true;
        _selectFrom = null;
    }

    /// <summary>
    /// Ignored unless StartSelecting has run, so presses outside selection mode start nothing.
    /// </summary>
    public void PressSelection(InkPoint at)
    {
        if (Selecting)
        {
            _selectFrom = at;
            _selectTo = at;
        }
    }

    /// <summary>
    /// A drag before any press does nothing.
    /// </summary>
    public void DragSelection(InkPoint at)
    {
        if (_selectFrom.HasValue)
        {
            _selectTo = at;
        }
    }

    /// <summary>
    /// Selection is read before CancelSelecting clears the start corner. Null comes back when there
    /// was no press or either side is under MinSelection.
    /// </summary>
    public InkRect? FinishSelection()
    {
        InkRect? selection = Selection;
        CancelSelecting();
        if (selection is { } rect && rect.Width >= MinSelection && rect.Height >= MinSelection)
        {
            return selection;
        }
        return null;
    }

    public void CancelSelecting()
    {
        Selecting = false;
        _selectFrom = null;
    }

    /// <summary>
    /// Prune removes the note after NoteLife.
    /// </summary>
    public void ShowNote(InkPoint at, string text, TimeSpan now)
    {
        _notes.Add(new InkNote(at, text, now));
    }

    /// <summary>
    /// Full opacity for the first 1.3 s, then a linear fade over the final 0.5 s.
    /// </summary>
    public static float Alpha(InkNote note, TimeSpan now)
    {
        TimeSpan left = NoteLife - (now - note.Shown);
        return left <= TimeSpan.Zero ? 0f : (float)Math.Min(1d, left / FadeOut);
    }

    /// <summary>
    /// Takes the most recently added text whose box holds the point, or null when none does.
    /// </summary>
    public InkText TextAt(InkPoint at) => _texts.LastOrDefault(t => Box(t).Contains(at));

    /// <summary>
    /// Never grabs anything while Mode is Off. The grab offset is kept for MoveTo.
    /// </summary>
    public bool BeginMove(InkPoint at)
    {
        _moving = Mode == ScreenInkMode.Off ? null : TextAt(at);
        if (_moving is { } text)
        {
            _moveOffset = new InkPoint(at.X - text.At.X, at.Y - text.At.Y);
        }
        return _moving != null;
    }

    /// <summary>
    /// Clamps the text's top-left corner so its box stays within Board, or within the surface when
    /// there is no board. With an area at X 100 and width 200 and a box 50 wide, x stays in
    /// 100..250. Math.Max keeps the upper bound from falling below the lower one (Math.Clamp throws
    /// then), so a box wider than the area is pinned to the area's left or top edge.
    /// </summary>
    public void MoveTo(InkPoint at, InkRect surface)
    {
        InkText text = _moving;
        if (text == null)
        {
            return;
        }
        InkRect area = Board.GetValueOrDefault(surface);
        InkRect box = Box(text);
        float x = Math.Clamp(at.X - _moveOffset.X, area.X, Math.Max(area.X, area.X + area.Width - box.Width));
        float y = Math.Clamp(at.Y - _moveOffset.Y, area.Y, Math.Max(area.Y, area.Y + area.Height - box.Height));
        text.At = new InkPoint(x, y);
    }

    public void EndMove()
    {
        _moving = null;
    }

    /// <summary>
    /// Colours not listed fall to the final arm. The top byte of each value is alpha.
    /// </summary>
    public static uint Argb(InkColor color) => color switch
    {
        InkColor.Yellow => 0xFFFFD60Au,
        InkColor.Green => 0xFF00C853u,
        InkColor.Blue => 0xFF0A6CFFu,
        InkColor.Black => 0xFF000000u,
        InkColor.White => 0xFFFFFFFFu,
        InkColor.Orange => 0xFFFF8C00u,
        InkColor.Purple => 0xFF8E44ECu,
        InkColor.Pink => 0xFFFF4FA3u,
        InkColor.Cyan => 0xFF00C8E6u,
        InkColor.Brown => 0xFF8B5A2Bu,
        InkColor.Grey => 0xFF8C8C8Cu,
        _ => 0xFFFF1E1Eu,
    };

    /// <summary>
    /// Centres the board on the surface: 1920×1080 at 80 % gives 1536×864 at (192, 108).
    /// </summary>
    public static InkRect BoardRect(int width, int height, int percent)
    {
        int clamped = Math.Clamp(percent, MinBoardPercent, MaxBoardPercent);
        float boardWidth = width * clamped / 100f;
        float boardHeight = height * clamped / 100f;
        return new InkRect((width - boardWidth) / 2f, (height - boardHeight) / 2f, boardWidth, boardHeight);
    }

    /// <summary>
    /// Clips the hole to the surface. Null comes back when not catching, when there is no hole, or
    /// when the hole lies wholly outside; the negated comparisons also reject NaN.
    /// </summary>
    public static InkRect? ClickThrough(int width, int height, bool catching, InkRect? excluded)
    {
        if (!catching || excluded is not { } hole)
        {
            return null;
        }
        float left = Math.Max(0f, hole.X);
        float top = Math.Max(0f, hole.Y);
        float right = Math.Min((float)width, hole.X + hole.Width);
        float bottom = Math.Min((float)height, hole.Y + hole.Height);
        if (!(right > left) || !(bottom > top))
        {
            return null;
        }
        return new InkRect(left, top, right - left, bottom - top);
    }

    public static IReadOnlyList<InkRect> ClickThroughAreas(int width, int height, bool catching, InkRect? excluded, InkRect workArea) =>
        ClickThroughAreas(width, height, catching, excluded, workArea, InkEdges.None);

    /// <summary>
    /// Returns no areas when not catching or when the surface is empty, and one area covering the
    /// whole surface when no work area is given. Otherwise it lists the hole, the bands outside the
    /// work area and the auto-hide strips; these may overlap, and 9 is the most there can be.
    /// </summary>
    public static IReadOnlyList<InkRect> ClickThroughAreas(int width, int height, bool catching, InkRect? excluded, InkRect? workArea, InkEdges autoHidden)
    {
        if (!catching || width <= 0 || height <= 0)
        {
            return Array.Empty<InkRect>();
        }
        if (workArea is not { } work)
        {
            return [new InkRect(0f, 0f, width, height)];
        }
        var areas = new List<InkRect>(9);
        if (ClickThrough(width, height, catching, excluded) is { } hole)
        {
            areas.Add(hole);
        }
        // Right and bottom are clamped no lower than left and top, so no band gets a negative
        // size. A 1920×1080 surface with work area (0,0,1920,1040) yields a single bottom band
        // (0,1040,1920,40).
        float left = Math.Clamp(work.X, 0f, (float)width);
        float top = Math.Clamp(work.Y, 0f, (float)height);
        float right = Math.Clamp(work.X + work.Width, left, (float)width);
        float bottom = Math.Clamp(work.Y + work.Height, top, (float)height);
        if (top > 0f)
        {
            areas.Add(new InkRect(0f, 0f, width, top));
        }
        if (bottom < height)
        {
            areas.Add(new InkRect(0f, bottom, width, height - bottom));
        }
        if (left > 0f)
        {
            areas.Add(new InkRect(0f, 0f, left, height));
        }
        if (right < width)
        {
            areas.Add(new InkRect(right, 0f, width - right, height));
        }
        // Strips are added even where a band already covers that edge.
        float strip = AutoHideStrip;
        if (autoHidden.HasFlag(InkEdges.Left))
        {
            areas.Add(new InkRect(0f, 0f, strip, height));
        }
        if (autoHidden.HasFlag(InkEdges.Top))
        {
            areas.Add(new InkRect(0f, 0f, width, strip));
        }
        if (autoHidden.HasFlag(InkEdges.Right))
        {
            areas.Add(new InkRect(width - strip, 0f, strip, height));
        }
        if (autoHidden.HasFlag(InkEdges.Bottom))
        {
            areas.Add(new InkRect(0f, height - strip, width, strip));
        }
        return areas;
    }

    /// <summary>
    /// Yields a hole only for a non-zero main window that is visible, not minimised and owns the
    /// foreground root. The hole is the intersection of the window and controls rectangles, or null
    /// when they don't overlap.
    /// </summary>
    public static InkRect? MainWindowHole(InkRect? window, InkRect? controls, bool visible, bool minimised, nint foregroundRootOwner, nint mainWindow)
    {
        if (mainWindow == 0 || !visible || minimised || foregroundRootOwner != mainWindow
            || window is not { } win || controls is not { } ctl)
        {
            return null;
        }
        float left = Math.Max(win.X, ctl.X);
        float top = Math.Max(win.Y, ctl.Y);
        float right = Math.Min(win.X + win.Width, ctl.X + ctl.Width);
        float bottom = Math.Min(win.Y + win.Height, ctl.Y + ctl.Height);
        if (!(right > left) || !(bottom > top))
        {
            return null;
        }
        return new InkRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// DIPs (10,20,100,50) at scale 1.5, with the client at (200,100) and the surface at (0,0),
    /// give (215,130,150,75).
    /// </summary>
    public static InkRect ClientToSurface(InkRect dips, double scale, int clientLeft, int clientTop, int surfaceX, int surfaceY) =>
        new InkRect(
            (float)(clientLeft - surfaceX + dips.X * scale),
            (float)(clientTop - surfaceY + dips.Y * scale),
            (float)(dips.Width * scale),
            (float)(dips.Height * scale));

    /// <summary>
    /// Passes the whole surface as the work area, so there are no edge bands and only the hole
    /// decides.
    /// </summary>
    public static bool CatchesAt(InkPoint p, int width, int height, bool catching, InkRect? excluded) =>
        CatchesAt(p, width, height, catching, excluded, new InkRect(0f, 0f, width, height));

    /// <summary>
    /// Points beyond the right or bottom edge count as outside. Every test is half-open, and the
    /// five-argument overload adds no auto-hide strips.
    /// </summary>
    public static bool CatchesAt(InkPoint p, int width, int height, bool catching, InkRect? excluded, InkRect workArea)
    {
        if (!catching || p.X < 0f || p.Y < 0f || p.X >= width || p.Y >= height)
        {
            return false;
        }
        return !ClickThroughAreas(width, height, catching, excluded, workArea)
            .Any(a => p.X >= a.X && p.Y >= a.Y && p.X < a.X + a.Width && p.Y < a.Y + a.Height);
    }

    public void ToggleDraw()
    {
        Switch(Mode == ScreenInkMode.Draw ? ScreenInkMode.Off : ScreenInkMode.Draw, null);
    }

    public void ToggleWhiteboard(int width, int height, int percent)
    {
        // The board rectangle is computed even when toggling off; Switch discards it.
        Switch(Mode == ScreenInkMode.Whiteboard ? ScreenInkMode.Off : ScreenInkMode.Whiteboard, BoardRect(width, height, percent));
    }

    /// <summary>
    /// Clears all local content when leaving any active mode, including a direct switch from Draw
    /// to Whiteboard. Coming from Off keeps the strokes drawn while holding.
    /// </summary>
    private void Switch(ScreenInkMode mode, InkRect? board)
    {
        if (Mode != ScreenInkMode.Off)
        {
            Clear();
        }
        Mode = mode;
        Board = mode == ScreenInkMode.Whiteboard ? board : null;
    }

    /// <summary>
    /// Does nothing if the state is unchanged. Releasing while Off ends the current stroke, which
    /// starts its fade.
    /// </summary>
    public void SetHolding(bool held, TimeSpan now)
    {
        if (held == Holding)
        {
            return;
        }
        Holding = held;
        if (!held && Mode == ScreenInkMode.Off)
        {
            EndStroke(now);
        }
    }

    /// <summary>
    /// _current is reset first, so a refused start cannot leave an earlier stroke open to
    /// ExtendStroke. Strokes begun through Holding while Mode is Off always fade.
    /// </summary>
    public bool BeginStroke(InkPoint at, InkColor color, float width)
    {
        _current = null;
        if (!CatchesMouse || Board is { } board && !board.Contains(at))
        {
            return false;
        }
        _current = new InkStroke(color, width, Mode == ScreenInkMode.Off || Fade);
        _current.PointList.Add(at);
        _strokes.Add(_current);
        return true;
    }

    public void ExtendStroke(InkPoint at)
    {
        // Clamping means a drag that leaves the board keeps drawing along its edge.
        if (Board is { } board)
        {
            at = new InkPoint(Math.Clamp(at.X, board.X, board.X + board.Width), Math.Clamp(at.Y, board.Y, board.Y + board.Height));
        }
        if (_current is { } stroke)
        {
            List<InkPoint> points = stroke.PointList;
            // A repeated point is skipped, so reports without movement add nothing.
            if (points[points.Count - 1] != at)
            {
                // A straight stroke keeps only its first point and its latest.
                if (Straight && points.Count > 1)
                {
                    points.RemoveAt(points.Count - 1);
                }
                stroke.PointList.Add(at);
            }
        }
    }

    /// <summary>
    /// EndedAt starts the fading clock; a stroke that is never ended keeps alpha 1 and Prune never
    /// removes it.
    /// </summary>
    public void EndStroke(TimeSpan now)
    {
        if (_current is { } stroke)
        {
            stroke.EndedAt = now;
        }
        _current = null;
    }

    /// <summary>Takes back the last finished stroke; a stroke still being drawn stays.</summary>
    public void Undo()
    {
        // Searches from the end for a stroke other than _current.
        int last = _strokes.FindLastIndex(s => s != _current);
        if (last >= 0)
        {
            _strokes.RemoveAt(last);
        }
    }

    /// <summary>
    /// Compares the distance to the stroke's polyline with radius plus half the stroke width. The
    /// counts are summed so both RemoveAll calls always run; the result is true when anything was
    /// removed.
    /// </summary>
    public bool Erase(InkPoint at, float radius) =>
        _strokes.RemoveAll(s => s != _current && Distance(s.PointList, at) <= radius + s.Width / 2f)
        + _texts.RemoveAll(t => t != Typing && Touches(t, at, radius)) > 0;

    /// <summary>
    /// Grows the box by the radius on every side, which is a square-cornered test.
    /// </summary>
    private static bool Touches(InkText text, InkPoint at, float radius)
    {
        InkRect box = Box(text);
        return new InkRect(box.X - radius, box.Y - radius, box.Width + 2f * radius, box.Height + 2f * radius).Contains(at);
    }

    /// <summary>
    /// Uses the size the renderer measured if one is set, and otherwise estimates it. For size 20
    /// and "ab\nhello" the estimate is 5·20·0.6 = 60 wide and 2·20·1.3 = 52 high; empty text has
    /// width 0 and a single line of height.
    /// </summary>
    private static InkRect Box(InkText text)
    {
        if (text.Measured is { } size)
        {
            return new InkRect(text.At.X, text.At.Y, size.Width, size.Height);
        }
        string[] lines = text.Text.Split('\n', StringSplitOptions.None);
        return new InkRect(text.At.X, text.At.Y, lines.Max(l => l.Length) * text.Size * 0.6f, lines.Length * text.Size * 1.3f);
    }

    /// <summary>
    /// The previous text is ended first, and dropped if empty, even when the new one is refused.
    /// </summary>
    public bool BeginText(InkPoint at, InkColor color, float size)
    {
        EndText();
        if (Mode == ScreenInkMode.Off || Board is { } board && !board.Contains(at))
        {
            return false;
        }
        Typing = new InkText(at, color, size);
        _texts.Add(Typing);
        return true;
    }

    /// <summary>
    /// Backspace deletes one char, both Enter codes become '\n', and other control characters are
    /// ignored.
    /// </summary>
    public void Type(char c)
    {
        if (Typing is not { } typing)
        {
            return;
        }
        StringBuilder builder = typing.Builder;
        if (c == '\b')
        {
            if (builder.Length > 0)
            {
                builder.Length--;
            }
        }
        else if (c is '\n' or '\r')
        {
            builder.Append('\n');
        }
        else if (!char.IsControl(c))
        {
            builder.Append(c);
        }
    }

    /// <summary>
    /// Removes text that ended empty, so an abandoned click leaves nothing behind.
    /// </summary>
    public void EndText()
    {
        if (Typing is { } typing && typing.Builder is { Length: 0 })
        {
            _texts.Remove(typing);
        }
        Typing = null;
    }

    public void Restyle(InkColor color, float size)
    {
        if (Typing is { } typing)
        {
            typing.Color = color;
            typing.Size = size;
        }
    }

    /// <summary>
    /// Works on the underlying integer over the member count. The second modulo fixes C#'s negative
    /// remainder: with n members, stepping -1 from value 0 gives n-1.
    /// </summary>
    public static InkColor StepColor(InkColor color, int steps)
    {
        int count = Enum.GetValues<InkColor>().Length;
        return (InkColor)((((int)color + steps) % count + count) % count);
    }

    /// <summary>Crosshair cursor bitmap in the given colour with a contrasting outline.</summary>
    public static uint[] CursorPixels(uint argb, int size)
    {
        // Integer division: for even sizes the centre block covers pixels centre-1 and centre.
        int centre = size / 2;

        // A 2×2 centre block plus two-pixel-thick arms running from 3 to reach pixels out, leaving
        // a gap around the centre. For size 32, centre is 16 and reach is 14, so the horizontal
        // arm covers x 2..13 and 19..30 on rows 15 and 16.
        bool Arm(int x, int y)
        {
            int dx = x - centre;
            int dy = y - centre;
            bool nearX = dx is -1 or 0;
            bool nearY = dy is -1 or 0;
            if (nearX && nearY)
            {
                return true;
            }
            int reach = Math.Min(14, centre - 2);
            return nearY && Math.Abs(dx) >= 3 && Math.Abs(dx) <= reach
                || nearX && Math.Abs(dy) >= 3 && Math.Abs(dy) <= reach;
        }

        // Checks all eight neighbours, which gives a one-pixel outline. Arm is pure arithmetic, so
        // neighbours beyond the bitmap are harmless.
        bool NextToArm(int x, int y)
        {
            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    if ((ox != 0 || oy != 0) && Arm(x + ox, y + oy))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The outline turns white only for exactly opaque black. Pixels that are never written
        // stay 0.
        uint outline = argb == 0xFF000000u ? 0xFFFFFFFFu : 0xFF000000u;
        var pixels = new uint[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (Arm(x, y))
                {
                    // Forces full alpha whatever alpha the caller passed.
                    pixels[y * size + x] = argb | 0xFF000000u;
                }
                else if (NextToArm(x, y))
                {
                    pixels[y * size + x] = outline;
                }
            }
        }
        return pixels;
    }

    /// <summary>
    /// Starts with the degenerate segment at the first point, so single-point strokes measure
    /// correctly. At least one point is needed, and BeginStroke always adds one.
    /// </summary>
    internal static float Distance(IReadOnlyList<InkPoint> points, InkPoint p)
    {
        float best = Distance(points[0], points[0], p);
        for (int i = 1; i < points.Count; i++)
        {
            best = Math.Min(best, Distance(points[i - 1], points[i], p));
        }
        return best;
    }

    internal static float Distance(InkPoint a, InkPoint b, InkPoint p)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        float lengthSquared = dx * dx + dy * dy;
        // Projects p onto the segment and clamps to its ends: with a (0,0), b (10,0) and p (15,5),
        // t = 150/100 is clamped to 1, giving a distance of √50 ≈ 7.07.
        float t = lengthSquared == 0f ? 0f : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0f, 1f);
        float ex = a.X + t * dx - p.X;
        float ey = a.Y + t * dy - p.Y;
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    public void AddWave(InkPoint at, InkColor color, TimeSpan now)
    {
        _waves.Add(new ClickWave(at, color, now));
    }

    /// <summary>
    /// Notes, guest content and fading guest strokes stay, and Mode and Board are unchanged.
    /// </summary>
    public void Clear()
    {
        _strokes.Clear();
        _waves.Clear();
        _fromGuests.Clear();
        _texts.Clear();
        _current = null;
        Typing = null;
        _moving = null;
        CancelSelecting();
    }

    /// <summary>
    /// Strokes that are not fading, or not yet ended, stay fully opaque.
    /// </summary>
    public float Alpha(InkStroke stroke, TimeSpan now)
    {
        if (!stroke.Fading || stroke.EndedAt is not { } ended)
        {
            return 1f;
        }
        TimeSpan left = FadingLife - (now - ended);
        return left <= TimeSpan.Zero ? 0f : (float)Math.Min(1d, left / FadeOut);
    }

    /// <summary>
    /// Summed like Erase so every list is pruned; the result is true when anything went.
    /// </summary>
    public bool Prune(TimeSpan now) =>
        _strokes.RemoveAll(s => s.Fading && s.EndedAt.HasValue && Alpha(s, now) <= 0f)
        + _waves.RemoveAll(w => now - w.Started >= WaveDuration)
        + _fromGuests.RemoveWhere(w => now - w.Started >= WaveDuration)
        + _notes.RemoveAll(n => now - n.Shown >= NoteLife)
        + _guestFading.RemoveAll(f => Alpha(f, now) <= 0f) > 0;

    /// <summary>
    /// Strokes that don't fade never keep frames coming.
    /// </summary>
    public bool NeedsAnimation(TimeSpan now) =>
        _waves.Exists(w => now - w.Started < WaveDuration)
        || _notes.Exists(n => now - n.Shown < NoteLife)
        || _strokes.Exists(s => s.Fading && s.EndedAt.HasValue && Alpha(s, now) > 0f)
        || _guestFading.Exists(f => Alpha(f, now) > 0f);

    /// <summary>
    /// At age 0.3 s the first ring has progress 0.5, giving radius 0.75·max and alpha 0.5. The
    /// second has progress 0.15/0.45 ≈ 0.33, giving radius ≈ 0.33·max and alpha ≈ 0.67.
    /// </summary>
    public static IReadOnlyList<WaveRing> Rings(ClickWave wave, TimeSpan now, float maxRadius)
    {
        TimeSpan age = now - wave.Started;
        if (age < TimeSpan.Zero || age >= WaveDuration)
        {
            return Array.Empty<WaveRing>();
        }
        var rings = new List<WaveRing>(2) { Ring(age / WaveDuration, maxRadius) };
        if (age >= SecondRingDelay)
        {
            rings.Add(Ring((age - SecondRingDelay) / (WaveDuration - SecondRingDelay), maxRadius * 0.6f));
        }
        return rings;
    }

    private static WaveRing Ring(double progress, float maxRadius)
    {
        float t = (float)Math.Clamp(progress, 0d, 1d);
        // The radius eases out quadratically and the alpha falls linearly.
        return new WaveRing(maxRadius * (1f - (1f - t) * (1f - t)), 1f - t);
    }

    /// <summary>
    /// Pairs a guest stroke with the local time it was reported faded; the guest Alpha overload
    /// counts from that time.
    /// </summary>
    public sealed record FadingGuestStroke(GuestStroke Stroke, TimeSpan EndedAt);
}
