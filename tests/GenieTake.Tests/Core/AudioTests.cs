using GenieTake.Core.Audio;

namespace GenieTake.Tests.Core;

public class AudioMixerTests
{
    // One Stopwatch tick per frame keeps timestamps and frames the same numbers.
    const long Frequency = AudioClock.SampleRate;
    const int Block = AudioMixer.BlockFrames;

    static float[] Stereo(int frames, float value) => Enumerable.Repeat(value, frames * 2).ToArray();

    static List<(short[] Block, long Tick)> Advance(AudioMixer mixer, long until)
    {
        var blocks = new List<(short[], long)>();
        mixer.Advance(until, (block, tick) => blocks.Add((block.ToArray(), tick)));
        return blocks;
    }

    static short Level(float sum) => (short)MathF.Round(AudioMixer.SoftClip(sum) * short.MaxValue);

    [Fact]
    public void SourcesLaidAtTheirTimestampsAreSummedIntoWholeBlocks()
    {
        var mixer = new AudioMixer(2, start: 1000, Frequency);
        mixer.Write(0, Stereo(Block, 0.25f), 1000, discontinuity: false);
        mixer.Write(1, Stereo(Block, 0.5f), 1000, discontinuity: false);

        var blocks = Advance(mixer, 1000 + Block + Block / 2);

        var (samples, tick) = Assert.Single(blocks);
        Assert.Equal(1000, tick);
        Assert.All(samples, s => Assert.Equal(Level(0.75f), s));
        Assert.Equal(Block, mixer.FramesEmitted);
        Assert.Equal(new AudioSourceStats(Block, 0, 0, 0), mixer.Stats(0));
    }

    [Fact]
    public void AudioTheMixHasAlreadySentIsLate()
    {
        var mixer = new AudioMixer(1, 0, Frequency);
        Advance(mixer, 2 * Block);

        mixer.Write(0, Stereo(Block, 0.1f), Block + Block / 2, false);

        Assert.Equal(Block / 2, mixer.Stats(0).Late);
    }

    [Fact]
    public void ASmallDriftIsSlewedAFrameAtATimeAndALargeOneResyncs()
    {
        var mixer = new AudioMixer(1, 0, Frequency);
        mixer.Write(0, Stereo(Block, 0.1f), 0, false);
        // 60 frames late: on the stream, but one frame is repeated towards the timestamp.
        mixer.Write(0, Stereo(Block, 0.2f), Block + 60, false);

        var blocks = Advance(mixer, 3 * Block);
        Assert.Equal(Level(0.2f), blocks[1].Block[^1]);
        Assert.Equal(Level(0.2f), blocks[2].Block[0]);
        Assert.Equal(0, blocks[2].Block[2]);
        Assert.Equal(0, mixer.Stats(0).Resyncs);

        mixer.Write(0, Stereo(10, 0.3f), 3 * Block + 1 + 300, false);
        Assert.Equal(1, mixer.Stats(0).Resyncs);
        var resynced = Advance(mixer, 4 * Block);
        Assert.Equal(0, resynced[0].Block[2 * 300]);
        Assert.Equal(Level(0.3f), resynced[0].Block[2 * 301]);
    }

    [Fact]
    public void PacketsWithoutATimestampContinueTheirStream()
    {
        var mixer = new AudioMixer(1, 0, Frequency);
        mixer.Write(0, Stereo(100, 0.1f), null, false);
        mixer.WriteSilence(0, 100, null, false);
        mixer.Write(0, Stereo(280, 0.2f), null, false);

        var samples = Advance(mixer, Block)[0].Block;

        Assert.Equal(Level(0.1f), samples[2 * 99]);
        Assert.Equal(0, samples[2 * 100]);
        Assert.Equal(Level(0.2f), samples[2 * 200]);
    }

    [Fact]
    public void AudioPastTheRingIsDroppedAndALongStallIsSkipped()
    {
        var mixer = new AudioMixer(1, 0, Frequency, capacityFrames: Block);
        mixer.Write(0, Stereo(2 * Block, 0.1f), 0, false);
        Assert.Equal(Block, mixer.Stats(0).Dropped);

        var six = 6 * AudioClock.SampleRate;
        var blocks = Advance(mixer, six);
        Assert.Empty(blocks);
        Assert.Equal(six, mixer.SkippedFrames);
        Assert.Throws<ArgumentException>(() => new AudioMixer(1, 0, Frequency, Block + 1));
    }

    [Fact]
    public void SoftClipBendsOnlyPastTheKneeAndNeverPassesFullScale()
    {
        Assert.Equal(0.8f, AudioMixer.SoftClip(0.8f));
        Assert.Equal(0.8f + 0.2f * MathF.Tanh(1), AudioMixer.SoftClip(1f), 6);
        Assert.Equal(-AudioMixer.SoftClip(1.5f), AudioMixer.SoftClip(-1.5f));
        Assert.InRange(AudioMixer.SoftClip(50f), 0.99f, 1f);
        Assert.Equal(0, AudioMixer.SoftClip(float.NaN));
    }
}

public class AudioPlacingTests
{
    [Fact]
    public void ResamplingInterpolatesAcrossBufferJoins()
    {
        var resampler = new LinearResampler(24_000);
        var output = new float[40];

        int first = resampler.Process([0, 0, 1, 10, 2, 20, 3, 30], output);
        Assert.Equal([0, 0, 0.5f, 5, 1, 10, 1.5f, 15, 2, 20, 2.5f, 25], output[..(2 * first)]);

        int second = resampler.Process([4, 40, 5, 50], output);
        Assert.Equal([3, 30, 3.5f, 35, 4, 40, 4.5f, 45], output[..(2 * second)]);
        Assert.Throws<ArgumentOutOfRangeException>(() => new LinearResampler(0).Process([1, 1], output));
    }

    [Fact]
    public void PacketsArePlacedInRisingOrderAfterTheStart()
    {
        const long frequency = 1_000_000;
        var timeline = new AudioTimeline(origin: 5_000_000, TimeSpan.FromMilliseconds(10), frequency);

        // 1 ms of Stopwatch time past the origin is 10 000 ticks, plus the 10 ms delay.
        Assert.Equal(110_000, timeline.Place(5_001_000));
        Assert.Null(timeline.Place(5_001_000));
        Assert.Null(timeline.Place(4_980_000));
        Assert.Equal(120_000, timeline.Place(5_002_000));
        Assert.Equal(2, timeline.Dropped);
    }

    [Fact]
    public void ClockScalingRoundsToTheNearestTick()
    {
        Assert.Equal(100_000, AudioClock.FramesToTicks(480, 10_000_000));
        Assert.Equal(1, AudioClock.TicksToFrames(1, 96_000));
        Assert.Equal(-1, AudioClock.TicksToFrames(-1, 96_000));
        Assert.Equal(0, AudioClock.TicksToFrames(1, 144_000));
    }

    [Fact]
    public void TheMeterReportsEveryWindowsPeakSilenceIncluded()
    {
        var meter = new LevelMeter(windowFrames: 2);
        var peaks = new List<float>();

        meter.Add([0.1f, -0.7f, 0.2f], peaks.Add);
        meter.Add([0.3f, 0, 0, 0, 0, 0, 2f, 0], peaks.Add);

        Assert.Equal([0.7f, 0], peaks);
    }
}
