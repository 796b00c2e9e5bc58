namespace GenieTake.Core;

/// <summary>
/// The Blur effect, in place: a separable box blur, three passes, mirrored at the edges —
/// three passes of a box approximate a Gaussian.
/// </summary>
public static class Nv12Blur
{
    const int Passes = 3;

    // Two scratch arrays reused across calls on the calling thread; ThreadStatic so concurrent
    // callers never share them.
    [ThreadStatic] static int[]? _grid;
    [ThreadStatic] static int[]? _line;

    /// <summary>Blurs <paramref name="rect"/> of a full-range NV12 frame in place. Frame sides are
    /// even and the rect snaps to even bounds inside the frame, so the half-size chroma planes line up.
    /// The radius is at least <see cref="Radius"/>, and grows with the rect up to half its shorter
    /// side, capped at an eighth of the frame height.</summary>
    public static void Blur(Span<byte> nv12, int width, int height, PixelRect rect)
    {
        if (width <= 0 || height <= 0 || width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException($"An NV12 frame needs even, positive sides, not {width}x{height}.");
        var frameLength = width * height;
        if (frameLength * 3 / 2 > nv12.Length)
            throw new ArgumentException(
                $"An NV12 {width}x{height} frame is {frameLength * 3 / 2} bytes.", nameof(nv12));

        if (rect.Width <= 0 || rect.Height <= 0) return;

        // Start edges round down to even and clamp into the frame, so X = 3 gives x0 = 2.
        int x0 = Math.Clamp(Math.Max(rect.X, 0) & ~1, 0, width);
        int y0 = Math.Clamp(Math.Max(rect.Y, 0) & ~1, 0, height);
        // The exclusive end rounds up to even: X = 3, Width = 4 gives 3 + 4 + 1 = 8. The long sum
        // keeps a huge rect from overflowing int.
        int x1 = Math.Clamp((int)Math.Min((long)rect.X + rect.Width + 1, width) & ~1, 0, width);
        int y1 = Math.Clamp((int)Math.Min((long)rect.Y + rect.Height + 1, height) & ~1, 0, height);
        if (x1 <= x0 || y1 <= y0) return;

        // At 1080 rows the floor is 18; a 200x100 rect gives min(50, 135) = 50, so the radius is
        // 50.
        int radius = Math.Max(Radius(height),
            Math.Min(Math.Min(x1 - x0, y1 - y0) / 2, height / 8));

        BlurPlane(nv12[..frameLength], width, height, 1, (x0, y0, x1, y1), radius);
        // Interleaved chroma: U starts at offset 0 and V at offset 1, each read every second byte
        // at half size and half the radius, never below 1.
        for (int plane = 0; plane < 2; plane++)
            BlurPlane(nv12[(frameLength + plane)..], width / 2, height / 2, 2,
                (x0 / 2, y0 / 2, x1 / 2, y1 / 2), Math.Max(1, radius / 2));
    }

    /// <summary>Base radius in pixels: a sixtieth of the frame height, at least 8.</summary>
    public static int Radius(int frameHeight) => Math.Max(8, frameHeight / 60);

    static void BlurPlane(Span<byte> plane, int columns, int rows, int step,
        (int X0, int Y0, int X1, int Y1) area, int radius)
    {
        // The grid must cover the rect grown by the pass-propagation margin (3r, see below), or
        // the blur at its edge reads a mirrored wrong neighbour instead of the true sample.
        int margin = Passes * radius;
        int left = Math.Max(0, area.X0 - margin), top = Math.Max(0, area.Y0 - margin);
        int right = Math.Min(columns, area.X1 + margin), bottom = Math.Min(rows, area.Y1 + margin);
        int gridWidth = right - left, gridHeight = bottom - top;
        int rowLength = columns * step;

        // One pass propagates radius into the border, the second needs it and adds radius more:
        // three passes reach 3 * radius, and only then does the output rect stop reading partial sums.
        var grid = _grid;
        if (grid == null || grid.Length < gridWidth * gridHeight)
            _grid = grid = new int[gridWidth * gridHeight];
        for (int y = 0; y < gridHeight; y++)
            for (int x = 0; x < gridWidth; x++)
                grid[y * gridWidth + x] = plane[(top + y) * rowLength + (left + x) * step];

        var line = _line;
        if (line == null || line.Length < Math.Max(gridWidth, gridHeight))
            _line = line = new int[Math.Max(gridWidth, gridHeight)];
        for (int pass = 0; pass < Passes; pass++)
        {
            for (int row = 0; row < gridHeight; row++)
                Box(grid, row * gridWidth, 1, gridWidth, radius, line);
            for (int column = 0; column < gridWidth; column++)
                Box(grid, column, gridWidth, gridHeight, radius, line);
        }

        // Only the snapped rect is written back; the margin is read as context and left untouched.
        for (int y = area.Y0; y < area.Y1; y++)
            for (int x = area.X0; x < area.X1; x++)
                plane[y * rowLength + x * step] = (byte)grid[(y - top) * gridWidth + (x - left)];
    }

    static void Box(int[] grid, int first, int step, int count, int radius, int[] line)
    {
        // The line is copied out first because the loop overwrites grid while the running sum
        // still needs the old values.
        for (int i = 0; i < count; i++) line[i] = grid[first + i * step];

        int width = 2 * radius + 1, sum = 0;
        for (int offset = -radius; offset <= radius; offset++) sum += line[Mirror(offset, count)];
        for (int i = 0; i < count; i++)
        {
            grid[first + i * step] = (sum + width / 2) / width;
            // Slide the window by one sample: add the one entering on the right and drop the one
            // leaving on the left.
            sum += line[Mirror(i + radius + 1, count)] - line[Mirror(i - radius, count)];
        }
    }

    /// <summary>Mirror at the grid's edges without repeating the edge sample — no darkening.</summary>
    static int Mirror(int i, int count)
    {
        // A single sample would make fold zero and the modulo below divide by zero.
        if (count == 1) return 0;

        int fold = 2 * (count - 1);
        // With count = 5, fold = 8, so -2 maps to 2 and 6 maps to 8 - 6 = 2.
        i = Math.Abs(i) % fold;
        return i < count ? i : fold - i;
    }
}
