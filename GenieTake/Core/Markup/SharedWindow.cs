namespace GenieTake.Core.Markup;

/// <summary>
/// What the join page's preview draws: the shared window's rectangle on a monitor's surface,
/// and nothing when the window is elsewhere, minimized, or mostly hidden. Kept pure so a
/// stranger's example can be drawn, and the outcome tested, without a capture.
/// </summary>
public static class SharedWindow
{
    /// <summary>
    /// At least this much of the shared window behind other windows counts as hidden: the
    /// preview then shows the host's monitor without a region rather than a region that lies.
    /// One point in two is the line, judged by <see cref="Covered"/>.
    /// </summary>
    public const float CoveredShare = 0.5f;

    /// <summary>
    /// A 16 by 16 grid of 256 points, each at the centre of its cell.
    /// </summary>
    const int Samples = 16;

    /// <summary>
    /// The region of <paramref name="monitor"/> (in its own frame of reference) to mark with
    /// the shared window, or <c>null</c> when the window is not shown on it. Global coordinates
    /// are shared across monitors, so the overlap alone decides which ones hold the window; a
    /// window straddling a boundary appears on each, whole, exactly as it does there.
    /// <paramref name="above"/> is the rectangles of the visible windows stacked above it, in
    /// the same coordinate system.
    /// </summary>
    public static InkRect? OnSurface(InkRect window, bool minimised, IReadOnlyList<InkRect> above, InkRect monitor) =>
        minimised || window.Width <= 0 || window.Height <= 0 || Covered(window, above)
            || window.X >= monitor.X + monitor.Width || window.X + window.Width <= monitor.X
            || window.Y >= monitor.Y + monitor.Height || window.Y + window.Height <= monitor.Y
            ? null
            : window with { X = window.X - monitor.X, Y = window.Y - monitor.Y };

    /// <summary>
    /// Whether at least <see cref="CoveredShare"/> of the window is behind the given rectangles,
    /// judged at a grid of points across it.
    /// </summary>
    public static bool Covered(InkRect window, IReadOnlyList<InkRect> above)
    {
        // With nothing stacked above, the window is not covered and the grid is not sampled.
        if (above.Count == 0) return false;

        int hidden = 0;
        for (int i = 0; i < Samples; i++)
            for (int j = 0; j < Samples; j++)
            {
                var point = new InkPoint(window.X + (i + 0.5f) * window.Width / Samples,
                                         window.Y + (j + 0.5f) * window.Height / Samples);
                if (above.Any(r => r.Contains(point))) hidden++;
            }

        // 128 of 256 points behind other windows is enough, so exactly half hidden counts as
        // covered.
        return hidden >= Samples * Samples * CoveredShare;
    }

    /// <summary>
    /// The monitor (by the given order) holding the middle of the rectangle, or <c>-1</c> when
    /// none does. The middle, not a corner, so a window overlapping two screens announces
    /// itself on one rather than flickering between them as it crosses.
    /// </summary>
    public static int MonitorOf(InkRect window, IReadOnlyList<InkRect> monitors)
    {
        // The first monitor in the list to contain the middle wins where monitors share an edge.
        var mid = new InkPoint(window.X + window.Width / 2, window.Y + window.Height / 2);
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i].Contains(mid)) return i;
        return -1;
    }
}
