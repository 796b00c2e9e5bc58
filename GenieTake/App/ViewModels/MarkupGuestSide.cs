using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.App.ViewModels;

/// <summary>Where a guest's join stands.</summary>
public enum JoinStage
{
    /// <summary>Reaching the relay.</summary>
    Connecting,
    /// <summary>Asked to join; the host has not answered yet.</summary>
    Waiting,
    /// <summary>Let in: sees the host's picture and may draw on it.</summary>
    Joined,
    /// <summary>The connection went while in; coming back with the session.</summary>
    Reconnecting,
    /// <summary>Never got in: turned away, or the join failed.</summary>
    Left,
    /// <summary>Was in, and the session is over for this guest.</summary>
    Ended,
}

/// <summary>
/// The guest's side of a Markup Session: asks to join, hears the host's answer, draws in the colour it was
/// given and keeps what everyone draws on the picture. Like <see cref="MarkupSession"/> it touches neither the
/// network nor the clock: it takes the relay's messages and the time, and leaves what to send in its outbox.
/// Coordinates are units of the host's picture (0 to 1); widths and text sizes are host pixels.
/// </summary>
public sealed class MarkupGuestSide
{
    /// <summary>The guest's answer to a picture: it is on screen.</summary>
    public static string PictureShown { get; } = Write(w => w.WriteString("t", "seen"));

    /// <summary>How long a fading stroke stays, after it ends, before it is gone (as the host's ink fades).</summary>
    private static readonly TimeSpan FadingLife = TimeSpan.FromSeconds(4);

    /// <summary>A wave's widest ring, in host pixels.</summary>
    private const float WaveRadius = 40;

    /// <summary>The size of a guest's text, in host pixels.</summary>
    private const float TextSize = 32;

    /// <summary>Most points a "pts" message carries.</summary>
    private const int MaxPointsPerMessage = 1000;

    private const int Host = MarkupWire.Host;

    private readonly string _name;
    private readonly List<string> _outbox = [];
    private readonly Dictionary<(int From, int Id), Line> _lines = [];
    private readonly List<(int From, int Id)> _order = [];
    private readonly Dictionary<(int From, int Id), (uint? Argb, InkPoint At, float Size, string Text)> _texts = [];
    private readonly List<(int From, uint? Argb, InkPoint At, DateTimeOffset Started)> _waves = [];
    private readonly Dictionary<int, InkPoint> _pointers = [];
    private readonly Dictionary<int, (string Name, InkColor Color)> _others = [];
    private readonly List<InkPoint> _pending = [];

    private int? _id;
    private InkColor? _colour;
    private InkColor? _hostPen;
    private bool _everJoined;
    private int _nextId = 1;
    private int? _drawing;
    private DateTimeOffset _lostAt;

    public MarkupGuestSide(string name)
    {
        _name = name.Trim();
        Stage = JoinStage.Connecting;
        Status = "Connecting to the relay…";
    }

    public JoinStage Stage { get; private set; }

    /// <summary>What to tell the guest about where the join stands.</summary>
    public string Status { get; private set; }

    /// <summary>Whether the host lets this guest draw.</summary>
    public bool CanDraw { get; private set; } = true;

    /// <summary>The host picture's width and height, once the host has said.</summary>
    public (int, int)? Aspect { get; private set; }

    /// <summary>One host pixel as a share of the picture's width, once the host has said.</summary>
    public double? HostPixel { get; private set; }

    /// <summary>What the relay gave to come back with, once it has.</summary>
    public string? ResumeSession { get; private set; }

    /// <summary>Every colour of the palette: which are held, and which is this guest's.</summary>
    public IReadOnlyList<PaletteColour> Colours =>
    [
        .. Enum.GetValues<InkColor>().Select(c => new PaletteColour((int)c, c.ToString(), ScreenInk.Argb(c),
            c == _hostPen || _others.Values.Any(o => o.Color == c), c == _colour)),
    ];

    /// <summary>The connection is open (a join, or a way back in): says who this is.</summary>
    public void Connected()
    {
        if (_everJoined)
        {
            _outbox.Add(Write(w => w.WriteString("t", "back")));
            Stage = JoinStage.Joined;
            Status = "Back in.";
            return;
        }

        _outbox.Add(Write(w => { w.WriteString("t", "join"); w.WriteString("name", _name); }));
        Stage = JoinStage.Waiting;
        Status = "Waiting for the host to let you in…";
    }

    /// <summary>Reaching the relay failed: a join ends here, a way back is tried again.</summary>
    public void Failed(string error, DateTimeOffset now)
    {
        if (Stage == JoinStage.Reconnecting)
        {
            Status = "Reconnecting… (" + error + ")";
            return;
        }

        Stage = JoinStage.Left;
        Status = "Could not join: " + error;
    }

    /// <summary>The relay closed the connection, with its close status.</summary>
    public void Closed(int code, DateTimeOffset now)
    {
        EndMyStroke(now);
        _pointers.Clear();
        switch (Stage)
        {
            case JoinStage.Left or JoinStage.Ended:
                return;
            case JoinStage.Connecting or JoinStage.Waiting:
                Stage = JoinStage.Left;
                Status = code == 4404 ? "No Markup Session has that code." : "The connection closed before the host let you in.";
                return;
            case JoinStage.Reconnecting:
                // A way back that was refused by the relay: the session is gone.
                if (code == 4404) End("The Markup Session is over.");
                return;
        }

        // Joined: a normal close is the host ending it; anything else is a connection lost.
        if (code is 1000 or 4404)
        {
            End("The Markup Session ended.");
            return;
        }

        Stage = JoinStage.Reconnecting;
        _lostAt = now;
        Status = "The connection was lost. Reconnecting…";
    }

    /// <summary>Stops trying to come back once the host would no longer take this guest back; true when it gave up.</summary>
    public bool GiveUpIfLate(DateTimeOffset now)
    {
        if (Stage != JoinStage.Reconnecting || now - _lostAt < MarkupSession.ResumeWindow) return false;
        End("Could not reconnect in time. The Markup Session is over for you.");
        return true;
    }

    /// <summary>Starts a stroke at a point.</summary>
    public void Down(float x, float y, float width, bool fade)
    {
        if (Stage != JoinStage.Joined || !CanDraw || _id is not { } me) return;
        var at = Clamp(x, y);
        int id = _nextId++;
        Add((me, id), new Line(null, width, fade, [at]));
        _drawing = id;
        _pending.Clear();
        _outbox.Add(Write(w =>
        {
            w.WriteString("t", "down");
            w.WriteNumber("id", id);
            w.WriteNumber("x", at.X);
            w.WriteNumber("y", at.Y);
            w.WriteNumber("w", width);
            w.WriteBoolean("fade", fade);
        }));
    }

    /// <summary>The pointer moved: the stroke being drawn goes on, otherwise the others see where the pointer is.</summary>
    public void Move(float x, float y)
    {
        if (Stage != JoinStage.Joined || !CanDraw || _id is not { } me) return;
        var at = Clamp(x, y);
        if (_drawing is { } id && _lines.TryGetValue((me, id), out var line))
        {
            line.Points.Add(at);
            _pending.Add(at);
            if (_pending.Count >= MaxPointsPerMessage) Flush();
            return;
        }

        _outbox.Add(Write(w => { w.WriteString("t", "ptr"); w.WriteNumber("x", at.X); w.WriteNumber("y", at.Y); }));
    }

    /// <summary>The stroke being drawn ends.</summary>
    public void Up(DateTimeOffset now) => EndMyStroke(now, send: true);

    /// <summary>The pointer left the picture: the others no longer see it.</summary>
    public void PointerLeft()
    {
        if (Stage != JoinStage.Joined || !CanDraw) return;
        _outbox.Add(Write(w => w.WriteString("t", "ptr")));
    }

    /// <summary>A wave at a point, for everyone to see.</summary>
    public void Wave(float x, float y, DateTimeOffset now)
    {
        if (Stage != JoinStage.Joined || !CanDraw || _id is not { } me) return;
        var at = Clamp(x, y);
        _waves.Add((me, null, at, now));
        _outbox.Add(Write(w => { w.WriteString("t", "wave"); w.WriteNumber("x", at.X); w.WriteNumber("y", at.Y); }));
    }

    /// <summary>Puts a text on the picture at a point.</summary>
    public void Text(float x, float y, string text)
    {
        if (Stage != JoinStage.Joined || !CanDraw || _id is not { } me || string.IsNullOrWhiteSpace(text)) return;
        var at = Clamp(x, y);
        int id = _nextId++;
        _texts[(me, id)] = (null, at, TextSize, text);
        _outbox.Add(Write(w =>
        {
            w.WriteString("t", "text");
            w.WriteNumber("id", id);
            w.WriteNumber("x", at.X);
            w.WriteNumber("y", at.Y);
            w.WriteNumber("s", TextSize);
            w.WriteString("v", text);
        }));
    }

    /// <summary>Takes this guest's own markup off the picture, for everyone.</summary>
    public void ClearMine()
    {
        if (_id is not { } me) return;
        _drawing = null;
        _pending.Clear();
        RemoveAllOf(me);
        if (Stage == JoinStage.Joined) _outbox.Add(Write(w => w.WriteString("t", "clear")));
    }

    /// <summary>Sends the points of the stroke being drawn that have not gone yet.</summary>
    public void Flush()
    {
        if (_drawing is not { } id || _pending.Count == 0) return;
        var points = _pending.ToArray();
        _pending.Clear();
        _outbox.Add(Write(w =>
        {
            w.WriteString("t", "pts");
            w.WriteNumber("id", id);
            w.WriteStartArray("p");
            foreach (var p in points) { w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); }
            w.WriteEndArray();
        }));
    }

    /// <summary>Asks the host for a colour of the palette; false when it cannot be had.</summary>
    public bool ChooseColour(int index)
    {
        if (Stage != JoinStage.Joined || Colours.FirstOrDefault(c => c.Index == index) is not { Taken: false, Mine: false }) return false;
        _outbox.Add(Write(w => { w.WriteString("t", "color"); w.WriteNumber("c", index); }));
        return true;
    }

    /// <summary>What there is to send since this was last called.</summary>
    public IReadOnlyList<string> TakeOutbox()
    {
        List<string> messages = [.. _outbox];
        _outbox.Clear();
        return messages;
    }

    /// <summary>Whether something on the picture is still moving: a fading stroke or a wave.</summary>
    public bool Animating(DateTimeOffset now) =>
        _waves.Exists(w => now - w.Started < ScreenInk.WaveDuration)
        || _lines.Values.Any(l => l.Fade && l.EndedAt is not null && Alpha(l, now) > 0);

    /// <summary>What is on the picture now.</summary>
    public GuestScene Scene(DateTimeOffset now)
    {
        // Faded strokes and finished waves are dropped as they are passed.
        foreach (var key in _order.Where(k => _lines[k] is { Fade: true, EndedAt: not null } l && Alpha(l, now) <= 0).ToList())
        {
            _lines.Remove(key);
            _order.Remove(key);
        }
        _waves.RemoveAll(w => now - w.Started >= ScreenInk.WaveDuration);

        float pixel = (float)(HostPixel ?? 1.0 / 1920.0);
        return new GuestScene(
            [.. _order.Select(k => (Key: k, Line: _lines[k]))
                .Select(s => new SeenStroke(ArgbOf(s.Key.From, s.Line.Argb), s.Line.Width, Alpha(s.Line, now), [.. s.Line.Points]))],
            [.. _texts.Select(t => new SeenText(ArgbOf(t.Key.From, t.Value.Argb), t.Value.At, t.Value.Size, t.Value.Text))],
            [.. _waves.SelectMany(w => ScreenInk.Rings(new ClickWave(w.At, default, TimeSpan.Zero), now - w.Started, WaveRadius * pixel)
                .Select(r => new SeenWave(ArgbOf(w.From, w.Argb), w.At, r.Radius, r.Alpha)))],
            [.. _pointers.Select(p => new SeenPointer(ArgbOf(p.Key, null), NameOf(p.Key), p.Value))]);
    }

    /// <summary>Takes one message from the relay; true when anything the guest sees changed.</summary>
    public bool Receive(string message, DateTimeOffset now)
    {
        if (message.Length > MarkupSession.MaxMessageLength) return false;
        try
        {
            using var document = JsonDocument.Parse(message, new JsonDocumentOptions { MaxDepth = 8 });
            var m = document.RootElement;
            return m.ValueKind == JsonValueKind.Object && String(m, "t") is { } type && Take(type, m, now);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private bool Take(string type, JsonElement m, DateTimeOffset now)
    {
        switch (type)
        {
            case "welcome":
                if (Int(m, "id") is { } id) _id = id;
                ResumeSession = String(m, "session") ?? ResumeSession;
                return false;
            case "allow":
                if (Int(m, "color") is not { } colour || !Enum.IsDefined((InkColor)colour)) return false;
                _colour = (InkColor)colour;
                _everJoined = true;
                CanDraw = true;
                Stage = JoinStage.Joined;
                Status = "You are in: draw on the picture.";
                return true;
            case "deny":
                if (_everJoined) End(Refusal(String(m, "why")));
                else
                {
                    Stage = JoinStage.Left;
                    Status = Refusal(String(m, "why"));
                }
                return true;
            case "remove":
                End("The host removed you from Markup.");
                return true;
            case "end":
                End("The host ended Markup.");
                return true;
            case "draw":
                if (m.TryGetProperty("on", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    CanDraw = on.ValueKind == JsonValueKind.True;
                    if (!CanDraw) EndMyStroke(now);
                    Status = CanDraw ? "You can draw on the picture." : "The host has taken your pen: you can watch.";
                }
                return true;
            case "aspect":
                if (Int(m, "w") is not { } w || Int(m, "h") is not { } h || w <= 0 || h <= 0) return false;
                float scale = Float(m, "scale") is { } s && s > 0 ? s : 1;
                Aspect = (w, h);
                HostPixel = scale / w;
                return true;
            case "guests":
                return Roster(m);
        }

        // What is drawn on the picture, by the host (0) or another guest.
        if (Int(m, "from") is not { } from || from < 0) return false;
        switch (type)
        {
            case "down":
                if (Int(m, "id") is not { } down || Point(m) is not { } start || Float(m, "w") is not { } width) return false;
                Add((from, down), new Line(Rgb(m), width,
                    m.TryGetProperty("fade", out var fade) && fade.ValueKind == JsonValueKind.True, [start]));
                return true;
            case "pts":
                if (Int(m, "id") is not { } more || !_lines.TryGetValue((from, more), out var line) || line.EndedAt is not null
                    || !m.TryGetProperty("p", out var p) || p.ValueKind != JsonValueKind.Array) return false;
                float? x = null;
                foreach (var number in p.EnumerateArray())
                {
                    if (number.ValueKind != JsonValueKind.Number) return false;
                    var value = Math.Clamp(number.GetSingle(), 0f, 1f);
                    if (x is { } first) { line.Points.Add(new InkPoint(first, value)); x = null; }
                    else x = value;
                }
                return true;
            case "up":
                if (Int(m, "id") is not { } up || !_lines.TryGetValue((from, up), out var ended) || ended.EndedAt is not null) return false;
                ended.EndedAt = now;
                if (from == _id && _drawing == up) { _drawing = null; _pending.Clear(); }
                return true;
            case "del":
                if (Int(m, "id") is not { } gone) return false;
                var deleted = _lines.Remove((from, gone)) | _texts.Remove((from, gone));
                _order.Remove((from, gone));
                return deleted;
            case "text":
                if (Int(m, "id") is not { } label || Point(m) is not { } at) return false;
                var text = String(m, "v") ?? "";
                if (text.Length == 0) return _texts.Remove((from, label));
                _texts[(from, label)] = (Rgb(m), at, Float(m, "s") ?? TextSize, text);
                return true;
            case "wave":
                if (Point(m) is not { } centre) return false;
                _waves.Add((from, Rgb(m), centre, now));
                return true;
            case "ptr":
                if (Point(m) is { } pointer) _pointers[from] = pointer;
                else _pointers.Remove(from);
                return true;
            case "clear":
                if (from == _id) { _drawing = null; _pending.Clear(); }
                RemoveAllOf(from);
                return true;
        }

        return false;
    }

    /// <summary>The roster: the host's pen, and every guest with their colour.</summary>
    private bool Roster(JsonElement m)
    {
        if (Int(m, "host") is { } host && Enum.IsDefined((InkColor)host)) _hostPen = (InkColor)host;
        if (!m.TryGetProperty("list", out var list) || list.ValueKind != JsonValueKind.Array) return true;
        _others.Clear();
        foreach (var guest in list.EnumerateArray())
        {
            if (guest.ValueKind != JsonValueKind.Object || Int(guest, "id") is not { } id
                || Int(guest, "color") is not { } colour || !Enum.IsDefined((InkColor)colour)) continue;
            if (id == _id) _colour = (InkColor)colour;
            else _others[id] = (String(guest, "name") ?? "", (InkColor)colour);
        }
        return true;
    }

    private void End(string status)
    {
        Stage = JoinStage.Ended;
        Status = status;
        _drawing = null;
        _pending.Clear();
        _pointers.Clear();
    }

    private void EndMyStroke(DateTimeOffset now, bool send = false)
    {
        if (_drawing is not { } id) return;
        if (send) Flush();
        _drawing = null;
        _pending.Clear();
        if (_id is { } me && _lines.TryGetValue((me, id), out var line)) line.EndedAt = now;
        if (send) _outbox.Add(Write(w => { w.WriteString("t", "up"); w.WriteNumber("id", id); }));
    }

    private void Add((int From, int Id) key, Line line)
    {
        if (_lines.ContainsKey(key)) _order.Remove(key);
        _lines[key] = line;
        _order.Add(key);
    }

    private void RemoveAllOf(int from)
    {
        foreach (var key in _order.Where(k => k.From == from).ToList())
        {
            _lines.Remove(key);
            _order.Remove(key);
        }
        foreach (var key in _texts.Keys.Where(k => k.From == from).ToList()) _texts.Remove(key);
    }

    private static string Refusal(string? why) => why switch
    {
        "full" => "Markup is full: the host has as many guests as it takes.",
        "timeout" => "The host did not answer in time.",
        "late" => "Too late to come back to this Markup Session.",
        _ => "The host did not let you in.",
    };

    /// <summary>The colour someone draws in: the host's is sent with what it draws, a guest's is theirs.</summary>
    private uint ArgbOf(int from, uint? sent) =>
        sent ?? (from == _id && _colour is { } mine ? ScreenInk.Argb(mine)
            : _others.TryGetValue(from, out var other) ? ScreenInk.Argb(other.Color)
            : from == Host && _hostPen is { } pen ? ScreenInk.Argb(pen)
            : ScreenInk.Argb(default));

    private string NameOf(int from) => from == Host ? "Host" : _others.TryGetValue(from, out var other) ? other.Name : "";

    private static float Alpha(Line line, DateTimeOffset now)
    {
        if (!line.Fade || line.EndedAt is not { } ended) return 1f;
        var left = FadingLife - (now - ended);
        return left <= TimeSpan.Zero ? 0f : (float)Math.Min(1d, left / ScreenInk.FadeOut);
    }

    private static InkPoint Clamp(float x, float y) =>
        new(float.IsFinite(x) ? Math.Clamp(x, 0f, 1f) : 0f, float.IsFinite(y) ? Math.Clamp(y, 0f, 1f) : 0f);

    private static InkPoint? Point(JsonElement m) =>
        Float(m, "x") is { } x && Float(m, "y") is { } y && x is >= 0 and <= 1 && y is >= 0 and <= 1 ? new InkPoint(x, y) : null;

    private static uint? Rgb(JsonElement m) =>
        String(m, "rgb") is { Length: 7 } rgb && rgb[0] == '#'
        && uint.TryParse(rgb.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? 0xFF000000u | value : null;

    private static string? String(JsonElement m, string name) =>
        m.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static int? Int(JsonElement m, string name) =>
        m.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var value) ? value : null;

    private static float? Float(JsonElement m, string name) =>
        m.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out var value) && float.IsFinite(value)
            ? value : null;

    private static string Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>One stroke on the picture. A null colour is the drawer's own.</summary>
    private sealed class Line(uint? argb, float width, bool fade, List<InkPoint> points)
    {
        public uint? Argb { get; } = argb;
        public float Width { get; } = width;
        public bool Fade { get; } = fade;
        public List<InkPoint> Points { get; } = points;
        public DateTimeOffset? EndedAt { get; set; }
    }
}
