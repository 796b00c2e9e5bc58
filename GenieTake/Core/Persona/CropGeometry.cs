using System.Numerics;

namespace GenieTake.Core.Persona;

/// <summary>
/// 2x3 affine matrix; the implied third row is [0 0 1].
/// </summary>
public readonly record struct Affine2x3(
    double M00, double M01, double M02,
    double M10, double M11, double M12)
{
    /// <summary>Inverse affine, used to map landmark results back into frame
    /// coordinates. A singular matrix yields a zero matrix.</summary>
    public Affine2x3 Invert()
    {
        double det = M00 * M11 - M01 * M10;
        // A zero determinant leaves id at 0, so the result is all zeros and maps every point to
        // (0,0) rather than to infinities.
        double id = det != 0.0 ? 1.0 / det : 0.0;
        double a = M11 * id;
        double b = -M01 * id;
        double c = -M10 * id;
        double d = M00 * id;
        // The translation column is the old offset (M02, M12) pushed through the inverted 2x2 part
        // and negated.
        return new Affine2x3(a, b, -(a * M02 + b * M12),
                             c, d, -(c * M02 + d * M12));
    }

    public Vector2 Transform(Vector2 p) => new(
        (float)(M00 * p.X + M01 * p.Y + M02),
        (float)(M10 * p.X + M11 * p.Y + M12));
}

/// <summary>Face bounding box in frame pixels.</summary>
public readonly record struct FaceBox(float X1, float Y1, float X2, float Y2);

/// <summary>
/// Sizes, scales and vertical offsets of the square crops, and the geometry
/// that maps between crop and frame coordinates.
/// </summary>
public static class CropGeometry
{
    public const int SourceSize = 512;
    public const double SourceScale = 2.3;
    public const double SourceVy = -0.125;

    public const int DriverSize = 256;
    public const double DriverScale = 2.2;
    public const double DriverVy = -0.1;

    public const int LandmarkSize = 224;
    public const double SeedScale = 3.0;
    public const double TrackScale = 1.5;
    public const double LandmarkVy = -0.1;
    public const int LandmarkCount = 203;
    public const int LandmarkPointCount = LandmarkCount;
    /// <summary>The landmark output: x and y for each point.</summary>
    public const int LandmarkCoordinateCount = 2 * LandmarkCount;
    public const double LandmarkVerticalOffset = LandmarkVy;

    /// <summary>
    /// Forward similarity (crop ← frame) built from 5 or 203 alignment points:
    /// the axis between two midpoints gives the orientation, the longer side of
    /// the rotated point extents times <paramref name="scale"/> gives the crop
    /// side, and <paramref name="vy"/> shifts the centre along the axis.
    /// Returns false when the side is not a positive finite value.
    /// </summary>
    public static bool TryCropMatrix(ReadOnlySpan<Vector2> points, int size, double scale,
        double vy, bool rotate, out Affine2x3 matrix)
    {
        matrix = default;
        (double x, double y) c1, c2;
        if (points.Length == 5)
        {
            c1 = Mid(points[0], points[1]);
            c2 = Mid(points[3], points[4]);
        }
        else if (points.Length == LandmarkCount)
        {
            var a = Mean(points, 0, 6, 12, 18);
            var b = Mean(points, 24, 30, 36, 42);
            c1 = ((a.x + b.x) / 2, (a.y + b.y) / 2);
            c2 = Mid(points[48], points[66]);
        }
        else throw new ArgumentException(
            $"Expected 5 or {LandmarkCount} points, got {points.Length}.", nameof(points));

        double dx = c2.x - c1.x, dy = c2.y - c1.y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        double cos, sin;
        // Midpoints closer than 1e-3 px give no usable axis, so it is taken as straight down (+y),
        // which yields an angle of zero.
        if (d > 1e-3) { cos = dx / d; sin = dy / d; }
        else { cos = 0.0; sin = 1.0; }

        // The perpendicular to the alignment axis gives the crop's rotation angle.
        double perpX = sin, perpY = -cos;
        // Acos with the sign of perpY equals atan2(perpY, perpX). Example: c2 straight below c1
        // gives cos 0, sin 1, perp (1, 0) and an angle of 0.
        double ang = Math.Acos(Math.Clamp(perpX, -1.0, 1.0)) * (perpY < 0 ? -1 : 1);

        double ox = 0, oy = 0;
        foreach (var p in points) { ox += p.X; oy += p.Y; }
        ox /= points.Length; oy /= points.Length;

        // Extents of the rotated point cloud, widened to square: the side is
        // the longer of the two.
        double minU = double.MaxValue, minV = double.MaxValue;
        double maxU = double.MinValue, maxV = double.MinValue;
        foreach (var p in points)
        {
            // u runs along the perpendicular and v along the alignment axis, both measured from
            // the centroid.
            double px = p.X - ox, py = p.Y - oy;
            double u = px * perpX + py * perpY;
            double v = px * cos + py * sin;
            minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
            minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
        }

        // Example: extents of 100 px across and 80 px along, with scale 2.3, give a side of 230
        // frame px.
        double side = Math.Max(maxU - minU, maxV - minV) * scale;
        // The negated test also rejects NaN. Coincident points or a non-positive scale give a side
        // that is not positive.
        if (!(side > 0.0) || double.IsInfinity(side)) return false;

        double mu = (minU + maxU) / 2, mv = (minV + maxV) / 2;
        // Centre of the rotated box, moved vy sides along the axis. A negative vy moves it towards
        // c1, so -0.125 of 230 px is 28.75 px.
        double cx = ox + perpX * mu + cos * mv + cos * (vy * side);
        double cy = oy + perpY * mu + sin * mv + sin * (vy * side);

        // Crop pixels per frame pixel; 512 / 230 is about 2.23.
        double s = size / side;
        double co = rotate ? Math.Cos(ang) : 1.0;
        double si = rotate ? Math.Sin(ang) : 0.0;
        double half = size / 2.0;
        // This maps (cx, cy) to (half, half). With rotate false the crop stays axis-aligned but
        // keeps its centre and scale.
        matrix = new Affine2x3(
            s * co, s * si, half - s * (co * cx + si * cy),
            -s * si, s * co, half - s * (-si * cx + co * cy));
        return true;
    }

    static (double x, double y) Mid(Vector2 a, Vector2 b) =>
        (((double)a.X + b.X) / 2.0, ((double)a.Y + b.Y) / 2.0);
    static (double x, double y) Mean(ReadOnlySpan<Vector2> p, int a, int b, int c, int d) =>
        (((double)p[a].X + p[b].X + p[c].X + p[d].X) / 4.0,
         ((double)p[a].Y + p[b].Y + p[c].Y + p[d].Y) / 4.0);

    /// <summary>
    /// Maps the 406-float landmark output to frame coordinates. The model emits
    /// (x, y) interleaved, normalised to the 224-px crop.
    /// </summary>
    public static void LandmarksFromModel(ReadOnlySpan<float> output, Affine2x3 crop,
        Span<Vector2> landmarks)
    {
        if (output.Length < 2 * LandmarkCount || landmarks.Length < LandmarkCount)
            throw new ArgumentException(
                $"Need {2 * LandmarkCount} outputs and room for {LandmarkCount} landmarks.");
        // Outputs are scaled to a 224-px crop, so crop must have been built with LandmarkSize for
        // the inverse to land in frame pixels.
        Affine2x3 inv = crop.Invert();
        for (int i = 0; i < LandmarkCount; i++)
            landmarks[i] = inv.Transform(
                new Vector2(output[2 * i] * LandmarkSize, output[2 * i + 1] * LandmarkSize));
    }

    /// <summary>
    /// Lip opening over mouth width: distance between landmarks 90 and 102
    /// divided by the distance between landmarks 48 and 66.
    /// </summary>
    public static float LipCloseRatio(ReadOnlySpan<Vector2> landmarks) =>
        Vector2.Distance(landmarks[90], landmarks[102]) /
        (Vector2.Distance(landmarks[48], landmarks[66]) + 1e-6f);

    /// <summary>
    /// True when the centroid of the track lies strictly inside the box.
    /// </summary>
    public static bool TrackIsOnFace(ReadOnlySpan<Vector2> track, FaceBox box)
    {
        // An empty track would divide by zero below. A centroid lying exactly on the box edge also
        // counts as off the face.
        if (track.IsEmpty) return false;
        Vector2 c = Vector2.Zero;
        foreach (var p in track) c += p;
        c /= track.Length;
        return box.X1 < c.X && c.X < box.X2 && box.Y1 < c.Y && c.Y < box.Y2;
    }
}
