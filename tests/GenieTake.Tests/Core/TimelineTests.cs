using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class TimelineTests
{
    static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    static readonly Footage Clip = new("f1", "/media/clip.mp4", FootageKind.Video, S(10), 1920, 1080, HasSound: true);

    static Project Placed(int times = 2)
    {
        var project = new Project("p", "Demo", Footage: [Clip]);
        for (int i = 0; i < times; i++) project = Timeline.PlaceAtEnd(project, "f1", footageMissing: false).Value!;
        return project;
    }

    static Segment On(Project project, TrackKind kind, double start) =>
        project.Segments!.Single(s => s.Start == S(start) && project.Tracks!.Single(t => t.Id == s.TrackId).Kind == kind);

    static string[][] Links(Project project) => [.. project.Links!.Select(l => l.Segments.Order().ToArray()).OrderBy(l => l[0])];

    [Fact]
    public void FootageGoesOnAtTheEndWithItsSoundLinkedBeneath()
    {
        var project = Placed();

        Assert.Equal([TrackKind.Video, TrackKind.Audio], project.Tracks!.Select(t => t.Kind));
        var picture = On(project, TrackKind.Video, 10);
        var sound = On(project, TrackKind.Audio, 10);
        Assert.Equal(S(20), Timeline.Length(project));
        Assert.Equal([picture.Id, sound.Id], Timeline.WithLink(project, picture.Id));
        Assert.Null(picture.Place);
        Assert.Contains("is missing", Timeline.PlaceAtEnd(project, "f1", footageMissing: true).Error);
    }

    [Fact]
    public void ASplitAndAJoinAreOneAnothersUndo()
    {
        var placed = Placed();

        var split = Timeline.Split(placed, S(4)).Value!;
        Assert.Equal(6, split.Segments!.Count);
        Assert.Equal(3, split.Links!.Count);
        var second = On(split, TrackKind.Video, 4);
        Assert.Equal((S(4), S(6)), (second.InPoint, second.Length));

        var joined = Timeline.Join(split, [second.Id]).Value!;
        Assert.Equal(placed.Segments, joined.Segments);
        Assert.Equal(Links(placed), Links(joined));
        Assert.False(Timeline.Split(placed, S(10)).Ok);
    }

    [Fact]
    public void PiecesThatDifferAreNotJoined()
    {
        var split = Timeline.Split(Placed(1), S(4)).Value!;
        var later = On(split, TrackKind.Audio, 4);
        var louder = Timeline.SetVolume(split, [later.Id], 1.5).Value!;

        Assert.Contains("different volume", Timeline.Join(louder, [later.Id]).Error);
        Assert.False(Timeline.SetVolume(split, [later.Id], 2.5).Ok);
    }

    [Fact]
    public void DeletingOneOfAPairDeletesBoth()
    {
        var project = Placed();
        var picture = On(project, TrackKind.Video, 0);

        var deleted = Timeline.Delete(project, [picture.Id]).Value!;

        Assert.Equal(2, deleted.Segments!.Count);
        Assert.Single(deleted.Links!);
        Assert.False(Timeline.Delete(project, ["nope"]).Ok);
    }

    [Fact]
    public void MovesCarryThePairAndRefuseOverlapsAndTheWrongKindOfTrack()
    {
        var project = Placed();
        var picture = On(project, TrackKind.Video, 10);
        var sound = On(project, TrackKind.Audio, 10);
        var video = project.Tracks![0].Id;

        var moved = Timeline.Move(project, picture.Id, video, S(12)).Value!;
        Assert.Equal(S(12), moved.Segments!.Single(s => s.Id == sound.Id).Start);

        Assert.Equal(Timeline.Overlaps, Timeline.Move(project, picture.Id, video, S(5)).Error);
        Assert.Equal("Sound goes on an audio Track.", Timeline.Move(project, sound.Id, video, S(30)).Error);
        // Dragged before zero, the pair stops at zero together.
        Assert.All(Timeline.Moved(project, picture.Id, video, S(-3)), s => Assert.Equal(S(0), s.Start));
    }

    [Fact]
    public void TrimsStopAtNeighboursTheFootageAndTheShortestLength()
    {
        var project = Placed();
        var first = On(project, TrackKind.Video, 0);
        var second = On(project, TrackKind.Video, 10);

        Assert.Equal(S(10), Timeline.Trim(project, first.Id, TrimEdge.End, S(15)).Value!.Segments!.Single(s => s.Id == first.Id).Length);
        var shorter = Timeline.Trim(project, first.Id, TrimEdge.End, S(4)).Value!;
        Assert.All(shorter.Segments!.Where(s => s.Start == S(0)), s => Assert.Equal(S(4), s.Length));
        Assert.Equal(Timeline.ShortestSegment, Timeline.Trimmed(project, first.Id, TrimEdge.End, S(0)).First().Length);

        var left = Timeline.Trimmed(project, second.Id, TrimEdge.Start, S(13)).First();
        Assert.Equal((S(13), S(3), S(7)), (left.Start, left.InPoint, left.Length));
        Assert.Equal(S(10), Timeline.Trimmed(project, second.Id, TrimEdge.Start, S(8)).First().Start);
    }

    [Fact]
    public void AMutedPictureTrackSilencesItsLinkedSound()
    {
        var project = Placed(1);
        var sound = On(project, TrackKind.Audio, 0);

        Assert.Equal(1, Timeline.HeardVolume(project, sound));
        var muted = project.Mute(project.Tracks![0].Id, true).Value!;
        Assert.Equal(0, Timeline.HeardVolume(muted, sound));
    }

    [Fact]
    public void ADragSnapsToTheNearestEdgeWithinReach()
    {
        var project = Placed();
        Assert.Equal(S(10), Timeline.Snap(project, S(9.9), S(2), S(100), [], S(0.2)));
        Assert.Equal(S(8), Timeline.Snap(project, S(7.9), S(2), S(100), [], S(0.2)));
        Assert.Equal(S(9.9), Timeline.Snap(project, S(9.9), S(2), S(100), [], TimeSpan.Zero));
    }

    static Project Layered()
    {
        Footage a = new("a", "/a.mp4", FootageKind.Video, S(30), 1280, 720, false);
        Footage b = new("b", "/b.mp4", FootageKind.Video, S(30), 1280, 1024, false);
        Footage m = new("m", "/m.wav", FootageKind.Audio, S(30), 0, 0, true);
        return new Project("p", "Layers", [a, b, m],
            [new Track("v0", TrackKind.Video), new Track("v1", TrackKind.Video), new Track("a0", TrackKind.Audio)],
            [
                new Segment("c1", "a", "v0", S(0), S(0), S(2)), new Segment("c2", "b", "v0", S(3), S(1), S(17)),
                new Segment("o1", "a", "v1", S(5), S(0), S(3)), new Segment("o2", "a", "v1", S(9), S(0), S(3)),
                new Segment("s1", "m", "a0", S(0), S(0), S(4), Volume: 1.5),
            ]);
    }

    [Fact]
    public void ThePlanFillsGapsInTheCutWithBlackLaysOverlaysAndSplitsLoudSound()
    {
        var plan = EditPlan.From(Layered());

        Assert.Equal((1280, 720, 20.0), (plan.Width, plan.Height, plan.Length));
        Assert.Equal([("/a.mp4", 0.0, 2.0), (null, 2.0, 1.0), ("/b.mp4", 3.0, 17.0)], plan.Base.Select(p => ((string?)p.Path, p.Start, p.Length)));
        var layer = Assert.Single(plan.Layers);
        var place = Timeline.DefaultPlace(new PixelSize(1280, 720), Layered().Footage![0]);
        Assert.Equal(new PixelRect(948, 528, 320, 180), place);
        Assert.All(layer, p => Assert.Equal((948.0, 528.0, 320.0, 180.0), (p.X, p.Y, p.Width, p.Height)));
        Assert.Equal(2, plan.Sounds.Count);
        Assert.All(plan.Sounds, lane => Assert.Equal(0.75, Assert.Single(lane).Volume));
        Assert.Contains("\"base\":", plan.ToJson());
    }

    [Fact]
    public void PlayingFromPauseStartsOutsideTheCoveredStretch()
    {
        var project = Layered();

        Assert.Equal([S(4)], Timeline.PausedSeeks(project, S(4)).Seeks);
        var inside = Timeline.PausedSeeks(project, S(10));
        Assert.Equal([S(8), S(10)], inside.Seeks);
        Assert.False(inside.PlayInto);

        var gapUnder = Timeline.PausedSeeks(project with { Segments = [.. project.Segments!.Where(s => s.Id != "c2")] }, S(10));
        Assert.Equal(new SeekPlan([S(9.75)], true).ToString(), gapUnder.ToString());
    }

    [Fact]
    public void ABlurAreaIsReadInThePicturesOwnPixels()
    {
        var project = Layered();

        // 1280x1024 letterboxed into 1280x720 scales by 0.703125 to 900x720, 190 px in.
        Assert.Equal(new PixelRect(0, 0, 128, 103), Timeline.BlurArea(project, "c2", new PixelRect(190, 0, 90, 72)).Value);
        Assert.Equal(Timeline.BlurOutside, Timeline.BlurArea(project, "c2", new PixelRect(0, 0, 100, 100)).Error);
        Assert.Equal(Timeline.BlurNotPicture, Timeline.BlurArea(project, "s1", new PixelRect(0, 0, 10, 10)).Error);
        var stretched = Timeline.SetPlace(project, "o1", new PixelRect(0, 0, 400, 100)).Value!;
        Assert.Equal(Timeline.BlurReshaped, Timeline.BlurArea(stretched, "o1", new PixelRect(0, 0, 10, 10)).Error);
    }

    [Fact]
    public void APlaceIsKeptInsideTheFrameAndOnlyUpperPicturesHaveOne()
    {
        var project = Layered();

        var placed = Timeline.SetPlace(project, "o1", new PixelRect(1200, -5, 320, 180)).Value!;
        Assert.Equal(new PixelRect(960, 0, 320, 180), placed.Segments!.Single(s => s.Id == "o1").Place);
        Assert.False(Timeline.SetPlace(project, "c1", new PixelRect(0, 0, 10, 10)).Ok);
        Assert.Equal(Timeline.OpacityRange, Timeline.SetOpacity(project, "o1", double.NaN).Error);
    }

    [Fact]
    public void ABlurredCopyStandsInForEveryPictureOfTheOriginal()
    {
        var project = Layered();
        var blurred = new Footage("a-blur", "/a-blur.mp4", FootageKind.Video, S(29.97), 1280, 720, false);

        var replaced = Timeline.ReplaceFootage(project, "o1", blurred).Value!;

        Assert.All(replaced.Segments!.Where(s => s.Id is "c1" or "o1" or "o2"), s => Assert.Equal("a-blur", s.FootageId));
        Assert.False(Timeline.ReplaceFootage(project, "o1", blurred with { Length = S(2) }).Ok);
        Assert.False(Timeline.ReplaceFootage(project, "o1", blurred with { Width = 640 }).Ok);
    }
}

public sealed class ProjectFilesTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("genietake-projects-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ProjectsSaveAndLoadBackAndStrayFilesAreSetAside()
    {
        var footage = new Footage("f", "/media/x.mp4", FootageKind.Video, TimeSpan.FromSeconds(3), 640, 360, true);
        var project = new Project(ProjectFiles.NewId(), "Trip", [footage], [new Track("v0", TrackKind.Video)],
            [new Segment("s", "f", "v0", TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(3))], []);
        Assert.True(ProjectFiles.Save(_folder, project).Ok);
        File.Copy(Path.Combine(_folder, project.Id + ".json"), Path.Combine(_folder, "other.json"));

        var (projects, problems) = ProjectFiles.LoadAll(_folder);

        var loaded = Assert.Single(projects);
        Assert.Equal(project.Name, loaded.Name);
        Assert.Equal(footage, Assert.Single(loaded.Footage!));
        Assert.Equal(project.Segments, loaded.Segments);
        Assert.Contains($"holds Project {project.Id}, not other", Assert.Single(problems));

        Assert.True(ProjectFiles.Delete(_folder, project.Id).Ok);
        Assert.True(ProjectFiles.Delete(_folder, project.Id).Ok);
        Assert.Empty(ProjectFiles.LoadAll(Path.Combine(_folder, "none")).Projects);
    }

    [Fact]
    public void AProjectNeedsANonBlankName()
    {
        Assert.Equal("Trip", Project.CheckName("  Trip ").Value);
        Assert.False(Project.CheckName("   ").Ok);
    }
}
