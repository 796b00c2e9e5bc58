namespace GenieTake.App.ViewModels;

/// <summary>
/// What installing the camera for this PC came to.
/// </summary>
/// <param name="Outcome">Whether it was installed, declined or failed.</param>
/// <param name="Error">
/// Why it could not happen, for the person using QuariRo to act on.
/// </param>
public readonly record struct CameraInstallResult(CameraInstallOutcome Outcome, string? Error = null)
{
    /// <summary>It is installed.</summary>
    public static CameraInstallResult Installed => new(CameraInstallOutcome.Installed);

    /// <summary>Installing it was declined.</summary>
    public static CameraInstallResult Declined => new(CameraInstallOutcome.Declined);

    /// <summary>
    /// This is the only result that carries an Error. Installed and Declined leave it null.
    /// </summary>
    public static CameraInstallResult Failed(string error) => new(CameraInstallOutcome.Failed, error);
}
