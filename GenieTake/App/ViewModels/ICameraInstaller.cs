using System.Threading.Tasks;

namespace GenieTake.App.ViewModels;

/// <summary>Installs the virtual camera. UAC lives here, and UAC must be operated by a person.</summary>
public interface ICameraInstaller
{
    /// <summary>
    /// Read this together with InstalledVersion and BundledVersion to decide whether an install is
    /// needed at all.
    /// </summary>
    bool AppInstalled { get; }

    /// <summary>Version shipped inside this GenieTake.</summary>
    string? BundledVersion { get; }

    /// <summary>Version the camera on this computer declares about itself. Null when it declares nothing.</summary>
    string? InstalledVersion { get; }
    /// <summary>
    /// Needs a person at the machine to answer the UAC prompt, so never call it unattended.
    /// </summary>
    Task<CameraInstallResult> InstallAsync();
}
