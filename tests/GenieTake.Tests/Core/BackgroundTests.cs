using System.Numerics;
using GenieTake.Core;
using GenieTake.Core.Persona;

namespace GenieTake.Tests.Core;

public class BackgroundCompositorTests
{
    const int W = BackgroundCompositor.Width, H = BackgroundCompositor.Height;

    static byte[] Frame(byte luma, byte u = 128, byte v = 128)
    {
        var frame = new byte[BackgroundCompositor.FrameBytes];
        frame.AsSpan(0, W * H).Fill(luma);
        for (int i = W * H; i < frame.Length; i += 2) (frame[i], frame[i + 1]) = (u, v);
        return frame;
    }

    static byte[] Pattern()
    {
        var frame = new byte[BackgroundCompositor.FrameBytes];
        for (int i = 0; i < frame.Length; i++) frame[i] = (byte)((i % W) / 8 + (i / W) % 50);
        return frame;
    }

    static float[] Mask(float value) => Enumerable.Repeat(value, BackgroundCompositor.ModelPixels).ToArray();

    static byte[] Compose(BackgroundCompositor compositor, byte[] frame, byte[] background)
    {
        var output = new byte[BackgroundCompositor.FrameBytes];
        compositor.Compose(new ReadOnlyNv12Image(frame, W, H), background, output);
        return output;
    }

    [Fact]
    public void TheCallerStaysSharpWhileTheRoomBehindIsBlurred()
    {
        // A bright caller on the left, a dim, busy room on the right.
        var frame = Frame(0);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                frame[y * W + x] = (byte)(x < W / 2 ? 200 + (x + y) % 30 : 16 + (x * 7 + y * 3) % 60);
        var image = new ReadOnlyNv12Image(frame, W, H);
        var compositor = new BackgroundCompositor();
        var input = new float[BackgroundCompositor.ModelInputLength];
        var blurred = new byte[frame.Length];

        // As the engine runs it, with a stand-in model that calls everything bright the caller.
        BackgroundCompositor.ModelInput(image, input);
        compositor.UpdateMask(input[..BackgroundCompositor.ModelPixels].Select(v => v > 0 ? 1f : 0f).ToArray());
        compositor.Blur(image, blurred);
        var output = Compose(compositor, frame, blurred);

        for (int y = 0; y < H; y += 97)
        {
            Assert.Equal(frame.AsSpan(y * W, 800).ToArray(), output.AsSpan(y * W, 800).ToArray());
            Assert.Equal(blurred.AsSpan(y * W + 1100, 820).ToArray(), output.AsSpan(y * W + 1100, 820).ToArray());
            Assert.NotEqual(frame.AsSpan(y * W + 1100, 820).ToArray(), output.AsSpan(y * W + 1100, 820).ToArray());
        }
    }

    [Fact]
    public void WithoutAMatteTheOutputIsTheBackgroundWhole()
    {
        var background = Pattern();
        Assert.Equal(background, Compose(new BackgroundCompositor(), Frame(200), background));
    }

    [Fact]
    public void TheMatteKeepsTheCallerAndReplacesTheRest()
    {
        var frame = Pattern();
        var background = Frame(10, 90, 160);
        var compositor = new BackgroundCompositor();

        compositor.UpdateMask(Mask(1));
        Assert.Equal(frame, Compose(compositor, frame, background));

        compositor.ForgetMask();
        compositor.UpdateMask(Mask(float.NaN));
        Assert.Equal(background, Compose(compositor, frame, background));
    }

    [Fact]
    public void ANewMatteMovesTheStandingOneHalfway()
    {
        var compositor = new BackgroundCompositor();
        compositor.UpdateMask(Mask(0));
        compositor.UpdateMask(Mask(1));

        var output = Compose(compositor, Frame(200, 200, 200), Frame(10, 10, 10));

        // State 0.5 is alpha byte 128, which the mix widens to 129 of 256.
        const int a = 128 + (128 >> 7);
        Assert.All(output, b => Assert.Equal((200 * a + 10 * (256 - a) + 128) >> 8, b));
    }

    [Fact]
    public void BlurStrengthBlendsTheFrameWithTheFullBlur()
    {
        var frame = Pattern();
        var image = new ReadOnlyNv12Image(frame, W, H);
        var compositor = new BackgroundCompositor();
        var full = new byte[frame.Length];
        var half = new byte[frame.Length];
        var none = new byte[frame.Length];

        compositor.Blur(image, full, 100);
        compositor.Blur(image, half, 50);
        compositor.Blur(image, none, 0);

        var expected = new byte[frame.Length];
        Nv12Blend.Blend(frame, full, (50 * 256 + 50) / 100, expected);
        Assert.Equal(expected, half);
        Assert.Equal(frame, none);
        Assert.NotEqual(frame, full);
    }

    [Fact]
    public void BlurringAnEvenFrameLeavesItAsItWas()
    {
        var frame = Frame(77, 100, 150);
        var blurred = new byte[frame.Length];

        new BackgroundCompositor().Blur(new ReadOnlyNv12Image(frame, W, H), blurred);

        Assert.Equal(frame, blurred);
    }

    [Fact]
    public void ModelInputIsTheFrameInPlanesOfBlueGreenRedFromMinusOneToOne()
    {
        var input = new float[BackgroundCompositor.ModelInputLength];
        BackgroundCompositor.ModelInput(new ReadOnlyNv12Image(Frame(100, 200, 128), W, H), input);

        Nv12.ToBgr(100, 200, 128, out int b, out int g, out int r);
        int plane = BackgroundCompositor.ModelPixels;
        Assert.Equal(b / 127.5f - 1, input[0]);
        Assert.Equal(g / 127.5f - 1, input[plane]);
        Assert.Equal(r / 127.5f - 1, input[2 * plane]);
    }

    [Fact]
    public void OnlyFullSizeFramesAndMattesAreTaken()
    {
        var small = new byte[64 * 64 * 3 / 2];
        Assert.Throws<ArgumentException>(() => new BackgroundCompositor().Blur(new ReadOnlyNv12Image(small, 64, 64), new byte[BackgroundCompositor.FrameBytes]));
        Assert.Throws<ArgumentException>(() => new BackgroundCompositor().UpdateMask(new float[10]));
    }
}

public class Nv12BlurTests
{
    const int Side = 64;

    static byte[] Step()
    {
        var frame = new byte[Side * Side * 3 / 2];
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
                frame[y * Side + x] = (byte)(x < Side / 2 ? 0 : 200);
        frame.AsSpan(Side * Side).Fill(128);
        return frame;
    }

    [Fact]
    public void AStepIsSoftenedSymmetricallyAndFlatAreasKeepTheirLevel()
    {
        var frame = Step();

        Nv12Blur.Blur(frame, Side, Side, new PixelRect(0, 0, Side, Side));

        var row = frame.AsSpan(20 * Side, Side).ToArray();
        Assert.Equal(0, row[0]);
        Assert.Equal(200, row[^1]);
        for (int x = 1; x < Side; x++) Assert.True(row[x] >= row[x - 1], $"column {x} falls");
        Assert.InRange(row[Side / 2 - 1], 50, 99);
        Assert.InRange(row[Side / 2 - 1] + row[Side / 2], 198, 202);
        // Every row is the same step, and flat chroma stays flat.
        Assert.Equal(row, frame.AsSpan(50 * Side, Side).ToArray());
        Assert.All(frame[(Side * Side)..], b => Assert.Equal(128, b));
    }

    [Fact]
    public void OnlyTheRectSnappedOutToEvenEdgesChanges()
    {
        var frame = Step();
        var before = (byte[])frame.Clone();

        // X 17 snaps down to 16 and the end 17 + 29 = 46 rounds up to 48.
        Nv12Blur.Blur(frame, Side, Side, new PixelRect(17, 0, 29, Side));

        for (int y = 0; y < Side; y++)
        {
            Assert.Equal(before.AsSpan(y * Side, 16).ToArray(), frame.AsSpan(y * Side, 16).ToArray());
            Assert.Equal(before.AsSpan(y * Side + 48, 16).ToArray(), frame.AsSpan(y * Side + 48, 16).ToArray());
        }
        Assert.NotEqual(before[20 * Side + 31], frame[20 * Side + 31]);
    }

    [Fact]
    public void OddSidesAndShortBuffersAreRefused()
    {
        Assert.Throws<ArgumentException>(() => Nv12Blur.Blur(new byte[100], 9, 8, new PixelRect(0, 0, 2, 2)));
        Assert.Throws<ArgumentException>(() => Nv12Blur.Blur(new byte[10], 8, 8, new PixelRect(0, 0, 2, 2)));
    }
}

public class Nv12BlendTests
{
    [Fact]
    public void EachByteIsTheRoundedWeightedMeanInVectorsAndTail()
    {
        int length = Vector<byte>.Count * 3 + 5;
        var random = new Random(4);
        var a = new byte[length];
        var b = new byte[length];
        random.NextBytes(a);
        random.NextBytes(b);
        var destination = new byte[length];

        Nv12Blend.Blend(a, b, 77, destination);

        for (int i = 0; i < length; i++)
            Assert.Equal((a[i] * (256 - 77) + b[i] * 77 + 128) >> 8, destination[i]);
    }

    [Fact]
    public void TheEndWeightsCopyOneSideExactly()
    {
        byte[] a = [1, 2, 255], b = [9, 8, 0], destination = new byte[3];

        Nv12Blend.Blend(a, b, 0, destination);
        Assert.Equal(a, destination);
        Nv12Blend.Blend(a, b, 256, destination);
        Assert.Equal(b, destination);
    }

    [Fact]
    public void WeightsOutsideTheRangeAndMismatchedSpansAreRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Nv12Blend.Blend(new byte[2], new byte[2], 257, new byte[2]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Nv12Blend.Blend(new byte[2], new byte[2], -1, new byte[2]));
        Assert.Throws<ArgumentException>(() => Nv12Blend.Blend(new byte[2], new byte[3], 5, new byte[2]));
    }
}
