using System.Globalization;

namespace GenieTake.Core;

/// <summary>
/// Where a recording is written: a name that says when it was made, in the user's
/// own clock, in the given folder.
///
/// Pure path math, so what a name is supposed to contain, and what happens when two
/// recordings start in the same second, can be tested and read without recording
/// anything.
/// </summary>
public static class ScreenRecordingFile
{
    /// <summary>
    /// The path a recording started at this wall-clock time is written to: its name
    /// spells out when the recording started, to the second, and dashes rather than
    /// colons because colons are not legal in a Windows file name.
    ///
    /// A second that already holds a recording becomes "… (2).mp4", "… (3).mp4", …
    /// rather than being written over. The check is against what is on disk rather
    /// than a counter kept elsewhere, so a recording deleted by hand frees its second.
    /// </summary>
    public static string PathFor(string folder, DateTime localTime)
    {
        // Invariant culture keeps the digits and layout the same whatever the user's settings. HH
        // is 24-hour, so a morning and an evening with the same clock reading do not share a name.
        var name = "GenieTake " + localTime.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, name + ".mp4");
        // The first clash becomes (2), not (1). The loop stops at the first number with no file of
        // that name.
        for (var copy = 2; File.Exists(path); copy++)
        {
            path = Path.Combine(folder, $"{name} ({copy}).mp4");
        }

        return path;
    }
}
