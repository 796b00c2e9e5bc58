using System.Numerics;
using GenieTake.Core;
using GenieTake.Core.Persona;
using GenieTake.Core.Pets;

namespace GenieTake.Tests.Core;

static class PetRig
{
    public static long Ms(double ms) => (long)(ms * TimeSpan.TicksPerMillisecond);

    static OverlayPlanes Planes() => OverlayPlanes.Create(Enumerable.Repeat((byte)255, 16).ToArray(), 8, 2, 2, 0, 0, 1)!;

    /// <summary>A clip of one frame per delay, each frame its own planes.</summary>
    public static OverlayAnimation Clip(params int[] delaysMs) =>
        new([.. delaysMs.Select(_ => Planes())], delaysMs);
}

public class PetAnimationTests
{
    static long Ms(double ms) => PetRig.Ms(ms);

    readonly OverlayAnimation _idle = PetRig.Clip(500, 500), _sit = PetRig.Clip(400), _wave = PetRig.Clip(300);
    readonly PetAnimation _pet;

    public PetAnimationTests() => _pet = new PetAnimation(
        [new PetLoop("idle", _idle, [0, 500]), new PetLoop("sit", _sit, [0], Pose: "sitting")],
        [
            new PetAction("wave", _wave),
            new PetAction("sitDown", PetRig.Clip(200), To: "sitting"),
            new PetAction("standUp", PetRig.Clip(200), From: "sitting"),
            new PetAction("jump", PetRig.Clip(100), Interrupts: true),
        ],
        new PetState());

    [Fact]
    public void AnActionWaitsForTheLoopsNextExitPlaysOnceAndRestsInItsLoop()
    {
        Assert.True(_pet.Command("wave", Ms(200)).Ok);

        Assert.Equal(new PetActivity("idle", "rest", "wave", Ms(500), Ms(800)), _pet.Activity(Ms(300)));
        Assert.Same(_idle.FrameAt(Ms(300)), _pet.FrameAt(Ms(300)));
        Assert.Same(_wave.FrameAt(Ms(100)), _pet.FrameAt(Ms(600)));
        // Back in the idle, in phase from the action's end.
        Assert.Same(_idle.FrameAt(Ms(100)), _pet.FrameAt(Ms(900)));
        Assert.Equal(new PetActivity("idle", "rest", null, 0, 0), _pet.Activity(Ms(900)));
    }

    [Fact]
    public void ABusyPetRefusesAllButAnInterruptingAction()
    {
        _pet.Command("wave", Ms(200));

        Assert.Contains("busy", _pet.Command("wave", Ms(600)).Error);
        Assert.True(_pet.Command("jump", Ms(600)).Ok);
        Assert.Equal(new PetActivity("idle", "rest", "jump", Ms(600), Ms(700)), _pet.Activity(Ms(650)));
    }

    [Fact]
    public void PosesChainThroughTheActionsThatJoinThem()
    {
        Assert.Contains("at rest; it can do: wave, sitDown, jump", _pet.Command("sit", 0).Error);

        Assert.True(_pet.Command("sitDown", 0).Ok);
        Assert.Equal(new PetActivity("sit", "sitting", null, 0, 0), _pet.Activity(Ms(300)));
        Assert.Contains("sitting", _pet.Command("wave", Ms(300)).Error);
        Assert.True(_pet.Command("sit", Ms(300)).Ok);

        // The sit loop began at 200 ms and exits once a 400 ms pass: next at 600 ms.
        Assert.True(_pet.Command("standUp", Ms(300)).Ok);
        Assert.Equal(new PetActivity("idle", "rest", "standUp", Ms(600), Ms(800)), _pet.Activity(Ms(700)));
    }

    [Fact]
    public void AnUnknownNameListsWhatThePetKnows() =>
        Assert.Contains("wave, sitDown, standUp, jump, idle, sit", _pet.Command("dance", 0).Error);

    [Fact]
    public void ARigThatCannotRestOrLeaveItsLoopsIsRefused()
    {
        Assert.Throws<ArgumentException>(() => new PetAnimation([new PetLoop("s", _sit, [0], "sitting")], [], new PetState()));
        Assert.Throws<ArgumentException>(() => new PetAnimation([new PetLoop("idle", _idle, [])], [], new PetState()));
        Assert.Throws<ArgumentException>(() => new PetAnimation([new PetLoop("idle", _idle, [0])], [new PetAction("w", _wave, To: "flying")], new PetState()));
    }
}

public class PetClimbTests
{
    static long Ms(double ms) => PetRig.Ms(ms);

    static readonly FaceBox Face = new(800, 300, 1000, 500);
    static readonly Vector2 Feet = new(50, 100);
    // The left shoulder's paws at (650, 620), so the window goes to (600, 520).
    static readonly (int X, int Y) LeftShoulder = (600, 520);

    static PetAnimation Body() => new(
        [
            new PetLoop("idle", PetRig.Clip(200), [0]), new PetLoop("walk", PetRig.Clip(200), [0]),
            new PetLoop("walkLeft", PetRig.Clip(200), [0]), new PetLoop("sleep", PetRig.Clip(200), [0], "asleep"),
        ],
        [
            new PetAction("fallAsleep", PetRig.Clip(300), To: "asleep"), new PetAction("wakeUp", PetRig.Clip(300), From: "asleep"),
            new PetAction("jump", PetRig.Clip(700)), new PetAction("ball", PetRig.Clip(500)),
            new PetAction("fall", PetRig.Clip(700), Interrupts: true), new PetAction("lick", PetRig.Clip(300)),
        ],
        new PetState());

    [Fact]
    public void APetLacksWhatItCannotClimbWith()
    {
        var body = Body();
        Assert.Null(PetClimb.Missing(body.Loops, body.Actions, hasFeet: true));
        Assert.Equal("This pet cannot live on you: it has no walkLeft, lick, feet.",
            PetClimb.Missing(["idle", "walk", "sleep"], ["fallAsleep", "wakeUp", "jump", "ball", "fall"], hasFeet: false));
    }

    [Fact]
    public void APetWalksAlongToTheShoulderAndSettlesThere()
    {
        var climb = new PetClimb();
        var body = Body();
        var pet = new PixelRect(200, LeftShoulder.Y, 100, 100);
        var xs = new List<int>();

        for (int step = 0; step < 40 && climb.Phase == ClimbPhase.Arriving; step++)
        {
            if (climb.Step(Ms(100 * step), Face, false, pet, Feet, body) is { } to)
            {
                pet = pet with { X = to.X, Y = to.Y };
                xs.Add(to.X);
            }
        }

        Assert.Equal(ClimbPhase.Shoulder, climb.Phase);
        Assert.Equal(LeftShoulder, (pet.X, pet.Y));
        Assert.Equal(xs.Order(), xs);
        // At most 1.2 face-widths a second: 24 px a 100 ms step for a 200 px face.
        Assert.All(xs.Zip(xs.Skip(1)), p => Assert.InRange(p.Second - p.First, 1, 24));
    }

    [Fact]
    public void AShakeKnocksThePetToTheFloorWhereItLicksAndHeadsBackUp()
    {
        var climb = new PetClimb();
        var body = Body();
        var pet = new PixelRect(LeftShoulder.X, LeftShoulder.Y, 100, 100);
        climb.Step(0, Face, false, pet, Feet, body);
        Assert.Equal(ClimbPhase.Shoulder, climb.Phase);

        var phases = new List<ClimbPhase>();
        for (int step = 1; step < 30; step++)
        {
            if (climb.Step(Ms(100 * step), Face, shaken: step == 1, pet, Feet, body) is { } to)
                pet = pet with { X = to.X, Y = to.Y };
            if (phases.Count == 0 || phases[^1] != climb.Phase) phases.Add(climb.Phase);
            if (climb.Phase == ClimbPhase.Floor) Assert.Equal(1080 - 100, pet.Y);
        }

        Assert.Equal([ClimbPhase.Falling, ClimbPhase.Floor, ClimbPhase.Arriving], phases.Take(3));
    }

    [Fact]
    public void ReleaseSendsThePetBackToItsRoutine()
    {
        var climb = new PetClimb();
        climb.Step(0, Face, false, new PixelRect(LeftShoulder.X, LeftShoulder.Y, 100, 100), Feet, Body());

        climb.Release();

        Assert.Equal(ClimbPhase.Arriving, climb.Phase);
    }
}

public class FaceReactionsTests
{
    static FaceMetrics Face(double smile, double open = 0.1) => new(smile, open);

    /// <summary>Samples every 50 ms from <paramref name="from"/> up to but not including <paramref name="to"/>.</summary>
    static List<(double At, IReadOnlyList<FaceCue> Cues)> Run(FaceReactions reactions, double from, double to, FaceMetrics face) =>
        [.. Enumerable.Range(0, (int)((to - from) / 50)).Select(i => from + 50 * i).Select(t => (t, reactions.Sample(t, face)))];

    [Fact]
    public void ASmileHeldPastItsSustainFiresOnceAfterTheWarmUp()
    {
        var reactions = new FaceReactions();
        Assert.All(Run(reactions, 0, FaceReactions.WarmUpMs, Face(0.3)), s => Assert.Empty(s.Cues));

        var held = Run(reactions, FaceReactions.WarmUpMs, 4000, Face(0.3 + FaceReactions.SmileThreshold + 0.02));

        var fired = Assert.Single(held, s => s.Cues.Count > 0);
        Assert.Equal(FaceReactions.WarmUpMs + FaceReactions.SmileSustainMs, fired.At);
        Assert.Equal([FaceCue.Smile], fired.Cues);
    }

    [Fact]
    public void ASecondSmileWaitsForTheReArmAndTheCooldown()
    {
        var reactions = new FaceReactions();
        Run(reactions, 0, FaceReactions.WarmUpMs, Face(0.3));
        Run(reactions, 1500, 2100, Face(0.4));          // fires at 2000 ms
        Run(reactions, 2100, 2500, Face(0.3));          // back under the re-arm line

        var again = Run(reactions, 2500, 8000, Face(0.4)).Where(s => s.Cues.Count > 0).ToList();

        Assert.Equal(2000 + FaceReactions.CooldownMs, Assert.Single(again).At);
    }

    [Fact]
    public void AGapInTrackingDropsTheHold()
    {
        var reactions = new FaceReactions();
        Run(reactions, 0, FaceReactions.WarmUpMs, Face(0.3));
        Run(reactions, 1500, 1800, Face(0.4));
        Assert.Empty(reactions.Sample(1800 + FaceReactions.GapMs + 1, Face(0.4)));

        // The hold counts again from the frame after the gap.
        Assert.Empty(reactions.Sample(1800 + FaceReactions.GapMs + 400, Face(0.4)));
        Assert.Equal([FaceCue.Smile], reactions.Sample(1800 + FaceReactions.GapMs + 1 + FaceReactions.SmileSustainMs, Face(0.4)));
    }

    [Fact]
    public void OnlyTheFullMeshIsMeasured()
    {
        Assert.Null(FaceReactions.TryMeasure(new Vector2[5]));
        Assert.Null(FaceReactions.TryMeasure(new Vector2[CropGeometry.LandmarkCount]));

        var mesh = new Vector2[CropGeometry.LandmarkCount];
        foreach (int i in new[] { 0, 6, 12, 18 }) mesh[i] = new(0, 0);
        foreach (int i in new[] { 24, 30, 36, 42 }) mesh[i] = new(200, 0);
        (mesh[48], mesh[66], mesh[90], mesh[102]) = (new(70, 150), new(130, 150), new(100, 140), new(100, 160));
        var metrics = FaceReactions.TryMeasure(mesh)!.Value;
        Assert.Equal(60.0 / 200, metrics.Smile, 6);
        Assert.Equal(20.0 / 60, metrics.Open, 5);
    }
}

public sealed class PetManifestTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("genietake-pet-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    string Write(string json)
    {
        var path = Path.Combine(_folder, "pet.json");
        File.WriteAllText(path, json);
        return path;
    }

    static string Manifest(string idleExits = "[0, 400]", string loops = "", string actionTo = "rest", string reactions = """{"smile":"wave"}""") =>
        $$"""
        {"name":"Cat","width":200,"height":150,
         "idle":{"name":"idle","file":"idle.gif","durationMs":1200},
         "idleExitsMs":{{idleExits}},
         "actions":[{"name":"wave","file":"wave.gif","durationMs":500,"to":"{{actionTo}}"}],
         {{loops}}
         "feet":{"x":100,"y":150},
         "reactions":{{reactions}}}
        """;

    [Fact]
    public void AGoodManifestLoadsWithItsFolder()
    {
        var loaded = PetManifest.Load(Write(Manifest(loops: """ "loops":[{"name":"sit","file":"sit.gif","durationMs":800,"exitsMs":[0],"pose":"sitting"}], """, actionTo: "sitting")));

        Assert.True(loaded.Ok, loaded.Error);
        var pet = loaded.Value!;
        Assert.Equal(_folder, pet.Folder);
        Assert.Equal(Path.Combine(_folder, "wave.gif"), pet.PathOf(pet.Actions[0]));
        Assert.Equal("wave", pet.ActionFor(FaceCue.Smile));
        Assert.Null(pet.ActionFor(FaceCue.OpenMouth));
        Assert.Equal("sitting", Assert.Single(pet.Loops).Pose);
    }

    [Fact]
    public void AnythingTheAppCannotUseRejectsTheFileSayingWhat()
    {
        Assert.Contains("first exit point must be 0", PetManifest.Load(Write(Manifest(idleExits: "[100]"))).Error);
        Assert.Contains("must rise from 0", PetManifest.Load(Write(Manifest(idleExits: "[0, 1200]"))).Error);
        Assert.Contains("no loop plays it", PetManifest.Load(Write(Manifest(actionTo: "flying"))).Error);
        Assert.Contains("loops must be a list", PetManifest.Load(Write(Manifest(loops: """ "loops":null, """))).Error);
        Assert.Contains("not something the app can see", PetManifest.Load(Write(Manifest(reactions: """{"Smile":"wave"}"""))).Error);
        Assert.Contains("not one of the pet's actions", PetManifest.Load(Write(Manifest(reactions: """{"smile":"Wave"}"""))).Error);
        Assert.Contains("could not be read", PetManifest.Load(Write("{ nope")).Error);
        Assert.Contains("could not be read", PetManifest.Load(Path.Combine(_folder, "missing.json")).Error);
    }

    [Fact]
    public void ClipFilesMustSitBesideTheManifest()
    {
        var escaping = Manifest().Replace("\"wave.gif\"", "\"../wave.gif\"");
        Assert.Contains("must name a file beside the manifest", PetManifest.Load(Write(escaping)).Error);
    }
}
