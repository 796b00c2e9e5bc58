namespace GenieTake.Core.Photo;

/// <summary>The full state of the photo in the editor: the base image, its canvas
/// (straightening, crop, zoom and eraser masks), and the images pasted onto the
/// canvas. Immutable: each edit returns a new state.</summary>
/// <param name="Pixels">The base image. Its size is separate from the canvas.</param>
/// <param name="Frame">The canvas: angle, crop and zoom.</param>
public sealed record PhotoState(PhotoPixels Pixels, PhotoFrame Frame)
{
    /// <summary>The photo's original state: the whole image, no turn, no eraser.</summary>
    public static PhotoState Start(PhotoPixels pixels) => new(pixels, PhotoFrame.Start(pixels.Width, pixels.Height));

    /// <summary>The images pasted onto the canvas, bottom to top. Empty for a
    /// freshly opened photo.</summary>
    public IReadOnlyList<PastedImage> Pasted { get; init; } = [];

    /// <summary>The per-pixel colour edits over the base image — brightness,
    /// contrast, saturation and hue. Part of the state, so they undo and redo.</summary>
    public PhotoAdjustments Adjustments { get; init; }

    /// <summary>Pastes <paramref name="pixels"/> onto the canvas, over everything
    /// already there, centred in the crop and as large as fits it uncut, never
    /// larger than its own size.</summary>
    public PhotoState Paste(PhotoPixels pixels)
    {
        var crop = Frame.Crop;
        // The scale never exceeds 1, so a small image is never enlarged. For a 1600×900 image in
        // an 800×600 crop it is min(0.5, 0.667) = 0.5, giving 800×450.
        var scale = Math.Min(1, Math.Min(crop.Width / pixels.Width, crop.Height / pixels.Height));
        var pose = new PastedPose(
            crop.X + crop.Width / 2, crop.Y + crop.Height / 2,
            pixels.Width * scale, pixels.Height * scale, 0, Mirrored: false);

        // Appended last, so the new image is on top.
        return this with { Pasted = [.. Pasted, new PastedImage(Guid.NewGuid(), pixels, Frame.PlacementOf(pose))] };
    }

    /// <summary>The pose of the pasted image <paramref name="id"/> on the canvas —
    /// null if there is no such image. The editor's handles sit on the rectangle
    /// this returns.</summary>
    public PastedPose? PoseOf(Guid id)
    {
        var image = Find(id);
        return image is null ? null : Frame.PoseOnCanvas(image.Placement);
    }

    /// <summary>Where canvas position <paramref name="x"/>,<paramref name="y"/>
    /// lands in <paramref name="pasted"/>'s own pixels, and how many of its pixels
    /// one source pixel covers — or in the base image when no pasted image is
    /// given. Null when there is no such pasted image.</summary>
    public (double X, double Y, double ScaleX, double ScaleY)? PixelAt(Guid? pasted, double x, double y)
    {
        var (sx, sy) = Frame.ToSource(x, y);
        // With no pasted image, the base image maps one to one.
        if (pasted is not { } id) return (sx, sy, 1, 1);
        if (Find(id) is not { } image) return null;

        var (px, py) = image.ToLocal(sx, sy);
        // Pixels per placement unit. A 200-pixel-wide image placed 100 wide gives 2.
        return (px, py, image.Pixels.Width / image.Placement.Width, image.Pixels.Height / image.Placement.Height);
    }

    /// <summary>The topmost pasted image under canvas position <paramref name="x"/>,
    /// <paramref name="y"/>: a plain image when its rectangle contains the point, a
    /// mark when it paints there or within <paramref name="reach"/> of it.</summary>
    public PastedImage? PastedAt(double x, double y, double reach = 0)
    {
        var (sx, sy) = Frame.ToSource(x, y);

        // A drawn mark only paints part of its image, and where it does not the
        // cursor is empty canvas — skipping these lets a lower one be caught.
        return Pasted.LastOrDefault(p => p.Mark is null
            ? Frame.PoseOnCanvas(p.Placement).Contains(x, y)
            : Paints(p, sx, sy, reach));
    }

    /// <summary>Moves and resizes pasted image <paramref name="id"/> to
    /// <paramref name="pose"/>, given on the canvas.</summary>
    public PhotoState Place(Guid id, PastedPose pose) => Change(id, p => p with { Placement = Frame.PlacementOf(pose) });

    /// <summary>Replaces pasted image <paramref name="id"/>'s pixels — what a brush
    /// stroke on it produces — leaving it where it is.</summary>
    public PhotoState WithPastedPixels(Guid id, PhotoPixels pixels) => Change(id, p => p with { Pixels = pixels });

    /// <summary>
    /// An unknown id still yields a new state with the same images.
    /// </summary>
    public PhotoState Remove(Guid id) => this with { Pasted = [.. Pasted.Where(p => p.Id != id)] };

    /// <summary>Puts the pasted image on top of the others.</summary>
    public PhotoState BringToFront(Guid id)
    {
        var image = Find(id);
        // Find returns null for an empty list, so Pasted[^1] is only read when there is an image.
        // Already on top returns the same state.
        if (image is null || Pasted[^1] == image) return this;
        return this with { Pasted = [.. Pasted.Where(p => p.Id != id), image] };
    }

    /// <summary>Puts the pasted image underneath the others.</summary>
    public PhotoState SendToBack(Guid id)
    {
        var image = Find(id);
        // Already at the bottom returns the same state.
        if (image is null || Pasted[0] == image) return this;
        return this with { Pasted = [image, .. Pasted.Where(p => p.Id != id)] };
    }

    private PastedImage? Find(Guid id) => Pasted.FirstOrDefault(p => p.Id == id);

    /// <summary>This state with one of the pasted images swapped out —
    /// everything else, including the order, unchanged.</summary>
    private PhotoState Change(Guid id, Func<PastedImage, PastedImage> change) =>
        this with { Pasted = [.. Pasted.Select(p => p.Id == id ? change(p) : p)] };

    /// <summary>The next number a numbered callout would carry: one past the
    /// highest among the callouts on the canvas.</summary>
    public int NextNumber => Pasted.Where(p => p.Mark is { Kind: PhotoMarkKind.Number })
        .Select(p => p.Mark!.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Pastes a freshly painted mark: its colours on a transparent
    /// image, placed so its anchor lands at <paramref name="x"/>,<paramref name="y"/>.
    /// The anchor defaults to the image's centre.</summary>
    public PhotoState AddMark(PhotoMark mark, PhotoPixels pixels, double x, double y,
        (double X, double Y)? anchor = null)
    {
        var (ax, ay) = anchor ?? (pixels.Width / 2.0, pixels.Height / 2.0);
        // The pose is the image's centre, so the anchor is moved onto x,y. For 40×20 pixels with
        // anchor 10,5 at 100,100, the centre is 110,105. The mark is painted at one pixel per
        // canvas unit.
        var pose = new PastedPose(x + pixels.Width / 2.0 - ax, y + pixels.Height / 2.0 - ay,
            pixels.Width, pixels.Height, 0, Mirrored: false);
        return this with
        {
            Pasted =
            [
                .. Pasted,
                new PastedImage(Guid.NewGuid(), pixels, Frame.PlacementOf(pose)) { Mark = mark, MarkAnchor = (ax, ay) },
            ],
        };
    }

    /// <summary>Swaps pasted image <paramref name="id"/>'s mark and pixels for a new
    /// mark and its re-rendered pixels, keeping the image's scale and keeping its
    /// anchored point where it was — how a mark is edited in place.
    /// <paramref name="anchor"/> is the anchor on the new pixels, their centre by
    /// default.</summary>
    public PhotoState WithMark(Guid id, PhotoMark mark, PhotoPixels pixels,
        (double X, double Y)? anchor = null)
    {
        if (Find(id) is not { } image) return this;

        // Keeps where the image is put and how big its pixels map to, and only
        // re-anchors it on the new pixels — moving it instead made a mark hop.
        var (ax, ay) = image.MarkAnchor ?? (image.Pixels.Width / 2.0, image.Pixels.Height / 2.0);
        // The old anchor's position in source coordinates. The new pixels are re-anchored so their
        // anchor lands here again.
        var (px, py) = image.FromLocal(ax, ay);
        (ax, ay) = anchor ?? (pixels.Width / 2.0, pixels.Height / 2.0);
        // The placement-per-pixel ratio is kept, so the new pixels show at the same scale. With a
        // ratio of 2, new pixels 30 wide get a placement 60 wide.
        var (sx, sy) = (image.Placement.Width / image.Pixels.Width, image.Placement.Height / image.Pixels.Height);
        var moved = image with
        {
            Pixels = pixels,
            Placement = image.Placement with { Width = pixels.Width * sx, Height = pixels.Height * sy, X = 0, Y = 0 },
        };
        // The new anchor is found with the placement at 0,0, and its offset from the old point
        // becomes the final X and Y.
        var (dx, dy) = moved.FromLocal(ax, ay);
        var placement = moved.Placement with
        {
            X = px - dx, Y = py - dy,
        };

        return this with
        {
            Pasted = [.. Pasted.Select(p => p.Id == id
                ? p with { Pixels = pixels, Placement = placement, Mark = mark, MarkAnchor = (ax, ay) }
                : p)],
        };
    }

    /// <summary>The pasted mark painted at canvas position <paramref name="x"/>,
    /// <paramref name="y"/>, or null — the last one, so the one on top.
    /// <paramref name="skipFills"/> lets a click into a filled shape's interior pass
    /// through to a lower mark, where a click on its outline still picks it up.</summary>
    public PastedImage? MarkAt(double x, double y, double reach = 0, bool skipFills = false)
    {
        var (sx, sy) = Frame.ToSource(x, y);

        // Only marks count here. With skipFills, a filled interior is passed over.
        return Pasted.LastOrDefault(p => p.Mark is not null
                                          && Paints(p, sx, sy, reach)
                                          && (!skipFills || !InsideFill(p, sx, sy, reach)));
    }

    /// <summary>Erases marks along the segment <paramref name="x0"/>,
    /// <paramref name="y0"/> to <paramref name="x1"/>,<paramref name="y1"/>: every
    /// mark with ink within <paramref name="reach"/> of it is gone entire, never cut
    /// down. The pass samples the segment at the marks' ink scale, so a fast one
    /// cannot skip one. Empty canvas is a no-op.</summary>
    public PhotoState EraseMarks(double x0, double y0, double x1, double y1, double reach)
    {
        // Non-finite input is rejected up front and leaves the state unchanged.
        if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1)
            || !double.IsFinite(reach)) return this;

        // Trimmed to the canvas first: an off-screen stretch can never reach a
        // mark, and walking it would take needlessly many steps.
        var (width, height) = Frame.CanvasSize;
        // The canvas is widened by the reach on every side, since a stroke just off the canvas can
        // still touch a mark at its edge.
        if (Clip(x0, y0, x1, y1, -reach, -reach, width + reach, height + reach) is not { } segment) return this;

        var (ax, ay, bx, by) = segment;
        // The length is the larger of the two axis spans, not the straight-line distance, so no
        // step moves further than the step size on either axis.
        var length = Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay));

        // The reach, capped, sets how far apart the walk's steps may lie.
        var window = Math.Min(64, Math.Ceiling(reach));

        // Every mark the stroke comes within reach of at any step is dropped.
        var kept = Pasted.Where((p, index) => p.Mark is not { } mark || !Stroked(index))
            .ToList();
        // The same instance is returned when nothing was erased.
        return kept.Count != Pasted.Count ? this with { Pasted = kept } : this;

        bool Stroked(int index)
        {
            var image = Pasted[index];
            // The walk's step for a drawn mark is half the probe window in pixels, times the
            // image's smaller placement-per-pixel ratio; other marks step by 1. With reach 10 and
            // a mark placed at twice its pixel size, the step is 5 × 2 = 10.
            var drawn = image.Mark!.IsDrawn
                ? Math.Max(1, window / 2) * Math.Min(image.Placement.Width / image.Pixels.Width,
                    image.Placement.Height / image.Pixels.Height)
                : 1;
            // The 0.001 floor keeps a zero-sized placement from dividing by zero. A 100-long
            // segment with a step of 10 gives 10 steps, so 11 samples including both ends.
            var steps = (int)Math.Ceiling(length / Math.Max(0.001, drawn));
            for (var step = 0; step <= steps; step++)
            {
                // A zero-length segment gives zero steps and samples its single point once.
                var fraction = steps == 0 ? 0 : (double)step / steps;
                var (sx, sy) = Frame.ToSource(ax + ((bx - ax) * fraction), ay + ((by - ay) * fraction));
                if (!Paints(image, sx, sy, reach)) continue;

                // A mark covered there by a pasted image above it is out of the
                // eraser's reach at that point.
                if (Pasted.Skip(index + 1).Any(p => p.Mark is null && Paints(p, sx, sy, 0))) continue;
                return true;
            }
            return false;
        }
    }

    /// <summary>Clips segment <paramref name="x0"/>,<paramref name="y0"/> to
    /// <paramref name="x1"/>,<paramref name="y1"/> to the rectangle by Liang–Barsky, or
    /// null when it misses it entirely.</summary>
    private static (double X0, double Y0, double X1, double Y1)? Clip(
        double x0, double y0, double x1, double y1, double left, double top, double right, double bottom)
    {
        double entry = 0, exit = 1, dx = x1 - x0, dy = y1 - y0;
        foreach (var (delta, side) in new[]
                     { (-dx, x0 - left), (dx, right - x0), (-dy, y0 - top), (dy, bottom - y0) })
        {
            // A segment along an edge: beyond it the whole segment is out.
            if (delta == 0)
            {
                // Parallel to this edge and outside it.
                if (side < 0) return null;
                continue;
            }

            var fraction = side / delta;
            // A negative delta marks an edge the segment enters through, and a positive one an
            // edge it leaves through. From x = −10 to 10 with left = 0, the entry is 0.5.
            if (delta < 0) entry = Math.Max(entry, fraction);
            else exit = Math.Min(exit, fraction);
            // The entry past the exit means no part lies inside.
            if (entry > exit) return null;
        }
        return (x0 + (entry * dx), y0 + (entry * dy), x0 + (exit * dx), y0 + (exit * dy));
    }

    /// <summary>Whether source position <paramref name="sx"/>,<paramref name="sy"/> lies
    /// inside <paramref name="image"/>'s filled ellipse or rectangle, inset by its outline
    /// and <paramref name="reach"/> — the interior <see cref="MarkAt"/> lets a click pass
    /// through. An unfilled shape has no interior.</summary>
    private static bool InsideFill(PastedImage image, double sx, double sy, double reach)
    {
        if (image is not
            {
                Mark: { Kind: PhotoMarkKind.Ellipse or PhotoMarkKind.Rectangle, ShapeFill: not null } mark,
                MarkAnchor: { } anchor,
            }) return false;

        var (px, py) = image.ToLocal(sx, sy);
        (double X, double Y) a = mark.Points[0], b = mark.Points[^1];
        // The shape's points are offset from the anchor, and the first and last points are
        // opposite corners. This is their midpoint in the image's pixels.
        var (cx, cy) = (anchor.X + ((a.X + b.X) / 2), anchor.Y + ((a.Y + b.Y) / 2));

        // Inset by half the outline's thickness and by the reach, so a click on
        // the outline still lands on it.
        var passable = mark.Thickness / 2.0 + reach;
        // For a 40×20 shape with thickness 4 and reach 3, the inset is 5, so the half-sizes become
        // 15×5.
        var halfWidth = Math.Abs(b.X - a.X) / 2 - passable;
        var halfHeight = Math.Abs(b.Y - a.Y) / 2 - passable;
        // A shape too thin for the inset has no interior, so a click anywhere on it picks it up.
        if (halfWidth <= 0 || halfHeight <= 0) return false;

        var nx = (px - cx) / halfWidth;
        var ny = (py - cy) / halfHeight;
        return mark.Kind != PhotoMarkKind.Rectangle
            ? nx * nx + ny * ny < 1
            : Math.Abs(nx) < 1 && Math.Abs(ny) < 1;
    }

    /// <summary>Whether <paramref name="image"/> paints something at source position
    /// <paramref name="sx"/>,<paramref name="sy"/>, or — for a drawn mark — within
    /// <paramref name="drawnReach"/> of it, capped at 64 pixels.</summary>
    private static bool Paints(PastedImage image, double sx, double sy, double drawnReach)
    {
        var (px, py) = image.ToLocal(sx, sy);
        var (width, height) = (image.Pixels.Width, image.Pixels.Height);
        // Only drawn marks get a margin around their pixels, and it never exceeds 64.
        var drawn = image.Mark?.IsDrawn == true ? (int)Math.Min(64, Math.Ceiling(drawnReach)) : 0;
        if (px < -drawn || py < -drawn || px >= width + drawn || py >= height + drawn) return false;

        // A callout's ink is glyphs its stroke never covers, and what is drawn
        // around the point is the little brush, not the text beside it — so a text
        // image counts as painted wherever the cursor falls inside its rectangle.
        // Probing its alpha would let you grab its edge but never its middle, and
        // erase around letters you left behind while the text stood untouched.
        if (image.Mark?.Kind == PhotoMarkKind.Text) return true;

        // Probes a small square around the point, scaled with the reach, so the
        // little marks a pass leaves in their wake are still picked up too.
        var column = (int)Math.Floor(px);
        var line = (int)Math.Floor(py);
        // Probes a (2·drawn+1)-pixel square clamped to the image, so drawn 2 gives 5×5. Byte 3 of
        // each BGRA pixel is its alpha.
        for (var yy = Math.Max(0, line - drawn); yy <= Math.Min(height - 1, line + drawn); yy++)
        for (var xx = Math.Max(0, column - drawn); xx <= Math.Min(width - 1, column + drawn); xx++)
            if (image.Pixels.Bgra[(yy * width + xx) * 4 + 3] > 0) return true;
        return false;
    }

    /// <summary>The ids of the pasted images whose displayed rectangle — turned and
    /// flipped — touches <paramref name="area"/>, in the order the images stand
    /// (bottom first).</summary>
    public IReadOnlyList<Guid> PastedIn(PhotoRect area) =>
        [.. Pasted.Where(p =>
            {
                var bounds = Frame.PoseOnCanvas(p.Placement).Bounds;
                // Uses <=, so rectangles that only share an edge count as touching.
                return bounds.X <= area.X + area.Width && area.X <= bounds.X + bounds.Width
                       && bounds.Y <= area.Y + area.Height && area.Y <= bounds.Y + bounds.Height;
            })
            .Select(p => p.Id)];

    /// <summary>Moves the listed pasted images as one, on the canvas, keeping
    /// their order and everything else where it is.</summary>
    public PhotoState Moved(IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        // && binds tighter than ||, so either no movement or no ids returns the same state.
        if (dx == 0 && dy == 0 || ids.Count == 0) return this;
        return this with
        {
            Pasted = [.. Pasted.Select(p => ids.Contains(p.Id)
                ? p with { Placement = Frame.PlacementOf(Frame.PoseOnCanvas(p.Placement).Moved(dx, dy)) }
                : p)],
        };
    }

    /// <summary>Shifts the listed pasted images — as they stand now — so their
    /// chosen edges line up: <see cref="PhotoAlign.Left"/>, right, top and bottom
    /// line up with the envelope's extremes, centre and middle with its centre.
    /// Rotation enters through the rectangle <see cref="PhotoFrame.PoseOnCanvas"/>
    /// gives.</summary>
    public PhotoState Aligned(IReadOnlyCollection<Guid> ids, PhotoAlign align)
    {
        var rects = Pasted.Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id, p => Frame.PoseOnCanvas(p.Placement).Bounds);
        // Unknown ids drop out. With fewer than two images there is nothing to line up against.
        if (rects.Count < 2) return this;

        // The envelope is taken once, before any image moves.
        var (left, right) = (rects.Values.Min(b => b.X), rects.Values.Max(b => b.X + b.Width));
        var (top, bottom) = (rects.Values.Min(b => b.Y), rects.Values.Max(b => b.Y + b.Height));

        var state = this;
        foreach (var (id, b) in rects)
        {
            var (dx, dy) = align switch
            {
                PhotoAlign.Left => (left - b.X, 0.0),
                PhotoAlign.Centre => ((left + right) / 2 - (b.X + b.Width / 2), 0.0),
                PhotoAlign.Right => (right - b.X - b.Width, 0.0),
                PhotoAlign.Top => (0.0, top - b.Y),
                PhotoAlign.Middle => (0.0, (top + bottom) / 2 - (b.Y + b.Height / 2)),
                _ => (0, bottom - b.Y - b.Height),
            };
            // A zero shift is skipped rather than rebuilding the list.
            if (dx != 0 || dy != 0) state = state.Moved([id], dx, dy);
        }
        return state;
    }
}
