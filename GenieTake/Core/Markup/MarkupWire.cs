using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;

namespace GenieTake.Core.Markup;

/// <summary>
/// Built and read by hand so an unexpected lineup cannot throw into the process.
/// </summary>
public static class MarkupWire
{
    public const int Version = 1;
    public const int Host = 0;

    public static string Allow(int to, InkColor color) => Write(w =>
    {
        w.WriteString("t", "allow");
        w.WriteNumber("to", to);
        w.WriteNumber("color", (int)color);
        w.WriteString("rgb", Rgb(color));
    });

    public static string Aspect(int width, int height, float scale = 1) => Write(w =>
    {
        w.WriteString("t", "aspect");
        w.WriteNumber("w", width);
        w.WriteNumber("h", height);
        // Rounded to the wire's precision, so both ends compute the same width.
        if (scale != 1f) w.WriteNumber("scale", Math.Round(scale, 3));
    });

    public static string Deny(int to, string? why = null) => Write(w =>
    {
        w.WriteString("t", "deny");
        w.WriteNumber("to", to);
        if (why != null) w.WriteString("why", why);
    });

    public static string Remove(int to) => Write(w =>
    {
        w.WriteString("t", "remove");
        w.WriteNumber("to", to);
    });

    public static string Draw(int to, bool on) => Write(w =>
    {
        w.WriteString("t", "draw");
        w.WriteNumber("to", to);
        w.WriteBoolean("on", on);
    });

    public static string Cleared(int of) => Write(w =>
    {
        w.WriteString("t", "clear");
        w.WriteNumber("from", of);
    });

    public static string Up(int of, int id) => Write(w =>
    {
        w.WriteString("t", "up");
        w.WriteNumber("from", of);
        w.WriteNumber("id", id);
    });

    public static string HidePointer(int of) => Write(w =>
    {
        w.WriteString("t", "ptr");
        w.WriteNumber("from", of);
    });

    /// <summary>
    /// The guests taking part, each with the colour they draw in, the host's pen, and every
    /// colour there is.
    /// </summary>
    public static string Roster(IEnumerable<(int Id, string Name, InkColor Color)> guests, InkColor hostPen) => Write(w =>
    {
        w.WriteString("t", "guests");
        w.WriteNumber("host", (int)hostPen);
        w.WriteStartArray("list");
        foreach (var (id, name, color) in guests)
        {
            w.WriteStartObject();
            w.WriteNumber("id", id);
            w.WriteString("name", name);
            w.WriteString("rgb", Rgb(color));
            w.WriteNumber("color", (int)color);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("colors");
        // Colours go out in the enum's declaration order.
        foreach (InkColor color in Enum.GetValues<InkColor>())
        {
            w.WriteStartObject();
            w.WriteString("name", color.ToString());
            w.WriteString("rgb", Rgb(color));
            w.WriteEndObject();
        }
        w.WriteEndArray();
    });

    /// <summary>The colour as the red, green and blue a browser draws it in.</summary>
    public static string Rgb(InkColor color) => $"#{ScreenInk.Argb(color) & 0xFFFFFFu:X6}";

    /// <summary>
    /// Built once and reused, since neither message carries a field that varies.
    /// </summary>
    public static string End { get; } = Write(w => w.WriteString("t", "end"));
    public static string NewCode { get; } = Write(w => w.WriteString("t", "code"));

    internal static string Write(Action<Utf8JsonWriter> body)
    {
        // The writer is disposed before the buffer is read, which flushes it, so the buffer holds
        // the whole closed object.
        var buffer = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Rejects what will not parse, what would not parse, and a document nested deep enough to
    /// stall rather than to fail.
    /// </summary>
    static readonly JsonDocumentOptions ReadOptions = new() { MaxDepth = 8 };

    /// <summary>
    /// A message longer than 65 536 characters is refused before parsing; text that fails to parse
    /// as JSON returns null rather than throwing.
    /// </summary>
    internal static T? Read<T>(string message, Func<JsonElement, T?> parse) where T : struct
    {
        if (message.Length > 65536) return null;

        try
        {
            using var document = JsonDocument.Parse(message, ReadOptions);
            return parse(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A stroke is a flat array of x, y pairs, each in 0 to 1. An empty or odd-length array, or
    /// more than 2000 numbers (1000 points), rejects the whole stroke, as does any coordinate out
    /// of range.
    /// </summary>
    internal static InkPoint[]? Points(JsonElement m)
    {
        if (!m.TryGetProperty("p", out var e) || e.ValueKind != JsonValueKind.Array) return null;

        int length = e.GetArrayLength();
        if (length == 0 || length % 2 != 0 || length > 2000) return null;

        var points = new InkPoint[length / 2];
        int index = 0;
        float x = 0;
        foreach (var coordinate in e.EnumerateArray())
        {
            if (!Unit(coordinate, out var value)) return null;
            // An even index holds x until the odd one completes the point: [0.1, 0.2, 0.3, 0.4]
            // gives (0.1, 0.2) and (0.3, 0.4).
            if (index % 2 == 0) x = value; else points[index / 2] = new InkPoint(x, value);
            index++;
        }
        return points;
    }

    /// <summary>
    /// A caption's text on the wire: printed characters and newlines, bounded. A guest is
    /// untrusted, so control characters never reach it.
    /// </summary>
    internal static string Text(string raw) => new(raw
        .Where(c => c == '\n' || !char.IsControl(c))
        .Take(500)
        .ToArray());

    /// <summary>A guest's name on the wire: printed characters only, trimmed, at most 40 of them.</summary>
    internal static string Name(string raw)
    {
        // Control characters go before trimming, so a name padded with them still trims.
        string name = new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // The trailing spaces are trimmed again after the cut, so a name of exactly 40 characters
        // can come out shorter.
        return name.Length <= 40 ? name : name[..40].TrimEnd();
    }

    /// <summary>The text size clamped to 12 through 120 and rounded to a step of 4.</summary>
    internal static float TextSize(float size) =>
        12 + 4 * MathF.Round((Math.Clamp(size, 12, 120) - 12) / 4, MidpointRounding.AwayFromZero);

    internal static bool String(JsonElement m, string name, out string value)
    {
        // An absent field, or one that is not a string, yields an empty string and false.
        bool present = m.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String;
        value = present ? e.GetString()! : "";
        return present;
    }

    /// <summary>
    /// Only positive 32-bit integers pass, so a guest id can never equal Host.
    /// </summary>
    internal static bool Id(JsonElement m, string name, out int value)
    {
        value = 0;
        return m.TryGetProperty(name, out var e)
            && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out value)
            && value > 0;
    }

    internal static bool Number(JsonElement m, string name, float min, float max, out float value)
    {
        value = 0;
        return m.TryGetProperty(name, out var e) && Number(e, min, max, out value);
    }

    /// <summary>
    /// <c>true</c> when the field is absent, so a message from before it still parses.
    /// </summary>
    internal static bool OptionalBool(JsonElement m, string name, out bool value)
    {
        value = false;
        if (!m.TryGetProperty(name, out var e)) return true;

        // A present field that is neither true nor false fails, unlike an absent one.
        value = e.ValueKind == JsonValueKind.True;
        return e.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    internal static bool Unit(JsonElement m, string name, out float value) => Number(m, name, 0, 1, out value);
    internal static bool Unit(JsonElement e, out float value) => Number(e, 0, 1, out value);

    static bool Number(JsonElement e, float min, float max, out float value)
    {
        value = 0;
        // NaN and infinities are refused, and both bounds are inclusive.
        if (e.ValueKind != JsonValueKind.Number
            || !e.TryGetDouble(out double v) || !double.IsFinite(v) || v < min || v > max)
            return false;

        value = (float)v;
        return true;
    }
}
