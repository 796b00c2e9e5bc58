namespace GenieTake.App.ViewModels;

/// <summary>
/// One folder the virtual camera can be installed in.
/// </summary>
/// <param name="Path">The folder.</param>
/// <param name="Dll">The name of the camera's DLL in that folder.</param>
/// <param name="Legacy">Whether this is a place an older version used.</param>
public sealed record CameraFolder(string Path, string Dll, bool Legacy);
