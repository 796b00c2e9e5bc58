/*
 * Keeps a bitmap of finished ink so that each frame only repaints the strokes that are still
 * changing. Draw rasterizes the leading run of ended, non-fading strokes once into the cached
 * bitmap and appends later finished strokes without clearing it. A change of size, scale,
 * background, board or stroke prefix rebuilds the bitmap. Each frame copies the bitmap into the
 * picture, then paints the remaining strokes with their current alpha.
 */
using GenieTake.Core;
using SkiaSharp;

namespace GenieTake.Mac;

internal sealed class MacInkLayers : IDisposable
{
    private SKBitmap? _bitmap;
    /// <summary>
    /// Strokes already rasterized into _bitmap, in order; they must match the start of ink.Strokes
    /// by reference for appending to stay valid.
    /// </summary>
    private readonly List<InkStroke> _cached = [];
    private InkRect? _board;
    private float _scale;
    private byte _background;

    public void Draw(SKBitmap picture, ScreenInk ink, float scale, byte background, TimeSpan now)
    {
        int width = picture.Width, height = picture.Height;
        IReadOnlyList<InkStroke> strokes = ink.Strokes;
        int replayed = 0;
        // Only a leading run is cached, so a finished stroke after an unfinished one waits until
        // every stroke before it has finished.
        while (replayed < strokes.Count
            && strokes[replayed] is { Fading: false, EndedAt: not null })
        {
            replayed++;
        }

        // A replayable run shorter than the cache means cached strokes no longer lead the list as
        // finished, non-fading strokes, so the bitmap must be rebuilt.
        bool invalidate = _bitmap is null || _bitmap.Width != width || _bitmap.Height != height
            || _scale != scale || _background != background || _board != ink.Board
            || replayed < _cached.Count;
        // Reference comparison catches different stroke objects even when the counts agree.
        for (int i = 0; !invalidate && i < _cached.Count; i++)
        {
            invalidate = !ReferenceEquals(strokes[i], _cached[i]);
        }
        if (invalidate || replayed > _cached.Count)
        {
            if (_bitmap is null || _bitmap.Width != width || _bitmap.Height != height)
            {
                _bitmap?.Dispose();
                _bitmap = MacWindowDrawing.NewBitmap(width, height);
            }
            using var layer = new SKCanvas(_bitmap);
            if (invalidate)
            {
                layer.Clear(new SKColor(0, 0, 0, background));
                _cached.Clear();
                _board = ink.Board;
                _scale = scale;
                _background = background;
            }
            layer.Scale(scale);
            // The board is drawn before the clip is set so its shadow can extend past the board
            // edges.
            if (invalidate && ink.Board is InkRect synced)
            {
                DrawBoard(layer, synced);
            }
            ClipToBoard(layer, ink.Board);
            for (int i = _cached.Count; i < replayed; i++)
            {
                DrawPath(layer, ScreenInk.Argb(strokes[i].Color), 1f,
                    strokes[i].Width, strokes[i].Points);
                _cached.Add(strokes[i]);
            }
        }
        // This copy overwrites the picture's pixels, so anything drawn into picture before the
        // call is lost.
        _bitmap!.GetPixelSpan().CopyTo(picture.GetPixelSpan());
        if (replayed == strokes.Count)
        {
            return;
        }
        using var canvas = new SKCanvas(picture);
        canvas.Scale(scale);
        ClipToBoard(canvas, ink.Board);
        // Unfinished and fading strokes are never cached; they are redrawn every frame with
        // ink.Alpha at now.
        for (int i = replayed; i < strokes.Count; i++)
        {
            DrawPath(canvas, ScreenInk.Argb(strokes[i].Color),
                ink.Alpha(strokes[i], now), strokes[i].Width, strokes[i].Points);
        }
    }

    public void Dispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
        _cached.Clear();
    }

    private static void ClipToBoard(SKCanvas canvas, InkRect? board)
    {
        if (board is InkRect b)
        {
            canvas.ClipRect(new SKRect(b.X, b.Y, b.X + b.Width, b.Y + b.Height));
        }
    }

    private static void DrawBoard(SKCanvas canvas, InkRect board)
    {
        // Four shadow layers grow by 3 units per step and sit 4 units lower; step 2 gives a spread
        // of 6 and a corner radius of 20, and the overlapping 0.05 alphas darken toward the board.
        for (int step = 1; step <= 4; step++)
        {
            float spread = step * 3f;
            using var shadow = MacWindowDrawing.Paint(0xFF000000u, 0.05f, 0f);
            canvas.DrawRoundRect(
                new SKRect(board.X - spread, board.Y - spread + 4, board.X + board.Width + spread,
                    board.Y + board.Height + spread + 4), 14f + spread, 14f + spread, shadow);
        }
        var rect = new SKRect(board.X, board.Y, board.X + board.Width, board.Y + board.Height);
        using var face = MacWindowDrawing.Paint(0xFFFFFFFFu, 1f, 0f);
        canvas.DrawRoundRect(rect, 14f, 14f, face);
        using var hairline = MacWindowDrawing.Paint(0xFFD0D4DCu, 1f, 1f);
        canvas.DrawRoundRect(rect, 14f, 14f, hairline);
    }

    public static void DrawPath(SKCanvas canvas, uint argb, float alpha, float width,
        IReadOnlyList<InkPoint> points)
    {
        if (alpha <= 0 || points.Count == 0)
        {
            return;
        }
        // A single point would make an empty path, so it is drawn as a dot whose diameter is the
        // stroke width.
        if (points.Count == 1)
        {
            using var dotPaint = MacWindowDrawing.Paint(argb, alpha, 0f);
            canvas.DrawCircle(points[0].X, points[0].Y, width / 2f, dotPaint);
            return;
        }
        using var path = new SKPath();
        path.MoveTo(points[0].X, points[0].Y);
        for (int i = 1; i < points.Count; i++)
        {
            path.LineTo(points[i].X, points[i].Y);
        }
        using var paint = MacWindowDrawing.Paint(argb, alpha, width);
        canvas.DrawPath(path, paint);
    }
}

internal sealed record ScreenChoice(ScreenChoiceKind Kind, double X, double Y, double Width,
    double Height, uint DisplayId);
