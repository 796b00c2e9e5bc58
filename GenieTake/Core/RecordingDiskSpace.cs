using System.Globalization;

namespace GenieTake.Core;

/// <summary>
/// The recording's disk budget — the free space it will start in and the line it
/// stops writing at — and the messages that report on it.
/// </summary>
public static class RecordingDiskSpace
{
    /// <summary>One mebibyte, the recording's figures' own unit.</summary>
    private const long MB = 1024 * 1024;

    /// <summary>One gibibyte, the unit 1 GB means in these messages.</summary>
    private const long GB = 1024 * MB;

    /// <summary>
    /// The least free space a recording will start in.
    /// </summary>
    public const long MinimumToStart = GB;

    /// <summary>
    /// The floor of free space below which a recording stops writing.
    /// </summary>
    public const long StopBelow = 500 * MB;

    /// <summary>
    /// A message to refuse a start with when there is less than
    /// <see cref="MinimumToStart"/> free, or <c>null</c> when there is enough.
    /// </summary>
    public static string? RefuseStart(long freeBytes, string drive) =>
        freeBytes < MinimumToStart
            ? $"Not enough disk space to record: {Format(freeBytes)} free on {drive}, at least 1 GB needed."
            : null;

    /// <summary>
    /// Whether a recording must stop writing because the free space has dropped
    /// below <see cref="StopBelow"/>.
    /// </summary>
    public static bool IsRunningLow(long freeBytes) => freeBytes < StopBelow;

    /// <summary>
    /// The message for a recording that stopped on its own over disk space.
    /// </summary>
    public static string RunningLow(long freeBytes, string drive) =>
        $"Disk space is running low: {Format(freeBytes)} free on {drive}. The recording was stopped and saved.";

    /// <summary>
    /// Formats a byte count: in gibibytes to one decimal, rounded down, from
    /// 1 GB up, and in whole mebibytes below that. Negative counts read as 0.
    /// </summary>
    public static string Format(long bytes)
    {
        // A negative count reads as 0 MB.
        bytes = Math.Max(0, bytes);

        if (bytes >= GB)
        {
            // Floored so the figure never overstates the space: 1.99 GiB reads 1.9 GB. Exactly 1
            // GiB reads 1.0 GB.
            var gb = Math.Floor(bytes * 10d / GB) / 10;
            // Invariant culture so the decimal mark is a point in every locale.
            return gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        // Integer division truncates, so one byte under StopBelow reads 499 MB.
        return $"{bytes / MB} MB";
    }
}
