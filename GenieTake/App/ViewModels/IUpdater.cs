using System.Threading.Tasks;

namespace GenieTake.App.ViewModels;

/// <summary>Asks whether a newer version of GenieTake is published, and fetches its installer.</summary>
public interface IUpdater
{
    /// <summary>The newest version published, or null when everything is up to date or there is nowhere to ask.</summary>
    Task<string?> CheckAsync();

    /// <summary>
    /// Fetches the installer for the version CheckAsync reported.
    /// </summary>
    Task DownloadAsync();
}
