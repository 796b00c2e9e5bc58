using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>One connected display, in the Cocoa space the window will be placed into.</summary>
public readonly record struct MacDisplay(uint Id, InkRect Frame, InkRect Work, double Scale)
{
    /// <summary>Whether the point lies inside this display's frame, not only its work area.</summary>
    public bool Contains(double x, double y) => x >= Frame.X && y >= Frame.Y && x < Frame.X + Frame.Width && y < Frame.Y + Frame.Height;
}

/// <summary>The macOS window's layout, kept apart from the AppKit shell so it runs without a display.</summary>
public static class MacWindowGeometry
{
    /// <summary>
    /// The border strips drawn around a chosen display: four rects tiling the frame's edges.
    /// </summary>
    public static InkRect[] BorderEdges(InkRect display, float thickness)
    {
        // The top and bottom strips span the full width, and the sides fit between them so corners
        // are not covered twice. For a 1000×800 display with thickness 4, the sides are 4×792,
        // starting at Y+4.
        var edges = new List<InkRect>
        {
            new(display.X, display.Y, display.Width, thickness),
            new(display.X, display.Y + display.Height - thickness, display.Width, thickness)
        };
        float side = display.Height - 2 * thickness;
        // A display no taller than two thicknesses gets only the top and bottom strips, which may
        // then overlap.
        if (side > 0)
        {
            edges.Add(new InkRect(display.X, display.Y + thickness, thickness, side));
            edges.Add(new InkRect(display.X + display.Width - thickness, display.Y + thickness, thickness, side));
        }
        return edges.ToArray();
    }

    /// <summary>
    /// The Cocoa modifier flags as the app's modifier bits.
    /// </summary>
    public static int Modifiers(ulong flags) => ((flags & 0x00100000UL) == 0 ? 0 : 2)   // Command
                                              | ((flags & 0x00080000UL) == 0 ? 0 : 1) // Option
                                              | ((flags & 0x00020000UL) == 0 ? 0 : 4) // Shift
                                              | ((flags & 0x00040000UL) == 0 ? 0 : 8);// Control

    /// <summary>The bit <see cref="Modifiers"/> sets for Control.</summary>
    public const int Control = 8;

    /// <summary>Every connected display, ten values each, in the order the values arrived; displays without a size are skipped.</summary>
    public static IReadOnlyList<MacDisplay> Displays(ReadOnlySpan<double> values, int count)
    {
        var result = new List<MacDisplay>();
        // Stops at count or at the last full group of ten, so a short span is never read past its
        // end.
        for (int i = 0; i < count && (i + 1) * 10 <= values.Length; i++)
        {
            var v = values.Slice(i * 10, 10);
            // Values per display are id, frame X/Y/W/H, work X/Y/W/H, then scale; a zero or
            // negative frame size skips the display.
            if (v[3] <= 0 || v[4] <= 0) continue;
            // A scale of zero or less becomes 1.
            result.Add(new MacDisplay((uint)v[0],
                                      new InkRect((float)v[1], (float)v[2], (float)v[3], (float)v[4]),
                                      new InkRect((float)v[5], (float)v[6], (float)v[7], (float)v[8]),
                                      v[9] > 0 ? v[9] : 1));
        }
        return result;
    }

    /// <summary>The index of the display the point is in, -1 if none.</summary>
    public static int DisplayAt(IReadOnlyList<MacDisplay> displays, double x, double y)
    {
        // When frames overlap, the first display in list order wins.
        for (int i = 0; i < displays.Count; i++)
            if (displays[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>A clip card's upper-left in a work area: centred and stacked by slot at the top, else in the lower right corner.</summary>
    public static (float X, float Y) CardPosition(InkRect work, float width, float height, float margin, bool top, int slot) =>
        top ? (work.X + (work.Width - width) / 2, work.Y + margin + slot * (height + margin / 2))
            : (work.X + work.Width - width - margin, work.Y + work.Height - height - margin);
}
