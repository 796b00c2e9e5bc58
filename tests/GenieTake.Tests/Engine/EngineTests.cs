using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;
using SkiaSharp;
using Stubs = GenieTake.Stubs;

namespace GenieTake.Tests.Engine;

/// <summary>The engine's jobs, through <c>MacEngine</c> over the engine on the synthetic test pattern.</summary>
public sealed class EngineTests
{
    [Fact]
    public async Task Starts_and_the_output_feed_gives_the_live_frames()
    {
        await using var run = await EngineRun.StartAsync();

        var frame = await run.FrameAsync(f => EngineRun.SharpBar(f) == EngineRun.BarPixels, "with the test pattern");

        Assert.Equal(110, EngineRun.Luma(frame, 960, 100));
        Assert.Equal(LiveSourceStatus.Running, run.Engine.LiveStatus);
        Assert.Equal("Synthetic test pattern", run.Engine.LiveSourceName);
        // The output frames also go to the Camera Extension, which the stand-in answers.
        var handed = Interlocked.Read(ref Pipeline.Pushed) + Interlocked.Read(ref Pipeline.Skipped);
        await run.FrameAsync(_ => Interlocked.Read(ref Pipeline.Pushed) + Interlocked.Read(ref Pipeline.Skipped) > handed,
            "handed to the Camera Extension");
    }

    [Fact]
    public async Task Without_the_test_pattern_the_live_frames_come_from_the_camera()
    {
        await using var run = await EngineRun.StartAsync(testPattern: false);

        // The stand-in camera's picture: a grey ramp across (luma 125 mid-width) under a square that moves.
        var frame = await run.FrameAsync(f => EngineRun.Luma(f, 960, 100) == 125, "from the camera");
        await run.FrameAsync(f => !f.AsSpan(500 * 1920, 1920).SequenceEqual(frame.AsSpan(500 * 1920, 1920)), "that moved");

        Assert.Equal(Native.CameraNames(), [run.Engine.LiveSourceName]);
        Assert.Equal(LiveSourceStatus.Running, run.Engine.LiveStatus);
    }

    [Fact]
    public async Task Switching_to_a_recorded_clip_shows_the_clip_and_back_shows_live()
    {
        await using var run = await EngineRun.StartAsync();
        // The Clip is recorded blurred (no background model: the whole picture blurs), so its frames
        // can be told from the sharp live ones.
        await run.Engine.SetBackgroundAsync(BackgroundMode.Blur, null);
        await run.FrameAsync(f => EngineRun.SharpBar(f) == 0, "blurred");
        Assert.True(run.Engine.StartRecording().Ok);
        // A Clip needs 30 frames: each new output frame was recorded by a tick of its own.
        var last = await run.FrameAsync(f => true, "while recording");
        for (var frames = 0; frames < ClipLibrary.MinimumFrames; frames++)
            last = await run.FrameAsync(f => !f.AsSpan().SequenceEqual(last), "new while recording");
        var recorded = run.Engine.StopRecording();
        Assert.True(recorded.Ok, recorded.Error);
        await run.Engine.SetBackgroundAsync(BackgroundMode.None, null);
        await run.FrameAsync(f => EngineRun.SharpBar(f) == EngineRun.BarPixels, "sharp again");

        Assert.True(run.Engine.SelectClip(recorded.Value!.Id).Ok);
        Assert.True(run.Engine.RequestStandIn().Ok);
        await run.StateAsync(SwitchState.StandIn);
        var clip = await run.FrameAsync(f => true, "of the Clip");
        Assert.Equal(0, EngineRun.SharpBar(clip));
        Assert.InRange(clip.AsSpan(EngineRun.BarTop * 1920, 130 * 1920).ToArray().Max(), (byte)150, (byte)234);

        Assert.True(run.Engine.RequestLive().Ok);
        await run.StateAsync(SwitchState.Live);
        await run.FrameAsync(f => EngineRun.SharpBar(f) == EngineRun.BarPixels, "live after the Clip");
    }

    [Fact]
    public async Task A_text_overlay_changes_the_output_where_it_sits()
    {
        await using var run = await EngineRun.StartAsync();

        var added = run.Engine.AddTextOverlay("GT", 100, 100, 96);

        Assert.True(added.Ok, added.Error);
        var text = added.Value!;
        var frame = await run.FrameAsync(f => Count(f, text, 235) > 100, "with the text");
        Assert.Equal(110, EngineRun.Luma(frame, 100 + text.Width + 20, 100 + text.Height / 2));
        Assert.True(run.Engine.RemoveOverlay(text.Id).Ok);
        await run.FrameAsync(f => Count(f, text, 110) == text.Width * text.Height, "without the text");
    }

    [Fact]
    public async Task A_pet_appears_and_answers_a_command()
    {
        await using var run = await EngineRun.StartAsync();

        var pet = await AddCatAsync(run);

        Assert.True(pet.Ok, pet.Error);
        Assert.Contains("wave", run.Engine.PetActions(pet.Value!.Id));
        await run.FrameAsync(f => EngineRun.Chroma(f, 220, 220).V > 200, "with the red pet");
        Assert.True(run.Engine.CommandPet(pet.Value.Id, "wave").Ok);
        await run.FrameAsync(f => EngineRun.Chroma(f, 220, 220).U > 200, "with the pet waving (blue)");
        await run.FrameAsync(f => EngineRun.Chroma(f, 220, 220).V > 200, "with the pet back at rest");
    }

    [Fact]
    public async Task Background_blur_keeps_sharp_what_the_segmenter_calls_the_person()
    {
        await using var run = await EngineRun.StartAsync();
        File.WriteAllBytes(Path.Combine(run.AiModels, "modnet.onnx"), TestMedia.EveryoneIsThePerson());

        var applied = await run.Engine.SetBackgroundAsync(BackgroundMode.Blur, null);

        Assert.True(applied.Ok, applied.Error);
        Assert.Null(run.Engine.BackgroundProblem);
        Assert.Contains("ONNX: modnet.onnx runs on", run.Log);
        // Blurring without a mask would leave no pixel of the bar at its exact white. The frames of
        // the moment before the choice are left behind first.
        await Task.Delay(200);
        await run.FrameAsync(f => EngineRun.SharpBar(f) == EngineRun.BarPixels, "with the person kept sharp");
    }

    [Fact]
    public async Task A_missing_background_model_is_reported_and_the_whole_picture_blurs()
    {
        await using var run = await EngineRun.StartAsync();

        var applied = await run.Engine.SetBackgroundAsync(BackgroundMode.Blur, null);

        Assert.True(applied.Ok, applied.Error);
        Assert.Contains("modnet.onnx", run.Engine.BackgroundProblem);
        Assert.NotNull(run.Engine.BackgroundUnavailable);
        await run.FrameAsync(f => EngineRun.SharpBar(f) == 0, "blurred whole");
    }

    [Fact]
    public async Task A_clip_that_cannot_be_decoded_is_refused()
    {
        await using var run = await EngineRun.StartAsync();
        var path = Path.Combine(run.Folder, "broken.mp4");
        File.WriteAllText(path, "not a video");

        var imported = run.Engine.ImportClip(path);

        Assert.False(imported.Ok);
        Assert.Contains("broken.mp4", imported.Error);
        Assert.Empty(run.Engine.Clips);
    }

    [Fact]
    public async Task The_stand_in_is_refused_until_a_clip_is_chosen()
    {
        await using var run = await EngineRun.StartAsync();

        var refused = run.Engine.RequestStandIn();

        Assert.Equal("Choose a Clip first.", refused.Error);
        Assert.Equal(SwitchState.Live, run.Engine.State);
    }

    [Fact]
    public async Task The_clip_on_air_cannot_be_deleted()
    {
        await using var run = await EngineRun.StartAsync();
        var path = Path.Combine(run.Folder, "dark.y4m");
        TestMedia.WriteClip(path, 30, 40);
        var clip = run.Engine.ImportClip(path);
        Assert.True(clip.Ok, clip.Error);
        Assert.True(run.Engine.SelectClip(clip.Value!.Id).Ok);
        Assert.True(run.Engine.RequestStandIn().Ok);

        var deleted = run.Engine.DeleteClip(clip.Value.Id);

        Assert.False(deleted.Ok);
        Assert.Single(run.Engine.Clips);
        Assert.NotNull(run.Engine.SelectedClipFirstFrame);
    }

    [Fact]
    public async Task A_corrupt_settings_file_stops_the_start_and_is_left_as_it_is()
    {
        var start = EngineRun.StartAsync(data => File.WriteAllText(Path.Combine(data, GenieTakeSettings.FileName), "{"));

        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => start);

        Assert.Contains("settings.json is corrupt", failed.Message);
    }

    [Fact]
    public async Task A_pet_that_follows_and_reacts_to_the_face_goes_with_the_bright_bar_and_jumps()
    {
        await using var run = await EngineRun.StartAsync();
        WriteFaceModels(run);
        var pet = await run.Engine.AddStarterPetAsync("pip", 200, 200, Path.Combine(Stubs.AddOnFiles.DefaultFolder, "pets", Stubs.Models.Version));
        Assert.True(pet.Ok, pet.Error);

        var watching = run.Engine.UpdateOverlay(pet.Value!.Id, o => o with { FollowsFace = true, ReactsToFace = true });

        Assert.True(watching.Ok, watching.Error);
        // The stand-in detector finds the bar as the face: the pet goes along with it, and the face's mouth opens as
        // the bar comes back from the frame's edge, which the pet answers with a jump (blue).
        bool followed = false, jumped = false;
        await run.FrameAsync(f => run.Engine.Overlays[0] is var o
            && (followed |= o.X > 600) & (jumped |= EngineRun.Chroma(f, o.X + 60, o.Y + 60).U > 170), "with the pet following and jumping", 40);
    }

    [Fact]
    public async Task The_face_is_sensed_while_watched_and_the_bubbles_crop_follows_it_to_the_bar()
    {
        await using var run = await EngineRun.StartAsync();
        WriteFaceModels(run);
        var follow = new BubbleFaceFollow();

        run.Engine.FaceWatched = true;

        // The Bubble's crop starts at the middle of the picture and eases to the face, as MacBubble steps it.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (follow.Step(run.Engine.Face, 1 / 30.0).Y < EngineRun.BarTop && clock.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(15);
        Assert.InRange(follow.Center.Y, EngineRun.BarTop, EngineRun.BarBottom);
    }

    private static void WriteFaceModels(EngineRun run)
    {
        foreach (var (path, bytes) in Stubs.Models.AddOns.Single(a => a.Id == "face").Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(run.FaceModels, path))!);
            File.WriteAllBytes(Path.Combine(run.FaceModels, path), bytes);
        }
    }

    /// <summary>Adds a 40×40 starter pet at (200, 200): red at rest, blue while it waves.</summary>
    private static async Task<Result<Overlay>> AddCatAsync(EngineRun run)
    {
        var starters = Directory.CreateDirectory(Path.Combine(run.Folder, "starters", "cat")).FullName;
        WritePng(Path.Combine(starters, "idle.png"), SKColors.Red);
        WritePng(Path.Combine(starters, "wave.png"), SKColors.Blue);
        File.WriteAllText(Path.Combine(starters, "pet.json"), """
            { "name": "cat", "width": 40, "height": 40,
              "idle": { "name": "idle", "file": "idle.png", "durationMs": 500 }, "idleExitsMs": [0],
              "actions": [ { "name": "wave", "file": "wave.png", "durationMs": 600 } ] }
            """);
        return await run.Engine.AddStarterPetAsync("cat", 200, 200, Path.GetDirectoryName(starters));
    }

    private static int Count(byte[] frame, Overlay at, byte luma)
    {
        var count = 0;
        for (var y = at.Y; y < at.Y + at.Height; y++) count += frame.AsSpan(y * 1920 + at.X, at.Width).Count(luma);
        return count;
    }

    private static void WritePng(string path, SKColor color)
    {
        using var bitmap = new SKBitmap(40, 40);
        bitmap.Erase(color);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
    }
}
