using System.IO;
using System.Text;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// A file that never grows past a limit: new lines are appended, and once the file would pass the
/// limit it becomes the ".1" file and a fresh one is begun. Two files at most, so the folder never
/// fills and a report is the newest file plus its predecessor.
/// </summary>
public sealed class RollingLog
{
    private readonly long maxBytes;
    private readonly TimeProvider time;
    private readonly Lock _lock = new();

    public RollingLog(string path, long maxBytes, TimeProvider time)
    {
        this.maxBytes = maxBytes;
        this.time = time;
        Path = System.IO.Path.GetFullPath(path);
    }

    public string Path { get; }

    public Result Write(string message)
    {
        // The line is stamped before the lock is taken, so writers racing each other may land
        // slightly out of time order.
        string line = $"{time.GetUtcNow():yyyy-MM-dd HH:mm:ss.fff}Z {message}{Environment.NewLine}";
        using var scope = _lock.EnterScope();
        // Only IO and access errors become a failed Result; any other exception reaches the
        // caller.
        try
        {
            // The folder is created on every write, so the log comes back if its folder is
            // deleted.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var info = new FileInfo(Path);
            // A line that alone exceeds the limit is still written to the fresh file. "app.log"
            // rolls to "app.1.log", overwriting the previous one.
            if (info.Exists && info.Length + Encoding.UTF8.GetByteCount(line) > maxBytes) File.Move(Path, System.IO.Path.ChangeExtension(Path, ".1" + System.IO.Path.GetExtension(Path)), overwrite: true);
            File.AppendAllText(Path, line);
            return Result.Success;
        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail($"Could not write the log {Path}: {ex.Message}");
        }
    }
}
