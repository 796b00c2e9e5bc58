using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Tests.ViewModels;

/// <summary>
/// Video edit in the main view model. The Mac's player and writer are not in the build; the test's own
/// engine reads a file as five seconds of video with sound and writes the export where it is told.
/// </summary>
public sealed class EditTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly Player _player = new();

    public EditTests() => Vm.SavedOnce(_data.Path);

    public void Dispose() => _data.Dispose();

    private async Task<MainViewModel> StartAsync()
    {
        var vm = new MainViewModel(new IdleEngine(), new Startup(), _data.Path, TimeProvider.System, a => a())
        {
            EditEngine = _player,
            EditExportFolder = _data["Exports"],
        };
        await vm.InitializeAsync();
        return vm;
    }

    private async Task<(MainViewModel Vm, EditFootageItem Clip)> ProjectWithFootageAsync()
    {
        var vm = await StartAsync();
        Assert.True(vm.NewEditProject("Trip"));
        File.WriteAllBytes(_data["beach.mov"], [1]);
        await vm.AddEditFootageAsync([_data["beach.mov"], _data["notes.txt"]], report: true);
        return (vm, Assert.Single(vm.EditFootage));
    }

    [Fact]
    public async Task Footage_placed_split_and_undone_is_kept_in_the_project_and_exported()
    {
        var (vm, clip) = await ProjectWithFootageAsync();
        Assert.True(vm.PlaceEditFootage(clip));
        Assert.Equal(TimeSpan.FromSeconds(5), vm.EditTracks.First(t => t.Kind == TrackKind.Video).Segments.Single().Length);
        vm.ScrubEditPlayhead(TimeSpan.FromSeconds(2));
        Assert.NotNull(vm.SplitEditAtPlayhead());
        Assert.Equal(2, vm.EditTracks.First(t => t.Kind == TrackKind.Video).Segments.Count);
        Assert.True(vm.UndoEdit());
        Assert.Single(vm.EditTracks.First(t => t.Kind == TrackKind.Video).Segments);

        var reopened = await StartAsync();
        Assert.Equal("Trip", reopened.OpenEditProject?.Name);
        Assert.Single(reopened.EditTracks.First(t => t.Kind == TrackKind.Video).Segments);

        Assert.True(vm.ExportEdit());
        await vm.PendingWork!;
        Assert.True(File.Exists(vm.EditExportedFile), vm.ErrorMessage);
        Assert.Equal("Trip", _player.Exported!.Name);
    }

    [Fact]
    public async Task A_file_the_engine_cannot_read_is_not_added_and_said()
    {
        var (vm, _) = await ProjectWithFootageAsync();

        Assert.Equal("Not added: notes.txt (not a video).", vm.ErrorMessage);
    }

    [Fact]
    public async Task An_empty_timeline_is_not_exported()
    {
        var (vm, _) = await ProjectWithFootageAsync();

        Assert.False(vm.ExportEdit());
        Assert.Equal("There is nothing to export: place Footage on the timeline first.", vm.ErrorMessage);
    }

    [Fact]
    public async Task Footage_whose_file_is_gone_blocks_the_export()
    {
        var (vm, clip) = await ProjectWithFootageAsync();
        vm.PlaceEditFootage(clip);
        File.Delete(_data["beach.mov"]);

        Assert.False(vm.ExportEdit());
        Assert.Equal("Export needs every Footage file. Missing: beach.mov. Locate or remove them first.", vm.ErrorMessage);
    }

    [Fact]
    public async Task Quitting_with_nothing_running_in_edit_lets_the_player_go()
    {
        var vm = await StartAsync();

        await vm.ShutDownEditAsync();

        Assert.True(_player.Disposed);
    }

    [Fact]
    public async Task A_project_needs_a_name()
    {
        var vm = await StartAsync();

        Assert.False(vm.NewEditProject("  "));
        Assert.NotNull(vm.ErrorMessage);
        Assert.Empty(vm.EditProjects);
    }

    private sealed class Player : IEditEngine
    {
        public Project? Exported { get; private set; }
        public bool Disposed { get; private set; }
        public event Action<TimeSpan, bool>? PlaybackChanged { add { } remove { } }

        public Task<FootageProbe> ProbeAsync(string path) => Task.FromResult(path.EndsWith(".mov")
            ? new FootageProbe(TimeSpan.FromSeconds(5), 1280, 720, true)
            : new FootageProbe(TimeSpan.Zero, 0, 0, false, Refusal: "not a video"));

        public Task<byte[]> ThumbnailAsync(string path, TimeSpan at, int width, int height) => Task.FromResult(Array.Empty<byte>());
        public Task LoadAsync(Project timeline) => Task.CompletedTask;
        public void Play() { }
        public void Pause() { }
        public Task SeekAsync(TimeSpan at) => Task.CompletedTask;
        public Task PlayIntoAsync(TimeSpan at) => Task.CompletedTask;

        public async Task ExportAsync(Project snapshot, string path, RecordingQuality quality, int framesPerSecond,
            IProgress<double>? progress, CancellationToken cancel, ShrinkPlan? shrink = null)
        {
            Exported = snapshot;
            await File.WriteAllBytesAsync(path, [1], cancel);
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }
}
