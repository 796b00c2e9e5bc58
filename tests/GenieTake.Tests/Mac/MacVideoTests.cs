using System.Diagnostics;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;
using GenieTake.Tests.ViewModels;

namespace GenieTake.Tests.Mac;

/// <summary>The video jobs through the Mac classes over the native stand-in (its files are YUV4MPEG2).</summary>
[Collection(MacHostCollection.Name)]
public sealed class MacVideoTests(MacHost host)
{
    private const byte White = 235, Black = 16;

    /// <summary>A 320x240 clip, one second at 10 fps: white on the left half, black on the right.</summary>
    private string HalfWhite()
    {
        var path = Path.Combine(host.Folder, $"half-{Guid.NewGuid():N}.y4m");
        Y4m.Write(path, 320, 240, 10, 10, (_, x, _) => x < 160 ? White : Black);
        return path;
    }

    private static Project ProjectOf(string footage)
    {
        var project = new Project("p", "Test", Footage: [new Footage("f1", footage, FootageKind.Video, TimeSpan.FromSeconds(1), 320, 240, HasSound: false)]);
        return Timeline.PlaceAtEnd(project, "f1", footageMissing: false).Value!;
    }

    [Fact]
    public async Task Edit_export_writes_the_project_at_its_size_and_rate()
    {
        var output = Path.Combine(host.Folder, "export.mp4");
        var progress = new Reports();
        await using var engine = new MacEditEngine();

        await engine.ExportAsync(ProjectOf(HalfWhite()), output, RecordingQuality.High, 10, progress, CancellationToken.None);

        var video = Y4m.Read(output);
        Assert.Equal((320, 240, 10.0, 10), (video.Width, video.Height, video.Fps, video.Frames.Count));
        Assert.InRange(video.Luma(5, 40, 120), White - 2, White + 2);
        Assert.InRange(video.Luma(5, 280, 120), Black - 2, Black + 2);
        Assert.Equal(1.0, progress.Last);
    }

    [Fact]
    public async Task Edit_preview_shows_the_loaded_project()
    {
        await using var engine = new MacEditEngine();
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.PictureChanged += () => shown.TrySetResult();

        await engine.LoadAsync(ProjectOf(HalfWhite()));
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var picture = Array.Empty<byte>();
        Assert.True(engine.CopyPicture(ref picture, out var width, out var height));
        Assert.Equal((320, 240), (width, height));
        Assert.True(picture[(120 * 320 + 40) * 4] > 200, "the left half is light");
        Assert.True(picture[(120 * 320 + 280) * 4] < 40, "the right half is dark");
    }

    [Fact]
    public async Task Shrinking_a_video_at_480p_from_the_shrink_card_writes_a_smaller_copy_at_that_resolution()
    {
        var data = Path.Combine(host.Folder, $"data-{Guid.NewGuid():N}");
        var source = Path.Combine(host.Folder, "big.mp4");
        Y4m.Write(source, 960, 540, 10, 5, (f, x, y) => (byte)(16 + (x + y + f) % 200));
        var vm = new MainViewModel(new IdleEngine(), new Startup(), data, TimeProvider.System, a => a())
        {
            VideoShrinker = new MacVideoShrinker(),
        };
        vm.ShrinkResolutionIndex = (int)ShrinkResolution.P480;

        Assert.True(vm.ShrinkVideo(source));
        for (var waited = Stopwatch.StartNew(); vm.Shrinking && waited.Elapsed < TimeSpan.FromSeconds(60);)
            await Task.Delay(50);

        Assert.NotNull(vm.ShrunkFile);
        var video = Y4m.Read(vm.ShrunkFile);
        var expected = VideoShrink.Size(960, 540, ShrinkResolution.P480);
        Assert.Equal((expected.Width, expected.Height, 5), (video.Width, video.Height, video.Frames.Count));
        Assert.True(new FileInfo(vm.ShrunkFile).Length < new FileInfo(source).Length, vm.ShrinkStatus);
    }

    [Fact]
    public async Task Blurring_an_area_softens_it_and_leaves_the_rest()
    {
        // A one-pixel checkerboard: sharp everywhere until blurred.
        var source = Path.Combine(host.Folder, "checker.y4m");
        Y4m.Write(source, 320, 240, 10, 3, (_, x, y) => (x + y) % 2 == 0 ? White : Black);
        var output = Path.Combine(host.Folder, "checker-blurred.mp4");

        await new MacVideoBlurrer().BlurAsync(source, output, new PixelRect(64, 64, 128, 96), new Reports(), CancellationToken.None);

        var video = Y4m.Read(output);
        Assert.Equal((320, 240, 3), (video.Width, video.Height, video.Frames.Count));
        Assert.InRange(video.Luma(1, 128, 112), 90, 160);
        Assert.InRange(video.Luma(1, 129, 112), 90, 160);
        Assert.Equal(White, video.Luma(1, 10, 10));
        Assert.Equal(Black, video.Luma(1, 11, 10));
    }

    [Fact]
    public async Task Shrinking_a_missing_file_fails_and_leaves_no_file()
    {
        var output = Path.Combine(host.Folder, "nothing-small.mp4");

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new MacVideoShrinker().ShrinkAsync(
            Path.Combine(host.Folder, "nothing.mp4"), output, new ShrinkOptions(ShrinkResolution.P720, ShrinkQuality.Small),
            new Reports(), CancellationToken.None));

        Assert.Contains("has no video GenieTake can read", failure.Message);
        Assert.False(File.Exists(output));
    }

    /// <summary>Progress as it was reported, on the reporting thread.</summary>
    private sealed class Reports : IProgress<double>
    {
        public double Last { get; private set; } = -1;
        public void Report(double value) => Last = value;
    }
}
