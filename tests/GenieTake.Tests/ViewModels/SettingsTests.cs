using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Tests.ViewModels;

/// <summary>The command line and the settings kept in app.json.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void A_test_run_takes_its_options_from_the_command_line()
    {
        var name = OutputFeedName.New();

        var parsed = AppOptions.Parse(["--test-pattern", "--data-dir", "scratch", "--minimized", "--section-name", name], "/default");

        Assert.True(parsed.Ok, parsed.Error);
        Assert.Equal(new AppOptions(true, Path.GetFullPath("scratch"), true, name), parsed.Value);
        Assert.Equal(name, parsed.Value!.InstanceName);
    }

    [Theory]
    [InlineData(new[] { "--verbose" }, "Unknown or incomplete argument: --verbose")]
    [InlineData(new[] { "--test-pattern", "--data-dir" }, "Unknown or incomplete argument: --data-dir")]
    [InlineData(new[] { "--section-name", "x" }, "--section-name is for test runs only (with --test-pattern): a real run makes its own random Output Feed name.")]
    [InlineData(new[] { "--test-pattern", "--section-name", "x" }, "--section-name must be " + OutputFeedName.Prefix + " followed by 32 lowercase hex characters.")]
    public void A_bad_command_line_is_refused_with_the_reason(string[] args, string reason)
    {
        var parsed = AppOptions.Parse(args, "/default");

        Assert.False(parsed.Ok);
        Assert.StartsWith(reason, parsed.Error);
    }

    [Fact]
    public void Without_a_data_folder_a_real_run_uses_the_default_and_a_test_run_a_throwaway_one()
    {
        var real = AppOptions.Parse([], _data.Path).Value!;
        var test = AppOptions.Parse(["--test-pattern"], _data.Path).Value!;

        Assert.Equal((_data.Path, "GenieTake", null), (real.DataFolder, real.InstanceName, real.SectionName));
        Assert.Matches(@"genietake-test-[0-9a-f]{8}$", test.DataFolder);
        Assert.StartsWith(Path.GetTempPath(), test.DataFolder);
        Assert.True(OutputFeedName.IsValid(test.SectionName));
    }

    [Fact]
    public async Task Settings_changed_in_one_run_are_there_in_the_next()
    {
        Vm.SavedOnce(_data.Path);
        var startup = new Startup();
        var first = await Vm.StartAsync(_data.Path, startup: startup);

        first.AppearanceStyleIndex = (int)AppearanceStyle.Glass;
        first.AppearanceModeIndex = (int)AppearanceMode.Dark;
        first.SnapshotFolder = _data["Snaps"];
        first.StartWithWindows = true;

        var next = await Vm.StartAsync(_data.Path, startup: startup);
        Assert.Equal(new AppearanceSettings(AppearanceStyle.Glass, AppearanceMode.Dark), next.Appearance);
        Assert.Equal(_data["Snaps"], next.SnapshotFolder);
        Assert.True(next.StartWithWindows);
    }

    [Fact]
    public async Task A_first_run_keeps_its_settings_too_and_switches_start_at_login_on()
    {
        var startup = new Startup();
        var first = await Vm.StartAsync(_data.Path, startup: startup);
        Assert.True(startup.IsEnabled);

        first.SnapshotFolder = _data["Snaps"];

        Assert.True(File.Exists(_data[AppPreferences.FileName]), "nothing was written to app.json on the first run");
        Assert.Equal(_data["Snaps"], (await Vm.StartAsync(_data.Path)).SnapshotFolder);
    }

    [Fact]
    public async Task A_damaged_app_json_is_reported_and_left_as_it_is()
    {
        File.WriteAllText(_data[AppPreferences.FileName], "{ \"appearance\": ");

        var vm = await Vm.StartAsync(_data.Path);
        vm.SnapshotFolder = _data["Snaps"];

        Assert.EndsWith("GenieTake's own preferences will not be saved this session.", vm.ErrorMessage);
        Assert.Equal("{ \"appearance\": ", File.ReadAllText(_data[AppPreferences.FileName]));
        Assert.False(AppPreferences.TryLoad(_data.Path).Ok);
        Assert.Throws<InvalidOperationException>(() => AppPreferences.Load(_data.Path));
    }
}
