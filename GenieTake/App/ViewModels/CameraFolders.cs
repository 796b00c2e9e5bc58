namespace GenieTake.App.ViewModels;

/// <summary>
/// Where QuariRo's virtual camera can sit on a PC.
/// </summary>
public static class CameraFolders
{
    /// <summary>
    /// All the folders the camera has ever lived in, the one this version would use first.
    /// </summary>
    /// <param name="programFiles">The Program Files folder, as the machine spells it.</param>
    public static CameraFolder[] For(string programFiles) =>
    [
        // QuariRo's own folder, inside the "QuariRo" folder installation already makes.
        new(Path.Combine(programFiles, "QuariRo", "Camera"), "QuariRo.Camera.dll", Legacy: false),
        // Where the camera lived before, kept so that updating from that version still works.
        new(Path.Combine(programFiles, "QuariRo Camera"), "QuariRo.Camera.dll", Legacy: true),
        // Where the camera lived before QuariRo.
        new(Path.Combine(programFiles, "Selsano Camera"), "Selsano.Camera.dll", Legacy: true),
    ];

    /// <summary>
    /// The folder whose DLL is the one the camera is registered with, or null when it is none of them.
    /// </summary>
    /// <param name="registeredDll">The DLL the camera's registration points at, from the registry.</param>
    /// <param name="folders">The folders the camera has ever lived in.</param>
    public static CameraFolder? Registered(string? registeredDll, IEnumerable<CameraFolder> folders)
    {
        // A null registeredDll equals no path, so it gives null. The comparison ignores case
        // because Windows paths do.
        return folders.FirstOrDefault(f => string.Equals(
            registeredDll, Path.Combine(f.Path, f.Dll), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first of the folders that holds an uninstall script, or null when none does.
    /// </summary>
    /// <param name="folders">The folders the camera has ever lived in.</param>
    /// <param name="hasScript">Whether a folder holds its uninstall script.</param>
    public static CameraFolder? ToUninstall(IEnumerable<CameraFolder> folders, Func<string, bool> hasScript)
    {
        // The first match in the given order wins, so with the order from For the current folder
        // is picked over the legacy ones. hasScript is not called for folders after the first
        // match.
        return folders.FirstOrDefault(f => hasScript(f.Path));
    }
}
