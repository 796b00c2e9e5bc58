/*
 * Diffs the host's current ink against what it has already sent and returns the JSON messages that
 * bring a remote copy up to date. Changes is called repeatedly with the live ink and a clock.
 * Strokes and texts are tracked by object identity and waves by set membership, and one counter
 * hands out ids to both stroke segments and texts. Each call emits, in order, any pending clear,
 * deletes for vanished strokes, stroke updates, text deletes and upserts, then new waves. Reset
 * makes the next call start over from an empty remote.
 */
using System.Text.Json;

namespace GenieTake.Core.Markup;

/// <summary>
/// The host's own ink, as a list of messages to send: strokes as points appended to the
/// one being drawn, deleted when they leave the ink, placed in unit coordinates of the
/// target rectangle so the other side can lay the same segments the host lays, whatever
/// the size it draws them at.
/// </summary>
public sealed class HostInkMirror
{
    /// <summary>
    /// _nextId is left alone, so ids issued after a reset never repeat earlier ones; with every map
    /// empty, the next Changes call re-sends all current ink after its clear.
    /// </summary>
    public void Reset() { _strokes.Clear(); _texts.Clear(); _waves.Clear(); _clear = true; }

    public IReadOnlyList<string> Changes(ScreenInk ink, InkRect target, float scale, TimeSpan now)
    {
        var messages = new List<string>();
        if (_clear) { messages.Add(MarkupWire.Write(w => { w.WriteString("t", "clear"); w.WriteNumber("from", Host); })); _clear = false; }

        // Points travel at most every 33ms. The ends never wait.
        bool points = _lastPoints is not TimeSpan last || now - last >= PointsEvery;

        // ToList takes a snapshot because entries are removed while iterating; a stroke can own
        // several ids, one per stretch it spent inside the target.
        foreach (var stroke in _strokes.Keys.Where(s => !ink.Strokes.Contains(s)).ToList())
        {
            messages.AddRange(_strokes[stroke].Ids.Select(Delete));
            _strokes.Remove(stroke);
        }

        foreach (var stroke in ink.Strokes)
        {
            // known is false on first sight, which lets a new stroke's first points skip the 33ms
            // throttle.
            bool known = _strokes.TryGetValue(stroke, out var sent);
            sent ??= _strokes[stroke] = new();
            // A straight stroke moves its last point in place. When that point is no longer the one
            // sent, what was sent is deleted and the stroke goes out again under a new id.
            if (sent.Points > 0 && stroke.Points[sent.Points - 1] != sent.Last && (points || stroke.EndedAt is not null))
            {
                // A fresh SentStroke restarts Pieces from point zero, so the whole stroke is
                // re-sent under new ids.
                messages.AddRange(sent.Ids.Select(Delete));
                sent = _strokes[stroke] = new();
            }
            // Example: points last went out at 100ms; at 120ms a known, unfinished stroke waits,
            // and at 133ms it sends. _lastPoints is shared by all strokes, so one stroke sending
            // restarts the wait for the next call.
            if (sent.Points < stroke.Points.Count && (points || stroke.EndedAt is not null || !known))
            {
                Pieces(stroke, sent, target, scale, messages);
                _lastPoints = now;
            }

            // An ended stroke gets its up once; clearing Open keeps later calls from repeating it.
            if (stroke.EndedAt is not null && sent.Open) { sent.Open = false; messages.Add(Up(sent.Ids[^1])); }
        }

        // A text is withdrawn when removed, emptied or moved outside the target; if it later
        // qualifies again it returns under a new id.
        foreach (var text in _texts.Keys.Where(t => !ink.Texts.Contains(t) || t.Text.Length == 0 || !target.Contains(t.At)).ToList())
        {
            messages.Add(Delete(_texts[text].Id));
            _texts.Remove(text);
        }

        foreach (var text in ink.Texts.Where(t => t.Text.Length > 0 && target.Contains(t.At)))
        {
            var at = Unit(text.At, target);
            double size = Round(text.Size / scale, 1);
            string key = $"{text.Text}|{at.X}|{at.Y}|{size}|{text.Color}";
            if (!_texts.TryGetValue(text, out var sent) || sent.Key != key)
            {
                // A missing entry yields the default tuple with Id 0, which no real id has since
                // _nextId starts at 1; an edited text keeps its id.
                int id = sent.Id > 0 ? sent.Id : _nextId++;
                _texts[text] = (id, key);
                messages.Add(MarkupWire.Write(w =>
                {
                    w.WriteString("t", "text"); w.WriteNumber("from", Host); w.WriteNumber("id", id);
                    w.WriteNumber("x", at.X); w.WriteNumber("y", at.Y); w.WriteNumber("s", size);
                    w.WriteString("v", text.Text); w.WriteString("rgb", MarkupWire.Rgb(text.Color));
                }));
            }
        }

        // Dropping waves that left the ink keeps the set bounded. Add returns false for a wave
        // already handled, so each host wave goes out at most once, and one outside the target is
        // recorded but never sent.
        _waves.IntersectWith(ink.Waves);
        foreach (var wave in ink.Waves.Where(w => !ink.IsFromGuest(w) && _waves.Add(w) && target.Contains(w.Center)))
        {
            var at = Unit(wave.Center, target);
            messages.Add(MarkupWire.Write(w =>
            {
                w.WriteString("t", "wave"); w.WriteNumber("from", Host);
                w.WriteNumber("x", at.X); w.WriteNumber("y", at.Y); w.WriteString("rgb", MarkupWire.Rgb(wave.Color));
            }));
        }

        return messages;
    }

    /// <summary>
    /// Walks the unsent points. Each entry into the target opens a segment: a down with a new id
    /// carrying that first point. Later inside points are batched into pts messages, and leaving
    /// the target flushes and closes the segment with an up.
    /// </summary>
    private void Pieces(InkStroke stroke, SentStroke sent, InkRect target, float scale, List<string> messages)
    {
        var chunk = new List<(double X, double Y)>();
        void Flush()
        {
            if (chunk.Count == 0) return;
            int id = sent.Ids[^1];
            var points = chunk.ToList(); chunk.Clear();
            messages.Add(MarkupWire.Write(w =>
            {
                w.WriteString("t", "pts"); w.WriteNumber("from", Host); w.WriteNumber("id", id);
                w.WriteStartArray("p");
                foreach (var p in points) { w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); }
                w.WriteEndArray();
            }));
        }

        while (sent.Points < stroke.Points.Count)
        {
            var p = stroke.Points[sent.Points];
            if (!target.Contains(p))
            {
                // Flushing first puts the pending points ahead of the up.
                if (sent.Open) { Flush(); sent.Open = false; messages.Add(Up(sent.Ids[^1])); }
            }
            else
            {
                var at = Unit(p, target);
                if (sent.Open) { chunk.Add(at); if (chunk.Count == MaxPointsPerMessage) Flush(); }
                else
                {
                    int id = _nextId++;
                    sent.Open = true; sent.Ids.Add(id);
                    messages.Add(MarkupWire.Write(w =>
                    {
                        w.WriteString("t", "down"); w.WriteNumber("from", Host); w.WriteNumber("id", id);
                        w.WriteNumber("x", at.X); w.WriteNumber("y", at.Y);
                        w.WriteNumber("w", Round(stroke.Width / scale, 1)); w.WriteBoolean("fade", stroke.Fading);
                        w.WriteString("rgb", MarkupWire.Rgb(stroke.Color));
                    }));
                }
            }

            sent.Points++;
        }

        // Pieces runs only when unsent points exist, so at least one was consumed here; Last feeds
        // the moved-endpoint check in Changes.
        sent.Last = stroke.Points[sent.Points - 1];
        Flush();
    }

    private static string Up(int id) => MarkupWire.Write(w => { w.WriteString("t", "up"); w.WriteNumber("from", Host); w.WriteNumber("id", id); });
    private static string Delete(int id) => MarkupWire.Write(w => { w.WriteString("t", "del"); w.WriteNumber("from", Host); w.WriteNumber("id", id); });

    /// <summary>
    /// Example: with target X 100 and width 400, a point at X 300 gives 0.5; points past an edge
    /// clamp to 0 or 1, and four decimals are kept.
    /// </summary>
    private static (double X, double Y) Unit(InkPoint p, InkRect target) =>
        (Round(Math.Clamp((p.X - target.X) / target.Width, 0f, 1f), 4),
         Round(Math.Clamp((p.Y - target.Y) / target.Height, 0f, 1f), 4));

    private static double Round(double v, int digits = 1) => Math.Round(v, digits);

    private sealed class SentStroke { public int Points; public bool Open; public InkPoint Last; public readonly List<int> Ids = new(); }

    private readonly Dictionary<InkStroke, SentStroke> _strokes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<InkText, (int Id, string Key)> _texts = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ClickWave> _waves = [];
    private static readonly TimeSpan PointsEvery = TimeSpan.FromMilliseconds(33);
    private int _nextId = 1;
    private TimeSpan? _lastPoints;
    private bool _clear;

    // Must match AiVtuberUnity.MarkupEvent.Host.
    private const int Host = 0;

    private const int MaxPointsPerMessage = 1000;
}
