using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class ScreenRecordingTests
{
    [Fact]
    public void TheRecordingSizeKeepsTheProportionsUnderTheLimitAndEven()
    {
        Assert.Equal(new PixelSize(4096, 2304), ScreenRecordingSize.Fit(5120, 2880).Value);
        Assert.Equal(new PixelSize(1920, 1080), ScreenRecordingSize.Fit(1921, 1081).Value);
        Assert.Equal(new PixelSize(2, 2), ScreenRecordingSize.Fit(1, 1).Value);
        Assert.False(ScreenRecordingSize.Fit(0, 100).Ok);
    }

    [Fact]
    public void ASourceIsLetterboxedOrPillarboxedCentredOnEvenOffsets()
    {
        Assert.Equal(new PixelRect(0, 152, 1280, 720), ScreenRecordingSize.Letterbox(new(1920, 1080), new(1280, 1024)));
        // 1080 * 1080 / 1920 = 607.5, truncated to even: 606.
        Assert.Equal(new PixelRect(656, 0, 606, 1080), ScreenRecordingSize.Letterbox(new(1080, 1920), new(1920, 1080)));
        Assert.Null(ScreenRecordingSize.Letterbox(new(0, 10), new(100, 100)));
    }

    [Fact]
    public void APartIsClippedToTheContentAndMadeEven()
    {
        var content = new PixelSize(1000, 800);
        Assert.Equal(new PixelRect(0, 0, 1000, 800), ScreenRecordingSize.Crop(null, content));
        Assert.Equal(new PixelRect(0, 10, 94, 100), ScreenRecordingSize.Crop(new PixelRect(-5, 10, 100, 101), content));
        Assert.Equal(new PixelRect(990, 0, 10, 4), ScreenRecordingSize.Crop(new PixelRect(990, 0, 50, 5), content));
        Assert.Null(ScreenRecordingSize.Crop(new PixelRect(999, 0, 50, 50), content));
    }

    [Fact]
    public void TheBitrateScalesWithPixelsAndStepsUpAbove30Fps()
    {
        Assert.Equal(3_000_000u, ScreenRecordingQuality.Bitrate(RecordingQuality.Small, 1920, 1080, 30));
        Assert.Equal(36_000_000u, ScreenRecordingQuality.Bitrate(RecordingQuality.Balanced, 3840, 2160, 60));
        Assert.Equal(1u, ScreenRecordingQuality.Bitrate(RecordingQuality.Small, 1, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenRecordingQuality.Bitrate((RecordingQuality)9, 10, 10, 30));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenRecordingQuality.Bitrate(RecordingQuality.High, 10, 10, 0));
    }

    [Fact]
    public void TenMinutesIsTheOvershotVideoPlusTheSound()
    {
        long expected = (long)Math.Round((6_000_000 * ScreenRecordingQuality.Overshoot + ScreenRecordingQuality.AudioBitsPerSecond) / 8 * 600);
        Assert.Equal(expected, ScreenRecordingQuality.EstimateBytesPer10Minutes(RecordingQuality.Balanced, 1920, 1080, 30, true));
        Assert.Equal((long)Math.Round(6_000_000 * ScreenRecordingQuality.Overshoot / 8 * 600),
            ScreenRecordingQuality.EstimateBytesPer10Minutes(RecordingQuality.Balanced, 1920, 1080, 30, false));
    }

    [Fact]
    public void DiskSpaceRefusesAStartUnderAGigabyteAndStopsUnder500MB()
    {
        const long mb = 1024 * 1024;
        Assert.Null(RecordingDiskSpace.RefuseStart(1024 * mb, "/"));
        Assert.Equal("Not enough disk space to record: 1023 MB free on /, at least 1 GB needed.", RecordingDiskSpace.RefuseStart(1024 * mb - 1, "/"));
        Assert.True(RecordingDiskSpace.IsRunningLow(500 * mb - 1));
        Assert.False(RecordingDiskSpace.IsRunningLow(500 * mb));
        Assert.Equal("1.9 GB", RecordingDiskSpace.Format(2048 * mb - 1));
        Assert.Equal("0 MB", RecordingDiskSpace.Format(-5));
    }

    [Fact]
    public void ARecordingInATakenSecondGetsANumberedName()
    {
        var folder = Directory.CreateTempSubdirectory("genietake-rec-").FullName;
        try
        {
            var at = new DateTime(2031, 2, 3, 19, 4, 5);
            var first = ScreenRecordingFile.PathFor(folder, at);
            Assert.Equal(Path.Combine(folder, "GenieTake 2031-02-03 19-04-05.mp4"), first);
            File.WriteAllText(first, "");
            Assert.Equal(Path.Combine(folder, "GenieTake 2031-02-03 19-04-05 (2).mp4"), ScreenRecordingFile.PathFor(folder, at));
        }
        finally { Directory.Delete(folder, true); }
    }
}

public class VideoShrinkTests
{
    const double MB = 1048576;

    [Fact]
    public void TheShorterSideIsCappedNeverEnlargedAndKeptEven()
    {
        Assert.Equal(new PixelSize(1280, 720), VideoShrink.Size(3840, 2160, ShrinkResolution.P720));
        Assert.Equal(new PixelSize(720, 1280), VideoShrink.Size(1080, 1920, ShrinkResolution.P720));
        Assert.Equal(new PixelSize(640, 480), VideoShrink.Size(640, 480, ShrinkResolution.P1080));
        Assert.Equal(new PixelSize(1280, 720), VideoShrink.Size(1281, 721, ShrinkResolution.Original));
    }

    [Fact]
    public void APlanTakesTheQualityRateOrTheSizeTargetCappedByTheOriginal()
    {
        var quality = new ShrinkOptions(ShrinkResolution.P720, ShrinkQuality.Medium);
        Assert.Equal(new ShrinkPlan(1280, 720, VideoShrink.QualityBitrate(ShrinkQuality.Medium, 1280, 720, 60)),
            VideoShrink.Plan(quality, 1920, 1080, 60, TimeSpan.FromMinutes(1), true));
        Assert.Equal(1_666_667u, VideoShrink.QualityBitrate(ShrinkQuality.Medium, 1280, 720, 60));

        var target = new ShrinkOptions(ShrinkResolution.Original, ShrinkQuality.High, FitUnderMb: 10);
        uint fit = (uint)Math.Round(10 * MB * 8 / 60 * 0.98 / 1.15 - VideoShrink.AudioBitsPerSecond);
        Assert.Equal(fit, VideoShrink.Plan(target, 1920, 1080, 30, TimeSpan.FromMinutes(1), true).VideoBitrate);
        // An original averaging 800 kb/s is not re-encoded at more.
        Assert.Equal(800_000u, VideoShrink.Plan(target, 1920, 1080, 30, TimeSpan.FromMinutes(1), true, sourceBytes: 6_000_000).VideoBitrate);
        Assert.Equal(VideoShrink.MinimumVideoBitrate, VideoShrink.FitBitrate(1, TimeSpan.FromHours(1), true));
    }

    [Fact]
    public void AMissedTargetIsRetriedLowerOnce()
    {
        var target = new ShrinkOptions(ShrinkResolution.P720, ShrinkQuality.Small, FitUnderMb: 10);

        Assert.Equal((uint)Math.Round(1_000_000 * (10 / 12.0) * 0.85), VideoShrink.RetryBitrate(target, 1_000_000, (long)(12 * MB)));
        Assert.Null(VideoShrink.RetryBitrate(target, 1_000_000, (long)(10 * MB)));
        Assert.Null(VideoShrink.RetryBitrate(target, VideoShrink.MinimumVideoBitrate, (long)(12 * MB)));
        Assert.Null(VideoShrink.RetryBitrate(target with { FitUnderMb = null }, 1_000_000, (long)(12 * MB)));
    }

    [Fact]
    public async Task EncodingRunsTheRetryWhenTheFileCameOutTooBig()
    {
        var path = Path.GetTempFileName();
        try
        {
            var target = new ShrinkOptions(ShrinkResolution.P720, ShrinkQuality.Small, FitUnderMb: 1);
            var rates = new List<uint>();
            await VideoShrink.EncodeAsync(target, new ShrinkPlan(2, 2, 1_000_000), path, plan =>
            {
                rates.Add(plan.VideoBitrate);
                File.WriteAllBytes(path, new byte[rates.Count == 1 ? (int)(2 * MB) : 10]);
                return Task.CompletedTask;
            });

            Assert.Equal([1_000_000u, (uint)Math.Round(1_000_000 * 0.5 * 0.85)], rates);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TheOutputTakesTheFirstFreeSiblingName()
    {
        var taken = new HashSet<string> { Path.Combine("/v", "clip-small.mp4"), Path.Combine("/v", "clip-small-2.mp4") };
        Assert.Equal(Path.Combine("/v", "clip-small-3.mp4"), VideoShrink.OutputPath("/v/clip.mov", taken.Contains));
    }

    [Fact]
    public void TheOutcomeSaysWhatWasSavedAndWhereATargetWasMissed()
    {
        var target = new ShrinkOptions(ShrinkResolution.P720, ShrinkQuality.Small, FitUnderMb: 9.5);
        Assert.Equal("a.mp4 is 40.0 MB, 60.0 MB smaller (60%). It could not fit under 9.5 MB at 720p: it came out at 40.0 MB.",
            VideoShrink.Outcome("a.mp4", (long)(100 * MB), (long)(40 * MB), target));
        Assert.Equal("a.mp4 is 5.0 MB, no smaller than the original (5.0 MB).",
            VideoShrink.Outcome("a.mp4", (long)(5 * MB), (long)(5 * MB), target with { FitUnderMb = null }));
    }
}
