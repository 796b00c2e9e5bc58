using GenieTake.Core.Photo;

namespace GenieTake.Tests.Core;

static class Pictures
{
    public static PhotoPixels Solid(int width, int height, byte b, byte g, byte r, byte a = 255) =>
        new([.. Enumerable.Range(0, width * height).SelectMany(_ => new[] { b, g, r, a })], width, height);

    public static byte[] At(PhotoPixels pixels, int x, int y) => pixels.Bgra[((y * pixels.Width + x) * 4)..((y * pixels.Width + x) * 4 + 4)];
}

public class PhotoFrameTests
{
    static readonly PhotoFrame Frame = PhotoFrame.Start(400, 300) with { Crop = new PhotoRect(10, 20, 100, 50) };

    [Fact]
    public void TurningCarriesTheCropWithThePicture()
    {
        var right = Frame.RotateRight();

        Assert.Equal(new PhotoRect(230, 10, 50, 100), right.Crop);
        Assert.Equal((300.0, 400.0), right.CanvasSize);
        Assert.Equal(Frame, right.RotateLeft());
        Assert.Equal(Frame, right.RotateRight().RotateRight().RotateRight());
    }

    [Fact]
    public void FlipsMirrorTheCropAndUndoThemselves()
    {
        Assert.Equal(new PhotoRect(290, 20, 100, 50), Frame.FlipHorizontal().Crop);
        Assert.Equal(new PhotoRect(10, 230, 100, 50), Frame.FlipVertical().Crop);
        Assert.Equal(Frame, Frame.FlipHorizontal().FlipHorizontal());
    }

    [Fact]
    public void CanvasAndSourceCoordinatesAreInverses()
    {
        var frame = Frame.RotateRight().FlipHorizontal().WithAngle(20, CropAspect.Free);

        var (cx, cy) = frame.ToCanvas(37, 81);
        var (sx, sy) = frame.ToSource(cx, cy);

        Assert.Equal(37, sx, 9);
        Assert.Equal(81, sy, 9);
        Assert.Equal((300.0, 0.0), PhotoFrame.Start(400, 300).RotateRight().ToCanvas(0, 0));
    }

    [Fact]
    public void AFlippedFrameShowsEveryPointMirroredInTheSameCanvas()
    {
        var frame = Frame.RotateRight().WithAngle(20, CropAspect.Free);
        var flipped = frame.FlipHorizontal();

        var (x, y) = frame.ToCanvas(37, 81);
        var (fx, fy) = flipped.ToCanvas(37, 81);

        Assert.Equal(frame.CanvasSize, flipped.CanvasSize);
        Assert.Equal(frame.CanvasSize.Width - x, fx, 9);
        Assert.Equal(y, fy, 9);
    }

    [Fact]
    public void TheLargestCropFitsInsideTheTiltedPicture()
    {
        var start = PhotoFrame.Start(400, 300);
        Assert.Equal(new PhotoRect(50, 0, 300, 300), start.LargestCrop(CropAspect.Square));
        Assert.Equal(new PhotoRect(0, 0, 400, 300), start.LargestCrop(CropAspect.Free));
        Assert.Equal(PhotoFrame.MaxAngle, start.WithAngle(60, CropAspect.Free).Angle);

        foreach (var (angle, aspect) in new[] { (20, CropAspect.Free), (45, CropAspect.Free), (-30, CropAspect.Widescreen) })
        {
            var tilted = start.WithAngle(angle, aspect);
            var c = tilted.Crop;
            foreach (var (x, y) in new[] { (c.X, c.Y), (c.X + c.Width, c.Y), (c.X, c.Y + c.Height), (c.X + c.Width, c.Y + c.Height) })
                Assert.True(tilted.IsInPicture(x, y, 1e-6), $"corner {x},{y} at {angle} degrees is off the picture");
        }
    }

    [Fact]
    public void DraggingTheCropKeepsItOnTheCanvasAndToItsAspect()
    {
        var start = PhotoFrame.Start(400, 300);
        var crop = new PhotoRect(100, 100, 160, 90);

        Assert.Equal(new PhotoRect(240, 100, 160, 90), start.DragCrop(crop, CropHandle.Move, 500, 0, CropAspect.Free).Crop);
        Assert.Equal(new PhotoRect(100, 100, 320 * 0.625, 180 * 0.625), start.DragCrop(crop, CropHandle.BottomRight, 40, 5, CropAspect.Widescreen).Crop);
        Assert.Equal(new PhotoRect(100, 100, 300, 200), start.DragCrop(crop, CropHandle.BottomRight, 500, 500, CropAspect.Free).Crop);
        Assert.Equal(PhotoFrame.MinCropSide, start.DragCrop(crop, CropHandle.TopLeft, 500, 0, CropAspect.Free).Crop.Width);
    }
}

public class PhotoStateTests
{
    static readonly PhotoState Photo = PhotoState.Start(Pictures.Solid(800, 600, 0, 0, 0));

    [Fact]
    public void APastedImageFitsTheCropUncutAndStacksOnTop()
    {
        var state = Photo.Paste(Pictures.Solid(1600, 900, 1, 1, 1)).Paste(Pictures.Solid(10, 10, 2, 2, 2));
        var (big, small) = (state.Pasted[0], state.Pasted[1]);

        Assert.Equal(new PastedPose(400, 300, 800, 450, 0, false), state.PoseOf(big.Id));
        Assert.Equal(new PastedPose(400, 300, 10, 10, 0, false), state.PoseOf(small.Id));
        Assert.Same(small, state.PastedAt(400, 300));
        Assert.Same(big, state.PastedAt(100, 300));
        Assert.Null(state.PastedAt(100, 50));

        Assert.Same(big, state.BringToFront(big.Id).PastedAt(400, 300));
        Assert.Same(state, state.BringToFront(small.Id));
        Assert.Same(big, state.Remove(small.Id).PastedAt(400, 300));
        // 1600 pixels shown 800 wide: two of its pixels to a canvas pixel.
        Assert.Equal(2, state.PixelAt(big.Id, 400, 300)!.Value.ScaleX);
    }

    [Fact]
    public void MarksAreFoundWhereTheyPaintAndErasedWhole()
    {
        var dot = PhotoMark.Drawn(PhotoMarkKind.Pen, [(0, 0)], PhotoColor.Red, 4);
        var ink = Pictures.Solid(10, 10, 0, 0, 255);
        var state = Photo.AddMark(dot, ink, 100, 100).AddMark(dot, ink, 300, 100);

        Assert.Same(state.Pasted[0], state.MarkAt(102, 98));
        Assert.Null(state.MarkAt(200, 100));

        var erased = state.EraseMarks(50, 100, 150, 100, reach: 2);
        Assert.Equal([state.Pasted[1]], erased.Pasted);
        Assert.Same(state, state.EraseMarks(0, 500, 800, 500, 2));
        Assert.Same(state, state.EraseMarks(double.NaN, 0, 1, 1, 2));
    }

    [Fact]
    public void NumberedCalloutsCountOnFromTheHighest()
    {
        var pixels = Pictures.Solid(4, 4, 0, 0, 0);
        var state = Photo
            .AddMark(PhotoMark.NumberMark(1, 12, PhotoColor.Blue, PhotoColor.White, PhotoColor.White), pixels, 10, 10)
            .AddMark(PhotoMark.NumberMark(3, 12, PhotoColor.Blue, PhotoColor.White, PhotoColor.White), pixels, 20, 20);

        Assert.Equal(4, state.NextNumber);
        Assert.Equal(1, Photo.NextNumber);
    }

    [Fact]
    public void AligningLinesUpTheChosenEdges()
    {
        var state = Photo.Paste(Pictures.Solid(100, 100, 0, 0, 0)).Paste(Pictures.Solid(50, 50, 0, 0, 0));
        var ids = state.Pasted.Select(p => p.Id).ToList();
        state = state.Place(ids[1], new PastedPose(600, 100, 50, 50, 0, false));

        var left = state.Aligned(ids, PhotoAlign.Left);
        Assert.All(ids, id => Assert.Equal(350, left.PoseOf(id)!.Value.Bounds.X, 9));
        var bottom = state.Aligned(ids, PhotoAlign.Bottom);
        Assert.All(ids, id => Assert.Equal(350, bottom.PoseOf(id)!.Value.Bounds.Y + bottom.PoseOf(id)!.Value.Bounds.Height, 9));
        Assert.Same(state, state.Aligned([ids[0]], PhotoAlign.Left));
    }

    [Fact]
    public void AStraightMarkKeepsOnlyItsEndsRelativeToTheFirst()
    {
        var line = PhotoMark.Drawn(PhotoMarkKind.Line, [(10, 20), (15, 25), (40, 60)], PhotoColor.Green, 3);
        Assert.Equal([(0.0, 0.0), (30.0, 40.0)], line.Points);
        Assert.Equal(3, PhotoMark.Drawn(PhotoMarkKind.Pen, [(10, 20), (15, 25), (40, 60)], PhotoColor.Green, 3).Points.Count);
    }

    [Fact]
    public void ACornerDragResizesAboutTheOppositeCorner()
    {
        var pose = new PastedPose(100, 50, 40, 20, 0, false);

        var resized = pose.Resized(PastedHandle.BottomRight, 20, 5, keepAspect: true);

        Assert.Equal(pose.Corner(PastedHandle.TopLeft), resized.Corner(PastedHandle.TopLeft));
        Assert.Equal((60.0, 30.0), (resized.Width, resized.Height));
        Assert.Equal(PastedPose.MinSide, pose.Resized(PastedHandle.BottomRight, -100, 0, false).Width);
    }
}

public class EditHistoryTests
{
    [Fact]
    public void StepsUndoRedoAndKnowWhetherTheyDifferFromTheSave()
    {
        var history = new EditHistory<int>(0);
        Assert.False(history.Push(0));
        history.Push(1);
        history.Push(2);
        Assert.True(history.IsDirty);

        Assert.True(history.Undo());
        Assert.Equal(1, history.Current);
        history.MarkSaved();
        Assert.True(history.Redo());
        Assert.True(history.IsDirty);
        Assert.True(history.Undo());
        Assert.False(history.IsDirty);

        // A new step drops what Redo would have brought back.
        history.Push(5);
        Assert.False(history.CanRedo);
        Assert.Equal(5, history.Current);
    }

    [Fact]
    public void RetractTakesBackOnlyTheLastPushWithWhatItDisplaced()
    {
        var history = new EditHistory<string>("a");
        history.Push("b");
        history.Undo();
        history.MarkSaved();
        history.Push("c");

        Assert.True(history.Retract());
        Assert.Equal("a", history.Current);
        Assert.True(history.Redo());
        Assert.Equal("b", history.Current);
        Assert.False(history.Retract());
    }

    [Fact]
    public void NewWorkIsUnsavedFromTheStart()
    {
        Assert.True(EditHistory<int>.Unsaved(0).IsDirty);
        Assert.False(new EditHistory<int>(0).IsDirty);
    }
}

public class PhotoRenderTests
{
    static PhotoPixels Checker()
    {
        // 4x4 of 2x2 blocks whose means are whole numbers.
        var bgra = new byte[64];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
            {
                byte v = (byte)(10 * (x + 4 * y));
                bgra.AsSpan((y * 4 + x) * 4, 4).Fill(v);
                bgra[(y * 4 + x) * 4 + 3] = 255;
            }
        return new(bgra, 4, 4);
    }

    [Fact]
    public void AtOneToOneThePixelsComeThroughUnchanged()
    {
        var pixels = Checker();
        Assert.Equal(pixels.Bgra, PhotoRender.Render(PhotoState.Start(pixels), new PhotoRect(0, 0, 4, 4), 4, 4).Bgra);
    }

    [Fact]
    public void ZoomedOutEachPixelIsTheMeanOfItsFootprint()
    {
        var shown = PhotoRender.Render(PhotoState.Start(Checker()), new PhotoRect(0, 0, 4, 4), 2, 2);

        // Top-left block: 0, 10, 40, 50.
        Assert.Equal(new byte[] { 25, 25, 25, 255 }, Pictures.At(shown, 0, 0));
        Assert.Equal(new byte[] { 125, 125, 125, 255 }, Pictures.At(shown, 1, 1));   // 100, 110, 140, 150
    }

    [Fact]
    public void PastedLayersAreCompositedOverTheBackdrop()
    {
        var state = PhotoState.Start(Pictures.Solid(4, 4, 0, 0, 200)).Paste(Pictures.Solid(2, 2, 200, 0, 0, 128));

        var shown = PhotoRender.Render(state, new PhotoRect(0, 0, 4, 4), 4, 4);

        Assert.Equal(new byte[] { 0, 0, 200, 255 }, Pictures.At(shown, 0, 0));
        double top = 128 / 255.0;
        byte blend(double over, double under) => (byte)Math.Round((over * 128 + under * 255 * (1 - top)) / 255);
        Assert.Equal(new byte[] { blend(200, 0), 0, blend(0, 200), 255 }, Pictures.At(shown, 1, 1));
        Assert.Equal(new PhotoColor(blend(0, 200), 0, blend(200, 0)), PhotoRender.ColorAt(state, 1.5, 1.5));
        Assert.Null(PhotoRender.ColorAt(state, 4, 0));
    }

    [Fact]
    public void AJpegIsFlattenedOntoWhite()
    {
        var state = PhotoState.Start(Pictures.Solid(2, 2, 0, 0, 0, 0));

        Assert.True(PhotoRender.HasTransparency(state.Pixels));
        var flat = PhotoRender.OnWhite(Pictures.Solid(1, 1, 0, 100, 200, 51));
        Assert.Equal(new byte[] { 204, (byte)Math.Round(100 * 0.2 + 255 * 0.8), (byte)Math.Round(200 * 0.2 + 255 * 0.8), 255 }, flat.Bgra);
        Assert.Equal((2000, 1500), PhotoRender.ShownSize(4000, 3000, 0.25, 2));
    }
}

public class PhotoAdjustmentsTests
{
    [Fact]
    public void NoAdjustmentHandsBackThePictureItself()
    {
        var pixels = Pictures.Solid(2, 2, 1, 2, 3);
        Assert.Same(pixels, default(PhotoAdjustments).Apply(pixels));
    }

    [Fact]
    public void ToneMovesEveryLevelAlongTheCurve()
    {
        var pixels = Pictures.Solid(1, 1, 10, 100, 200, 77);

        Assert.Equal(new byte[] { (byte)Math.Round(10 + 63.75), (byte)Math.Round(100 + 63.75), 255, 77 },
            new PhotoAdjustments(Brightness: 50).Apply(pixels).Bgra);
        Assert.Equal(new byte[] { 128, 128, 128, 77 }, new PhotoAdjustments(Contrast: -100).Apply(pixels).Bgra);
        Assert.Equal(new byte[] { 0, (byte)Math.Round((100 - 127.5) * 2.5 + 127.5), 255, 77 }, new PhotoAdjustments(Contrast: 50).Apply(pixels).Bgra);
    }

    [Fact]
    public void GreyscaleIsLuma()
    {
        var grey = new PhotoAdjustments(Saturation: 80, Grayscale: true).Apply(Pictures.Solid(1, 1, 10, 100, 200));
        byte luma = (byte)Math.Round(0.114 * 10 + 0.587 * 100 + 0.299 * 200);
        Assert.Equal(new byte[] { luma, luma, luma, 255 }, grey.Bgra);
    }

    [Fact]
    public void SharpeningPushesAPixelAwayFromItsOpaqueNeighbours()
    {
        var pixels = Pictures.Solid(3, 3, 50, 50, 50);
        pixels.Bgra.AsSpan(16, 3).Fill(100);
        pixels.Bgra[3] = 0;                        // a transparent corner does not count

        var sharp = new PhotoAdjustments(Sharpen: 100).Apply(pixels);

        double mean = (7 * 50 + 100) / 8.0;
        Assert.Equal((byte)Math.Round(100 + 2 * (100 - mean)), sharp.Bgra[16]);
    }
}
