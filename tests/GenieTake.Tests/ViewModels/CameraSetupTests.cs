using GenieTake.App.ViewModels;

namespace GenieTake.Tests.ViewModels;

/// <summary>The camera setup bar and its retry. The Mac installer is not in the build; the test's own answers for it.</summary>
public sealed class CameraSetupTests
{
    private sealed class Installer(params CameraInstallResult[] answers) : ICameraInstaller
    {
        private int _asked;
        public bool AppInstalled { get; init; } = true;
        public string? BundledVersion => "2";
        public string? InstalledVersion { get; set; }
        public int Asked => _asked;

        public Task<CameraInstallResult> InstallAsync()
        {
            var answer = answers[Math.Min(_asked++, answers.Length - 1)];
            if (answer.Outcome == CameraInstallOutcome.Installed) InstalledVersion = BundledVersion;
            return Task.FromResult(answer);
        }
    }

    [Fact]
    public async Task A_declined_install_shows_the_bar_and_retry_installs()
    {
        var installer = new Installer(CameraInstallResult.Declined, CameraInstallResult.Installed);
        var setup = new CameraSetup(installer);

        Assert.False(await setup.EnsureAtStartAsync(hasAccess: true));
        Assert.True(setup.CanRetry);
        Assert.StartsWith("Meeting apps can't see QuariRo: its camera is not installed.", setup.Notice);

        Assert.True(await setup.RetryAsync());
        Assert.False(setup.CanRetry);
        Assert.Null(setup.Notice);
    }

    [Fact]
    public async Task The_install_is_asked_once_a_launch_and_only_with_access()
    {
        var installer = new Installer(CameraInstallResult.Declined) { InstalledVersion = "1" };
        var setup = new CameraSetup(installer);

        Assert.True(await setup.EnsureAtStartAsync(hasAccess: false));
        Assert.Equal(0, installer.Asked);
        Assert.True(await setup.EnsureAtStartAsync(hasAccess: true));
        Assert.True(await setup.EnsureAtStartAsync(hasAccess: true));

        Assert.Equal(1, installer.Asked);
        Assert.StartsWith("QuariRo's camera was not updated, so meeting apps still get the older one.", setup.Notice);
    }

    [Fact]
    public async Task A_failed_install_says_why()
    {
        var setup = new CameraSetup(new Installer(CameraInstallResult.Failed("no space")));

        Assert.False(await setup.RetryAsync());

        Assert.Equal("The QuariRo camera could not be installed: no space Meeting apps can't see QuariRo until it is.", setup.Notice);
    }

    [Fact]
    public async Task A_copy_that_is_not_installed_has_no_camera_to_keep()
    {
        var installer = new Installer(CameraInstallResult.Installed) { AppInstalled = false };

        Assert.True(await new CameraSetup(installer).EnsureAtStartAsync(hasAccess: true));
        Assert.Equal(0, installer.Asked);
    }
}
