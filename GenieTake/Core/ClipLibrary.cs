using System.Text.Json.Serialization;

namespace GenieTake.Core;

/// <summary>
/// One Clip in the Library: a video the Operator has added for reuse as
/// the Stand-In Clip.
/// </summary>
public sealed record ClipInfo(
    string Id,
    string Name,
    string FileName,
    DateTimeOffset Created,
    int? FrameCount)
{
    /// <summary>The Clip's length at its authored rate, for listing.</summary>
    public TimeSpan? Duration => FrameCount is int frames ? TimeSpan.FromSeconds(frames / 30d) : null;
}

/// <summary>
/// The Clip Library on disk: a folder of Clip files and a clips.json
/// index, the Library's authority.
///
/// A Clip's FileName is a plain name of a file in the Library folder, so
/// every file path here derives from Folder.
///
/// A missing index is a valid, empty Library.  Junk clips.json content is
/// preserved on disk and reported — the Operator's remedy is to move the
/// file aside.
///
/// Thread safety: single-threaded by contract.
/// </summary>
public sealed class ClipLibrary
{
    /// <summary>Conventional folder name next to the executable.</summary>
    public const string FolderName = "Clips";

    /// <summary>Library index file name inside the folder.</summary>
    public const string IndexFileName = "clips.json";

    /// <summary>
    /// Load rejects an index written with any other version.
    /// </summary>
    const int IndexVersion = 1;

    /// <summary>A Clip needs at least this many frames (one second).</summary>
    public const int MinimumFrames = 30;

    /// <summary>
    /// The Library's length rule in isolation — a Clip needs at least one
    /// second — so the Clip editor can ask it of a recording without
    /// constructing a Library.
    /// </summary>
    public static Result CheckLength(int frameCount) => frameCount >= MinimumFrames
        ? Result.Success
        : Result.Fail($"The Clip is too short: {Math.Max(frameCount, 0)} frames, and a Clip needs at least {MinimumFrames} (1 s).");

    /// <summary>
    /// Index order is kept. Save writes this order, and rollbacks restore entries to their old
    /// slots.
    /// </summary>
    readonly List<ClipInfo> _clips;

    ClipLibrary(string folder, List<ClipInfo> clips)
    {
        Folder = folder;
        _clips = clips;
    }

    public string Folder { get; }

    public string IndexPath => Path.Combine(Folder, IndexFileName);

    public IReadOnlyList<ClipInfo> Clips => _clips;

    /// <summary>
    /// Loads the Library at a folder.  A missing index is a valid, empty
    /// Library.  Junk index content is preserved and reported.
    /// </summary>
    public static Result<ClipLibrary> Load(string folder)
    {
        var path = Path.Combine(folder, IndexFileName);
        var read = JsonFile.Load(path, CoreJson.Default.IndexFile);
        if (!read.Ok)
        {
            return Result<ClipLibrary>.Fail(read.Error);
        }
        var file = read.Value;
        // A null value is treated as no index at all, which is a valid empty Library.
        if (file is null)
        {
            return Result<ClipLibrary>.Success(new ClipLibrary(folder, []));
        }
        // The file is not rewritten here, so junk content stays on disk for the Operator.
        if (file.Version != IndexVersion || file.Clips is null)
        {
            return Result<ClipLibrary>.Fail(
                $"{path} is corrupt: expected version {IndexVersion} with a clips list. It has been left as it is.");
        }
        var clips = new List<ClipInfo>();
        foreach (var clip in file.Clips)
        {
            // The order matters. The null arm comes first so later arms can dereference, and the
            // id check precedes messages that quote the id. Duplicates are compared only with
            // entries already accepted, so the second occurrence is the one reported.
            string? problem = clip switch
            {
                null => "an empty entry",
                { Id: var id } when string.IsNullOrWhiteSpace(id) => "an entry without an id",
                { Name: var name } when string.IsNullOrWhiteSpace(name) => "Clip " + clip.Id + " has no name",
                _ when !IsPlainFileName(clip.FileName) => $"Clip {clip.Id} has an invalid file name \"{clip.FileName}\"",
                { FrameCount: < 0 } => "Clip " + clip.Id + " has a negative frame count",
                _ when clips.Any(c => c.Id == clip.Id) => "Clip id " + clip.Id + " appears twice",
                _ when clips.Any(c => SameName(c.Name, clip.Name))
                    => "Clip name \"" + clip.Name + "\" appears twice",
                _ => null,
            };
            if (problem is not null)
            {
                // The first problem fails the whole load. No partial Library is returned.
                return Result<ClipLibrary>.Fail(path + " is corrupt: " + problem + ". It has been left as it is.");
            }
            // The null arm above guarantees clip is not null here.
            clips.Add(clip!);
        }
        return Result<ClipLibrary>.Success(new ClipLibrary(folder, clips));
    }

    /// <summary>
    /// Adds a Clip whose file already sits in the Library folder.  The
    /// name must be unique (case-insensitively) and the file must be a
    /// plain name so the pinned-to-the-folder invariant always holds.
    /// </summary>
    public Result<ClipInfo> Add(string name, string fileName, int? frameCount, DateTimeOffset created)
    {
        // The trimmed name is both checked and stored.
        var trimmed = name.Trim();
        if (NameProblem(trimmed, null) is { } problem)
        {
            return Result<ClipInfo>.Fail(problem);
        }
        // The file must already exist. IsPlainFileName keeps the combined path inside Folder.
        if (!IsPlainFileName(fileName) || !File.Exists(Path.Combine(Folder, fileName)))
        {
            return Result<ClipInfo>.Fail($"\"{fileName}\" is not a file in the Clip Library folder {Folder}.");
        }
        // A null count means unknown and is allowed.
        if (frameCount is < 0)
        {
            return Result<ClipInfo>.Fail("A Clip cannot have a negative frame count.");
        }
        // 12 hex chars of a GUID: collision risk is negligible for a
        // single-user Clip library, and the full GUID is unattractive in the UI.
        string id = Guid.NewGuid().ToString("N")[..12];
        var clip = new ClipInfo(id, trimmed, fileName, created, frameCount);
        _clips.Add(clip);
        // The Clip is added in memory before saving and taken out again if the save fails, so
        // memory matches the disk.
        if (Save() is { Ok: false } failure)
        {
            _clips.Remove(clip);
            return Result<ClipInfo>.Fail(failure.Error);
        }
        return Result<ClipInfo>.Success(clip);
    }

    /// <summary>By id first, falling back to a case-insensitive name.</summary>
    public ClipInfo? Find(string nameOrId)
    {
        // A blank or whitespace key finds nothing.
        var key = nameOrId.Trim();
        if (key.Length == 0)
        {
            return null;
        }
        // An id match wins over a name match, even when another Clip's name equals this key.
        return _clips.FirstOrDefault(c => c.Id == key) ?? _clips.FirstOrDefault(c => SameName(c.Name, key));
    }

    public Result Rename(string nameOrId, string newName)
    {
        if (Find(nameOrId) is not { } clip)
        {
            return Result.Fail("No Clip \"" + nameOrId + "\".");
        }
        var trimmed = newName.Trim();
        if (NameProblem(trimmed, clip) is { } problem)
        {
            return Result.Fail(problem);
        }
        var index = _clips.IndexOf(clip);
        // Records are immutable, so the updated copy replaces the old one at the same index.
        _clips[index] = clip with { Name = trimmed };
        if (Save() is { Ok: false } failure)
        {
            _clips[index] = clip;
            return failure;
        }
        return Result.Success;
    }

    /// <summary>
    /// Removes a Clip: its file is deleted from the Library folder first,
    /// then the index entry.
    /// </summary>
    public Result Remove(string nameOrId)
    {
        if (Find(nameOrId) is not { } clip)
        {
            return Result.Fail("No Clip \"" + nameOrId + "\".");
        }
        try
        {
            // File.Delete does not throw for a missing file, so an entry whose file is already
            // gone can still be removed.
            File.Delete(PathOf(clip));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Result.Fail("Could not delete " + PathOf(clip) + ": " + e.Message);
        }
        var index = _clips.IndexOf(clip);
        _clips.RemoveAt(index);
        if (Save() is { Ok: false } failure)
        {
            // Reinserted at its old index to keep the index order.
            _clips.Insert(index, clip);
            return failure;
        }
        return Result.Success;
    }

    /// <summary>Absolute path of a Clip's file within this Library.</summary>
    public string PathOf(ClipInfo clip) => Path.Combine(Folder, clip.FileName);

    /// <summary>A fresh name for a newly recorded Clip, so a new recording
    /// never overwrites a Library member.</summary>
    public string NewFileName(string extension) => Guid.NewGuid().ToString("N") + extension;

    Result Save()
    {
        // ToList takes a copy, so the serialized record does not share the live list.
        var file = new IndexFile(IndexVersion, _clips.ToList());
        return JsonFile.Save(IndexPath, file, CoreJson.Default.IndexFile);
    }

    /// <summary>
    /// The rename/add rule: a non-empty unique name, optionally the
    /// Clip's own (a rename to the same name is not a collision).
    /// </summary>
    string? NameProblem(string name, ClipInfo? renaming) => name.Length switch
    {
        0 => "A Clip needs a name.",
        _ when _clips.Any(c => c != renaming && SameName(c.Name, name))
            => "There is already a Clip called \"" + name + "\".",
        _ => null,
    };

    /// <summary>
    /// Case-insensitive ordinal comparison, used for both uniqueness and lookup.
    /// </summary>
    static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A name that carries a separator, a root or a drive differs from its GetFileName result. Such
    /// names, "." and "..", and names with invalid characters are all rejected.
    /// </summary>
    static bool IsPlainFileName(string fileName) => !string.IsNullOrWhiteSpace(fileName)
        && fileName is not "." and not ".."
        && Path.GetFileName(fileName) == fileName
        && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Clips is nullable so that an index without a list is detected rather than read as empty.
    /// </summary>
    internal sealed record IndexFile(int Version, List<ClipInfo>? Clips);
}
