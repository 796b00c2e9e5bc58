using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GenieTake.App.ViewModels;

namespace GenieTake.Tests.App;

/// <summary>
/// The program from its own entry: the built GenieTake.dll as a process, in its test run, under an
/// Xvfb of its own (it takes a free display number and tells which).
/// </summary>
/// <remarks>The program runs from its own output folder (the build names it): its Uno assemblies are the
/// runtime ones there. It draws in software, as the README's start command has it.</remarks>
public sealed class StartTests
{
    [Fact]
    public async Task The_program_starts_its_engine_on_the_test_pattern() =>
        await RunUntilAsync(["--test-pattern"], "Engine started: live source Synthetic test pattern");

    [Fact]
    public async Task A_plain_start_keeps_the_gate_closed()
    {
        // Add-ons already chosen, so no chooser waits.
        var log = await RunUntilAsync([], "Access at start: .*\n", new AppPreferences(null, false, AddOnsChosen: true));

        Assert.Contains("Access at start: Denied", log);
    }

    [Fact]
    public async Task A_start_by_the_login_item_opens_in_the_menu_bar()
    {
        // The login item's entry starts the program with this mark (stubs/libGenieTakeMac/host.c).
        var log = await RunUntilAsync(["--test-pattern"], "pened at login.*\n", login: true);

        Assert.Contains("Opened at login: starting in the menu bar.", log);
    }

    /// <summary>Runs the program over a data folder with <paramref name="saved"/> until its log matches <paramref name="until"/>; the log then.</summary>
    private static async Task<string> RunUntilAsync(string[] arguments, string until, AppPreferences? saved = null, bool login = false)
    {
        var data = Directory.CreateTempSubdirectory("genietake-start-").FullName;
        Assert.True(saved?.Save(data).Ok ?? true);
        var log = Path.Combine(data, "logs", "app.log");
        var output = new StringBuilder();
        using var xvfb = Start("Xvfb", ["-displayfd", "1", "-screen", "0", "1280x800x24", "-nolisten", "tcp"]);
        Process? app = null;
        try
        {
            var display = await xvfb.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
            app = Start("dotnet", [Program, .. arguments, "--data-dir", data], new()
            {
                ["DISPLAY"] = ":" + display, ["UNO_IM_MODULE"] = "none", ["LIBGL_DRIVERS_PATH"] = "/nonexistent",
                ["GENIETAKE_KEYCHAIN_DIR"] = Path.Combine(data, "keychain"), ["GENIETAKE_OPENED_AT_LOGIN"] = login ? "1" : "",
            });
            app.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            app.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            app.BeginOutputReadLine();
            app.BeginErrorReadLine();

            var clock = Stopwatch.StartNew();
            while (!(File.Exists(log) && Regex.IsMatch(File.ReadAllText(log), until)))
            {
                lock (output)
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(90) && !app.HasExited,
                        $"No \"{until}\" in {log}. The program wrote:\n{output}");
                await Task.Delay(250);
            }
            return File.ReadAllText(log);
        }
        finally
        {
            if (app is { HasExited: false }) app.Kill(entireProcessTree: true);
            app?.WaitForExit();
            app?.Dispose();
            xvfb.Kill();
            xvfb.WaitForExit();
            Directory.Delete(data, recursive: true);
        }
    }

    private static string Program { get; } = typeof(StartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "GenieTakeProgram").Value!;

    private static Process Start(string file, string[] arguments, Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        return Process.Start(start)!;
    }
}
