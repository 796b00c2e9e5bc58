/*
 * Lays out visible children left to right and wraps to a new row when the next child would pass
 * the available width. Measuring and arranging share one pass: measure gives each child unbounded
 * height, and arrange places children using those measured sizes.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace GenieTake.App;

public sealed class WrapPanel : Panel
{
    public double Spacing { get; set; }

    protected override Size MeasureOverride(Size available) => Arrange(available.Width, arrange: false);
    protected override Size ArrangeOverride(Size final)
    {
        Arrange(final.Width, arrange: true);
        return final;
    }

    private Size Arrange(double width, bool arrange)
    {
        double x = 0, y = 0, lineHeight = 0, maxWidth = 0;
        foreach (var child in Children)
        {
            if (!arrange) child.Measure(new Size(width, double.PositiveInfinity));
            if (child.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) continue;
            var s = child.DesiredSize;
            // The x > 0 check keeps an oversized child alone on its row instead of wrapping
            // endlessly.
            if (x > 0 && x + s.Width > width) { x = 0; y += lineHeight + Spacing; lineHeight = 0; }
            if (arrange) child.Arrange(new Rect(x, y, s.Width, s.Height));
            x += s.Width + Spacing; maxWidth = Math.Max(maxWidth, x - Spacing);
            lineHeight = Math.Max(lineHeight, s.Height);
        }
        // maxWidth leaves out the trailing Spacing.
        return new Size(maxWidth, y + lineHeight);
    }
}
