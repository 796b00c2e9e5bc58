namespace GenieTake.Core;

/// <summary>
/// What survives between runs: the footage that was selected and the logos it was
/// showing. Only the clip's id is kept, not the clip itself.
///
/// Saved with the staged write of <see cref="JsonFile"/>: a file that is there always
/// parses, and a crash gets at most the last write.
///
/// A file that exists but does not parse is an error rather than the defaults:
/// silently reverting someone's saved selection is worse than asking them about it.
/// </summary>
public sealed record GenieTakeSettings(string? SelectedClipId, List<Overlay> Overlays)
{
    public const string FileName = "settings.json";

    /// <summary>
    /// Written into every save; a file with any other number is refused rather than migrated.
    /// </summary>
    const int Version = 1;

    /// <summary>What a first run uses: no selection, no logos.</summary>
    public static GenieTakeSettings Defaults => new(null, []);

    /// <summary>
    /// The on-disk shape; Load drops the version once it has been checked.
    /// </summary>
    internal sealed record SettingsFile(int Version, string? SelectedClipId, List<Overlay> Overlays);

    public static Result<GenieTakeSettings> Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        var read = JsonFile.Load(path, CoreJson.Default.SettingsFile);
        if (!read.Ok)
        {
            return Result<GenieTakeSettings>.Fail(read.Error);
        }

        // A null value means there was no file, so this is a first run.
        if (read.Value is not { } file)
        {
            return Result<GenieTakeSettings>.Success(Defaults);
        }

        // The list is null when the JSON omits it or writes null, whatever the declared type says.
        if (file.Version != Version || file.Overlays is null)
        {
            return Result<GenieTakeSettings>.Fail(
                $"{path} is corrupt: expected version {Version} with an overlays list. It has been left as it is.");
        }

        var overlays = new List<Overlay>();
        foreach (var overlay in file.Overlays)
        {
            // The checks run in this order, and the first one that fails rejects the whole file,
            // so a partial list is never returned.
            var why = overlay is null ? "an empty Overlay entry"
                : overlay.Validate() is { Ok: false } invalid ? invalid.Error
                : overlays.Any(o => o.Id == overlay.Id) ? $"Overlay id {overlay.Id} appears twice"
                : null;
            if (why is not null)
            {
                return Result<GenieTakeSettings>.Fail($"{path} is corrupt: {why}. It has been left as it is.");
            }

            // The image path is carried into this machine's data directory like every
            // other path the app keeps, so moving the folder does not lose it.
            overlays.Add(overlay!.ImagePath is { } path2 ? overlay with { ImagePath = AppDataFolder.Rebase(path2) } : overlay);
        }

        return Result<GenieTakeSettings>.Success(new GenieTakeSettings(file.SelectedClipId, overlays));
    }

    public Result Save(string folder)
    {
        // The list is copied, so later edits to Overlays do not reach the record being written.
        var file = new SettingsFile(Version, SelectedClipId, Overlays.ToList());
        return JsonFile.Save(Path.Combine(folder, FileName), file, CoreJson.Default.SettingsFile);
    }
}
