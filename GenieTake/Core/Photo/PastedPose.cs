namespace GenieTake.Core.Photo;

/// <summary>
/// One pasted image's place on the page: where its middle is, how wide and tall it is, which way it's pointing, and whether
/// it has been flipped - all in the page's own pixels.
///
/// <para>
/// A record because everything that changes one of them goes through a single question - "what is this picture now?" - which
/// makes moving, resizing and rotating one operation each rather than a pile of handlers poking at each other. Holding the
/// middle rather than the top-left is deliberate: turning a picture needn't move it at all.
/// </para>
/// </summary>
public readonly record struct PastedPose(double X, double Y, double Width, double Height, double Angle, bool Mirrored)
{
    /// <summary>The smallest side the picture can be made - never a sliver that can't be pointed at.</summary>
    public const double MinSide = 4;

    /// <summary>The picture, moved on by a drag.</summary>
    public PastedPose Moved(double dx, double dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>
    /// Where a corner is on the page. Tilts along with the picture, so the handle stays on it however far round it's been turned.
    /// </summary>
    public (double X, double Y) Corner(PastedHandle corner)
    {
        var (sx, sy) = Signs(corner);
        var (ux, uy) = AxisX;
        var (vx, vy) = AxisY;
        // Middle, plus half the width along the picture's own top edge and half the height along
        // its side. At angle 0, middle (100,50), 40x20: TopLeft is (80,40).
        return (X + sx * Width / 2 * ux + sy * Height / 2 * vx,
                Y + sx * Width / 2 * uy + sy * Height / 2 * vy);
    }

    /// <summary>
    /// The picture after a corner has been dragged by (<paramref name="dx"/>, <paramref name="dy"/>), with the corner opposite
    /// it held still. <paramref name="keepAspect"/> keeps the picture's own shape, following whichever side changed the more.
    /// </summary>
    public PastedPose Resized(PastedHandle corner, double dx, double dy, bool keepAspect)
    {
        var (sx, sy) = Signs(corner);
        var (ux, uy) = AxisX;
        var (vx, vy) = AxisY;

        // Both corners come from the pose before the drag.
        var held = Corner(Opposite(corner));
        var (gx, gy) = Corner(corner);

        // The span from the held corner to where the dragged corner has now got to.
        double wx = gx + dx - held.X;
        double wy = gy + dy - held.Y;

        // The span is projected onto the picture's own axes and multiplied by the corner's signs.
        // Dragging past the held corner goes negative and is clamped to MinSide, so the picture
        // never flips.
        double width = Math.Max(MinSide, sx * (wx * ux + wy * uy));
        double height = Math.Max(MinSide, sy * (wx * vx + wy * vy));

        if (keepAspect)
        {
            // The side whose relative change is larger wins. For 100x50 dragged to 120x55, 0.2
            // beats 0.1, so the ratio is 1.2 and the result is 120x60.
            double ratio = Math.Abs(width / Width - 1) >= Math.Abs(height / Height - 1) ? width / Width : height / Height;
            // Keeps the shorter side at MinSide or more. For 100x50, the ratio can't fall below
            // 0.08.
            ratio = Math.Max(ratio, MinSide / Math.Min(Width, Height));
            width = Width * ratio;
            height = Height * ratio;
        }

        // Rebuilding the middle from the held corner is what keeps that corner still.
        return this with
        {
            X = held.X + sx * width / 2 * ux + sy * height / 2 * vx,
            Y = held.Y + sx * width / 2 * uy + sy * height / 2 * vy,
            Width = width,
            Height = height
        };
    }

    /// <summary>
    /// The picture turned round until its top points at the cursor.
    /// </summary>
    public PastedPose RotatedTowards(double x, double y) =>
        this with { Angle = Normalize(Math.Atan2(y - Y, x - X) * 180 / Math.PI + 90) };

    /// <summary>Whether a point falls over the picture, turned as it is.</summary>
    public bool Contains(double x, double y)
    {
        double dx = x - X, dy = y - Y;
        var (ux, uy) = AxisX;
        var (vx, vy) = AxisY;
        // Edges count as inside.
        return Math.Abs(dx * ux + dy * uy) <= Width / 2 && Math.Abs(dx * vx + dy * vy) <= Height / 2;
    }

    /// <summary>
    /// Where the picture actually reaches once it's turned - the box level with the page around its four corners.
    /// </summary>
    public PhotoRect Bounds
    {
        get
        {
            (double X, double Y)[] corners =
            [
                Corner(PastedHandle.TopLeft), Corner(PastedHandle.TopRight),
                Corner(PastedHandle.BottomLeft), Corner(PastedHandle.BottomRight)
            ];
            // A 40x20 picture turned 90 degrees gives a 20x40 box.
            double left = corners.Min(c => c.X), top = corners.Min(c => c.Y);
            return new PhotoRect(left, top, corners.Max(c => c.X) - left, corners.Max(c => c.Y) - top);
        }
    }

    /// <summary>The unit the picture's own top edge points along.</summary>
    private (double X, double Y) AxisX => (Math.Cos(Radians), Math.Sin(Radians));

    /// <summary>The unit along its side.</summary>
    private (double X, double Y) AxisY => (-Math.Sin(Radians), Math.Cos(Radians));

    private double Radians => Angle * Math.PI / 180;

    /// <summary>Wound back to from -180 up to (but not including) 180. 180 -> -180.</summary>
    internal static double Normalize(double angle) => angle - 360 * Math.Floor((angle + 180) / 360);

    /// <summary>
    /// Page y grows downwards, so top corners take -1. Any value not listed counts as BottomRight.
    /// </summary>
    private static (int X, int Y) Signs(PastedHandle corner) => corner switch
    {
        PastedHandle.TopLeft => (-1, -1),
        PastedHandle.TopRight => (1, -1),
        PastedHandle.BottomLeft => (-1, 1),
        _ => (1, 1),
    };

    /// <summary>Diagonally across those four - TopLeft across to BottomRight, TopRight across to BottomLeft.</summary>
    private static PastedHandle Opposite(PastedHandle corner) => (PastedHandle)(3 - (int)corner);
}
