using Uno.UI.Hosting;

namespace GenieTake.Mac;

/// <summary>The Mac entry point: the shared app, hosted inside a Cocoa window.</summary>
internal static class Program
{
    /// <summary>AppKit requires its windows on the main thread, and the main thread is this one: the Cocoa pump runs on it and never returns until the app quits.</summary>
    [STAThread]
    public static void Main()
    {
        UnoPlatformHostBuilder.Create()
            .App(() => new App.App())
            .UseX11()
            .UseMacOS()
            .UseWin32()
            .Build()
            .Run();
    }
}
