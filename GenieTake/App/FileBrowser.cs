using GenieTake.App.ViewModels;

namespace GenieTake.App;

/// <summary>
/// Writes the URL to a file instead of opening it, so an automated run
/// can read it back.
/// </summary>
internal sealed class FileBrowser(string path) : IBrowser
{
    /// <summary>
    /// This overwrites the file, so only the latest URL is kept.
    /// </summary>
    public void Open(string url) =>
        System.IO.File.WriteAllText(path, url);
}
