using System.Numerics;
using GenieTake.Core.Persona;

namespace GenieTake.Tests.Core;

public class CropGeometryTests
{
    // Eyes, nose, mouth corners of an upright face; their centroid is (100, 110).
    static readonly Vector2[] Upright = [new(90, 100), new(110, 100), new(100, 110), new(92, 120), new(108, 120)];

    static void Near(Vector2 expected, Vector2 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector2.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void AnUprightFaceIsCentredAndScaledIntoTheCrop()
    {
        // Both extents are 20 px, so at scale 2 the side is 40 frame px: 12.8 crop px each.
        Assert.True(CropGeometry.TryCropMatrix(Upright, 512, 2, 0, rotate: true, out var crop));

        Near(new(256, 256), crop.Transform(new(100, 110)));
        Near(new(256 + 10 * 12.8f, 256), crop.Transform(new(110, 110)));

        // A negative vy moves the centre up the face by that many sides: 0.125 * 40 = 5 px.
        CropGeometry.TryCropMatrix(Upright, 512, 2, -0.125, true, out var raised);
        Near(new(256, 256), raised.Transform(new(100, 105)));
    }

    [Fact]
    public void ATurnedFaceLandsInTheCropAsTheUprightOneDoes()
    {
        var centre = new Vector2(100, 110);
        var turn = Matrix3x2.CreateRotation(MathF.PI / 2, centre);
        var turned = Upright.Select(p => Vector2.Transform(p, turn)).ToArray();

        CropGeometry.TryCropMatrix(Upright, 256, 2.2, -0.1, true, out var upright);
        CropGeometry.TryCropMatrix(turned, 256, 2.2, -0.1, true, out var crop);

        for (int i = 0; i < Upright.Length; i++)
            Near(upright.Transform(Upright[i]), crop.Transform(turned[i]));
    }

    [Fact]
    public void NoSizeOrAnotherPointCountGivesNoCrop()
    {
        Assert.False(CropGeometry.TryCropMatrix(Enumerable.Repeat(new Vector2(5, 5), 5).ToArray(), 512, 2, 0, true, out _));
        Assert.False(CropGeometry.TryCropMatrix(Upright, 512, 0, 0, true, out _));
        Assert.Throws<ArgumentException>(() => CropGeometry.TryCropMatrix(new Vector2[4], 512, 2, 0, true, out _));
    }

    [Fact]
    public void LandmarkOutputMapsBackToTheFrame()
    {
        CropGeometry.TryCropMatrix(Upright, CropGeometry.LandmarkSize, CropGeometry.TrackScale, 0, true, out var crop);
        var frame = Enumerable.Range(0, CropGeometry.LandmarkCount).Select(i => new Vector2(80 + i % 40, 90 + i / 10)).ToArray();
        var output = frame.Select(crop.Transform).SelectMany(p => new[] { p.X / CropGeometry.LandmarkSize, p.Y / CropGeometry.LandmarkSize }).ToArray();
        var landmarks = new Vector2[CropGeometry.LandmarkCount];

        CropGeometry.LandmarksFromModel(output, crop, landmarks);

        for (int i = 0; i < frame.Length; i++) Near(frame[i], landmarks[i], 1e-2f);
    }

    [Fact]
    public void ATrackIsOnTheFaceOnlyWhenItsCentreIsStrictlyInside()
    {
        var box = new FaceBox(0, 0, 10, 10);
        Assert.True(CropGeometry.TrackIsOnFace([new(4, 4), new(6, 6)], box));
        Assert.False(CropGeometry.TrackIsOnFace([new(10, 5)], box));
        Assert.False(CropGeometry.TrackIsOnFace([], box));
    }

    [Fact]
    public void AMatrixAndItsInverseUndoEachOther()
    {
        var m = new Affine2x3(2, 0.5, 3, -1, 1.5, 7);
        Near(new(4, -2), m.Invert().Transform(m.Transform(new(4, -2))));
        Assert.Equal(default, new Affine2x3(1, 2, 3, 2, 4, 5).Invert() with { M02 = 0, M12 = 0 });
    }
}

public class ScrfdTests
{
    // At 32 the grids are 4x4, 2x2 and 1x1 cells of two anchors each.
    readonly float[] _s8 = new float[32], _b8 = new float[128], _p8 = new float[320];
    readonly float[] _s16 = new float[8], _b16 = new float[32], _p16 = new float[80];
    readonly float[] _s32 = new float[2], _b32 = new float[8], _p32 = new float[20];

    ReadOnlySpan<DetectedFace> Decode(ScrfdDecoder decoder, double scale) =>
        decoder.Decode(_s8, _s16, _s32, _b8, _b16, _b32, _p8, _p16, _p32, scale);

    [Fact]
    public void AnchorsDecodeToBoxesAndPointsAndOverlapsAreSuppressed()
    {
        // Anchor 10 is cell 5 of the stride-8 grid, centred at (8, 8); its twin shares the box.
        (_s8[10], _s8[11]) = (0.9f, 0.8f);
        _b8.AsSpan(40, 8).Fill(1);
        _p8.AsSpan(100, 10).Fill(0.5f);
        // Anchor 6 is cell 3 of the stride-16 grid, centred at (16, 16), a small box barely overlapping.
        _s16[6] = 0.7f;
        _b16.AsSpan(24, 4).Fill(0.25f);

        var faces = Decode(new ScrfdDecoder(32), scale: 0.5).ToArray();

        Assert.Equal(2, faces.Length);
        Assert.Equal(0.9f, faces[0].Score);
        Assert.Equal(new FaceBox(0, 0, 32, 32), faces[0].Box);
        Assert.Equal(new Vector2(24, 24), faces[0].Landmarks[0]);
        Assert.Equal(new Vector2(24, 24), faces[0].Landmarks[4]);
        Assert.Equal(0.7f, faces[1].Score);
        Assert.Equal(new FaceBox(24, 24, 40, 40), faces[1].Box);
    }

    [Fact]
    public void ScoresUnderTheThresholdFindNothingAndWrongShapesAreRefused()
    {
        _s8[3] = 0.49f;
        Assert.Equal(0, Decode(new ScrfdDecoder(32), 1).Length);
        Assert.Throws<ArgumentException>(() => new ScrfdDecoder(64).Decode(_s8, _s16, _s32, _b8, _b16, _b32, _p8, _p16, _p32, 1));
    }

    static byte[] Nv12(int width, int height, byte luma, byte u, byte v)
    {
        var frame = new byte[width * height * 3 / 2];
        frame.AsSpan(0, width * height).Fill(luma);
        for (int i = width * height; i < frame.Length; i += 2) (frame[i], frame[i + 1]) = (u, v);
        return frame;
    }

    static float Normalised(float value) => (Math.Clamp(value, 0, 255) - 127.5f) / 128;

    [Fact]
    public void TheFrameFitsTheSquareInBlueGreenRedPlanesWithTheMarginFilled()
    {
        // 72x36 into 36: half size, 36x18, so rows 18 on are margin; 36 columns take both the
        // vector and the scalar path.
        var input = new ScrfdInput(72, 36, 36);
        var tensor = new float[3 * 36 * 36];
        input.Prepare(new ReadOnlyNv12Image(Nv12(72, 36, 128, 200, 128), 72, 36), tensor);

        float y = (128 - 16) * 1.1639996f;
        int plane = 36 * 36;
        Assert.Equal(0.5, input.Scale);
        for (int x = 0; x < 36; x++)
        {
            Assert.Equal(Normalised(y + 72 * 2.0179996f), tensor[5 * 36 + x], 5);
            Assert.Equal(Normalised(y + 72 * -0.3909998f), tensor[plane + 5 * 36 + x], 5);
            Assert.Equal(Normalised(y), tensor[2 * plane + 5 * 36 + x], 5);
        }
        Assert.All(tensor.Skip(18 * 36).Take(18 * 36), v => Assert.Equal(-0.99609375f, v));
        Assert.Throws<ArgumentException>(() => input.Prepare(new ReadOnlyNv12Image(Nv12(64, 36, 0, 0, 0), 64, 36), tensor));
    }

    [Fact]
    public void TheBgraPathReadsTheSamePlanes()
    {
        var input = new ScrfdInput(8, 4, 32);
        var bgra = Enumerable.Range(0, 8 * 4).SelectMany(_ => new byte[] { 200, 100, 50, 255 }).ToArray();
        var tensor = new float[3 * 32 * 32];

        input.Prepare(new ReadOnlyBgraImage(bgra, 8, 4), tensor);

        Assert.Equal((200 - 127.5f) / 128, tensor[0]);
        Assert.Equal((100 - 127.5f) / 128, tensor[32 * 32]);
        Assert.Equal((50 - 127.5f) / 128, tensor[2 * 32 * 32]);
        Assert.Equal(-0.99609375f, tensor[16 * 32]);
    }
}

public class AffineWarpTests
{
    static byte[] Row(params byte[] blues) => [.. blues.SelectMany(b => new byte[] { b, (byte)(b / 2), 7, 9 })];

    [Fact]
    public void IdentityCopiesTheColoursAndMakesThemOpaque()
    {
        var source = Row(10, 20, 30);
        var destination = new byte[source.Length];

        AffineWarp.Warp(new ReadOnlyBgraImage(source, 3, 1), new Affine2x3(1, 0, 0, 0, 1, 0), new BgraImage(destination, 3, 1), WarpBorder.Replicate);

        Assert.Equal(Row(10, 20, 30).Select((b, i) => i % 4 == 3 ? (byte)255 : b), destination);
    }

    [Fact]
    public void HalfAPixelOverIsTheMeanOfTheTwoNeighbours()
    {
        var destination = new byte[12];
        AffineWarp.Warp(new ReadOnlyBgraImage(Row(10, 20, 40), 3, 1), new Affine2x3(1, 0, -0.5, 0, 1, 0),
            new BgraImage(destination, 3, 1), WarpBorder.Replicate);

        Assert.Equal(15, destination[0]);
        Assert.Equal(30, destination[4]);
        // Past the edge, replicate repeats the last pixel.
        Assert.Equal(40, destination[8]);
    }

    [Fact]
    public void ATransparentBorderReadsNothingOutsideAndFadesAtTheEdge()
    {
        var destination = new byte[8];
        AffineWarp.Warp(new ReadOnlyBgraImage(Row(100), 1, 1), new Affine2x3(1, 0, 0.5, 0, 1, 5),
            new BgraImage(destination, 2, 1), WarpBorder.Transparent);

        Assert.Equal([0, 0, 0, 255, 0, 0, 0, 255], destination);

        AffineWarp.Warp(new ReadOnlyBgraImage(Row(100), 1, 1), new Affine2x3(1, 0, 0.5, 0, 1, 0),
            new BgraImage(destination, 2, 1), WarpBorder.Transparent);
        Assert.Equal(50, destination[0]);
    }

    [Fact]
    public void APlaneOfFloatsIsSampledBilinearlyWithZeroOutside()
    {
        float[] source = [0, 1, 2, 3], destination = new float[8];

        AffineWarp.Warp(source, 2, 2, new Affine2x3(2, 0, 0, 0, 2, 0), destination, 4, 2);

        Assert.Equal([0, 0.5f, 1, 0.5f, 1, 1.5f, 2, 1], destination);
        Assert.Throws<ArgumentException>(() => AffineWarp.Warp(source, 3, 3, default, destination, 4, 2));
    }
}

public class PasteBackTests
{
    static byte[] Solid(int side, byte value, byte alpha) =>
        [.. Enumerable.Range(0, side * side).SelectMany(_ => new[] { value, value, value, alpha })];

    // The 4x4 crop sits at (2, 2) in the 8x8 photo.
    static readonly Affine2x3 PhotoToCrop = new(1, 0, -2, 0, 1, -2);

    static byte[] Paste(float mask)
    {
        var photo = Solid(8, 100, 50);
        var paste = new PasteBack(8, 8, PhotoToCrop, Enumerable.Repeat(mask, 16).ToArray(), cropSize: 4);
        Assert.Equal(new GenieTake.Core.PixelRect(2, 2, 4, 4), paste.Region);
        paste.Paste(new ReadOnlyBgraImage(Solid(4, 200, 255), 4, 4), new ReadOnlyBgraImage(photo, 8, 8), new BgraImage(photo, 8, 8));
        return photo;
    }

    static byte[] Pixel(byte[] photo, int x, int y) => photo[((y * 8 + x) * 4)..((y * 8 + x) * 4 + 4)];

    [Fact]
    public void TheCropGoesBackWhereTheMaskCoversItAndTheRestStaysByteExact()
    {
        var photo = Paste(1);

        Assert.Equal(new byte[] { 200, 200, 200, 255 }, Pixel(photo, 2, 2));
        Assert.Equal(new byte[] { 200, 200, 200, 255 }, Pixel(photo, 5, 5));
        Assert.Equal(new byte[] { 100, 100, 100, 50 }, Pixel(photo, 1, 2));
        Assert.Equal(new byte[] { 100, 100, 100, 50 }, Pixel(photo, 6, 6));
    }

    [Fact]
    public void AFeatheredMaskBlendsAndAZeroMaskLeavesThePhoto()
    {
        const float a = 0.25f;
        byte blended = AffineWarp.ToByte((200 * a + 100 * (1 - a)) / (a + (1 - a) + 1e-5f));

        Assert.Equal(new byte[] { blended, blended, blended, 255 }, Pixel(Paste(a), 3, 3));
        Assert.Equal(new byte[] { 100, 100, 100, 50 }, Pixel(Paste(0), 3, 3));
    }

    [Fact]
    public void ACropOffThePhotoTouchesNothing()
    {
        var paste = new PasteBack(8, 8, new Affine2x3(1, 0, 50, 0, 1, 50), new float[16], cropSize: 4);
        Assert.Equal(default, paste.Region);
        Assert.Throws<ArgumentException>(() => new PasteBack(8, 8, PhotoToCrop, new float[15], 4));
    }
}

public class PersonaMotionTests
{
    static MotionInfo Motion(float scale = 1, float shift = 0)
    {
        var m = new MotionInfo { Scale = scale };
        PersonaMotion.Rotation(10, -20, 5, m.R);
        for (int i = 0; i < MotionInfo.Values; i++) { m.Kp[i] = i * 0.01f; m.Exp[i] = 0.001f * i + shift; }
        m.T[0] = 0.1f + shift; m.T[1] = -0.2f;
        return m;
    }

    [Fact]
    public void TheRotationIsOrthonormalAndTurnsAsItsAnglesSay()
    {
        var r = new float[9];
        PersonaMotion.Rotation(0, 0, 0, r);
        Assert.Equal([1, 0, 0, 0, 1, 0, 0, 0, 1], r);

        // A roll of 90 degrees takes x, as a row vector, onto y.
        PersonaMotion.Rotation(0, 0, 90, r);
        Assert.Equal(0, r[0], 6);
        Assert.Equal(1, r[1], 6);

        PersonaMotion.Rotation(17, -33, 48, r);
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                Assert.Equal(i == j ? 1 : 0, r[3 * i] * r[3 * j] + r[3 * i + 1] * r[3 * j + 1] + r[3 * i + 2] * r[3 * j + 2], 5);
    }

    [Fact]
    public void KeypointsAreRotatedWithExpressionThenScaledAndMovedInXAndY()
    {
        var kp = new float[MotionInfo.Values];
        var exp = new float[MotionInfo.Values];
        var r = new float[9];
        var x = new float[MotionInfo.Values];
        PersonaMotion.Rotation(0, 0, 0, r);
        kp.AsSpan().Fill(0.1f);
        exp.AsSpan().Fill(0.05f);

        PersonaMotion.Keypoints(kp, r, exp, 2, [0.3f, 0.3f, 9], x);

        Assert.Equal(0.6f, x[0], 5);
        Assert.Equal(0.6f, x[1], 5);
        Assert.Equal(0.3f, x[2], 5);
    }

    [Fact]
    public void ADriverStillAtItsNeutralLeavesTheSourceAsItIs()
    {
        var source = Motion(1.2f);
        var neutral = Motion(0.9f, 0.05f);
        var expected = new float[MotionInfo.Values];
        var actual = new float[MotionInfo.Values];

        PersonaMotion.SourceKeypoints(source, expected);
        PersonaMotion.Relative(source, neutral, neutral, actual);

        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 5);
    }

    [Fact]
    public void AbsoluteTakesTheDriversPoseAndItsExpressionRowsOnly()
    {
        var source = Motion(1);
        var driver = Motion(1, 0.5f);
        PersonaMotion.Rotation(0, 0, 0, source.R);
        PersonaMotion.Rotation(0, 0, 0, driver.R);
        source.Kp.AsSpan().Clear();
        var x = new float[MotionInfo.Values];

        PersonaMotion.Absolute(source, driver, x);

        Assert.Equal(source.Exp[0] + driver.T[0], x[0], 5);          // row 0: the source's expression
        Assert.Equal(driver.Exp[3] + driver.T[0], x[3], 5);          // row 1: the driver's
        Assert.Equal(source.Exp[9] + driver.T[0], x[9], 5);          // row 3: source x ...
        Assert.Equal(driver.Exp[10] + driver.T[1], x[10], 5);        // ... driver y
    }

    [Fact]
    public void PoseBinsReadAsTheirSoftmaxMean()
    {
        var bins = new float[MotionInfo.PoseBins];
        Assert.Equal(0, PersonaMotion.BinsToDegrees(bins), 6);
        bins[10] = 100;
        Assert.Equal(10 * 3 - 97.5, PersonaMotion.BinsToDegrees(bins), 6);
    }

    [Fact]
    public void StitchingAddsItsDeltasAndSharedShiftToXAndY()
    {
        var x = new float[MotionInfo.Values];
        var delta = new float[MotionInfo.Values + 2];
        delta[0] = 1; delta[2] = 2;
        (delta[^2], delta[^1]) = (10, 20);

        PersonaMotion.ApplyStitching(x, delta);

        Assert.Equal([11, 20, 2, 10, 20, 0], x[..6]);
    }
}
