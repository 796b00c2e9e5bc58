/*
 * Builds premultiplied BGRA bitmaps for the floating windows, sized in pixels as points times the
 * display scale, while every shape and glyph is drawn in points after a canvas scale. Badge and
 * Card measure their text first, derive the bitmap size from it, then paint a rounded background
 * and the text, returning the image with its size in points. Card also returns its button
 * rectangles in points for hit testing, and uses Wrap to break its text into lines.
 */
using SkiaSharp;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Small SkiaSharp compositions for the floating windows. Bitmaps are
/// BGRA8888 premultiplied, which is what Core Graphics wants.
/// </summary>
internal static class MacWindowDrawing
{
    /// <summary>
    /// Created once on first use and shared by every font; the default typeface stands in when the
    /// family cannot be matched.
    /// </summary>
    private static readonly Lazy<SKTypeface> UiFont = new(() =>
        SKFontManager.Default.MatchFamily("Helvetica Neue") ?? SKTypeface.Default);

    /// <summary>
    /// Antialiased text at <paramref name="points"/>. A fresh font per call.
    /// </summary>
    public static SKFont Font(float points) =>
        new(UiFont.Value, points) { Subpixel = true, Edging = SKFontEdging.Antialias };

    /// <summary>
    /// Sizes below one are raised to one, so an empty text or a zero scale still yields a valid
    /// bitmap.
    /// </summary>
    public static SKBitmap NewBitmap(int width, int height) =>
        new(new SKImageInfo(Math.Max(1, width), Math.Max(1, height),
            SKColorType.Bgra8888, SKAlphaType.Premul));

    /// <summary>
    /// The argb value is packed as AARRGGBB; alpha scales its packed alpha, so 0x80FFFFFF at 0.5
    /// gives 128 × 0.5 = 64, and the clamp keeps multipliers above 1 or below 0 within a byte.
    /// </summary>
    public static SKColor Color(uint argb, float alpha = 1) =>
        new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb,
            (byte)Math.Clamp((int)Math.Round((argb >> 24) * alpha), 0, 255));

    /// <summary>A pill-shaped text badge.</summary>
    public static (SKBitmap Image, double Width, double Height) Badge(string text, double scale)
    {
        using var font = Font(13);
        // Ten points of padding on each side of the measured text.
        var width = font.MeasureText(text) + 20;
        var height = font.Spacing + 8;
        // Rounded up to whole pixels: a 75.3-point badge at scale 2 becomes 151 pixels wide.
        var image = NewBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale));
        using var canvas = new SKCanvas(image);
        canvas.Clear(SKColors.Transparent);
        // Everything drawn from here on is in points.
        canvas.Scale((float)scale);
        using var fill = new SKPaint { Color = new SKColor(31, 31, 31, 217), IsAntialias = true };
        // A corner radius of half the height makes both ends fully round.
        canvas.DrawRoundRect(new SKRect(0, 0, width, height), height / 2, height / 2, fill);
        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // Ascent is negative, so 4 - Ascent puts the baseline one ascent below the top padding of
        // four points.
        canvas.DrawText(text, 10, 4 - font.Metrics.Ascent, SKTextAlign.Left, font, ink);
        return (image, width, height);
    }

    /// <summary>
    /// The program's name centred on a square picture.
    /// </summary>
    public static void PlaceholderText(SKBitmap picture, int side)
    {
        using var canvas = new SKCanvas(picture);
        using var ink = Font(side / 7f);
        using var paint = new SKPaint { Color = new SKColor(255, 255, 255, 230), IsAntialias = true };
        // Ascent is negative and descent positive, so subtracting half their sum centres the
        // glyphs' vertical extent on the middle.
        var baseline = side / 2f - (ink.Metrics.Ascent + ink.Metrics.Descent) / 2;
        canvas.DrawText("GenieTake", side / 2f, baseline, SKTextAlign.Center, ink, paint);
    }

    public readonly record struct Box(double Left, double Top, double Right, double Bottom)
    {
        /// <summary>
        /// Half-open on the right and bottom, so two touching boxes never both claim the shared
        /// edge.
        /// </summary>
        public bool Contains(double x, double y) =>
            x >= Left && x < Right && y >= Top && y < Bottom;
    }

    /// <summary>
    /// A card: the wrapped text, then a row of buttons along the bottom right,
    /// the first one accented. Lays the text out first — its height depends on the text.
    /// </summary>
    public static (SKBitmap Image, double Width, double Height, Box[] Buttons) Card(
        string text, double scale, IReadOnlyList<string> buttons)
    {
        // Here spacing is each button's width, and gap is the space between neighbouring buttons.
        const double width = 340, padding = 14, spacing = 104, height = 32, gap = 8;
        using var body = Font(14);
        var lines = Wrap(text, body, (float)(width - 2 * padding));
        // The button row starts twelve points below the last text line, so the card grows with the
        // wrapped text.
        var buttonsTop = padding + lines.Count * body.Spacing + 12;
        var bottom = buttonsTop + height + 14;
        var boxes = buttons.Select((_, i) =>
        {
            // Buttons are right-aligned from the last one; with two buttons, i = 1 gives right =
            // 326 (box 222–326) and i = 0 gives right = 214 (box 110–214).
            var right = width - padding - (buttons.Count - 1 - i) * (spacing + gap);
            return new Box(right - spacing, buttonsTop, right, buttonsTop + height);
        }).ToArray();

        var image = NewBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(bottom * scale));
        using var canvas = new SKCanvas(image);
        canvas.Clear(SKColors.Transparent);
        canvas.Scale((float)scale);
        using var fill = new SKPaint { Color = new SKColor(33, 33, 33, 245), IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(0, 0, (float)width, (float)bottom), 8, 8, fill);
        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // Each line's baseline sits one line spacing below the previous, offset down by the ascent
        // from the top padding.
        for (var i = 0; i < lines.Count; i++)
            canvas.DrawText(lines[i], (float)padding, (float)(padding + i * body.Spacing - body.Metrics.Ascent), SKTextAlign.Left, body, ink);
        using var accent = new SKPaint { Color = new SKColor(10, 108, 255), IsAntialias = true };
        using var raised = new SKPaint { Color = new SKColor(77, 77, 77), IsAntialias = true };
        for (var i = 0; i < buttons.Count; i++)
        {
            var box = boxes[i];
            canvas.DrawRoundRect(new SKRect((float)box.Left, (float)box.Top, (float)box.Right, (float)box.Bottom),
                6, 6, i == 0 ? accent : raised);
            // Centres the label vertically in its box the same way PlaceholderText does.
            var baseline = (float)(box.Top + box.Bottom) / 2 - (body.Metrics.Ascent + body.Metrics.Descent) / 2;
            canvas.DrawText(buttons[i], (float)(box.Left + box.Right) / 2, baseline, SKTextAlign.Center, body, ink);
        }
        // The boxes are in points, so callers must hit-test pointer positions in points too.
        return (image, width, bottom, boxes);
    }

    /// <summary>
    /// Greedy word wrap: each newline starts a fresh paragraph, and words are added while the
    /// measured line fits the width.
    /// </summary>
    public static List<string> Wrap(string text, SKFont font, float width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // The length check places a first word even when it alone is wider than the width,
                // leaving it unbroken on its own line.
                if (line.Length > 0 && font.MeasureText(candidate) > width) { lines.Add(line); line = word; }
                else line = candidate;
            }
            // Always adds the final line, so every paragraph, even an empty one, contributes at
            // least one line.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// A positive stroke switches to a round-capped outline; otherwise the paint fills.
    /// </summary>
    public static SKPaint Paint(uint argb, float alpha = 1, float stroke = 0) => new()
    {
        Color = Color(argb, alpha),
        IsAntialias = true,
        Style = stroke > 0 ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
        StrokeWidth = stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
    };

    /// <summary>A one-pixel bitmap of a single colour.</summary>
    public static SKBitmap Solid(uint argb)
    {
        var image = NewBitmap(1, 1);
        image.Erase(Color(argb));
        return image;
    }

    /// <summary>
    /// Grows the rectangle by the amount on every side; (10, 10, 20, 20) by 2 gives (8, 8, 24, 24),
    /// and a negative amount shrinks it.
    /// </summary>
    internal static InkRect Inflate(InkRect r, float by) =>
        new(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);
}
