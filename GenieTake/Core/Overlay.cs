using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;

namespace GenieTake.Core;

/// <summary>
/// One overlay on the canvas: an image or a text, with where and how it is drawn.
/// </summary>
public sealed record Overlay
{
    /// <summary>The largest overlay edge in pixels.</summary>
    public const int MaxSize = 4096;

    /// <summary>The largest font size.</summary>
    public const float MaxFontSize = 1000f;

    /// <summary>
    /// These defaults serve both the property initializers and the JSON constructor's optional
    /// parameters, so an object initializer and a saved document that leaves a field out get the
    /// same value.
    /// </summary>
    private const string DefaultFontFamily = "Segoe UI";
    private const string DefaultColor = "#FFFFFF";
    private const float DefaultFontSize = 48f;

    /// <summary>Identifies the overlay.</summary>
    [JsonRequired]
    public required string Id { get; init; }

    /// <summary>What the overlay draws: an image or a text.</summary>
    [JsonRequired]
    public required OverlayKind Kind { get; init; }

    /// <summary>The left edge in pixels.</summary>
    public int X { get; init; }

    /// <summary>The top edge in pixels.</summary>
    public int Y { get; init; }

    /// <summary>The requested width in pixels, before edge alignment.</summary>
    public int Width { get; init; }

    /// <summary>The requested height in pixels, before edge alignment.</summary>
    public int Height { get; init; }

    /// <summary>0 to 1.</summary>
    public double Opacity { get; init; } = 1.0;

    /// <summary>Whether the overlay is shown.</summary>
    public bool Visible { get; init; } = true;

    /// <summary>The text to draw; null for an image.</summary>
    public string? Text { get; init; }

    /// <summary>The font family the text is drawn with.</summary>
    public string FontFamily { get; init; } = DefaultFontFamily;

    /// <summary>Above 0 and at most <see cref="MaxFontSize"/>.</summary>
    public float FontSize { get; init; } = DefaultFontSize;

    /// <summary>"#RRGGBB" is opaque, "#AARRGGBB" says how opaque.</summary>
    public string Color { get; init; } = DefaultColor;

    /// <summary>The image file; null for a text.</summary>
    public string? ImagePath { get; init; }

    public bool FollowsFace { get; init; }

    public bool ReactsToFace { get; init; }

    public bool Climbs { get; init; }

    /// <summary>An overlay set up through an object initializer.</summary>
    public Overlay()
    {
    }

    /// <summary>
    /// The constructor the JSON deserializer uses; the defaults cover the properties a
    /// saved document may leave out.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    internal Overlay(string id, OverlayKind kind, int x = 0, int y = 0, int width = 0,
                     int height = 0, double opacity = 1.0, bool visible = true,
                     string? text = null, string fontFamily = DefaultFontFamily,
                     float fontSize = DefaultFontSize, string color = DefaultColor,
                     string? imagePath = null, bool followsFace = false,
                     bool reactsToFace = false, bool climbs = false)
    {
        // Parameter names match the property names apart from case, which is how the deserializer
        // pairs a JSON field with a parameter.
        Id = id; Kind = kind; X = x; Y = y; Width = width; Height = height;
        Opacity = opacity; Visible = visible; Text = text;
        FontFamily = fontFamily; FontSize = fontSize; Color = color;
        ImagePath = imagePath; FollowsFace = followsFace;
        ReactsToFace = reactsToFace; Climbs = climbs;
    }

    /// <summary>A text overlay at the given place.</summary>
    public static Overlay CreateText(string id, string text, int x, int y, int width,
                                     int height, float fontSize, double opacity = 1.0) =>
        new()
        {
            Id = id, Kind = OverlayKind.Text, Text = text, X = x, Y = y,
            Width = width, Height = height, FontSize = fontSize, Opacity = opacity
        };

    /// <summary>An image overlay at the given place.</summary>
    public static Overlay CreateImage(string id, string path, int x, int y, int width,
                                      int height, double opacity) =>
        new()
        {
            Id = id, Kind = OverlayKind.Image, ImagePath = path, X = x, Y = y,
            Width = width, Height = height, Opacity = opacity
        };

    /// <summary>
    /// Checks the overlay's fields; a failure names the first problem found.
    /// </summary>
    public Result Validate()
    {
        // Checks run top to bottom and the first hit wins. An undefined kind matches none of the
        // text or image checks, so it is caught by the last test. The negated range patterns also
        // reject NaN, because NaN fails every comparison.
        var problem =
            string.IsNullOrWhiteSpace(Id) ? "an Overlay needs an id"
            : Width is < 1 or > MaxSize || Height is < 1 or > MaxSize
                ? $"size {Width}x{Height} must be 1 to {MaxSize} pixels each way"
            : !(Opacity is >= 0 and <= 1) ? $"opacity {Opacity} must be 0 to 1"
            : Kind == OverlayKind.Text && string.IsNullOrEmpty(Text)
                ? "a text Overlay needs text"
            : Kind == OverlayKind.Text && !(FontSize is > 0 and <= MaxFontSize)
                ? $"font size {FontSize} must be above 0 and at most {MaxFontSize}"
            : Kind == OverlayKind.Text && string.IsNullOrWhiteSpace(FontFamily)
                ? "a text Overlay needs a font family"
            : Kind == OverlayKind.Text && !TryParseColor(Color, out _)
                ? $"colour \"{Color}\" must be #RRGGBB or #AARRGGBB"
            : Kind == OverlayKind.Image && string.IsNullOrWhiteSpace(ImagePath)
                ? "an image Overlay needs an image path"
            : !Enum.IsDefined(Kind) ? $"unknown Overlay kind {Kind}"
            : null;
        // An opacity of 2 on overlay "a" gives "Overlay a: opacity 2 must be 0 to 1."
        return problem is null ? Result.Success : Result.Fail($"Overlay {Id}: {problem}.");
    }

    /// <summary>
    /// Reads "#RRGGBB" or "#AARRGGBB" into non-premultiplied ARGB, with the eight-digit
    /// form's alpha in the first byte as the string puts it.
    /// </summary>
    public static bool TryParseColor(string color, out (byte A, byte R, byte G, byte B) argb)
    {
        // On failure argb stays default, with all four bytes 0.
        argb = default;
        // The list pattern admits only 7 or 9 characters. AllowHexSpecifier alone takes no sign,
        // prefix or whitespace, so the rest must be exactly 6 or 8 hex digits, which always fit in
        // a uint.
        if (color is not ([_, _, _, _, _, _, _] or [_, _, _, _, _, _, _, _, _])
            || color[0] != '#'
            || !uint.TryParse(color.AsSpan(1), NumberStyles.AllowHexSpecifier,
                              CultureInfo.InvariantCulture, out var raw))
            return false;

        if (color.Length == 7)
            raw |= 0xFF000000;   // #RRGGBB carries no alpha: fully opaque.

        // Each cast keeps the low eight bits: "#336699" gives (255, 0x33, 0x66, 0x99) and
        // "#80FF0000" gives (128, 255, 0, 0).
        argb = ((byte)(raw >> 24), (byte)(raw >> 16), (byte)(raw >> 8), (byte)raw);
        return true;
    }
}
