using System.Text.Json;

namespace GenieTake.Core.Markup;

/// <summary>
/// Host side of a markup room: the guests roster, which each of them markup draws into, and the wire that
/// carries the rest back to the guests. The session is sans-IO: it never touches the network nor the clock's
/// source, so it is tested line for line and the app leaves the socket and the timer to the platform.
///
/// A message that does not fit what its sender may say is dropped and counted where a person can see it; one
/// that does becomes a Change the host must present.
///
/// Strokes are kept in the order they were started, whichever guest drew them.
/// </summary>
public sealed class MarkupSession
{
    public const int MaxMessageLength = 65536;
    public const int MaxNameLength = 40;
    public const int MaxLinkLength = 300;
    public const int MaxNumbersPerMessage = 2000;
    public const int MaxPointsPerStroke = 10000;
    public const int MaxStrokesPerGuest = 1000;
    public const int MaxPointsPerGuest = 50000;
    public const float MinWidth = 1f;
    public const float MaxWidth = 40f;
    public const int MaxTextLength = 500;
    public const int MaxTextsPerGuest = 100;
    /// <summary>
    /// Counts every guest who is not hidden, including those still waiting.
    /// </summary>
    public const int MaxGuests = 11;

    /// <summary>Longest a guest waits on the host's answer before being turned away.</summary>
    public static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long a notice is kept before it is dropped.</summary>
    public static readonly TimeSpan NoticeLife = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long a guest who closed their window may come back and find their markup waiting.
    /// </summary>
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromMinutes(2);

    // The roster in the order guests asked in, and every stroke in the order it was started.
    private readonly List<Guest> _guests = [];
    /// <summary>
    /// Each entry names a stroke by its guest and id; Fade and ClearMine take entries out as
    /// strokes go.
    /// </summary>
    private readonly List<(Guest Guest, int Id)> _order = [];
    // Announcements the host takes and sends, in the order they were made.
    private readonly List<string> _outbox = [];
    // The waves, faded smears and clears since the host last took them: handed to the host and emptied.
    private List<GuestWave> _waves = [];
    private List<GuestStroke> _faded = [];
    private List<int> _cleared = [];
    private readonly List<(MarkupNotice Notice, DateTimeOffset At)> _notices = [];

    public MarkupSession(InkColor hostPen) => HostPen = hostPen;

    /// <summary>The colour the host is drawing in, which no guest may be given.</summary>
    public InkColor HostPen { get; set; }

    /// <summary>Every colour still held by a guest who is not gone.</summary>
    public IReadOnlyCollection<InkColor> GuestColors =>
        _guests.Where(g => !g.Hidden).Select(g => g.Color).OfType<InkColor>().ToList();

    /// <summary>
    /// The code that opens the room, as the server named it. Unset until the room is opened.
    /// </summary>
    public string Code { get; private set; }

    /// <summary>The address people should be sent to.</summary>
    public string Link { get; private set; }

    /// <summary>True once the host has ended the room for everyone.</summary>
    public bool Ended { get; private set; }

    /// <summary>Messages that were malformed or that their sender was not allowed to send.</summary>
    public int Dropped { get; private set; }

    /// <summary>The id of the guest who last came back.</summary>
    public int ReturnedGuest { get; private set; }

    /// <summary>Every guest still in the room, or away with markup still on it.</summary>
    public IReadOnlyList<MarkupGuest> Guests =>
        _guests.Where(g => !g.Hidden)
               .Select(g => new MarkupGuest(g.Id, g.Name, g.State, g.Color, g.CanDraw))
               .ToList();

    /// <summary>What the host has yet to be told, in the order of telling.</summary>
    public IReadOnlyList<MarkupNotice> Notices =>
        _notices.Select(n => n.Notice with
        {
            HasMarkup = _guests.Find(g => g.Id == n.Notice.Guest)?.HasMarkup ?? false
        }).ToList();

    /// <summary>The markup that is on screen, in the order it was drawn.</summary>
    public IReadOnlyList<GuestStroke> Markup() =>
        _order.Select(o => (o.Guest, Stroke: o.Guest.Strokes[o.Id]))
              .Select(s => Snapshot(s.Guest, s.Stroke))
              .ToList();

    /// <summary>
    /// Uses the guest's current colour, so a colour change repaints strokes already drawn. Color is
    /// set in Allow before any stroke can exist.
    /// </summary>
    private static GuestStroke Snapshot(Guest guest, Stroke stroke) =>
        new(guest.Id, guest.Color!.Value, stroke.Width, stroke.Points.ToArray(), stroke.Fading);

    /// <summary>Every guest's text labels, whichever order they were put up: nothing here has a place in one.</summary>
    public IReadOnlyList<GuestText> Texts() =>
        _guests.SelectMany(g => g.Texts.Values).ToList();

    /// <summary>Where every guest's cursor is now, for the host to draw over the picture.</summary>
    public IReadOnlyList<GuestPointer> Pointers() =>
        _guests.Where(g => g.Pointer != null)
               .Select(g => new GuestPointer(g.Id, g.Color!.Value, g.Name, g.Pointer!.Value))
               .ToList();

    /// <summary>Everything a host has to draw over its own markup, live and not yet kept.</summary>
    public GuestOverlay Overlay() => new(Texts(), Pointers());

    /// <summary>
    /// What guests have shown since the host last took it: handed over once and then forgotten.
    /// </summary>
    public GuestMoments TakeMoments()
    {
        // The lists are handed over whole and replaced by new ones, so what the host holds is
        // never changed or emptied afterwards.
        GuestMoments moments = new(_waves, _faded, _cleared);
        _waves = [];
        _faded = [];
        _cleared = [];
        return moments;
    }

    /// <summary>
    /// The roster as drawn on a guest's own screen: who else has markup on the picture, in the colours they chose.
    /// </summary>
    public string Roster() => MarkupWire.Roster(
        _guests.Where(g => g.Color != null && !g.Hidden).Select(g => (g.Id, g.Name, Color: g.Color!.Value)), HostPen);

    /// <summary>What there is to send since this was last called.</summary>
    public IReadOnlyList<string> TakeOutbox()
    {
        // A copy is returned before clearing, so the caller's list survives the next call.
        List<string> messages = [.._outbox];
        _outbox.Clear();
        return messages;
    }

    /// <summary>
    /// Takes one message from a guest, against the clock the host is given: <paramref name="now"/> is when a
    /// guest is recorded as asking, so that nothing downstream re-reads the clock and markup taken from a JSON
    /// string is as testable as any other.
    /// </summary>
    public MarkupChange Receive(string message, DateTimeOffset now)
    {
        // After Stop, every message is ignored, and none are counted as dropped.
        if (Ended) return MarkupChange.None;
        MarkupChange? change = MarkupWire.Read(message, m => Parse(m, now));
        // Only a null from Read or Parse counts as dropped; MarkupChange.None means heard and
        // deliberately ignored.
        if (change == null) Dropped++;
        return change ?? MarkupChange.None;
    }

    /// <summary>Lets a guest in: from here they draw, in the colour nobody else has got.</summary>
    public bool Allow(int id)
    {
        Guest? guest = Waiting(id);
        if (guest == null) return false;
        // The first colour in enum order held by neither the host nor a visible guest. If none is
        // free, the guest stays waiting and may later time out.
        InkColor? colour = Enum.GetValues<InkColor>().Where(c => !Taken(c)).Cast<InkColor?>().FirstOrDefault();
        if (colour == null) return false;
        (guest.State, guest.Color) = (GuestState.Admitted, colour);
        _outbox.Add(MarkupWire.Allow(id, colour.Value));
        return true;
    }

    /// <summary>
    /// Sends a guest who has just been admitted everything already on screen, as if it were taking place now:
    /// the guest was not there, and their window only draws what it is told.
    /// </summary>
    public void CatchUp(int to)
    {
        // Only an admitted guest is caught up.
        if (Ended || !_guests.Exists(g => g.Id == to && g.State == GuestState.Admitted)) return;
        // The receiver's own strokes are skipped; open smears are sent like any other stroke.
        foreach ((Guest guest, int id) in _order.Where(o => o.Guest.Id != to))
        {
            Stroke stroke = guest.Strokes[id];
            // Points[0] always exists, because Down creates every stroke with its first point.
            InkPoint first = stroke.Points[0];
            _outbox.Add(MarkupWire.Write(w =>
            {
                w.WriteString("t", "down");
                w.WriteNumber("to", to);
                w.WriteNumber("from", guest.Id);
                w.WriteNumber("id", id);
                w.WriteNumber("x", first.X);
                w.WriteNumber("y", first.Y);
                w.WriteNumber("w", stroke.Width);
                w.WriteBoolean("fade", stroke.Fading);
            }));
            // Points after the first go in batches of 1000: a 2501-point stroke sends "down" with
            // the first point, then "pts" messages of 1000, 1000 and 500.
            foreach (InkPoint[] chunk in stroke.Points.Skip(1).Chunk(MaxStrokesPerGuest))
                _outbox.Add(MarkupWire.Write(w =>
                {
                    w.WriteString("t", "pts");
                    w.WriteNumber("to", to);
                    w.WriteNumber("from", guest.Id);
                    w.WriteNumber("id", id);
                    w.WriteStartArray("p");
                    foreach (InkPoint p in chunk) { w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); }
                    w.WriteEndArray();
                }));
            // A stroke still open gets no "up", so it stays open on the new guest's screen as
            // well.
            if (stroke.Ended)
                _outbox.Add(MarkupWire.Write(w =>
                {
                    w.WriteString("t", "up");
                    w.WriteNumber("to", to);
                    w.WriteNumber("from", guest.Id);
                    w.WriteNumber("id", id);
                }));
        }
        // This includes guests who left but still have labels; a hidden guest has none.
        foreach (Guest guest in _guests.Where(g => g.Id != to))
            foreach ((int id, GuestText text) in guest.Texts)
                _outbox.Add(MarkupWire.Write(w =>
                {
                    w.WriteString("t", "text");
                    w.WriteNumber("to", to);
                    w.WriteNumber("from", guest.Id);
                    w.WriteNumber("id", id);
                    w.WriteNumber("x", text.At.X);
                    w.WriteNumber("y", text.At.Y);
                    w.WriteNumber("s", text.Size);
                    w.WriteString("v", text.Text);
                }));
    }

    /// <summary>Turns a guest away: their prompt closes and nothing they say is heard again.</summary>
    public bool Deny(int id)
    {
        // Only a waiting guest can be turned away here; an admitted one goes through Remove.
        Guest? guest = Waiting(id);
        if (guest == null) return false;
        _guests.Remove(guest);
        _outbox.Add(MarkupWire.Deny(id, null));
        return true;
    }

    /// <summary>
    /// Times out guests still waiting on a prompt, notices shown for long enough, and guests who left nothing
    /// behind and did not come back in time. Returns true if anything changed for the host.
    /// </summary>
    public bool Expire(DateTimeOffset now)
    {
        List<Guest> gone = Ended ? [] : _guests.FindAll(
            g => g.State == GuestState.Waiting && now - g.Asked >= AskTimeout);
        foreach (Guest guest in gone)
        {
            _guests.Remove(guest);
            _outbox.Add(MarkupWire.Deny(guest.Id, "timeout"));
        }
        // The three counts are added rather than joined with ||, so every call runs all three
        // removals; with || a timed-out prompt would leave old notices and expired guests for a
        // later call.
        return gone.Count + _notices.RemoveAll(n => now - n.At >= NoticeLife)
                   + _guests.RemoveAll(g => g.Hidden && now - g.LeftAt >= ResumeWindow) > 0;
    }

    /// <summary>Closes a guest's notice, without dismissing the guest: their markup stays where it is.</summary>
    public bool CloseNotice(int guest) => _notices.RemoveAll(n => n.Notice.Guest == guest) > 0;

    /// <summary>
    /// Gives or takes a guest's right to draw. Their strokes already on screen stay where they are: taking the
    /// pen back ends what is in progress.
    /// </summary>
    public bool SetCanDraw(int id, bool on)
    {
        // Returns false when nothing changes, so no repeated message goes out.
        if (Ended || _guests.Find(g => g.Id == id && g.State == GuestState.Admitted) is not { } guest
            || guest.CanDraw == on) return false;
        guest.CanDraw = on;
        _outbox.Add(MarkupWire.Draw(id, on));
        if (!on) StopDrawing(guest);
        return true;
    }

    /// <summary>Clears a guest's own markup, and tells every guest so.</summary>
    public bool Clear(int id)
    {
        // A guest who left but still has marks can be cleared; a waiting or hidden one has nothing
        // to clear.
        if (Ended || _guests.Find(g => g.Id == id && g.State != GuestState.Waiting && !g.Hidden) is not { } guest)
            return false;
        ClearMine(guest);
        _outbox.Add(MarkupWire.Cleared(id));
        // Their notice goes, since the markup it offered to keep is gone.
        CloseNotice(id);
        // A guest asked to leave goes once their marks are gone.
        if (guest.Removed) _guests.Remove(guest);
        return true;
    }

    /// <summary>Takes every guest's markup off the picture.</summary>
    public bool ClearAll()
    {
        bool any = false;
        // ToList first, because Clear can take a removed guest off the roster during the loop.
        foreach (Guest guest in _guests.Where(g => g.HasMarkup).ToList())
            any |= Clear(guest.Id);
        return any;
    }

    /// <summary>Asks a guest to leave: their markup is not taken off.</summary>
    public bool Remove(int id, DateTimeOffset now)
    {
        if (Ended || _guests.Find(g => g.Id == id && g.State == GuestState.Admitted) is not { } guest)
            return false;
        // Removed is set before Leave, so Leave dismisses a guest with no markup at once and its
        // notice says they were asked to go.
        guest.Removed = true;
        Leave(guest, now);
        _outbox.Add(MarkupWire.Remove(id));
        return true;
    }

    /// <summary>Sends every guest a new code to stay in with, replacing the one they have.</summary>
    public void NewCode()
    {
        if (!Ended) _outbox.Add(MarkupWire.NewCode);
    }

    /// <summary>Takes every guest out with an end, once, whether or not any of them were still there.</summary>
    public void Stop()
    {
        if (Ended) return;
        // Ended is set first; the outbox is kept, so End goes out after anything still pending.
        Ended = true;
        _guests.Clear();
        _order.Clear();
        _notices.Clear();
        _outbox.Add(MarkupWire.End);
    }

    /// <summary>
    /// A hidden guest's colour counts as free, since GuestColors leaves hidden guests out.
    /// </summary>
    private bool Taken(InkColor color) => color == HostPen || GuestColors.Contains(color);

    private Guest? Waiting(int id) => Ended ? null : _guests.Find(g => g.Id == id && g.State == GuestState.Waiting);

    // A message is checked against who sent it and against what that guest is allowed to say: anything else is
    // dropped, so that a guest cannot draw over another, or anything before they get in.
    private MarkupChange? Parse(JsonElement m, DateTimeOffset now)
    {
        // "room" is tested before "from" is required, since that message carries no sender; Opened
        // refuses one that does carry a "from".
        if (m.ValueKind != JsonValueKind.Object || !MarkupWire.String(m, "t", out string type)) return null;
        if (type == "room") return Opened(m);
        if (!MarkupWire.Id(m, "from", out int from)) return null;
        if (type == "join") return Join(m, from, now);
        if (type == "back") return Back(from, now);
        if (_guests.Find(g => g.Id == from) is not { } guest) return null;
        // A guest asked to leave may still have messages in flight: they are ignored rather than dropped.
        if (guest.Removed) return MarkupChange.None;
        // A guest whose pen was taken may still have drawing in flight: it is ignored rather than dropped.
        if (!guest.CanDraw && type is "down" or "pts" or "up" or "text" or "wave" or "ptr")
            return MarkupChange.None;
        // "bye" comes before the admission check so a guest still waiting can withdraw; every
        // other type from a guest who is not admitted is dropped.
        return type switch
        {
            "bye" => Leave(guest, now),
            _ when guest.State != GuestState.Admitted => null,
            "down" => Down(m, guest),
            "pts" => Points(m, guest),
            "up" => Up(m, guest),
            "text" => Text(m, guest),
            "wave" => Wave(m, guest),
            "ptr" => Pointer(m, guest),
            "clear" => ClearMine(guest),
            "color" => Colour(m, guest),
            _ => null
        };
    }

    private MarkupChange? Opened(JsonElement m)
    {
        if (m.TryGetProperty("from", out _)
            || !MarkupWire.String(m, "code", out string code) || !JoinCode.IsValid(code)
            || !MarkupWire.String(m, "link", out string link) || link.Length > MaxLinkLength
            || !link.StartsWith("https://", StringComparison.Ordinal)
            && !link.StartsWith("http://", StringComparison.Ordinal))
            return null;
        (Code, Link) = (code, link);
        return MarkupChange.Session;
    }

    private MarkupChange? Join(JsonElement m, int from, DateTimeOffset now)
    {
        // An id already on the roster, hidden guests included, cannot join again; it has to come
        // back instead.
        if (_guests.Exists(g => g.Id == from) || !MarkupWire.String(m, "name", out string name)) return null;
        string clean = MarkupWire.Name(name);
        if (clean.Length == 0) return null;
        // Guests who left nothing behind do not count, so that windows that went away cannot lock the room.
        if (_guests.Count(g => !g.Hidden) >= MaxGuests)
        {
            // A full room answers the guest but counts as heard, not dropped.
            _outbox.Add(MarkupWire.Deny(from, "full"));
            return MarkupChange.None;
        }
        _guests.Add(new Guest(from, clean, now));
        return MarkupChange.Guests;
    }

    private MarkupChange Leave(Guest guest, DateTimeOffset now)
    {
        // A window that went twice tells the host it is leaving twice: the second is nothing.
        if (guest.State == GuestState.Left) return MarkupChange.None;
        // A guest still waiting on a prompt has no markup and no colour: they are simply dismissed.
        if (guest.State == GuestState.Waiting)
        {
            _guests.Remove(guest);
            return MarkupChange.Guests;
        }
        // StopDrawing must run before HasMarkup is read below: a smear it cuts off is faded and
        // taken off, so a guest whose only marks were smears counts as having none.
        MarkupChange change = MarkupChange.Guests | MarkupChange.Notices | StopDrawing(guest);
        // Their marks stay until they are cleared; a guest the host asked to leave with none is dismissed now.
        guest.State = GuestState.Left;
        guest.LeftAt = now;
        // This guest is off the roster from here on, but still gets a notice; Notices then reports
        // HasMarkup as false for them.
        if (guest.Removed && !guest.HasMarkup) _guests.Remove(guest);
        // One notice per guest: a newer one replaces any still showing.
        CloseNotice(guest.Id);
        _notices.Add((new MarkupNotice(guest.Id, guest.Name, guest.Removed, guest.HasMarkup), now));
        return change;
    }

    // A window that goes away stops everything it was doing: a cursor left where its owner was is not somewhere
    // they are any more, and a stroke that never hears to stop would stay open for ever.
    private MarkupChange StopDrawing(Guest guest)
    {
        MarkupChange change = MarkupChange.None;
        if (guest.Pointer != null)
        {
            guest.Pointer = null;
            _outbox.Add(MarkupWire.HidePointer(guest.Id));
            change |= MarkupChange.Overlay;
        }
        // ToList because Fade takes strokes out of the dictionary while the loop runs.
        foreach ((int id, Stroke stroke) in guest.Strokes.Where(s => !s.Value.Ended).ToList())
        {
            stroke.Ended = true;
            _outbox.Add(MarkupWire.Up(guest.Id, id));
            // A smear cut off this way is finished as if its guest had lifted.
            if (stroke.Fading) change |= Fade(guest, id, stroke);
        }
        return change;
    }

    // A guest whose window closed and came back: with their markup and their colour, while the wait has not
    // run out and there is room; otherwise they are turned away.
    private MarkupChange Back(int id, DateTimeOffset now)
    {
        Guest? guest = _guests.Find(g => g.Id == id);
        // A repeated "back" from a guest already in does nothing.
        if (guest is { State: GuestState.Admitted }) return MarkupChange.None;
        if (guest == null || guest.State != GuestState.Left || guest.Removed || now - guest.LeftAt >= ResumeWindow)
        {
            _outbox.Add(MarkupWire.Deny(id, "late"));
            // A guest who left markup is not removed here: their marks stay until cleared, even
            // when they come back too late.
            if (guest is { Hidden: true }) _guests.Remove(guest);
            return MarkupChange.None;
        }
        // The room can fill while a window is away, and a colour can be given to someone else since: a guest
        // who finds it full is turned away, and one whose colour is taken gets a free one.
        if (guest.Hidden && _guests.Count(g => !g.Hidden) >= MaxGuests)
        {
            _outbox.Add(MarkupWire.Deny(id, "full"));
            _guests.Remove(guest);
            return MarkupChange.None;
        }
        // Only a hidden guest's colour can have been handed on, since GuestColors leaves hidden
        // guests out; a guest who left marks behind keeps theirs reserved.
        if (guest.Hidden && Taken(guest.Color!.Value))
            guest.Color = Enum.GetValues<InkColor>().First(c => !Taken(c));
        (guest.State, ReturnedGuest) = (GuestState.Admitted, id);
        return MarkupChange.Guests | MarkupChange.Overlay | MarkupChange.Returned
            | (CloseNotice(id) ? MarkupChange.Notices : MarkupChange.None);
    }

    /// <summary>
    /// Takes a finished smear off the picture and hands it to the host to fade out.
    /// </summary>
    private MarkupChange Fade(Guest guest, int id, Stroke stroke)
    {
        _faded.Add(Snapshot(guest, stroke));
        guest.Strokes.Remove(id);
        // Keeps the per-guest point budget in step, so a faded smear frees room for more.
        guest.Points -= stroke.Points.Count;
        // Matches on the same Guest instance together with the stroke id.
        _order.Remove((guest, id));
        return MarkupChange.Markup | MarkupChange.Moments;
    }

    private MarkupChange? Text(JsonElement m, Guest guest)
    {
        // && binds tighter than ||: an existing label id may always be rewritten, but a new one is
        // refused once the guest has 100.
        if (!MarkupWire.Id(m, "id", out int id) || !MarkupWire.Unit(m, "x", out float x)
            || !MarkupWire.Unit(m, "y", out float y) || !MarkupWire.Number(m, "s", 0, 10000, out float s)
            || !MarkupWire.String(m, "v", out string raw)
            || !guest.Texts.ContainsKey(id) && guest.Texts.Count >= MaxTextsPerGuest) return null;
        string text = MarkupWire.Text(raw);
        // Empty text takes the label down; an unknown id is simply nothing to remove.
        if (text.Length == 0) guest.Texts.Remove(id);
        else guest.Texts[id] = new GuestText(guest.Id, guest.Color!.Value, new InkPoint(x, y),
                                          MarkupWire.TextSize(s), text);
        return MarkupChange.Overlay;
    }

    private MarkupChange? Wave(JsonElement m, Guest guest)
    {
        if (!MarkupWire.Unit(m, "x", out float x) || !MarkupWire.Unit(m, "y", out float y)) return null;
        _waves.Add(new GuestWave(guest.Id, guest.Color!.Value, new InkPoint(x, y)));
        return MarkupChange.Moments;
    }

    // An x and a y both, or neither (the guest's pen has left): a half position, or one out of range, is dropped
    // like any other, and says nothing where it was.
    private static MarkupChange? Pointer(JsonElement m, Guest guest)
    {
        // Neither coordinate hides the pointer; if either is present, both must read as units or
        // the message is dropped.
        if (!m.TryGetProperty("x", out _) && !m.TryGetProperty("y", out _))
            guest.Pointer = null;
        else if (MarkupWire.Unit(m, "x", out float x) && MarkupWire.Unit(m, "y", out float y))
            guest.Pointer = new InkPoint(x, y);
        else return null;
        return MarkupChange.Overlay;
    }

    // A colour someone else holds, the host's included, is refused. Markup a guest already has goes up in their
    // new colour too: strokes take it when drawn, and their labels are repainted here.
    private MarkupChange? Colour(JsonElement m, Guest guest)
    {
        // Whole numbers only, from 0 to one less than the number of colours: 2.5 is refused, 2 is
        // taken as the third enum value.
        if (!MarkupWire.Number(m, "c", 0, Enum.GetValues<InkColor>().Length - 1, out float value)
            || value != MathF.Floor(value)) return null;
        InkColor color = (InkColor)(int)value;
        // A colour that is taken, the guest's own included, is ignored rather than dropped.
        if (Taken(color)) return MarkupChange.None;
        guest.Color = color;
        foreach ((int id, GuestText text) in guest.Texts.ToList())
            guest.Texts[id] = text with { Color = color };
        return MarkupChange.Guests | MarkupChange.Markup | MarkupChange.Overlay;
    }

    private MarkupChange ClearMine(Guest guest)
    {
        guest.Strokes.Clear();
        guest.Texts.Clear();
        guest.Points = 0;
        _order.RemoveAll(o => ReferenceEquals(o.Guest, guest));
        _cleared.Add(guest.Id);
        // Moments too: the host is told which guest cleared.
        return MarkupChange.Markup | MarkupChange.Overlay | MarkupChange.Moments;
    }

    private MarkupChange? Down(JsonElement m, Guest guest)
    {
        // Budgets are checked before adding: at 50000 points no new stroke may start, even one
        // with a single point.
        if (!MarkupWire.Id(m, "id", out int id) || guest.Strokes.ContainsKey(id)
            || guest.Strokes.Count >= MaxStrokesPerGuest || guest.Points >= MaxPointsPerGuest
            || !MarkupWire.Unit(m, "x", out float x) || !MarkupWire.Unit(m, "y", out float y)
            || !MarkupWire.Number(m, "w", MinWidth, MaxWidth, out float width)
            || !MarkupWire.OptionalBool(m, "fade", out bool fading)) return null;
        Stroke stroke = new(width, fading);
        stroke.Points.Add(new InkPoint(x, y));
        guest.Strokes.Add(id, stroke);
        guest.Points += 1;
        _order.Add((guest, id));
        return MarkupChange.Markup;
    }

    private MarkupChange? Points(JsonElement m, Guest guest)
    {
        // A stroke holding 9990 points takes 10 more but not 11; the per-guest total is checked as
        // well.
        if (Open(m, guest) is not { } stroke || MarkupWire.Points(m) is not { } points
            || stroke.Points.Count + points.Length > MaxPointsPerStroke
            || guest.Points + points.Length > MaxPointsPerGuest) return null;
        stroke.Points.AddRange(points);
        guest.Points += points.Length;
        return MarkupChange.Markup;
    }

    // Lifting ends a stroke; a smear is not kept, so it is taken off the picture as it ends.
    private MarkupChange? Up(JsonElement m, Guest guest)
    {
        if (Open(m, guest) is not { } stroke) return null;
        stroke.Ended = true;
        // The id was already checked by Open, so it reads again here.
        return stroke.Fading && MarkupWire.Id(m, "id", out int id) ? Fade(guest, id, stroke) : MarkupChange.Markup;
    }

    /// <summary>
    /// An ended or unknown stroke id makes pts and up be dropped.
    /// </summary>
    private static Stroke? Open(JsonElement m, Guest guest) =>
        guest.State == GuestState.Admitted && MarkupWire.Id(m, "id", out int id)
            && guest.Strokes.TryGetValue(id, out Stroke? stroke) && !stroke.Ended ? stroke : null;

    private sealed class Guest(int id, string name, DateTimeOffset asked)
    {
        public readonly int Id = id;
        public readonly string Name = name;
        public readonly DateTimeOffset Asked = asked;
        // Asked to leave by the host: nothing more they say is heard.
        public bool Removed;
        /// <summary>
        /// Every guest starts waiting, with no colour until Allow.
        /// </summary>
        public GuestState State = GuestState.Waiting;
        public InkColor? Color;
        public bool CanDraw = true;
        public readonly Dictionary<int, Stroke> Strokes = [];
        public readonly Dictionary<int, GuestText> Texts = [];
        public InkPoint? Pointer;
        public DateTimeOffset LeftAt;
        /// <summary>
        /// Running total of points across all of this guest's strokes.
        /// </summary>
        public int Points;
        public bool HasMarkup => Strokes.Count > 0 || Texts.Count > 0;
        // Away and leaving nothing to show: dismissed in all but the room's bookkeeping, which is what the
        // admission count ignores, so that a dead window never keeps anyone out.
        public bool Hidden => State == GuestState.Left && !HasMarkup;
    }

    private sealed class Stroke(float width, bool fading)
    {
        public readonly float Width = width;
        // A smear, removed the moment its guest lifts.
        public readonly bool Fading = fading;
        public readonly List<InkPoint> Points = [];
        public bool Ended;
    }
}
