using System.IO;

using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// Where the add-ons' files come from.
/// </summary>
public interface IAddOnDownloads
{
    /// <summary>The stream of the file at the given path.</summary>
    Task<Stream> OpenAsync(string path, CancellationToken cancel);
}

/// <summary>
/// The outcome of installing an add-on.
/// </summary>
public enum AddOnResult
{
    Installed,
    /// <summary>
    /// Kept apart from Failed, so that stopping an install on purpose is not shown as an error.
    /// </summary>
    Cancelled,
    Failed
}

/// <summary>
/// Installs add-ons in a folder of their own and removes them again.
/// </summary>
public interface IAddOnStore
{
    /// <summary>
    /// Each add-on gets a folder of its own, which InstallAsync fills and Remove takes away.
    /// </summary>
    string Folder(AddOn addOn);

    /// <param name="progress">Cumulative bytes received.</param>
    Task InstallAsync(AddOn addOn, IAddOnDownloads downloads, Action<long> progress, CancellationToken cancel);

    void Remove(AddOn addOn);
}
