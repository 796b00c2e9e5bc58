using System.Text.RegularExpressions;

namespace GenieTake.Core.Photo;

/// <summary>
/// The files an edited photo is dragged out as. Each drag gets its own folder under a
/// root, and older folders are pruned while the most recent ones are kept, so a receiver
/// still reading a recent drag does not find its file gone.
/// </summary>
public static partial class PhotoDragFile
{
    /// <summary>
    /// The path takes precedence and loses its folder and extension. A blank saveAs falls back to
    /// the default name. Otherwise saveAs is used as given.
    /// </summary>
    public static string NameFor(string? path, string? saveAs) =>
        path is { } p ? Path.GetFileNameWithoutExtension(p) + "-edited.png"
        : string.IsNullOrWhiteSpace(saveAs) ? "GenieTake photo.png"
        : saveAs + ".png";

    // Ticks and a random suffix keep two drags' folders apart.
    public static string NewPath(string root, DateTimeOffset now, string name) =>
        Path.Combine(root, $"drag-{now.UtcTicks:D19}-{Guid.NewGuid():N}", name);

    /// <summary>
    /// Deletes every drag folder except <paramref name="inFlight"/>'s and the newest
    /// <paramref name="keep"/> - 1 others. Only our own `drag-*` folders are candidates, and
    /// a failure to delete one — handler still holding it, share panel still open — is left
    /// for the next call rather than waited on here.
    /// </summary>
    public static void Clean(string root, int keep, string inFlight)
    {
        // A keep of 1 or less keeps only the in-flight folder.
        if (!Directory.Exists(root)) return;
        // The in-flight file's own folder is never deleted, whatever its age.
        var current = Path.GetDirectoryName(inFlight);
        // Fixed-width ticks make a descending ordinal sort newest-first. Folders from the same
        // tick order by their Guid.
        foreach (var stale in new DirectoryInfo(root).EnumerateDirectories("drag-*")
            .Where(d => DragFolder().IsMatch(d.Name) && !string.Equals(
                d.FullName, current, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Name, StringComparer.Ordinal)
            .Skip(keep - 1))
            try { stale.Delete(true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // `drag-` plus nineteen digits of UTC ticks and the Guid's thirty-two hex — so an
    // unrelated folder with the same prefix is never taken for a leftover of ours.
    [GeneratedRegex("^drag-[0-9]{19}-[0-9a-f]{32}$")]
    private static partial Regex DragFolder();
}
