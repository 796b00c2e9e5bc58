using System.Diagnostics;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

/// <summary>
/// Hands a URL to the shell, which opens it in whatever the user calls
/// their browser.
/// </summary>
internal sealed class SystemBrowser : IBrowser
{

    public SystemBrowser()
    {
    }

    public void Open(string url)
    {
        // Without shell execute a URL is not a program and cannot be started.
        var start = new ProcessStartInfo(url) { UseShellExecute = true };
        // Start can return null when the shell hands off to a running process. The handle is not
        // waited on.
        Process.Start(start)?.Dispose();
    }
}
