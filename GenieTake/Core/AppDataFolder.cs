using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace GenieTake.Core;

/// <summary>
/// Which folder the app keeps its account, settings and downloads in.
///
/// The app was called Lumicast, and its folder was <c>%LOCALAPPDATA%\Lumicast</c>. On
/// the first run under the new name the old folder is moved to the new one. Everything
/// that used to read the old folder reads this one.
/// </summary>
public static class AppDataFolder
{
    /// <summary>The folder for newly created app data. Changes after an on-disk migration.</summary>
    public static string Current { get; private set; } = Default;

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The app's own folder.</summary>
    public static string Default => Path.Combine(LocalAppData, "GenieTake");

    /// <summary>The folder the app used to have — where the account already is, first run on a new name.</summary>
    public static string Legacy => Path.Combine(LocalAppData, "Lumicast");

    /// <summary>Name the original app chose for its single-instance mutex.</summary>
    private const string LegacyAppMutexName = "Lumicast.App.Lumicast";

    /// <summary>
    /// Registers that this process uses <see cref="Default"/> — every app of this name calls
    /// it before it reads a path, so a read has no route to the folder it hands back.
    /// </summary>
    /// <returns>A message for the log when the old name was worth one, otherwise nothing.</returns>
    public static string? MoveLegacyOnce()
    {
        // Current can come back as Legacy, in which case this run keeps working in the old folder.
        var (current, note) = MigrateOnDisk(Legacy, Default, LegacyAppRunning);
        Current = current;
        return note;
    }

    /// <summary>One step, with the disk made a parameter: a test names two folders and what is running.</summary>
    public static (string Current, string? Note) MigrateOnDisk(string legacy, string current, Func<bool> legacyAppRunning) =>
        Migrate(legacy, current,
            exists: path => path == current ? HoldsFiles(path) : Directory.Exists(path),
            legacyAppRunning,
            move: (from, to) =>
            {
                // Directory.Move throws when the target exists, so an empty skeleton is removed
                // first; `exists` only let the move through because the current folder held no
                // files.
                if (Directory.Exists(to))
                {
                    // Shells and tools may create current directories before the app exists.
                    DeleteEmptyFolders(to);
                }
                // If a file appears between the check and here, DeleteEmptyFolders or the move
                // throws IOException, and Migrate falls back to the legacy folder for this run.
                Directory.Move(from, to);
            });

    /// <summary>
    /// Whether the current folder holds any file. A folder of nothing but empty folders
    /// is a leftover skeleton: deleting it and moving the legacy folder over it loses
    /// nothing, which <c>Directory.Exists</c> alone cannot tell.
    /// </summary>
    private static bool HoldsFiles(string path)
    {
        try
        {
            // Any() stops at the first file found, so a full folder is not walked to the end.
            return Directory.Exists(path) && Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();
        }
        // A lock or a denied read is not proof the folder is empty — say it holds files,
        // and Migrate keeps the user's folder over the one it is carrying.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reporting true sends Migrate down its "already exists" branch, which keeps the
            // current folder and leaves the legacy one untouched.
            return true;
        }
    }

    public static void DeleteEmptyFolders(string path)
    {
        // Depth-first: a parent removed before its child would strand the child inside it.
        foreach (var folder in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
            .OrderByDescending(f => f.Length))
        {
            // A child's path always extends its parent's, so sorting longest first deletes every
            // child before its parent. The delete is not recursive: a folder holding a file throws
            // IOException rather than losing the file.
            Directory.Delete(folder, recursive: false);
        }
        // The root goes last and is also deleted non-recursively, so it must be empty by now.
        Directory.Delete(path, recursive: false);
    }

    /// <summary>
    /// Decides one step toward <see cref="Default"/>, with the disk and the session made
    /// parameters: the folder <see cref="MoveLegacyOnce"/> reads back is computed in one
    /// call and applied in the other, and the tests pin every combination the real disk
    /// produces in the time it takes to construct it.
    /// </summary>
    /// <returns>The folder the app uses; a note for the log when there was a choice to explain.</returns>
    public static (string Current, string? Note) Migrate(
        string legacy,
        string current,
        Func<string, bool> exists,
        Func<bool> legacyAppRunning,
        Action<string, string> move)
    {
        // No legacy folder means nothing to move, and there is no note to log.
        if (!exists(legacy))
        {
            return (current, null);
        }
        // This check comes before the running check, so an existing current folder wins even while
        // the old app runs; that app keeps its own folder.
        if (exists(current))
        {
            // The current folder already holds data, and routing the app around it
            // would orphan that data while the legacy copy kept signing in.
            return (current, $"Data folder: {current} already exists, so {legacy} was left as it is.");
        }
        // Asked only once a move would otherwise happen, so the mutex is never probed when there
        // is nothing to move.
        if (legacyAppRunning())
        {
            // One folder between two apps is a door the second could open on the
            // first while it writes — from a process started before the move, which
            // no mutex this code could take here would stop.
            return (legacy, $"Data folder: Lumicast is running, so {legacy} was not moved; using it for this run.");
        }
        try
        {
            // Any failure in move leaves the legacy folder in use for this run, and the next start
            // tries again.
            move(legacy, current);
            return (current, $"Data folder: moved {legacy} to {current}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file held open in the old folder is no reason to stop the app —
            // it keeps using the old folder for this run.
            return (legacy, $"Data folder: could not move {legacy} to {current} ({ex.Message}); using it for this run.");
        }
    }

    /// <summary>
    /// <paramref name="path"/> with its old parent swapped for its new one — or
    /// unchanged when it is not under the old folder at all.
    /// </summary>
    public static string Rebase(string? path) => Rebase(path, Legacy, Current);

    /// <summary>The swap, with the two folders made parameters — a test cannot borrow the machine's.</summary>
    public static string? Rebase(string? path, string legacy, string current)
    {
        // Trimmed, so `…\Lumicast\` and `…\Lumicast` match the same paths.
        legacy = Path.TrimEndingDirectorySeparator(legacy);
        // The character after the match must be a separator, so `…\Lumicast2\a` is left unchanged.
        // The path equal to the folder itself is still rebased.
        if (path is null
            || !path.StartsWith(legacy, StringComparison.OrdinalIgnoreCase)
            || (path.Length > legacy.Length && path[legacy.Length] is not '/' and not '\\'))
        {
            return path;
        }
        // With legacy `X\Lumicast` and current `X\GenieTake`, `X\Lumicast\s.json` becomes
        // `X\GenieTake\s.json`; the tail keeps its own separators and case.
        return Path.TrimEndingDirectorySeparator(current) + path[legacy.Length..];
    }

    /// <summary>
    /// Whether a process holding the mutex the original app took for itself is alive.<br/>
    /// The same name runs a second time, and only one of them owns it.
    /// </summary>
    public static bool LegacyAppRunning()
    {
        try
        {
            // The name lives in the `Local\` session namespace. TryOpenExisting only opens it and
            // never creates it, so this probe cannot make a running app look present.
            if (!Mutex.TryOpenExisting($"Local\\{LegacyAppMutexName}", out Mutex mutex))
            {
                return false;
            }
            // Only this process's handle is closed; the owner keeps the mutex.
            mutex.Dispose();
            return true;
        }
        // Some other account's — which is the same answer.
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but this account may not open it, and existing is all this method
            // asks.
            return true;
        }
    }
}
