using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>"Open at login" on the Mac: a login item of the app bundle, so there is no path
/// to write.</summary>
sealed class MacStartupRegistration : IStartupRegistration
{
    // The answers of Native.LoginItemStatus.
    const int Enabled = 1, RequiresApproval = 2, NotFound = 3;

    /// <summary>
    /// Waiting for approval counts as on, so the checkbox stays checked while Notice explains what
    /// is still needed.
    /// </summary>
    public bool IsEnabled { get { var s = Native.LoginItemStatus(); return s is Enabled or RequiresApproval; } }
    public bool PointsElsewhere => false;

    // A run that is not from an app bundle cannot register a login item (the service reports
    // NotFound).
    public string? Unavailable => Native.LoginItemStatus() == NotFound
        ? "Opening at login works only for the GenieTake app (this run is not from an app bundle)." : null;

    /// <summary>The login item is registered but waits on the user's approval.</summary>
    public string? Notice => Native.LoginItemStatus() == RequiresApproval
        ? "GenieTake opens at login once you allow it: turn GenieTake on in System Settings › General › Login Items." : null;

    public Result SetEnabled(bool enabled)
    {
        // Only turning on is refused here. Turning off always goes to the login item service.
        if (enabled && Unavailable is { } reason) return Result.Fail(reason);
        var why = Native.SetLoginItem(enabled);
        // SetLoginItem returns null on success. Otherwise its text becomes the failure reason.
        return why is null ? Result.Success : Result.Fail(why);
    }
}
