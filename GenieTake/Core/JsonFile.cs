using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace GenieTake.Core;

/// <summary>
/// The file reading and staged writing every store repeats, in one place.
///
/// Loading is lenient about absence: a missing file or folder is a first run and
/// gives null. What it never guesses at is a file that exists but is in a state
/// neither of this program's writes produces - a file that will not deserialize is
/// reported, because silently reverting someone's saved selection is worse than
/// stopping to ask.
/// </summary>
public static class JsonFile
{
    /// <summary>
    /// The file at <paramref name="path"/>, or null if there is none. A file that exists
    /// but does not parse, or cannot be read at all, is an error with the path in it.
    ///
    /// A file that exists but is empty is an error like the rest: something left it in a
    /// state neither write path produces, and "there was no settings file" is not an
    /// answer it gets to have back.
    /// </summary>
    public static Result<T?> Load<T>(string path, JsonTypeInfo<T> type)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // For a reference type the default is null, and callers read null as a first run.
            return Result<T?>.Success(default(T));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Exceptions of any other type propagate to the caller.
            return Result<T?>.Fail($"Could not read {path}: {e.Message}");
        }

        // A parse failure names the file: "couldn't read your settings" is useless
        // advice, and this store is hand-editable exactly so a JSON slip is fixable.
        try
        {
            // The literal "null" deserializes to null and is refused here; empty text throws
            // JsonException and is reported below.
            return JsonSerializer.Deserialize(text, type) is { } value
                ? Result<T?>.Success(value)
                : Result<T?>.Fail($"{path} is corrupt: it holds no data. It has been left as it is.");
        }
        catch (JsonException e)
        {
            return Result<T?>.Fail($"{path} is corrupt: {e.Message} It has been left as it is.");
        }
    }

    /// <summary>
    /// Write-then-rename, so a crash mid-write leaves the previous file whole and a file
    /// that is there always parses. A failed write is an ordinary result, not an exception.
    /// </summary>
    public static Result Save<T>(string path, T value, JsonTypeInfo<T> type)
    {
        // The staging file sits beside the target, so the move stays within one folder; a .tmp
        // left by a crash is overwritten by the next save.
        var staging = path + ".tmp";
        try
        {
            // GetFullPath gives a bare file name a directory, and the folder is created so a first
            // save can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(staging, JsonSerializer.Serialize(value, type));
            // Without overwrite an existing file would make the move throw, and no save after the
            // first would succeed.
            File.Move(staging, path, overwrite: true);
            return Result.Success;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Whatever failed, the previous file is untouched; only the staging file may be left
            // behind.
            return Result.Fail($"Could not save {path}: {e.Message}");
        }
    }
}
