using System;

namespace GenieTake.Core.Photo;

// JA: 画像と枠線の加工処理（回転・反転・切り抜きの計算）
// EN: Image and frame manipulation (rotation, flip, crop calculations)

/// <summary>
/// <para lang="ja">画像そのもののピクセル。</para>
/// <para lang="en">The picture's own pixels.</para>
/// </summary>
public sealed record PhotoPixels(byte[] Bgra, int Width, int Height);

/// <summary>
/// <para lang="ja">丸めないピクセル区間。</para>
/// <para lang="en">An unrounded pixel rectangle.</para>
/// </summary>
public readonly record struct PhotoRect(double X, double Y, double Width, double Height);

/// <summary>
/// <para lang="ja">切り抜きAPI用の比率の別名。短い利用文から比率式を消す。</para>
/// <para lang="en">Crop API aspect aliases. Short use-sites stop expressing raw ratios.</para>
/// </summary>
public static class CropAspects
{
    /// <summary>
    /// <para lang="ja">比の値。自由はnull。</para>
    /// <para lang="en">Ratio value. Free = null.</para>
    /// </summary>
    public static double? Ratio(CropAspect aspect) => aspect switch
    {
        CropAspect.Square => 1,
        CropAspect.Widescreen => 16.0 / 9,
        CropAspect.Standard => 4.0 / 3,
        _ => null,
    };
}

/// <summary>
/// <para lang="ja">基準の寸法と3つの加工を合成した現在値。</para>
/// <para lang="en">A fixed base size and the accumulated current edits.</para>
/// </summary>
public sealed record PhotoFrame(int SourceWidth, int SourceHeight, int Turns, bool Mirrored, int Angle, PhotoRect Crop)
{
    /// <summary>
    /// Up to 45°, cos stays at or above sin, which keeps LargestCrop's det from going negative.
    /// </summary>
    public const int MaxAngle = 45;
    public const double MinCropSide = 8;

    public static PhotoFrame Start(int width, int height) => new(width, height, 0, false, 0, new PhotoRect(0, 0, width, height));

    /// <summary>
    /// <para lang="ja">90/270度の後の整数サイズ（入力寸法）。</para>
    /// <para lang="en">The integer size (input dimensions) after 90/270 turns.</para>
    /// </summary>
    public (double Width, double Height) OrientedSize => Turns % 2 == 0
        ? (SourceWidth, SourceHeight)
        : (SourceHeight, SourceWidth);

    /// <summary>
    /// <para lang="ja">傾き後の外接寸法（出力寸法）。</para>
    /// <para lang="en">The bounding size after the tilt (output dimensions).</para>
    /// </summary>
    public (double Width, double Height) CanvasSize
    {
        get
        {
            var (w, h) = OrientedSize;
            var (c, s) = CosSin;
            // This is the bounding box of the tilted picture; 400×300 at 30° gives about 496×460.
            return (w * c + h * s, w * s + h * c);
        }
    }

    /// <summary>
    /// Absolute values make a negative angle give the same bounding box as a positive one.
    /// </summary>
    private (double Cos, double Sin) CosSin =>
        Angle == 0 ? (1, 0) : (Math.Abs(Math.Cos(Radians)), Math.Abs(Math.Sin(Radians)));

    private double Radians => Angle * Math.PI / 180;

    /// <summary>
    /// <para lang="ja">右90度。切り抜きも一緒に回り、幅と高さが入れ替わる。</para>
    /// <para lang="en">Right 90 degrees. The crop turns with the picture and swaps its width and height.</para>
    /// </summary>
    public PhotoFrame RotateRight()
    {
        // This is the canvas height before the turn; a point (x, y) moves to (h − y, x). On a
        // 400×300 canvas, crop (10,20,100,50) becomes (230,10,50,100).
        double h = CanvasSize.Height;
        var c = Crop;
        return this with
        {
            Turns = (Turns + 1) % 4,
            Crop = new PhotoRect(h - c.Y - c.Height, c.X, c.Height, c.Width),
        };
    }

    /// <summary>
    /// <para lang="ja">左90度。四分の三の右回しでも、出力寸法は常に反対側へ写す。</para>
    /// <para lang="en">Left 90 degrees. Use the three-quarter right turn while keeping the opposite-side mapping.</para>
    /// </summary>
    public PhotoFrame RotateLeft()
    {
        // A point (x, y) moves to (y, w − x), using the canvas width before the turn.
        double w = CanvasSize.Width;
        var c = Crop;
        return this with
        {
            Turns = (Turns + 3) % 4,
            Crop = new PhotoRect(c.Y, w - c.X - c.Width, c.Height, c.Width),
        };
    }

    /// <summary>
    /// <para lang="ja">左右反転時、切り抜きは同じキャンバス内で反転し、角度は符号のみ反転する。</para>
    /// <para lang="en">On horizontal flip, the crop mirrors inside the same canvas and the angle inverts only its sign.</para>
    /// </summary>
    public PhotoFrame FlipHorizontal()
    {
        double w = CanvasSize.Width;
        // Mirroring reverses the turn direction, so turns and angle change sign. Turn parity and
        // |angle| stay the same, so the canvas width is unchanged and the crop mirrors within it.
        return this with { Mirrored = !Mirrored, Turns = (4 - Turns) % 4, Angle = -Angle, Crop = Crop with { X = w - Crop.X - Crop.Width } };
    }

    /// <summary>
    /// <para lang="ja">上下反転は、左右反転の後に半回転したもの。</para>
    /// <para lang="en">A vertical flip is a horizontal flip followed by a half turn.</para>
    /// </summary>
    public PhotoFrame FlipVertical() => FlipHorizontal().RotateRight().RotateRight();

    /// <summary>
    /// <para lang="ja">角度を範囲内に収めて設定し、切り抜きを最大の内接区間に合わせ直す。</para>
    /// <para lang="en">Sets the clamped angle and refits the crop to the largest inscribed one.</para>
    /// </summary>
    public PhotoFrame WithAngle(int angle, CropAspect aspect)
    {
        // The angle is clamped first so LargestCrop sees the new angle; any earlier crop is
        // discarded.
        var keep = this with { Angle = Math.Clamp(angle, -MaxAngle, MaxAngle) };
        return keep with { Crop = keep.LargestCrop(aspect) };
    }

    /// <summary>
    /// <para lang="ja">比率だけが切り抜きを再計算し、加工の情報は残る。</para>
    /// <para lang="en">Only the aspect recomputes the crop. Modification information is preserved.</para>
    /// </summary>
    public PhotoFrame WithAspect(CropAspect aspect) =>
        aspect == CropAspect.Free ? this : this with { Crop = LargestCrop(aspect) };

    /// <summary>
    /// <para lang="ja">反対側の角を固定し、移動はキャンバス内に収める。比率指定時は主なドラッグ方向に従う。</para>
    /// <para lang="en">Opposite corner is fixed; a move is clamped into the canvas. A fixed ratio follows the dominant drag direction.</para>
    /// </summary>
    public PhotoFrame DragCrop(PhotoRect start, CropHandle handle, double dx, double dy, CropAspect aspect)
    {
        var (w, h) = CanvasSize;
        // Math.Max keeps the upper bound at zero or above, since Math.Clamp throws when min
        // exceeds max.
        if (handle == CropHandle.Move)
            return this with { Crop = start with { X = Math.Clamp(start.X + dx, 0, Math.Max(0, w - start.Width)), Y = Math.Clamp(start.Y + dy, 0, Math.Max(0, h - start.Height)) } };

        static bool Right(CropHandle h) => h is CropHandle.TopRight or CropHandle.BottomRight;
        static bool Bottom(CropHandle h) => h is CropHandle.BottomLeft or CropHandle.BottomRight;

        var right = Right(handle); var bottom = Bottom(handle);
        // fx, fy is the fixed corner opposite the handle, and ox, oy is the handle's corner at
        // drag start. dx and dy are totals from the drag start, not steps.
        double fx = right ? start.X : start.X + start.Width;
        double fy = bottom ? start.Y : start.Y + start.Height;
        double ox = right ? start.X + start.Width : start.X;
        double oy = bottom ? start.Y + start.Height : start.Y;
        double mx = Math.Clamp(ox + dx, 0, w);
        double my = Math.Clamp(oy + dy, 0, h);
        double maxW = right ? w - fx : fx;
        double maxH = bottom ? h - fy : fy;
        // A drag past the fixed corner stops at MinCropSide instead of flipping the rectangle.
        double width = Math.Max(MinCropSide, right ? mx - fx : fx - mx);
        double height = Math.Max(MinCropSide, bottom ? my - fy : fy - my);

        if (CropAspects.Ratio(aspect) is { } ratio)
        {
            // Drag size is measured against the starting size, so the axis moved proportionally
            // more sets the other side. With 16:9, a width of 320 gives a height of 180.
            if (Math.Abs(dx) / start.Width >= Math.Abs(dy) / start.Height) height = width / ratio; else width = height * ratio;
            // Both sides shrink together so the ratio survives the canvas bound on the handle's
            // side.
            if (width > maxW) { var cap = maxW; height = maxW / ratio; width = cap; }
            if (height > maxH) { var cap = maxH * ratio; height = maxH; width = cap; }
        }
        return this with { Crop = new PhotoRect(right ? fx : fx - width, bottom ? fy : fy - height, width, height) };
    }

    public bool IsInPicture(double x, double y, double tolerance)
    {
        var c = CanvasSize;
        var o = OrientedSize;
        var p = Unrotate(x - c.Width / 2, y - c.Height / 2);
        // The tilt is undone about the canvas centre, then the point is tested against the
        // untilted half-size, with tolerance widening each side.
        return Math.Abs(p.X) <= o.Width / 2 + tolerance
            && Math.Abs(p.Y) <= o.Height / 2 + tolerance;
    }

    /// <summary>
    /// <para lang="ja">現在の傾きに内接する切り抜き。</para>
    /// <para lang="en">Inscribed crop inside the current tilt.</para>
    /// </summary>
    public PhotoRect LargestCrop(CropAspect aspect)
    {
        var o = OrientedSize;
        var (c, s) = CosSin;
        double w, h;
        if (CropAspects.Ratio(aspect) is { } ratio)
        {
            // A tilted w×h rectangle fits when w·cos + h·sin ≤ width and w·sin + h·cos ≤ height.
            // With h = w/ratio, the tighter bound wins. At angle 0, a 400×300 picture with Square
            // gives min(400, 300) = 300.
            w = Math.Min(o.Width / (c + s / ratio), o.Height / (s + c / ratio));
            h = w / ratio;
        }
        else
        {
            bool landscape = o.Width >= o.Height;
            double longSide = landscape ? o.Width : o.Height;
            double shortSide = landscape ? o.Height : o.Width;
            // Half-constrained case: when the short side is at most 2·sin·cos·long side, the short
            // side alone sets the size. It also catches sin equal to cos (45°), where det below
            // would be zero.
            if (shortSide <= 2 * s * c * longSide || Math.Abs(s - c) < 1e-10)
            {
                double halfShortSide = 0.5 * shortSide;
                w = landscape ? halfShortSide / s : halfShortSide / c;
                h = landscape ? halfShortSide / c : halfShortSide / s;
            }
            else
            {
                // det is cos² − sin², which MaxAngle keeps at zero or above. At angle 0 it is 1
                // and the crop is the whole picture, so 400×300 gives 400×300.
                double det = c * c - s * s;
                w = (o.Width * c - o.Height * s) / det;
                h = (o.Height * c - o.Width * s) / det;
            }
        }
        var box = CanvasSize;
        return new PhotoRect((box.Width - w) / 2, (box.Height - h) / 2, w, h);
    }

    /// <summary>
    /// <para lang="ja">直感的フレーム座標→基準画像座標。反転は回転より先に外側へかかる。</para>
    /// <para lang="en">Intuitive frame coordinates to source coordinates. Flipping is always applied outer to the turns.</para>
    /// </summary>
    internal (double X, double Y) ToSource(double x, double y)
    {
        var box = CanvasSize;
        var o = OrientedSize;
        var p = Unrotate(x - box.Width / 2, y - box.Height / 2);

        double ux = p.X + o.Width / 2, uy = p.Y + o.Height / 2;
        double ww = o.Width, hh = o.Height;
        for (int i = 0; i < Turns; i++)
        {
            // Each pass undoes one right turn using the current orientation's width, so the sizes
            // swap every pass.
            double nx = uy; double ny = ww - ux;
            double swap = hh; hh = ww; ww = swap;
            ux = nx; uy = ny;
        }
        // The mirror is undone last because ToCanvas mirrors first.
        return (Mirrored ? ww - ux : ux, uy);
    }

    /// <summary>
    /// <para lang="ja">基準画像座標→出力画像フレーム座標。</para>
    /// <para lang="en">Source coordinates to output image frame coordinates.</para>
    /// </summary>
    public (double X, double Y) ToCanvas(double x, double y)
    {
        double ux = Mirrored ? SourceWidth - x : x;
        double uy = y;
        double w = SourceWidth, h = SourceHeight;
        for (int i = 0; i < Turns; i++)
        {
            // Each pass is one right turn; a 400×300 source with one turn sends (0,0) to (300,0).
            double nx = h - uy; double ny = ux;
            double swap = h; h = w; w = swap;
            ux = nx; uy = ny;
        }
        var box = CanvasSize;
        double dx = ux - w / 2;
        double dy = uy - h / 2;
        if (Angle != 0)
        {
            var c = Math.Cos(Radians);
            var s = Math.Sin(Radians);
            double rx = dx * c - dy * s;
            dy = dx * s + dy * c;
            dx = rx;
        }
        return (dx + box.Width / 2, dy + box.Height / 2);
    }

    /// <summary>
    /// <para lang="ja">見た目の姿勢→基準画像上の配置。</para>
    /// <para lang="en">Intuitive pose to the placement on the source picture.</para>
    /// </summary>
    public PastedPose PlacementOf(PastedPose pose)
    {
        var position = ToSource(pose.X, pose.Y);
        int orient = Angle + 90 * Turns;

        // Under mirroring the pose angle runs against the frame's orientation; PoseOnCanvas
        // reverses this exactly.
        double angle = Mirrored ? orient - pose.Angle : pose.Angle - orient;
        return pose with
        {
            X = position.X,
            Y = position.Y,
            Angle = PastedPose.Normalize(angle),
            Mirrored = pose.Mirrored ^ Mirrored,
        };
    }

    /// <summary>
    /// <para lang="ja">基準画像上の配置→出力フレーム上の姿勢。</para>
    /// <para lang="en">Placement on the source picture to the pose on the output frame.</para>
    /// </summary>
    public PastedPose PoseOnCanvas(PastedPose placement)
    {
        var position = ToCanvas(placement.X, placement.Y);
        double angle = Angle + 90 * Turns + (Mirrored ? -placement.Angle : placement.Angle);
        return placement with
        {
            X = position.X,
            Y = position.Y,
            Angle = PastedPose.Normalize(angle),
            Mirrored = placement.Mirrored ^ Mirrored,
        };
    }

    private (double X, double Y) Unrotate(double dx, double dy)
    {
        if (Angle == 0) return (dx, dy);
        var c = Math.Cos(Radians);
        var s = Math.Sin(Radians);
        // This rotates by the negative angle, the inverse of the rotation in ToCanvas.
        return (dx * c + dy * s, -dx * s + dy * c);
    }
}
