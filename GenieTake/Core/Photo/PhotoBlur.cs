namespace GenieTake.Core.Photo;

/// <summary>
/// Redaction that cannot be undone from the result itself. Pixelation and a solid
/// bar destroy the hidden colours outright; the blur averages premultiplied colour,
/// so transparent pixels carry none of their colour data into the result.
///
/// The area is given in canvas coordinates and the layer may be scaled or turned,
/// so the mask is worked out backwards: every output pixel of the area is mapped
/// through the layer's own transform to the source pixel it should show.
/// </summary>
public static class PhotoBlur
{
    // Three passes of a box blur approximate a gaussian; one pass leaves the shapes,
    // three smear them.
    private const int Passes = 3;

    /// <summary>
    /// One radius for the blur and the pixelation blocks alike: at least 10, growing with
    /// the layer's long side and with a fifth of the area's short side, the latter capped at 120.
    /// </summary>
    public static int RadiusFor(int width, int height, double shortSide) =>
        Math.Max(Math.Max(10, (int)Math.Round(Math.Max(width, height) / 150.0)),
                 (int)Math.Round(Math.Min(shortSide * 0.2, 120)));

    /// <summary>
    /// Returns the state unchanged for an empty area, a missing or degenerate layer transform, or
    /// an area that covers no pixel centre.
    /// </summary>
    public static PhotoState Apply(
        PhotoState state, Guid? pasted, PhotoRect area, PhotoBlurStyle style = PhotoBlurStyle.Blur)
    {
        // The negated tests also reject NaN sizes.
        if (!(area.Width > 0) || !(area.Height > 0)) return state;

        // canvas -> layer pixels, as an affine map
        var origin = state.PixelAt(pasted, 0, 0);
        // Unit steps along canvas x and y give the linear part of the map. (e, g) is the image of
        // canvas x, and (f, i) the image of canvas y. This holds only if PixelAt is affine.
        var right = state.PixelAt(pasted, 1, 0);
        var down = state.PixelAt(pasted, 0, 1);
        if (origin is null || right is null || down is null) return state;

        var e = right.Value.X - origin.Value.X; var f = down.Value.X - origin.Value.X;
        var g = right.Value.Y - origin.Value.Y; var i = down.Value.Y - origin.Value.Y;
        var det = e * i - f * g;
        if (Math.Abs(det) < 1e-12) return state; // a degenerate transform maps everything to a line

        // An id that is not in Pasted makes First throw.
        var layer = pasted is { } id
            ? state.Pasted.First(p => p.Id == id).Pixels
            : state.Pixels;
        int w = layer.Width, h = layer.Height;

        // Which layer pixels the area touches: the bounding box of the four corners,
        // and then every pixel in it is tested, since a turned layer leaves parts of
        // the box outside the area.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (cx, cy) in new[] {
            (area.X, area.Y), (area.X + area.Width, area.Y),
            (area.X, area.Y + area.Height), (area.X + area.Width, area.Y + area.Height),
        })
        {
            double sx = origin.Value.X + cx * e + cy * f;
            double sy = origin.Value.Y + cx * g + cy * i;
            minX = Math.Min(minX, sx); maxX = Math.Max(maxX, sx);
            minY = Math.Min(minY, sy); maxY = Math.Max(maxY, sy);
        }
        // The box is clamped to the layer, and x1 and y1 are exclusive.
        int x0 = Math.Max(0, (int)Math.Floor(minX)), y0 = Math.Max(0, (int)Math.Floor(minY));
        int x1 = Math.Min(w, (int)Math.Ceiling(maxX)), y1 = Math.Min(h, (int)Math.Ceiling(maxY));
        if (x0 >= x1 || y0 >= y1) return state;

        // The preimage of the area, pixel by pixel, inverted back into canvas space:
        // if the mapped centre falls inside the rectangle the pixel is redacted.
        var inside = new bool[(x1 - x0) * (y1 - y0)];
        bool any = false;
        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
            {
                double dx = px + 0.5 - origin.Value.X;
                double dy = py + 0.5 - origin.Value.Y;
                // This is the inverse of the 2×2 matrix [e f; g i], applied to the offset from the
                // origin.
                double cx = (i * dx - f * dy) / det;
                double cy = (e * dy - g * dx) / det;
                // The edges count as inside.
                if (cx >= area.X && cy >= area.Y && cx <= area.X + area.Width && cy <= area.Y + area.Height)
                    any = inside[(py - y0) * (x1 - x0) + (px - x0)] = true;
            }
        if (!any) return state;

        // The blur's kernel is in layer pixels, so a 100×100 area squashed onto a
        // 100-pixel picture and the same area on a 4000-pixel photo demand very
        // different radii. The map's local scale is the square root of its
        // determinant — how much one canvas pixel is in layer pixels.
        var radius = RadiusFor(w, h, Math.Min(area.Width, area.Height) * Math.Sqrt(Math.Abs(det)));

        // Blur and any other style value fall through to the blur.
        var result = style switch
        {
            PhotoBlurStyle.Pixelate => Pixelated(layer, x0, y0, x1, y1, inside, radius),
            PhotoBlurStyle.BlackBar => BlackedOut(layer, x0, y0, x1, y1, inside),
            _ => Blurred(layer, x0, y0, x1, y1, inside, radius),
        };

        return pasted is { } pid
            ? state.WithPastedPixels(pid, result)
            : state with { Pixels = result };
    }

    /// <summary>
    /// Plain pixelation: each cell takes the alpha-weighted average of the covered
    /// pixels in it.
    /// </summary>
    private static PhotoPixels Pixelated(
        PhotoPixels pixels, int x0, int y0, int x1, int y1, bool[] inside, int block)
    {
        int width = pixels.Width;
        // Cells of about `block` pixels, stretched to divide the covered box evenly.
        int bw = x1 - x0, bh = y1 - y0;
        // Integer division gives at least one cell per axis. For example, a 250-pixel-wide box
        // with block 60 gets 4 columns, each 62.5 pixels wide.
        int columns = Math.Max(1, bw / block), rows = Math.Max(1, bh / block);
        // Multiplying before dividing keeps the index in 0…rows-1. For example, with bh 100 and
        // rows 3, offset 99 gives 297 / 100 = 2.
        int CellOf(int px, int py) => (py - y0) * rows / bh * columns + (px - x0) * columns / bw;
        int cells = columns * rows;
        var source = pixels.Bgra;

        // Sums as doubles, weighted by each pixel's alpha, so a nearly transparent pixel
        // cannot drag its cell's average towards black.
        var sums = new double[(cells + 1) * 4];
        var counts = new int[cells + 1]; // the extra cell sums the whole area

        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
            {
                if (!inside[(py - y0) * (x1 - x0) + (px - x0)]) continue;
                int i = (py * width + px) * 4;
                double a = source[i + 3];
                // Every covered pixel is added both to its own cell and to the whole-area slot at
                // index `cells`.
                Span<int> into = [CellOf(px, py), cells];
                foreach (int cell in into)
                {
                    sums[cell * 4 + 0] += source[i + 0] * a;
                    sums[cell * 4 + 1] += source[i + 1] * a;
                    sums[cell * 4 + 2] += source[i + 2] * a;
                    sums[cell * 4 + 3] += a;
                    counts[cell]++;
                }
            }

        // A cell covered by fewer than a quarter block of pixels takes the fullest
        // neighbour's colour instead, or the whole area's if no neighbour is full enough,
        // so a sparse cell never shows its few pixels nearly unchanged.
        int fullEnough = block * block / 4;
        var target = new int[cells];
        for (int cell = 0; cell < cells; cell++)
        {
            target[cell] = cell;
            // Empty cells and full cells keep themselves.
            if (counts[cell] == 0 || counts[cell] >= fullEnough) continue;
            target[cell] = cells; // the whole area unless a neighbour qualifies
            var cx = cell % columns; var cy = cell / columns;
            // The cell itself lies under the threshold, so it never qualifies as its own
            // neighbour. Ties keep the first full neighbour found in scan order.
            for (int dy = Math.Max(0, cy - 1); dy <= Math.Min(rows - 1, cy + 1); dy++)
                for (int dx = Math.Max(0, cx - 1); dx <= Math.Min(columns - 1, cx + 1); dx++)
                    if (counts[dy * columns + dx] >= fullEnough &&
                        (target[cell] == cells || counts[dy * columns + dx] > counts[target[cell]]))
                        target[cell] = dy * columns + dx;
        }

        // A sparse cell's pixels are folded into the cell it borrows from.
        var borrowed = (double[])sums.Clone();
        var weighted = (int[])counts.Clone();
        for (int cell = 0; cell < cells; cell++)
            if (target[cell] != cell && target[cell] != cells)
            {
                for (int ch = 0; ch < 4; ch++) borrowed[target[cell] * 4 + ch] += sums[cell * 4 + ch];
                weighted[target[cell]] += counts[cell];
            }

        var average = new byte[(cells + 1) * 4];
        for (int cell = 0; cell <= cells; cell++)
        {
            if (weighted[cell] == 0) continue; // stays transparent, nothing to redact
            double a = borrowed[cell * 4 + 3];
            for (int ch = 0; ch < 3; ch++)
                average[cell * 4 + ch] = a > 0 ? ToByte((float)(borrowed[cell * 4 + ch] / a)) : (byte)0;
            average[cell * 4 + 3] = ToByte((float)(a / weighted[cell]));
        }

        // Only the covered pixels change.
        var result = (byte[])source.Clone();
        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
            {
                if (!inside[(py - y0) * bw + (px - x0)]) continue;
                // Each pixel takes its cell's target, so a sparse cell's pixels show the colour
                // they were folded into.
                average.AsSpan(target[CellOf(px, py)] * 4, 4).CopyTo(result.AsSpan((py * width + px) * 4, 4));
            }
        return pixels with { Bgra = result };
    }

    /// <summary>A flat black rectangle over the hidden colour — the classic redaction bar,
    /// which destroys the pixels rather than obscuring them.</summary>
    private static PhotoPixels BlackedOut(
        PhotoPixels pixels, int x0, int y0, int x1, int y1, bool[] inside)
    {
        var result = (byte[])pixels.Bgra.Clone();
        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
                if (inside[(py - y0) * (x1 - x0) + (px - x0)])
                    new byte[] { 0, 0, 0, 255 }.CopyTo(result.AsSpan((py * pixels.Width + px) * 4, 4));
        return pixels with { Bgra = result };
    }

    private static PhotoPixels Blurred(
        PhotoPixels pixels, int x0, int y0, int x1, int y1, bool[] inside, int radius)
    {
        int width = pixels.Width, height = pixels.Height;
        // Enough surround that the kernel draws on real neighbours around the covered box.
        int margin = radius * Passes;
        int rx0 = Math.Max(0, x0 - margin), ry0 = Math.Max(0, y0 - margin);
        int rx1 = Math.Min(width, x1 + margin), ry1 = Math.Min(height, y1 + margin);
        int rw = rx1 - rx0, rh = ry1 - ry0;
        var source = pixels.Bgra;

        // Premultiplied, so transparent pixels carry no colour into the average
        // and the soft outline stays soft instead of dragging in whatever its
        // arbitrary colour data happened to be.
        var region = new float[rw * rh * 4];
        Parallel.For(0, rh, y =>
        {
            for (int rx = 0; rx < rw; rx++)
            {
                int i = ((ry0 + y) * width + rx0 + rx) * 4;
                int o = (y * rw + rx) * 4;
                float a = source[i + 3];
                region[o + 0] = source[i + 0] * a;
                region[o + 1] = source[i + 1] * a;
                region[o + 2] = source[i + 2] * a;
                region[o + 3] = a;
            }
        });

        // Each pass blurs the rows and then the columns, in place on `region`.
        for (int pass = 0; pass < Passes; pass++)
        {
            Parallel.For(0, rh, y => BoxRow(region, y * rw * 4, rw, radius));
            // The number of tiles is rw / ColumnTile rounded up, and the last tile may be
            // narrower.
            Parallel.For(0, (rw + ColumnTile - 1) / ColumnTile, tile =>
                BoxColumns(region, rw, rh, tile * ColumnTile, Math.Min(rw, tile * ColumnTile + ColumnTile), radius));
        }

        // Only the covered pixels change; making every soft edge opaque would fill
        // the shape's bounding box and paint over pixels it never covered.
        var result = (byte[])source.Clone();
        int covered = x1 - x0;
        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
            {
                if (!inside[(py - y0) * covered + (px - x0)]) continue;
                int s = ((py - ry0) * rw + (px - rx0)) * 4;
                int t = (py * width + px) * 4;
                // Dividing by the blurred alpha undoes the premultiplication.
                float a = region[s + 3];
                if (a <= 0) { result.AsSpan(t, 4).Clear(); continue; } // fully transparent after the blur
                for (int ch = 0; ch < 3; ch++) result[t + ch] = ToByte(region[s + ch] / a);
                result[t + 3] = ToByte(a);
            }
        return pixels with { Bgra = result };
    }

    // Running sums, so the cost is per pixel rather than per pixel × radius.
    private static void BoxRow(float[] data, int start, int count, int radius)
    {
        // Reads come from this copy, so writing results into `data` cannot feed into later sums.
        var row = data.AsSpan(start, count * 4).ToArray();
        Span<double> sum = stackalloc double[4];
        int n = 0;
        // The window is x - radius through x + radius. At the edges it is cut short rather than
        // padded, and n counts only the real taps. For example, radius 10 averages 21 pixels
        // inside a row but only 11 at x = 0.
        for (int j = 0; j < Math.Min(radius, count); j++)
        {
            for (int ch = 0; ch < 4; ch++) sum[ch] += row[j * 4 + ch];
            n++;
        }
        for (int x = 0; x < count; x++)
        {
            if (x + radius < count) { for (int ch = 0; ch < 4; ch++) sum[ch] += row[(x + radius) * 4 + ch]; n++; }
            if (x - radius - 1 >= 0) { for (int ch = 0; ch < 4; ch++) sum[ch] -= row[(x - radius - 1) * 4 + ch]; n--; }
            for (int ch = 0; ch < 4; ch++) data[start + x * 4 + ch] = (float)(sum[ch] / n);
        }
    }

    /// <summary>How many columns one vertical pass handles together, so that each row's
    /// part of the tile is read as one contiguous run.</summary>
    private const int ColumnTile = 32;

    // BoxRow's shape for the vertical pass, but over a tile of `to - from` columns whose
    // four-channel pixels sit contiguously within each row.
    private static void BoxColumns(float[] data, int width, int height, int from, int to, int radius)
    {
        // A compact copy of the tile, one row of `columns` pixels after another, read while
        // the sums overwrite `data`.
        int columns = to - from;
        var lines = new float[height * columns * 4];
        for (int row = 0; row < height; row++)
            Array.Copy(data, (row * width + from) * 4, lines, row * columns * 4, columns * 4);

        // columns is never more than ColumnTile, so 128 doubles always cover a tile.
        Span<double> sums = stackalloc double[ColumnTile * 4];
        int taps = 0;

        // The first window before any row has been taken off it, with the same bound
        // as the row pass.
        for (int j = 0; j < Math.Min(radius, height); j++)
        {
            for (int ch = 0; ch < columns * 4; ch++) sums[ch] += lines[j * columns * 4 + ch];
            taps++;
        }
        for (int y = 0; y < height; y++)
        {
            if (y + radius < height) { for (int ch = 0; ch < columns * 4; ch++) sums[ch] += lines[(y + radius) * columns * 4 + ch]; taps++; }
            if (y - radius - 1 >= 0) { for (int ch = 0; ch < columns * 4; ch++) sums[ch] -= lines[(y - radius - 1) * columns * 4 + ch]; taps--; }
            int i = (y * width + from) * 4;
            for (int ch = 0; ch < columns * 4; ch++) data[i + ch] = (float)(sums[ch] / taps);
        }
    }

    private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value), 0, 255);
}
