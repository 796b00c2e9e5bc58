namespace GenieTake.App.ViewModels;

using GenieTake.Core;

/// <summary>Options for a GenieTake run, parsed from the command line. Parsing is pure:
/// it can be tested without touching a process or a real data folder.</summary>
/// <param name="Minimized"><c>--minimized</c> was passed: start hidden.</param>
/// <param name="DataFolder"><c>--data-dir</c>: explicit, or else the default folder
/// (a throwaway temp folder for a test run). Absolute in a successful <c>Result</c>.</param>
/// <param name="TestPattern"><c>--test-pattern</c> was passed: a test run.</param>
/// <param name="SectionName"><c>--section-name</c> (only with <c>--test-pattern</c>): the
/// Output Feed name of the test run. When absent, a test run gets a fresh
/// <c>OutputFeedName.New()</c>; a real run has none.</param>
public sealed record AppOptions(
    bool Minimized,
    string DataFolder,
    bool TestPattern,
    string SectionName)
{
    /// <summary>Hand-rolled parser for the few flags the app takes.</summary>
    public static Result<AppOptions> Parse(string[] args, string defaultDataFolder)
    {
        bool minimized = false, test = false;
        string? dataDir = null, sectionName = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--minimized": minimized = true; break;
                case "--test-pattern": test = true; break;
                // A value flag given as the last argument fails its guard and falls to the default
                // case, so it is reported as incomplete. The ++i consumes the value, so it is
                // never parsed as a flag. A repeated flag keeps its last value.
                case "--data-dir" when i + 1 < args.Length: dataDir = args[++i]; break;
                case "--section-name" when i + 1 < args.Length:
                    sectionName = args[++i]; break;
                default:
                    return Result<AppOptions>.Fail($"Unknown or incomplete argument: {args[i]}");
            }
        }
        // This runs before the format check, so a real run with a malformed name gets this message
        // rather than the format one.
        if (sectionName is not null && !test)
            return Result<AppOptions>.Fail(
                "--section-name is for test runs only (with --test-pattern): " +
                "a real run makes its own random Output Feed name.");
        if (sectionName is not null && !OutputFeedName.IsValid(sectionName))
            return Result<AppOptions>.Fail(
                $"--section-name must be {OutputFeedName.Prefix} followed by 32 lowercase hex characters.");
        // A test run without an explicit folder gets its own throwaway one: a random
        // 8-char-hex folder under the temp dir, so it stays out of the real data folder
        // and apart from other test runs.
        dataDir ??= test
            ? Path.Combine(Path.GetTempPath(),
                "genietake-test-" + Guid.NewGuid().ToString("N")[..8])
            : defaultDataFolder;
        // Relative folders resolve against the current directory. SectionName is null exactly when
        // TestPattern is false, and InstanceName relies on that.
        return Result<AppOptions>.Success(new AppOptions(
            minimized, Path.GetFullPath(dataDir), test, test ? (sectionName ?? OutputFeedName.New()) : null));
    }

    /// <summary>The instance name: <c>GenieTake</c> for a real run, the section name for a
    /// test run.</summary>
    public string InstanceName => TestPattern ? SectionName! : "GenieTake";
}
