using System;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;

namespace GenieTake.Mac;

/// <summary>
/// Updates on the Mac: the website carries the current build, and the app does not update
/// itself. No behaviour, but the honest state, never a fake.
/// </summary>
sealed class MacUpdater : IUpdater
{
    public const string Note = "Updates for the Mac come from the website for now (downloads.example): download the new version there.";

    readonly Action<string> log;
    public MacUpdater(Action<string> log) => this.log = log;

    public Task<string?> CheckAsync()
    {
        log(Note);
        // After logging the note this always answers null, and DownloadAsync completes at once
        // without downloading anything.
        return Task.FromResult<string?>(null);
    }

    public Task DownloadAsync() => Task.CompletedTask;
}
