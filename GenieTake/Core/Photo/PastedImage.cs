namespace GenieTake.Core.Photo;

/// <summary>
/// An image added to the page being edited: the picture itself, and where it is laid out.
///
/// <para>
/// This is the model half of pasting. Nothing here knows about the clipboard, the UI or the mouse, which keeps it testable.
/// </para>
///
/// <para>
/// Each one has its own <see cref="Id"/>, so deleting one from the middle of a pile names the picture rather than a position
/// that may have shifted. <see cref="Placement"/> is where it is laid out - the middle, the size, and which way round it is.
/// </para>
/// </summary>
public sealed record PastedImage(Guid Id, PhotoPixels Pixels, PastedPose Placement)
{
    /// <summary>
    /// The mark this picture carries, or <c>null</c> for none.
    /// </summary>
    public PhotoMark? Mark { get; init; }

    /// <summary>
    /// Where the mark was anchored, or <c>null</c> for none.
    /// </summary>
    public (double X, double Y)? MarkAnchor { get; init; }

    /// <summary>
    /// A point of the pasted picture, given in the pasted picture's own pixels, back on the page being edited.
    /// </summary>
    internal (double X, double Y) FromLocal(double lx, double ly)
    {
        var m = Placement;
        // A pixel becomes an offset from the middle, scaled to the placed size. With 200 pixels
        // placed 100 wide, lx 150 gives 25.
        double wx = (lx - Pixels.Width / 2.0) * m.Width / Pixels.Width;
        double wy = (ly - Pixels.Height / 2.0) * m.Height / Pixels.Height;
        // Mirroring happens about the picture's own upright middle, before it is turned.
        if (m.Mirrored) wx = -wx;
        double r = m.Angle * Math.PI / 180;
        double cos = Math.Cos(r), sin = Math.Sin(r);
        // The same turn as PastedPose's axes, so local corners land on Corner's handles.
        return (m.X + wx * cos - wy * sin, m.Y + wx * sin + wy * cos);
    }

    /// <summary>
    /// A point of the page being edited, in the pasted picture's own pixels.
    /// </summary>
    internal (double X, double Y) ToLocal(double x, double y)
    {
        var m = Placement;
        double r = -m.Angle * Math.PI / 180;
        double cos = Math.Cos(r), sin = Math.Sin(r);
        double dx = x - m.X, dy = y - m.Y;
        // The steps of FromLocal are undone in reverse order: unturn, then unmirror, then unscale.
        double wx = dx * cos - dy * sin, wy = dx * sin + dy * cos;
        if (m.Mirrored) wx = -wx;
        return (wx * Pixels.Width / m.Width + Pixels.Width / 2.0, wy * Pixels.Height / m.Height + Pixels.Height / 2.0);
    }
}
