using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GenieTake.Tests.Mac;

/// <summary>
/// The host the Mac layer runs over in these tests: the native stand-in (built beside the tests)
/// on an X display of their own. Starts <c>Xvfb :N -screen 0 1280x800x24</c> on a free display
/// number, points the process (and the stand-in, which reads the C environment) at it and at a
/// keychain folder of its own, and stops it at the end.
/// </summary>
public sealed class MacHost : IDisposable
{
    public const int ScreenWidth = 1280, ScreenHeight = 800;

    private readonly Process _xvfb;

    public MacHost()
    {
        Folder = Directory.CreateTempSubdirectory("genietake-mac-").FullName;
        Display = FreeDisplay();
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb")
        {
            ArgumentList = { $":{Display}", "-screen", "0", $"{ScreenWidth}x{ScreenHeight}x24", "-nolisten", "tcp" },
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        }) ?? throw new InvalidOperationException("Xvfb did not start (apt-get install xvfb).");
        _xvfb.BeginErrorReadLine();
        _xvfb.BeginOutputReadLine();
        var socket = $"/tmp/.X11-unix/X{Display}";
        var clock = Stopwatch.StartNew();
        while (!File.Exists(socket))
        {
            if (_xvfb.HasExited || clock.Elapsed > TimeSpan.FromSeconds(10))
                throw new InvalidOperationException($"Xvfb :{Display} did not come up.");
            Thread.Sleep(50);
        }
        Set("DISPLAY", $":{Display}");
        Set("GENIETAKE_KEYCHAIN_DIR", Path.Combine(Folder, "keychain"));
    }

    public int Display { get; }

    /// <summary>A scratch folder for the tests' files.</summary>
    public string Folder { get; }

    /// <summary>Sets a variable for this process and for the native code, which reads the C environment.</summary>
    public static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (value is null) unsetenv(name);
        else setenv(name, value, 1);
    }

    public void Dispose()
    {
        // Asked to stop (not killed), so it removes its lock file and socket.
        if (!_xvfb.HasExited && kill(_xvfb.Id, SigTerm) == 0 && !_xvfb.WaitForExit(5000)) _xvfb.Kill();
        _xvfb.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private static int FreeDisplay()
    {
        for (var n = 70; n < 200; n++)
            if (!File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"))
                return n;
        throw new InvalidOperationException("No free X display number.");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc", SetLastError = true)]
    private static extern int unsetenv(string name);

    private const int SigTerm = 15;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}

/// <summary>The Mac layer's tests share one X display and run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class MacHostCollection : ICollectionFixture<MacHost>
{
    public const string Name = "Mac host";
}
