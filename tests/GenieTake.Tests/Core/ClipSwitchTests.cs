using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class BaseSourceSwitchTests
{
    static int Weight(int position, int length) => (position * 256 + (length + 1) / 2) / (length + 1);

    [Fact]
    public void StandInFadesInOverTheLengthAndStartsTheClipOnce()
    {
        var sw = new BaseSourceSwitch(length: 3);

        Assert.Equal(SwitchRequestResult.Accepted, sw.RequestStandIn(clipReady: true));
        var frames = Enumerable.Range(0, 5).Select(_ => sw.Tick()).ToList();

        Assert.Equal([true, false, false, false, false], frames.Select(f => f.StartClip));
        Assert.Equal([Weight(1, 3), Weight(2, 3), Weight(3, 3), 256, 256], frames.Select(f => f.ClipWeight));
        Assert.Equal(SwitchState.SwitchingToStandIn, frames[2].State);
        Assert.Equal(SwitchState.StandIn, frames[3].State);
        Assert.True(frames[1].NeedsLive && frames[1].NeedsClip);
        Assert.False(frames[3].NeedsLive);
    }

    [Fact]
    public void RequestsThatCannotOrNeedNotBeMetSaySo()
    {
        var sw = new BaseSourceSwitch();

        Assert.Equal(SwitchRequestResult.AlreadyThere, sw.RequestLive(liveSourceAvailable: true));
        Assert.Equal(SwitchRequestResult.NoClipReady, sw.RequestStandIn(clipReady: false));
        sw.RequestStandIn(true);
        Assert.Equal(SwitchRequestResult.AlreadyThere, sw.RequestStandIn(true));
        while (sw.Tick().State != SwitchState.StandIn) { }
        Assert.Equal(SwitchRequestResult.LiveSourceUnavailable, sw.RequestLive(liveSourceAvailable: false));
    }

    [Fact]
    public void TurningBackMidFadeReversesFromWhereItGotWithoutRestartingTheClip()
    {
        var sw = new BaseSourceSwitch(length: 7);
        sw.RequestStandIn(true);
        sw.Tick(); sw.Tick(); sw.Tick();

        Assert.Equal(SwitchRequestResult.Accepted, sw.RequestLive(true));
        var down = sw.Tick();
        Assert.Equal(SwitchState.SwitchingToLive, down.State);
        Assert.Equal(Weight(2, 7), down.ClipWeight);

        sw.RequestStandIn(true);
        var up = sw.Tick();
        Assert.Equal(Weight(3, 7), up.ClipWeight);
        Assert.False(up.StartClip);
    }

    [Fact]
    public void LosingTheLiveSourceOnTheWayThereGoesBackToTheStandIn()
    {
        var sw = new BaseSourceSwitch(length: 1);
        sw.RequestStandIn(true);
        sw.Tick(); sw.Tick();
        sw.RequestLive(true);
        sw.Tick();

        sw.LiveSourceLost();

        Assert.Equal(SwitchState.SwitchingToStandIn, sw.State);
        Assert.Equal(256, sw.Tick().ClipWeight);
    }

    [Fact]
    public void CancellingBeforeTheFirstTickStaysLiveAndStartsNothing()
    {
        var sw = new BaseSourceSwitch();
        sw.RequestStandIn(true);

        Assert.Equal(SwitchRequestResult.Accepted, sw.RequestLive(true));
        var frame = sw.Tick();

        Assert.Equal(new SwitchFrame(SwitchState.Live, 0, false), frame);
    }
}

public class ClipLoopTests
{
    [Fact]
    public void OpeningPlaysOnceThenEachPassBlendsItsTailIntoTheOpening()
    {
        // 20 frames with a requested 15-frame crossfade: capped at 9, so a pass is 11 frames.
        var loop = new ClipLoop(20, 15);
        Assert.Equal(9, loop.Crossfade);
        Assert.Equal(11, loop.Period);

        Assert.Equal(new ClipFramePlan(5, null, 0), loop.At(5));
        Assert.Equal(new ClipFramePlan(11, 0, (1 * 256 + 5) / 10), loop.At(11));
        Assert.Equal(new ClipFramePlan(19, 8, (9 * 256 + 5) / 10), loop.At(19));
        // The join: the tail's last blend hands over to the frame after the opening.
        Assert.Equal(new ClipFramePlan(9, null, 0), loop.At(20));
        Assert.Equal(loop.At(12), loop.At(12 + 11 * 1000L));
    }

    [Fact]
    public void WithoutACrossfadeItIsAPlainLoop()
    {
        Assert.Equal(new ClipFramePlan(2, null, 0), new ClipLoop(5, 0).At(7));
        var single = new ClipLoop(1);
        Assert.Equal(0, single.Crossfade);
        Assert.Equal(new ClipFramePlan(0, null, 0), single.At(42));
    }
}

public sealed class ClipLibraryTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("genietake-clips-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    ClipLibrary Library() => ClipLibrary.Load(_folder).Value!;

    string NewFile(string name)
    {
        File.WriteAllText(Path.Combine(_folder, name), "video");
        return name;
    }

    [Fact]
    public void ClipsAreAddedRenamedAndRemovedOnDisk()
    {
        var library = Library();
        Assert.Empty(library.Clips);

        var added = library.Add("  Coffee break ", NewFile("a.mp4"), 90, DateTimeOffset.UnixEpoch);
        Assert.True(added.Ok, added.Error);
        Assert.Equal("Coffee break", added.Value!.Name);
        Assert.Equal(TimeSpan.FromSeconds(3), added.Value.Duration);

        var reloaded = Library();
        Assert.Equal(added.Value, Assert.Single(reloaded.Clips));

        Assert.True(reloaded.Rename("coffee BREAK", "Lunch").Ok);
        Assert.Equal("Lunch", Library().Find(added.Value.Id)!.Name);

        Assert.True(reloaded.Remove("Lunch").Ok);
        Assert.False(File.Exists(Path.Combine(_folder, "a.mp4")));
        Assert.Empty(Library().Clips);
    }

    [Fact]
    public void AddingRefusesWhatWouldBreakTheLibrary()
    {
        var library = Library();
        library.Add("One", NewFile("a.mp4"), null, DateTimeOffset.UnixEpoch);

        Assert.Contains("already", library.Add("ONE", NewFile("b.mp4"), null, default).Error);
        Assert.Contains("not a file", library.Add("Two", "missing.mp4", null, default).Error);
        Assert.Contains("not a file", library.Add("Two", "../a.mp4", null, default).Error);
        Assert.Contains("negative", library.Add("Two", "b.mp4", -1, default).Error);
        Assert.Contains("needs a name", library.Add("   ", "b.mp4", null, default).Error);
        Assert.Single(Library().Clips);
    }

    [Fact]
    public void AnIdWinsOverAnotherClipsNameInLookup()
    {
        var library = Library();
        var first = library.Add("First", NewFile("a.mp4"), null, default).Value!;
        var second = library.Add(first.Id, NewFile("b.mp4"), null, default).Value!;

        Assert.Same(first, library.Find(first.Id));
        Assert.Same(first, library.Find(" first "));
        Assert.Same(second, library.Find(second.Id));
        Assert.Null(library.Find("  "));
    }

    [Fact]
    public void ADamagedIndexIsReportedAndKept()
    {
        var index = Path.Combine(_folder, ClipLibrary.IndexFileName);
        var twice = """{"version":1,"clips":[{"id":"x","name":"A","fileName":"a.mp4","created":"2020-01-01T00:00:00Z"},{"id":"x","name":"B","fileName":"b.mp4","created":"2020-01-01T00:00:00Z"}]}""";
        File.WriteAllText(index, twice);

        var loaded = ClipLibrary.Load(_folder);

        Assert.Contains("Clip id x appears twice", loaded.Error);
        Assert.Equal(twice, File.ReadAllText(index));
        File.WriteAllText(index, """{"version":1,"clips":[{"id":"x","name":"A","fileName":"../a.mp4","created":"2020-01-01T00:00:00Z"}]}""");
        Assert.Contains("invalid file name", ClipLibrary.Load(_folder).Error);
    }

    [Fact]
    public void AClipNeedsASecondOfFrames()
    {
        Assert.False(ClipLibrary.CheckLength(ClipLibrary.MinimumFrames - 1).Ok);
        Assert.True(ClipLibrary.CheckLength(ClipLibrary.MinimumFrames).Ok);
    }
}
