using GenieTake.App.ViewModels;

namespace GenieTake.Mac;

/// <summary>
/// "Make GenieTake a camera in Zoom…" on macOS: has the native library install the bundled camera plug-in.
/// </summary>
internal sealed class MacCameraInstaller : ICameraInstaller
{
    private readonly Action<string> log;
    private bool requested;

    public MacCameraInstaller(Action<string> log) => this.log = log;

    /// <summary>The plug-in ships inside the bundle next to this program; running outside any bundle (a build folder), there is nothing to install from.</summary>
    public bool AppInstalled => AppContext.BaseDirectory.Contains(".app/Contents/", StringComparison.Ordinal);

    /// <summary>The version this build contains: the plug-in's own, since the installer takes whatever it ships.</summary>
    public string BundledVersion => "1";

    /// <summary>After an install has been requested in this session, this build's own version is reported as installed.</summary>
    public string? InstalledVersion => requested ? BundledVersion : null;

    public Task<CameraInstallResult> InstallAsync()
    {
        try
        {
            // The library raises the administrator's own password prompt after this returns.
            Native.CameraInstall();
        }
        catch (Exception e)
        {
            log("Camera install: " + e.Message);
            // A message about the one reason a user can do anything about: the library is missing or old, which reinstalling the app fixes.
            return Task.FromResult(CameraInstallResult.Failed("the GenieTake library could not be loaded (" + e.Message + ")"));
        }
        // Set only when the call returned without throwing. Installed is reported before the
        // password prompt is answered.
        requested = true;
        return Task.FromResult(CameraInstallResult.Installed);
    }
}
