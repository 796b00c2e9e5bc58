using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>
/// Mac half of <see cref="IPhotoMarkRenderer"/>: each mark is drawn with SkiaSharp into a bitmap of its own,
/// together with the offset of its anchor inside that bitmap.
/// </summary>
/// <remarks>
/// Text, callouts and numbers go through <see cref="TextLayout"/>, which measures and draws each run with
/// the font that carries its characters, falling back per character where the asked face lacks a glyph.
/// </remarks>
internal sealed class MacPhotoMarkRenderer : IPhotoMarkRenderer
{
    /// <summary>The largest side a mark's bitmap may have.</summary>
    private const int MaxSide = 8192;

    /// <inheritdoc />
    public MarkDrawing Render(PhotoMark mark) => mark.Kind switch
    {
        PhotoMarkKind.Number => Number(mark),
        PhotoMarkKind.Callout => Callout(mark),
        PhotoMarkKind.Text => Text(mark),
        _ when mark.IsDrawn => Drawn(mark),
        _ => throw new NotSupportedException($"No drawing for a {mark.Kind} mark."),
    };

    /// <summary>A line, arrow, shape or freehand stroke, the anchor being the offset of its points in the bitmap.</summary>
    private static MarkDrawing Drawn(PhotoMark mark)
    {
        var points = mark.Points;
        float t = (float)mark.Thickness;
        // The head is three times the thickness but never under 12 pixels: t = 2 gives 12, t = 6
        // gives 18.
        float head = Math.Max(t * 3, 12);
        // The margin holds half the stroke, the head for arrows, and 2 pixels for antialiasing. An
        // arrow of thickness 6 gets 3 + 18 + 2 = 23.
        float pad = t / 2 + (mark.Kind == PhotoMarkKind.Arrow ? head : 0) + 2;
        // A quadratic curve stays inside the hull of its ends and control point. Including the
        // control point in the bounds therefore keeps the whole curve in the bitmap.
        bool curved = mark is not null && mark.Kind == PhotoMarkKind.Arrow && mark.ArrowStyle == ArrowStyle.Curved;
        var bounds = curved
            ? (IReadOnlyList<(double X, double Y)>)[.. points, ArrowGeometry.CurveControl(points[0], points[^1])]
            : points;
        float minX = (float)bounds.Min(p => p.X);
        float minY = (float)bounds.Min(p => p.Y);
        int width = Side((float)bounds.Max(p => p.X) - minX + 2 * pad);
        int height = Side((float)bounds.Max(p => p.Y) - minY + 2 * pad);
        float offsetX = pad - minX;
        float offsetY = pad - minY;
        SKPoint P((double X, double Y) p) => new((float)p.X + offsetX, (float)p.Y + offsetY);
        return new MarkDrawing(Draw(width, height, canvas =>
        {
            // Highlighter strokes are drawn at 40% opacity.
            using var ink = Paint(mark.Ink, mark.Kind == PhotoMarkKind.Highlighter ? 0.4f : 1f);
            using var stroke = Stroke(mark.Ink, t, mark.Kind == PhotoMarkKind.Highlighter ? 0.4f : 1f);
            SKPoint tip = P(points[0]);
            SKPoint from = P(points[^1]);
            switch (mark.Kind)
            {
                case PhotoMarkKind.Rectangle:
                    {
                        var box = new SKRect(Math.Min(tip.X, from.X), Math.Min(tip.Y, from.Y),
                            Math.Max(tip.X, from.X), Math.Max(tip.Y, from.Y));
                        if (mark.ShapeFill is { } shape)
                        {
                            using var area = Paint(shape);
                            canvas.DrawRect(box, area);
                        }
                        canvas.DrawRect(box, stroke);
                        break;
                    }
                case PhotoMarkKind.Ellipse:
                    {
                        var box = new SKRect(Math.Min(tip.X, from.X), Math.Min(tip.Y, from.Y),
                            Math.Max(tip.X, from.X), Math.Max(tip.Y, from.Y));
                        if (mark.ShapeFill is { } shape)
                        {
                            using var area = Paint(shape);
                            canvas.DrawOval(box, area);
                        }
                        canvas.DrawOval(box, stroke);
                        break;
                    }
                case PhotoMarkKind.Arrow:
                    {
                        float dx = from.X - tip.X, dy = from.Y - tip.Y;
                        float length = MathF.Sqrt((dx * dx) + (dy * dy));
                        // An arrow shorter than a pixel is drawn straight whatever style was asked
                        // for.
                        ArrowStyle style = length < 1 ? ArrowStyle.Straight : mark.ArrowStyle;
                        (double x, double y) direction = ArrowGeometry.EndDirection(points[0], points[^1], curved);
                        float ux = (float)direction.x, uy = (float)direction.y;
                        // Chevrons have a head at each end and curved arrows use half the length,
                        // so two heads or a head and curve never take more than the arrow's
                        // length.
                        float back = Math.Min(head, style is ArrowStyle.Chevron or ArrowStyle.Curved ? length / 2 : length);
                        // The shaft stops 80% of the head length short of the end. This keeps its
                        // cap under the head instead of poking past the point.
                        SKPoint close = new(from.X - ux * back * 0.8f, from.Y - uy * back * 0.8f);
                        switch (style)
                        {
                            case ArrowStyle.Curved:
                                {
                                    SKPoint control = P(ArrowGeometry.CurveControl(points[0], points[^1]));
                                    (double X, double Y) p0 = (tip.X, tip.Y);
                                    (double X, double Y) c = (control.X, control.Y);
                                    (double X, double Y) p2 = (close.X, close.Y);
                                    // There are 33 samples at i / 32, so both ends of the curve, t
                                    // = 0 and t = 1, are included.
                                    using var path = Path([.. Enumerable.Range(0, 33)
                                        .Select(i => ArrowGeometry.CurveAt(p0, c, p2, i / 32d))
                                        .Select(p => new SKPoint((float)p.X, (float)p.Y))], closed: false);
                                    canvas.DrawPath(path, stroke);
                                    break;
                                }
                            case ArrowStyle.Tapered:
                                using (var path = Path([.. ArrowGeometry.Taper((tip.X, tip.Y), (close.X, close.Y), Math.Max(1, t / 5), t)
                                    .Select(p => new SKPoint((float)p.X, (float)p.Y))], closed: true))
                                    canvas.DrawPath(path, ink);
                                break;
                            case ArrowStyle.Chevron:
                                canvas.DrawLine(new SKPoint(tip.X + ux * back * 0.8f, tip.Y + uy * back * 0.8f), close, stroke);
                                Head(tip, -ux, -uy);
                                break;
                            default:
                                canvas.DrawLine(tip, close, stroke);
                                break;
                        }
                        Head(from, ux, uy);
                        break;

                        /// <summary>A filled triangular head whose tip is <paramref name="tipAt"/>, pointing along (<paramref name="hx"/>, <paramref name="hy"/>).</summary>
                        void Head(SKPoint tipAt, float hx, float hy)
                        {
                            float baseX = tipAt.X - hx * back;
                            float baseY = tipAt.Y - hy * back;
                            // The head is 1.1 times as wide as it is long, built on the
                            // perpendicular (-hy, hx).
                            float half = back * 0.55f;
                            using var barb = Path([
                                tipAt, new SKPoint(baseX - hy * half, baseY + hx * half), new SKPoint(baseX + hy * half, baseY - hx * half),
                            ], closed: true);
                            canvas.DrawPath(barb, ink);
                        }
                    }
                default:
                    using (var path = Path([.. points.Select(P)], closed: false))
                        canvas.DrawPath(path, stroke);
                    break;
            }
        }), offsetX, offsetY);
    }

    /// <summary>
    /// A path through the given points, closed when asked.
    /// </summary>
    private static SKPath Path(SKPoint[] points, bool closed)
    {
        var path = new SKPath();
        // A path needs at least one point.
        path.MoveTo(points[0]);
        foreach (var next in points.AsSpan(1)) path.LineTo(next);
        if (closed) path.Close();
        return path;
    }

    /// <summary>
    /// Text, plain or on its backing panel, with an optional shadow or outline drawn from offset copies of the words.
    /// </summary>
    private static MarkDrawing Text(PhotoMark mark)
    {
        float size = (float)mark.FontSize;
        float wrap = size * 40;
        using var layout = new TextLayout(mark.Text, MacFonts.Resolve(mark.FontFamily, mark.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, mark.Italic), size, wrap, mark.Align, mark.Underline, mark.Italic);
        float pad = mark.NoFill ? Math.Max(2, size * 0.1f) : size * 0.35f;
        float reach = Math.Max(1, size * 0.06f);
        // The shadow rings reach `reach` in every direction, so the same margin is kept on both
        // sides.
        float room = mark.Effect == TextEffect.Shadow ? reach + 1 : 0;
        float clearance = mark.Effect switch
        {
            TextEffect.Shadow => room,
            TextEffect.Outline => 2 * reach + 1,
            _ => 0,
        };
        // A slanted run leans past its measured width, so the panel is widened to hold it.
        float slant = mark.Italic ? size * 0.3f : 0;
        // An empty text still gets a panel half an em wide.
        float boxWidth = Math.Max(size * 0.5f, layout.WidthWithSpaces) + 2 * pad + slant;
        float boxHeight = layout.Height + 2 * pad;
        int width = Side(room + boxWidth + clearance);
        int height = Side(room + boxHeight + clearance);
        // Lines are placed inside the full wrap width, so the block is shifted left by the
        // smallest line offset. With size 20 and centred text, wrap is 800; a widest line of 200
        // starts at 300 and is pulled back to `pad`.
        var at = new SKPoint(room + pad - layout.Left, room + pad);
        return new MarkDrawing(Draw(width, height, canvas =>
        {
            if (!mark.NoFill)
            {
                using var panel = Paint(mark.Fill);
                float corners = size * 0.25f;
                canvas.DrawRoundRect(new SKRect(room, room, room + boxWidth, room + boxHeight), corners, corners, panel);
            }
            if (mark.Effect == TextEffect.Shadow)
            {
                // A halo in the contrasting colour: copies of the words on two rings around them.
                using var ghost = Paint(mark.Ink.Contrasting);
                // The number of copies follows the ring's circumference at one copy per 4 pixels,
                // held between 12 and 32. A reach of 1.2 gives 12.
                int spots = (int)Math.Clamp(MathF.Ceiling(MathF.Tau * reach / 4), 12f, 32f);
                // A second ring at half radius fills the gap between the outer copies and the
                // words.
                foreach (float wide in new[] { reach, reach / 2 })
                {
                    for (int i = 0; i < spots; i++)
                    {
                        float angle = MathF.Tau * i / spots;
                        layout.Draw(canvas, at.X + wide * MathF.Cos(angle), at.Y + wide * MathF.Sin(angle), ghost);
                    }
                }
            }
            else if (mark.Effect == TextEffect.Outline)
            {
                // Copies of the words on a round grid of offsets, each faint enough that together they build up a soft dark edge.
                var positions = new List<(float X, float Y)>();
                // Offsets run from 0 to 2 * reach toward the lower right only. That is why the
                // outline needs clearance on the right and bottom but no room on the top and left.
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        if (dx * dx + dy * dy <= 4) positions.Add((reach + dx * reach / 2, reach + dy * reach / 2));
                // The words are stamped once per position, and each copy has alpha 1 - 0.3^(1/n)
                // so that n overlapping copies reach 0.7 coverage. The 13 positions give about
                // 0.088 each, which is 23 of 255.
                using var ghost = Paint(PhotoColor.Black, 1 - MathF.Pow(0.3f, 1f / positions.Count));
                foreach (var (x, y) in positions) layout.Draw(canvas, at.X + x, at.Y + y, ghost);
            }
            using var ink = Paint(mark.Ink);
            layout.Draw(canvas, at.X, at.Y, ink);
        }), room, room);
    }

    /// <summary>A numbered badge: a filled, outlined disc with the number centred in it.</summary>
    private static MarkDrawing Number(PhotoMark mark)
    {
        float diameter = (float)mark.FontSize;
        // The number is formatted in the current culture.
        string label = mark.Number.ToString(System.Globalization.CultureInfo.CurrentCulture);
        using var layout = new TextLayout(label, MacFonts.Resolve("Segoe UI", SKFontStyleWeight.Bold, false), diameter, 4096, TextAlign.Center, false);
        float ring = Math.Max(2, diameter * 0.14f);
        // The radius is at least 0.95 of the size and grows for wide numbers, keeping 0.45 of the
        // size on each side of the label.
        float radius = Math.Max(diameter * 0.95f, layout.Width / 2 + diameter * 0.45f);
        // The margin counts the whole ring width, more than the half of the stroke that falls
        // outside the disc.
        int side = Side(2 * (radius + ring) + 2);
        float center = side / 2f;
        return new MarkDrawing(Draw(side, side, canvas =>
        {
            using var disc = Paint(mark.Fill);
            using var edge = Stroke(mark.Outline, ring, round: false);
            using var ink = Paint(mark.Ink);
            // The fill goes first so the outline covers its edge.
            canvas.DrawCircle(center, center, radius, disc);
            canvas.DrawCircle(center, center, radius, edge);
            // The layout centres each line within its 4096 wrap, so starting 2048 to the left
            // centres the lines on the disc.
            layout.Draw(canvas, center - 2048, center - layout.Height / 2, ink);
        }), center, center);
    }

    /// <summary>A speech bubble or cloud with centred words and an optional tail pointing at its target.</summary>
    private static MarkDrawing Callout(PhotoMark mark)
    {
        float size = (float)mark.FontSize;
        float wrap = size * 16;
        using var layout = new TextLayout(mark.Text, MacFonts.Resolve("Segoe UI", SKFontStyleWeight.SemiBold, false), size, wrap, TextAlign.Center, false);
        float inset = size * 0.6f;
        float edge = Math.Max(1.5f, size * 0.08f);
        float width = Math.Max(size * 2, layout.Width + 2 * inset);
        float height = layout.Height + 2 * inset;
        bool cloud = mark.Shape == CalloutShape.Cloud;
        float bump = cloud ? Math.Max(size * 0.4f, Math.Min(width, height) * 0.18f) : 0;
        float tipX = (float)mark.TailX;
        float tipY = (float)mark.TailY;
        // The bitmap holds the bubble, its bumps and outline, and the tail's tip.
        float halfW = width / 2 + bump, halfH = height / 2 + bump;
        float pad = 2 * edge + 2;
        // Tail coordinates are relative to the bubble centre. With halfW 100, tipX -300 and pad 5,
        // left is -305 and the centre lands at x 305.
        float left = Math.Min(-halfW, tipX) - pad;
        float top = Math.Min(-halfH, tipY) - pad;
        int bitmapWidth = Side(Math.Max(halfW, tipX) + pad - left);
        int bitmapHeight = Side(Math.Max(halfH, tipY) + pad - top);
        float cx = -left, cy = -top;
        float tailLength = MathF.Sqrt(tipX * tipX + tipY * tipY);
        // A tip inside half the smaller side would be hidden by the bubble. Because the length
        // must exceed a value that is zero or more, `Tail` never divides by zero.
        bool hasTail = tailLength > Math.Min(width, height) / 2;
        return new MarkDrawing(Draw(bitmapWidth, bitmapHeight, canvas =>
        {
            using var fill = Paint(mark.Fill);
            using var keyLine = Paint(mark.Outline);
            using var ink = Paint(mark.Ink);
            using var path = hasTail ? Tail(cx, cy, tipX, tipY, tailLength, Math.Min(width, height) * 0.22f) : null;
            if (path is not null)
            {
                // The outline is built first from a thick tail stroke, a tail fill and a grown
                // bubble, and the fills go on top afterwards. This covers the seam where the tail
                // meets the bubble and leaves one unbroken edge around both.
                using var joinHidden = Stroke(mark.Outline, 2 * edge, roundCaps: false);
                canvas.DrawPath(path, joinHidden);
                canvas.DrawPath(path, keyLine);
            }
            Bubble(canvas, keyLine, cx, cy, width, height, bump, edge, size);
            if (path is not null)
            {
                canvas.DrawPath(path, fill);
            }
            Bubble(canvas, fill, cx, cy, width, height, bump, 0, size);
            // Lines are centred within `wrap`, so starting half a wrap to the left centres them on
            // the bubble.
            layout.Draw(canvas, cx - wrap / 2, cy - layout.Height / 2, ink);
        }), cx, cy);
    }

    /// <summary>One bubble, outset by <paramref name="grow"/> so an outlined copy can show around it; a cloud is a rounded rectangle ringed with discs.</summary>
    private static void Bubble(SKCanvas canvas, SKPaint paint, float cx, float cy, float width, float height, float bump, float grow, float size)
    {
        if (bump <= 0)
        {
            // The corner is capped at half the height for a pill shape, and grown with the outset
            // so the outline's corners stay concentric.
            float corner = Math.Min(height / 2, size * 0.8f) + grow;
            canvas.DrawRoundRect(new SKRect(cx - width / 2 - grow, cy - height / 2 - grow, cx + width / 2 + grow, cy + height / 2 + grow), corner, corner, paint);
            return;
        }
        float halfW = width / 2, halfH = height / 2;
        // A spacing of 1.3 times the bump is less than a disc's diameter, so neighbouring discs
        // overlap. A 200-wide cloud with bump 20 gets ceil(200 / 26) = 8 steps, which is 9 discs
        // per edge 25 apart.
        float spacing = bump * 1.3f;
        canvas.DrawRoundRect(new SKRect(cx - halfW - grow, cy - halfH - grow, cx + halfW + grow, cy + halfH + grow), bump, bump, paint);
        int acrossSteps = Math.Max(1, (int)MathF.Ceiling(width / spacing));
        int downSteps = Math.Max(1, (int)MathF.Ceiling(height / spacing));
        for (int i = 0; i <= acrossSteps; i++)
        {
            float x = cx - halfW + width * i / acrossSteps;
            canvas.DrawCircle(x, cy - halfH, bump + grow, paint);
            canvas.DrawCircle(x, cy + halfH, bump + grow, paint);
        }
        // The corners were drawn by the loop above, so the sides skip them.
        for (int j = 1; j < downSteps; j++)
        {
            float y = cy - halfH + height * j / downSteps;
            canvas.DrawCircle(cx - halfW, y, bump + grow, paint);
            canvas.DrawCircle(cx + halfW, y, bump + grow, paint);
        }
    }

    /// <summary>The callout's tail, a triangle from a base across the centre to the tip.</summary>
    private static SKPath Tail(float cx, float cy, float tx, float ty, float length, float halfBase)
    {
        // This is the unit perpendicular to the tail scaled to half the base, so the base
        // straddles the centre.
        float px = -ty / length * halfBase, py = tx / length * halfBase;
        return Path([
            new SKPoint(cx + px, cy + py), new SKPoint(cx + tx, cy + ty), new SKPoint(cx - px, cy - py),
        ], closed: true);
    }

    /// <summary>An antialiased fill in a colour at a given opacity.</summary>
    private static SKPaint Paint(PhotoColor color, float alpha = 1)
        => new() { Color = new SKColor(color.R, color.G, color.B, (byte)Math.Round(alpha * 255f)), IsAntialias = true, Style = SKPaintStyle.Fill };

    /// <summary>An outline pen, round by default; butt caps and mitred joins when told not to be.</summary>
    /// <param name="width">The width, in pixels.</param>
    private static SKPaint Stroke(PhotoColor color, float width, float alpha = 1, bool round = true, bool roundCaps = true)
    {
        var pen = Paint(color, alpha);
        pen.Style = SKPaintStyle.Stroke;
        pen.StrokeWidth = width;
        // When `round` is false, caps are butt even if `roundCaps` is true.
        pen.StrokeCap = round && roundCaps ? SKStrokeCap.Round : SKStrokeCap.Butt;
        pen.StrokeJoin = round ? SKStrokeJoin.Round : SKStrokeJoin.Miter;
        pen.StrokeMiter = 10;
        return pen;
    }

    /// <summary>A side, whole and weighed against the bitmap's bound.</summary>
    private static int Side(float pixels)
    {
        // The size is rounded up so nothing is cut off. Anything above 8192 is refused, and zero
        // or negative sizes give a 1-pixel side.
        int whole = (int)Math.Ceiling(pixels);
        if (whole > MaxSide)
            throw new InvalidOperationException("The mark is too large to draw: make it smaller (a callout: move its tail nearer).");
        return Math.Max(1, whole);
    }

    /// <summary>
    /// A canvas of the asked size, drawn by <paramref name="draw"/> and read back with the colour un-premultiplied.
    /// </summary>
    private static PhotoPixels Draw(int width, int height, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
        }
        // The bitmap is premultiplied, so each colour byte is divided back by its alpha in the
        // fourth byte of the pixel; at alpha 128 a stored 64 becomes 64 * 255 / 128 = 127.
        byte[] rgba = bitmap.GetPixelSpan().ToArray();
        for (int i = 0; i < rgba.Length; i += 4)
        {
            byte alpha = rgba[i + 3];
            // Alpha 0 is skipped to avoid dividing by zero, and alpha 255 is skipped because the
            // division would change nothing.
            if (alpha is 0 or 255) continue;
            for (int c = 0; c < 3; c++) rgba[i + c] = (byte)Math.Min(255, rgba[i + c] * 255 / alpha);
        }
        return new PhotoPixels(rgba, width, height);
    }

    /// <summary>
    /// Lines of wrapped text measured and drawn together, each run in the font that carries its characters.
    /// </summary>
    private sealed class TextLayout : IDisposable
    {
        private readonly SKFont _font;
        private readonly float _maxWidth;
        private readonly float _ascent;
        private readonly float _lineHeight;
        private readonly TextAlign _align;
        private readonly bool _underline;
        private readonly List<(string Text, float Width, float WidthWithSpaces)> _lines = [];
        /// <summary>Fallback fonts by family, weight and slant, so each is built once.</summary>
        private readonly Dictionary<string, SKFont> _fallbacks = [];

        public TextLayout(string text, SKTypeface typeface, float size, float maxWidth, TextAlign align, bool underline, bool italic = false)
        {
            _font = new SKFont(typeface, size, scaleX: 1, skewX: 0) { Edging = SKFontEdging.Antialias, Subpixel = true };
            // Skew is only synthesised when the face has no slant of its own. A value of -0.25
            // leans the glyphs right.
            if (italic && typeface.FontStyle.Slant == SKFontStyleSlant.Upright)
                _font.SkewX = -0.25f;
            _maxWidth = maxWidth;
            _align = align;
            _underline = underline;
            var metrics = _font.Metrics;
            // This is the baseline's drop from the top of a line, with the leading placed above
            // the glyphs.
            _ascent = metrics.Leading - metrics.Ascent;
            _lineHeight = -metrics.Ascent + metrics.Descent + metrics.Leading;
            foreach (string paragraph in text.ReplaceLineEndings("\n").Split('\n'))
                Wrap(paragraph);
            Width = _lines.Max(l => l.Width);
            WidthWithSpaces = _lines.Max(l => l.WidthWithSpaces);
            Left = _lines.Min(l => Offset(l.Width));
        }

        /// <summary>The widest line's width without trailing spaces.</summary>
        public float Width { get; }

        /// <summary>
        /// The widest line's width, trailing spaces included.
        /// </summary>
        public float WidthWithSpaces { get; }

        /// <summary>The smallest offset any line is drawn at from the layout's left edge.</summary>
        public float Left { get; }

        /// <summary>The whole block's height.</summary>
        public float Height => _lines.Count * _lineHeight;

        /// <summary>Where a line of the given width starts under the layout's alignment.</summary>
        private float Offset(float lineWidth) => _align switch
        {
            TextAlign.Center => (_maxWidth - lineWidth) / 2,
            TextAlign.Right => _maxWidth - lineWidth,
            _ => 0,
        };

        public void Dispose()
        {
            // The typeface handed to the constructor is disposed here with the fallbacks, so each
            // layout must be given one that it alone owns.
            foreach (var fallback in _fallbacks.Values.Prepend(_font))
            {
                fallback.Typeface.Dispose();
                fallback.Dispose();
            }
        }

        /// <summary>The font carrying the glyph, matched at the asked face's own weight, width and slant; the asked font where none is found.</summary>
        private SKFont Fallback(int codepoint)
        {
            SKFontStyle style = _font.Typeface.FontStyle;
            SKTypeface? found = SKFontManager.Default.MatchCharacter(_font.Typeface.FamilyName, style.Weight, style.Width, style.Slant, null, codepoint);
            if (found is null) return _font;
            string key = $"{found.FamilyName}/{found.FontStyle.Weight}/{found.FontStyle.Slant}";
            if (_fallbacks.TryGetValue(key, out var cached))
            {
                // The cached font owns its own typeface, so the fresh match is released.
                found.Dispose();
                return cached;
            }
            // Edging, subpixel and skew are copied so fallback runs match the main font, including
            // synthetic italic.
            var font = new SKFont(found, _font.Size, scaleX: 1, skewX: 0) { Edging = _font.Edging, Subpixel = _font.Subpixel, SkewX = _font.SkewX };
            _fallbacks[key] = font;
            return font;
        }

        /// <summary>
        /// The text split into runs wherever the font that carries it changes.
        /// </summary>
        private IEnumerable<(string Text, SKFont Font)> Runs(string text)
        {
            var run = new System.Text.StringBuilder();
            SKFont? active = null;
            foreach (var rune in text.EnumerateRunes())
            {
                // Whitespace stays in the main font so spaces never split a run off on their own.
                var font = _font.ContainsGlyph(rune.Value) || System.Text.Rune.IsWhiteSpace(rune) ? _font : Fallback(rune.Value);
                // Fallbacks come from the cache as the same instance, so consecutive characters in
                // one fallback font stay in one run.
                if (active is not null && !ReferenceEquals(font, active))
                {
                    yield return (run.ToString(), active);
                    run.Clear();
                }
                active = font;
                run.Append(rune.ToString());
            }
            if (active is not null) yield return (run.ToString(), active);
        }

        /// <summary>The width of the text, run by run.</summary>
        private float Measure(string text) => Runs(text).Sum(r => r.Font.MeasureText(r.Text));

        /// <summary>Breaks a paragraph into lines that fit, splitting a word that is too wide on its own.</summary>
        private void Wrap(string paragraph)
        {
            System.Text.StringBuilder line = new();
            foreach (var word in Words(paragraph))
            {
                // Trailing spaces do not count against the width.
                if (line.Length > 0 && Measure((line + word).TrimEnd()) > _maxWidth)
                {
                    Add(line.ToString());
                    line.Clear();
                }
                string rest = word;
                // A word is split only when it starts a line. The loop stops at a single
                // character, so a character wider than the line is kept whole rather than looping.
                while (line.Length == 0 && Measure(rest.TrimEnd()) > _maxWidth && rest.TrimEnd().Length > 1)
                {
                    int take = 1;
                    while (take < rest.Length && Measure(rest[..(take + 1)]) <= _maxWidth) take++;
                    // This avoids splitting a surrogate pair by taking the low half along with a
                    // high surrogate.
                    if (char.IsHighSurrogate(rest[take - 1]) && take < rest.Length) take++;
                    Add(rest[..take]);
                    rest = rest[take..];
                }
                line.Append(rest);
            }
            // This always adds a line, so an empty paragraph becomes a blank line and `_lines` is
            // never empty for the Max and Min calls.
            Add(line.ToString());
        }

        /// <summary>Each word with its trailing spaces, so a space alone is never a line's start.</summary>
        private static IEnumerable<string> Words(string paragraph)
        {
            int start = 0;
            for (int i = 1; i <= paragraph.Length; i++)
            {
                // A word ends where a non-space follows a space, so leading spaces stay with the
                // first word.
                if (i == paragraph.Length || (paragraph[i] != ' ' && paragraph[i - 1] == ' '))
                {
                    yield return paragraph[start..i];
                    start = i;
                }
            }
        }

        /// <summary>
        /// Each line is stored with its width both without and with trailing spaces.
        /// </summary>
        private void Add(string line) => _lines.Add((line, Measure(line.TrimEnd()), Measure(line)));

        public void Draw(SKCanvas canvas, float x, float y, SKPaint paint)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                var (text, lineWidth, _) = _lines[i];
                float offset = Offset(lineWidth);
                float baseline = y + i * _lineHeight + _ascent;
                float pen = x + offset;
                foreach (var (run, font) in Runs(text))
                {
                    canvas.DrawText(run, pen, baseline, SKTextAlign.Left, font, paint);
                    pen += font.MeasureText(run);
                }
                if (_underline && lineWidth > 0)
                {
                    float scale = _font.Size / 14;
                    var metrics = _font.Metrics;
                    float thickness = metrics.UnderlineThickness is > 0 ? metrics.UnderlineThickness.Value : scale;
                    // In Skia a positive underline position lies below the baseline. When the font
                    // gives no value, a tenth of the size is used.
                    float drop = metrics.UnderlinePosition ?? _font.Size / 10;
                    SKRect rule = new(x + offset, baseline + drop, x + offset + lineWidth, baseline + drop + thickness);
                    canvas.DrawRect(rule, paint);
                }
            }
        }
    }
}
