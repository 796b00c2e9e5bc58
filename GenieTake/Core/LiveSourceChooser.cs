namespace GenieTake.Core;

/// <summary>
/// Picks which webcam the live monitor binds to. Binding it to the device the feeder writes to is never wanted, so the chooser
/// takes every device that is not ours, and, given no explicit request, prefers one that is not a virtual camera.
/// </summary>
public static class LiveSourceChooser
{
    /// <summary>
    /// The program's own camera. The chooser matches it by substring, so every device whose name contains it is held out.
    /// </summary>
    public const string OwnCameraName = "GenieTake";

    /// <summary>
    /// Drops our own camera and exact duplicates (a case-sensitive comparison). OrderBy is stable
    /// and puts false before true, so physical devices come first and each group keeps its input
    /// order. The positions here do not match the input list's indices, so Choose's result cannot
    /// index this list.
    /// </summary>
    public static IReadOnlyList<string> OrderForListing(IReadOnlyList<string> deviceNames)
    {
        var ordered = new List<string>();
        ordered.AddRange(deviceNames
            .Where(n => !n.Contains(OwnCameraName, StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .OrderBy(IsVirtual));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// Name fragments that mark a virtual camera, such as NVIDIA Broadcast's virtual output.
    /// </summary>
    private static readonly string[] NonPhysicalMarkers = ["Virtual", "NVIDIA Broadcast", "VCam"];

    /// <summary>
    /// Case-insensitive substring match, so a marker anywhere in the name makes the device virtual.
    /// </summary>
    private static bool IsVirtual(string name) =>
        NonPhysicalMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The index to open, or <c>-1</c> to open none.
    /// </summary>
    /// <remarks>
    /// <paramref name="deviceNames"/> is the full device list; the index returned refers to it. An explicit filter is matched
    /// case-insensitively as a substring of <paramref name="nameFilter"/>'s trimmed value.
    /// </remarks>
    public static int Choose(IReadOnlyList<string> deviceNames, string? nameFilter)
    {
        // Candidates are kept as indices into deviceNames, so the returned value indexes the
        // caller's full list.
        var candidates = Enumerable.Range(0, deviceNames.Count)
            .Where(i => !deviceNames[i].Contains(OwnCameraName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            // A filter that matches no candidate gives -1, including one that matches only our own
            // camera. It does not fall back to a physical device.
            return candidates.FirstOrDefault(
                i => deviceNames[i].Contains(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase),
                -1);
        }

        var physical = candidates.FirstOrDefault(i => !IsVirtual(deviceNames[i]), -1);
        // With only virtual candidates, the first one is taken. With no candidates, the result is
        // -1.
        return physical >= 0 ? physical : candidates.FirstOrDefault(-1);
    }
}
