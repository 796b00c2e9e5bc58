namespace GenieTake.Core.Photo;

/// <summary>
/// One drawn annotation — the photo editor's vector layer.
///
/// WPF's version is an <c>UIElement</c> pinned to the image canvas; headless there is no
/// visual tree, so a mark is a small immutable record instead.
/// </summary>
public sealed record PhotoMark(
    PhotoMarkKind Kind,
    int Number,
    string Text,
    double FontSize,
    PhotoColor Fill,
    PhotoColor Outline,
    PhotoColor Ink,
    double TailX,
    double TailY,
    CalloutShape Shape)
{
    /// <summary>The face new marks come out in.</summary>
    public string FontFamily { get; init; } = "Segoe UI";

    /// <summary>A <see cref="PhotoMarkKind.Text"/> mark drawn with no background panel at all.</summary>
    public bool NoFill { get; init; }

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public bool Underline { get; init; }

    public TextAlign Align { get; init; }

    public TextEffect Effect { get; init; }

    /// <summary>Points relative to the mark's first point — drawn marks only.</summary>
    public IReadOnlyList<(double X, double Y)> Points { get; init; } = [];

    public double Thickness { get; init; }

    /// <summary>The interior color of a filled square/ellipse — null when the mark has no
    /// interior.</summary>
    public PhotoColor? ShapeFill { get; init; }

    public ArrowStyle ArrowStyle { get; init; }

    public bool IsDrawn => Kind is PhotoMarkKind.Pen or PhotoMarkKind.Line or PhotoMarkKind.Arrow
        or PhotoMarkKind.Rectangle or PhotoMarkKind.Ellipse;

    public static PhotoMark NumberMark(int number, double fontSize,
        PhotoColor fill, PhotoColor outline, PhotoColor ink) =>
        new(PhotoMarkKind.Number, number, "", fontSize, fill, outline, ink,
            TailX: 0, TailY: 0, Shape: CalloutShape.Rounded);

    /// <summary>
    /// The fill doubles as the outline, so a text panel has no separate border colour.
    /// </summary>
    public static PhotoMark TextMark(string text, double fontSize, string fontFamily,
        PhotoColor ink, PhotoColor fill, bool noFill) =>
        new(PhotoMarkKind.Text, 0, text, fontSize, fill, fill, ink, 0, 0, CalloutShape.Rounded)
        {
            FontFamily = fontFamily,
            NoFill = noFill,
        };

    /// <summary>A freehand or a straight segment, anchored at (x0, y0) with mark-local
    /// coordinates relative to that anchor.</summary>
    public static PhotoMark Drawn(PhotoMarkKind kind, IReadOnlyList<(double X, double Y)> points, PhotoColor ink, double thickness)
    {
        // Requires at least one point; an empty list throws here. Points are stored relative to
        // the first, so the first local point is always (0, 0).
        var (x0, y0) = points[0];
        // Only the pen keeps every point; other drawn kinds keep just the endpoints. A Line
        // through (10,20), (15,25), (40,60) stores (0,0) and (30,40).
        IReadOnlyList<(double X, double Y)> local = kind is PhotoMarkKind.Pen
            ? points
            : [points[0], points[^1]];
        // Ink goes into Fill, Outline and Ink alike, and ShapeFill is left null, so the mark has
        // no interior.
        return new PhotoMark(kind, 0, "", 0, ink, ink, ink, 0, 0, CalloutShape.Rounded)
        {
            Points = local.Select(p => (p.X - x0, p.Y - y0)).ToList(),
            Thickness = thickness,
        };
    }

    public static PhotoMark CalloutMark(string text, double fontSize,
        PhotoColor fill, PhotoColor outline, PhotoColor ink,
        double tailX, double tailY, CalloutShape shape) =>
        new(PhotoMarkKind.Callout, 0, text, fontSize, fill, outline, ink,
            tailX, tailY, shape);
}
