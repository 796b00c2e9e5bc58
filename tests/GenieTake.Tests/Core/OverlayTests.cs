using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class OverlayPlanesTests
{
    const int W = 1920, H = 1080;

    static byte[] Bitmap(int width, int height, byte b, byte g, byte r, byte a = 255)
    {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (b, g, r, a);
        return pixels;
    }

    static byte[] Frame(byte luma = 16)
    {
        var frame = new byte[W * H * 3 / 2];
        frame.AsSpan(0, W * H).Fill(luma);
        frame.AsSpan(W * H).Fill(128);
        return frame;
    }

    static int Luma(int x, int y) => W * y + x;
    static int Chroma(int x, int y) => W * H + W * (y / 2) + (x & ~1);
    // BT.601 studio range, as the planes are defined.
    static int Cb(int r, int g, int b) => ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
    static int Cr(int r, int g, int b) => ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;

    [Fact]
    public void AnOpaqueBitmapReplacesTheFrameUnderItAndNothingElse()
    {
        var frame = Frame();
        var planes = OverlayPlanes.Create(Bitmap(4, 4, 255, 255, 255), 16, 4, 4, 10, 10, 1)!;

        planes.BlendOnto(frame);

        Assert.Equal(new PixelRect(10, 10, 4, 4), planes.Rect);
        Assert.Equal(235, frame[Luma(10, 10)]);
        Assert.Equal(235, frame[Luma(13, 13)]);
        Assert.Equal(16, frame[Luma(9, 10)]);
        Assert.Equal(16, frame[Luma(14, 13)]);
        Assert.Equal(128, frame[Chroma(10, 10)]);
    }

    [Fact]
    public void OpacityScalesTheCoverage()
    {
        var frame = Frame();
        OverlayPlanes.Create(Bitmap(2, 2, 255, 255, 255), 8, 2, 2, 0, 0, 0.5)!.BlendOnto(frame);

        int coverage = (int)Math.Round(255 * 0.5 * 256 / 255);
        Assert.Equal((16 * (256 - coverage) + coverage * 235 + 128) >> 8, frame[Luma(0, 0)]);
    }

    [Fact]
    public void ChromaIsTheCoverageWeightedMeanOfEachTwoByTwoBlock()
    {
        var frame = Frame();
        // At x 11 the rect snaps out to 10, so column 10 is uncovered padding.
        var planes = OverlayPlanes.Create(Bitmap(4, 2, 0, 0, 255), 16, 4, 2, 11, 10, 1)!;
        planes.BlendOnto(frame);

        Assert.Equal(new PixelRect(10, 10, 6, 2), planes.Rect);
        Assert.Equal(16, frame[Luma(10, 10)]);
        int cb = Cb(255, 0, 0), cr = Cr(255, 0, 0);
        // Half the block covered: the red's chroma at half weight over the frame's.
        Assert.Equal((128 * 128 + 128 * cb + 128) >> 8, frame[Chroma(10, 10)]);
        Assert.Equal((128 * 128 + 128 * cr + 128) >> 8, frame[Chroma(10, 10) + 1]);
        Assert.Equal(cb, frame[Chroma(12, 10)]);
        Assert.Equal(cr, frame[Chroma(12, 10) + 1]);
    }

    [Fact]
    public void WholePlanesMoveByEvenStepsOnly()
    {
        var planes = OverlayPlanes.Create(Bitmap(4, 4, 9, 9, 9), 16, 4, 4, 10, 10, 1)!;

        Assert.Equal(new PixelRect(12, 8, 4, 4), planes.MovedBy(2, -2)!.Rect);
        Assert.Null(planes.MovedBy(1, 0));
        Assert.Null(planes.MovedBy(-12, 0));
        // Cut by the frame's edge: a move would need the part that was cut.
        var edge = OverlayPlanes.Create(Bitmap(4, 4, 9, 9, 9), 16, 4, 4, W - 2, 0, 1)!;
        Assert.Null(edge.MovedBy(-2, 0));
    }

    [Fact]
    public void NothingToDrawIsNoPlanes()
    {
        Assert.Null(OverlayPlanes.Create(Bitmap(2, 2, 9, 9, 9, a: 0), 8, 2, 2, 0, 0, 1));
        Assert.Null(OverlayPlanes.Create(Bitmap(2, 2, 9, 9, 9), 8, 2, 2, 0, 0, double.NaN));
        Assert.Null(OverlayPlanes.Create(Bitmap(2, 2, 9, 9, 9), 8, 2, 2, W, 0, 1));
        Assert.Throws<ArgumentException>(() => OverlayPlanes.Create(new byte[7], 8, 2, 2, 0, 0, 1));
    }

    [Fact]
    public void PlacementSnapsOutToEvenEdgesAndClipsToTheScreen()
    {
        Assert.Equal(new PixelRect(2, 0, 6, 2), OverlayLayout.Place(3, -3, 5, 5));
        Assert.Equal(new PixelRect(1916, 1076, 4, 4), OverlayLayout.Place(1916, 1076, 10, 10));
        Assert.Null(OverlayLayout.Place(1920, 0, 4, 4));
        Assert.Null(OverlayLayout.Place(0, 0, 0, 4));
    }
}

public class OverlayDrawingTests
{
    static readonly DrawStroke Dot = new(InkColor.Red, 10, [new InkPoint(100, 100)]);

    [Fact]
    public void AStrokeRendersRoundCappedInItsColourInsideAnEvenRect()
    {
        var (pixels, rect) = OverlayDrawing.Render([Dot])!.Value;

        // Bounds 94..106 padded to the 16-pixel minimum.
        Assert.Equal(new PixelRect(94, 94, 16, 16), rect);
        byte Alpha(int x, int y) => pixels.Bgra[((y - rect.Y) * rect.Width + (x - rect.X)) * 4 + 3];
        float Coverage(int x, int y)
        {
            float dx = x + 0.5f - 100, dy = y + 0.5f - 100;
            return Math.Clamp(5 + 0.5f - MathF.Sqrt(dx * dx + dy * dy), 0, 1);
        }

        int centre = ((100 - 94) * 16 + (100 - 94)) * 4;
        Assert.Equal(new byte[] { 0x1E, 0x1E, 0xFF, 255 }, pixels.Bgra[centre..(centre + 4)]);
        Assert.Equal((byte)MathF.Round(Coverage(104, 100) * 255), Alpha(104, 100));
        Assert.Equal(0, Alpha(94, 94));
    }

    [Fact]
    public void NoPointsOrNothingOnTheFrameRendersNothing()
    {
        Assert.Null(OverlayDrawing.Render([new DrawStroke(InkColor.Red, 4, [])]));
        Assert.Null(OverlayDrawing.Render([new DrawStroke(InkColor.Red, 4, [new InkPoint(-500, -500)])]));
    }

    [Fact]
    public void ResizingCarriesPointsAndScalesThePenByTheMeanRatio()
    {
        var stroke = new DrawStroke(InkColor.Blue, 2, [new InkPoint(10, 10), new InkPoint(60, 40)]);

        var moved = Assert.Single(OverlayDrawing.Rebase([stroke], new PixelRect(0, 0, 100, 50), new PixelRect(100, 0, 200, 50)));

        Assert.Equal([new InkPoint(120, 10), new InkPoint(220, 40)], moved.Points);
        Assert.Equal(2 * MathF.Sqrt(2), moved.Width, 5);
    }

    [Fact]
    public void TheEraserCannotStepAcrossAThinLine()
    {
        var line = new DrawStroke(InkColor.Red, 2, [new InkPoint(0, 50), new InkPoint(100, 50)]);

        Assert.True(OverlayDrawing.Touches(line, [new InkPoint(50, 0), new InkPoint(50, 100)], 1));
        Assert.False(OverlayDrawing.Touches(line, [new InkPoint(50, 0), new InkPoint(50, 40)], 1));
        Assert.True(OverlayDrawing.Touches(line, new InkPoint(50, 53), 2));
    }
}

public class GifCanvasTests
{
    static byte[] Solid(int width, int height, byte value)
    {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 3]) = (value, 255);
        return pixels;
    }

    static byte Blue(ReadOnlySpan<byte> screen, int x, int y) => screen[(y * 4 + x) * 4];

    [Fact]
    public void DisposalsClearOrRestoreBeforeTheNextFrame()
    {
        var canvas = new GifCanvas(4, 4);
        canvas.Apply(Solid(4, 4, 10), 4, 4, 0, 0, disposal: 1);
        canvas.Apply(Solid(2, 2, 20), 2, 2, 0, 0, disposal: 2);

        var screen = canvas.Apply(Solid(1, 1, 30), 1, 1, 3, 3, disposal: 3);
        Assert.Equal(0, Blue(screen, 0, 0));
        Assert.Equal(10, Blue(screen, 2, 2));
        Assert.Equal(30, Blue(screen, 3, 3));

        screen = canvas.Apply(Solid(1, 1, 40), 1, 1, 2, 0, disposal: 0);
        Assert.Equal(10, Blue(screen, 3, 3));
        Assert.Equal(40, Blue(screen, 2, 0));
    }

    [Fact]
    public void TransparentPixelsLeaveTheScreenAndFramesAreClipped()
    {
        var canvas = new GifCanvas(4, 4);
        canvas.Apply(Solid(4, 4, 10), 4, 4, 0, 0, 1);
        var frame = Solid(3, 1, 50);
        frame[3] = 0;

        var screen = canvas.Apply(frame, 3, 1, -1, 0, 1);

        Assert.Equal(50, Blue(screen, 0, 0));
        Assert.Equal(50, Blue(screen, 1, 0));
        Assert.Equal(10, Blue(screen, 2, 0));
        Assert.Throws<ArgumentException>(() => canvas.Apply(new byte[4], 2, 2, 0, 0, 0));
    }
}

public class OverlayAnimationTests
{
    static OverlayPlanes Planes(int x = 0) =>
        OverlayPlanes.Create(Enumerable.Repeat((byte)255, 16).ToArray(), 8, 2, 2, x, 0, 1)!;

    static long Ms(double ms) => (long)(ms * TimeSpan.TicksPerMillisecond);

    [Fact]
    public void TheFrameShownFollowsTheDelaysAndWraps()
    {
        OverlayPlanes a = Planes(), b = Planes(2), c = Planes(4);
        // 5 ms plays as 100 ms: the frames end at 50, 150 and 350 ms.
        var animation = new OverlayAnimation([a, b, c], [50, 5, 200]);

        Assert.Equal(Ms(350), animation.DurationTicks);
        Assert.Equal(0, animation.IndexAt(Ms(49)));
        Assert.Equal(1, animation.IndexAt(Ms(50)));
        Assert.Equal(1, animation.IndexAt(Ms(120)));
        Assert.Equal(2, animation.IndexAt(Ms(150)));
        Assert.Equal(0, animation.IndexAt(Ms(350)));
        Assert.Same(c, animation.FrameAt(Ms(-50)));
    }

    [Fact]
    public void MovingMovesEveryFrameOrNone()
    {
        var animation = new OverlayAnimation([Planes(), Planes(2)], [100, 100]);

        Assert.Equal(new PixelRect(4, 2, 2, 2), animation.MovedBy(2, 2)!.FrameAt(Ms(150)).Rect);
        Assert.Null(animation.MovedBy(1, 0));
        Assert.Throws<ArgumentException>(() => new OverlayAnimation([Planes()], []));
    }

    [Fact]
    public void TheBudgetRefusesTooManyFramesAndSuggestsASizeThatFits()
    {
        Assert.True(OverlayAnimation.CheckBudget(8000, 8000, 1).Ok);
        Assert.True(OverlayAnimation.CheckBudget(320, 240, 100).Ok);
        Assert.Contains("too many frames", OverlayAnimation.CheckBudget(10, 10, OverlayAnimation.MaxFrames + 1).Error);
        Assert.Contains("no frames", OverlayAnimation.CheckBudget(10, 10, 0).Error);

        var error = OverlayAnimation.CheckBudget(1920, 1080, 200).Error!;
        var fit = error[(error.LastIndexOf(' ') + 1)..^1].Split('x').Select(int.Parse).ToArray();
        Assert.True(OverlayAnimation.CheckBudget(fit[0], fit[1], 200).Ok);
        Assert.False(OverlayAnimation.CheckBudget(fit[0] + 2, fit[1] + 2, 200).Ok);
    }
}
