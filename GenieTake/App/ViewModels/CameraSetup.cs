namespace GenieTake.App.ViewModels;

/// <summary>
/// Keeps QuariRo's virtual camera installed and up to date: at start once access is good, and on
/// demand after that.
/// </summary>
/// <param name="installer">What installs and looks for it here.</param>
public sealed class CameraSetup(ICameraInstaller installer) : Observable
{
    /// <summary>
    /// Installs or updates the camera for this launch, asking once.
    /// </summary>
    /// <remarks>
    /// Only tried when the service is reachable with a valid sign-in and the installed camera is
    /// not the one bundled with this version.
    /// </remarks>
    /// <param name="hasAccess">Whether the service is reachable and the sign-in answers.</param>
    /// <returns>
    /// Whether a camera is installed, or true when this is not an installed copy of the app.
    /// </returns>
    public async Task<bool> EnsureAtStartAsync(bool hasAccess)
    {
        if (!installer.AppInstalled)
        {
            // Not an installed copy of the app, so there is no camera to keep up to date.
            return true;
        }

        // This asks at most once per launch. A missing camera also counts as out of date, because
        // a null InstalledVersion differs from BundledVersion.
        if (hasAccess && !_asked && installer.InstalledVersion != installer.BundledVersion)
        {
            // Set before awaiting, so a second call made while the install runs does not ask
            // again.
            _asked = true;
            await InstallAsync();
        }

        // Read after any install, since installing may have changed it. After a declined update an
        // older camera is still there, so this is still true.
        return installer.InstalledVersion is not null;
    }

    /// <summary>
    /// Tries installing the camera again.
    /// </summary>
    /// <returns>Whether it is now installed.</returns>
    public async Task<bool> RetryAsync() => await InstallAsync();

    private bool _asked;
    private string? _notice;

    /// <summary>
    /// What to tell the user when the camera is not installed or is out of date, or null when
    /// there is nothing wrong worth saying.
    /// </summary>
    public string? Notice
    {
        get => _notice;
        private set
        {
            // CanRetry is derived from _notice, so it is announced only when the notice really
            // changed.
            if (Set(ref _notice, value))
                Notify(nameof(CanRetry));
        }
    }

    /// <summary>Whether there is something wrong for trying again to be worth offering.</summary>
    public bool CanRetry => _notice is not null;

    private async Task<bool> InstallAsync()
    {
        CameraInstallResult result;
        try
        {
            result = await installer.InstallAsync();
        }
        catch (Exception e)
        {
            // Any exception becomes a Failed result with its message. It sets a notice and makes
            // the call return false instead of escaping.
            result = CameraInstallResult.Failed(e.Message);
        }

        // Read after the attempt. Null means there is no camera at all; otherwise an older one is
        // still serving meeting apps.
        var mightBeUsedByMeetingApps = installer.InstalledVersion is null;
        Notice = result.Outcome switch
        {
            CameraInstallOutcome.Installed => null,
            CameraInstallOutcome.Declined => mightBeUsedByMeetingApps
                ? "Meeting apps can't see QuariRo: its camera is not installed. Installing it needs administrator rights once."
                : "QuariRo's camera was not updated, so meeting apps still get the older one. Updating it needs administrator rights once.",
            _ => "The QuariRo camera could not be installed: " + result.Error +
                (mightBeUsedByMeetingApps ? " Meeting apps can't see QuariRo until it is." : ""),
        };

        return result.Outcome == CameraInstallOutcome.Installed;
    }
}
