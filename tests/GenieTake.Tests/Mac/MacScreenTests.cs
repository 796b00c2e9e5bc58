using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;
using GenieTake.Tests.ViewModels;

namespace GenieTake.Tests.Mac;

/// <summary>Screen recording through <see cref="MacScreenCapture"/> on the tests' X display.</summary>
[Collection(MacHostCollection.Name)]
public sealed class MacScreenTests(MacHost host)
{
    private readonly List<string> _errors = [];

    private MacScreenCapture Capture() =>
        new(Path.Combine(host.Folder, "captures"), _ => { }, _errors.Add, () => []);

    [Fact]
    public async Task Recording_a_part_of_the_screen_writes_a_file_of_the_chosen_size_and_sends_the_microphones_level()
    {
        var capture = Capture();
        var display = Assert.Single(capture.ListTargets(), t => t.Target.IsDisplay);
        Assert.Equal((MacHost.ScreenWidth, MacHost.ScreenHeight), (display.Target.Width, display.Target.Height));
        // An odd part: the recording is taken to the even size below it.
        var part = display with { Target = display.Target with { Part = new PixelRect(10, 20, 641, 361) } };
        var folder = Path.Combine(host.Folder, "recordings");

        var started = await capture.StartAsync(new ScreenRecordingChoice(10, ScreenQuality.Balanced, true, false, "stand-in-microphone", folder), part);
        Assert.True(started.Ok, started.Error);
        // The stand-in microphone's tone swells: 14 levels, one each 50 ms, rise.
        var levels = new System.Collections.Concurrent.ConcurrentQueue<float>();
        started.Value!.MicrophoneLevel += levels.Enqueue;
        for (var deadline = DateTime.UtcNow.AddSeconds(10); levels.Count < 14 && DateTime.UtcNow < deadline;) await Task.Delay(20);
        Assert.True(levels.Max() - levels.Min() > 0.1, string.Join(" ", levels));
        var stopped = started.Value!.Stop();
        MacScreenRecording.WaitForFinishing(TimeSpan.FromSeconds(5));

        Assert.True(stopped.Ok, stopped.Error);
        var video = Y4m.Read(stopped.Value!);
        Assert.Equal((640, 360), (video.Width, video.Height));
        Assert.InRange(video.Frames.Count, 3, 12);
        Assert.Equal(folder, Path.GetDirectoryName(stopped.Value));
    }

    [Fact]
    public async Task Without_screen_access_the_picker_is_cancelled_and_says_what_to_do()
    {
        MacHost.Set("GENIETAKE_SCREEN_ACCESS", "denied");
        try
        {
            var capture = Capture();
            var picker = new CapturePickerViewModel([], null);

            Assert.Empty(capture.ListTargets());
            capture.ShowPicker(picker);

            Assert.Null(await picker.Chosen.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal([MacScreenCapture.NoAccess], _errors);
        }
        finally
        {
            MacHost.Set("GENIETAKE_SCREEN_ACCESS", null);
        }
    }

    [Fact]
    public async Task A_refused_microphone_opens_the_bar_that_offers_to_record_without_it()
    {
        MacHost.Set("GENIETAKE_MICROPHONE_ACCESS", "denied");
        try
        {
            using var data = new TempFolder();
            var vm = new MainViewModel(new IdleEngine(), new Startup(), data.Path, TimeProvider.System, a => a())
            {
                ScreenCapture = new PickingTheScreen(Capture()),
            };
            await vm.InitializeAsync();

            await vm.StartOrStopScreenRecordingAsync();

            Assert.True(vm.IsMicrophoneDenied);
            Assert.Null(vm.ErrorMessage);
        }
        finally
        {
            MacHost.Set("GENIETAKE_MICROPHONE_ACCESS", null);
        }
    }

    /// <summary>The Mac layer, with its picker (a window of the App's) answered at once with the whole screen.</summary>
    private sealed class PickingTheScreen(IScreenCapture mac) : IScreenCapture
    {
        public void ShowPicker(CapturePickerViewModel picker)
        {
            picker.Selected = picker.Items.First(i => i.Candidate.Target.IsDisplay);
            picker.Confirm();
        }

        public string Folder => mac.Folder;
        public string? DefaultMicrophoneId => mac.DefaultMicrophoneId;
        public Result<IReadOnlyList<Microphone>> ListMicrophones() => mac.ListMicrophones();
        public IReadOnlyList<CaptureCandidate> ListTargets() => mac.ListTargets();
        public Task<CaptureCandidate?> ChoosePartAsync() => mac.ChoosePartAsync();
        public Task<Result<IScreenRecording>> StartAsync(ScreenRecordingChoice choice, CaptureCandidate picked) => mac.StartAsync(choice, picked);
        public IDisposable WatchMicrophoneLevel(string? microphoneId, Action<float> level) => mac.WatchMicrophoneLevel(microphoneId, level);
        public long EstimateBytesPer10Minutes(ScreenQuality quality, int framesPerSecond, bool withAudio) => mac.EstimateBytesPer10Minutes(quality, framesPerSecond, withAudio);
        public void Reveal(string path) => mac.Reveal(path);
        public void OpenFolder(string folder) => mac.OpenFolder(folder);
        public void OpenMicrophonePrivacySettings() => mac.OpenMicrophonePrivacySettings();
    }
}
