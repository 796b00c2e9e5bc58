using GenieTake.Core;
using GenieTake.Core.Persona;

namespace GenieTake.App.ViewModels;

#region Its window's place on the screen
/// <remarks>A rectangle on the screen.</remarks>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height);

/// <remarks>
/// Everything that makes a Bubble what it is, and stays between runs. Every value is read back
/// through <see cref="Valid"/>: a Size out of range, a zoom outside the source, a pan off the edge.
/// </remarks>
/// <param name="Size">Its Size in device pixels.</param>
/// <param name="X">Where the user left it, that <see cref="SnapToCorner"/> may put right again.</param>
public sealed record BubbleSettings(
    BubbleShape Shape = BubbleShape.Circle, int Size = BubbleGeometry.DefaultSize, int? X = null, int? Y = null,
    BubbleCrop Crop = BubbleCrop.Center, bool Mirror = false, double Zoom = 1,
    double PanX = 0.5, double PanY = 0.5, bool SnapToCorner = true)
{
    /// <remarks><see cref="BubbleGeometry.ClampSize"/>, and <see langword="default"/> for a value outside the enum — Shape and <see cref="Crop"/> may come from a hand-edited file, which then falls back to the defaults rather than keeping a value no <see langword="switch"/> arm will ever match.</remarks>
    public BubbleSettings Valid() => this with
    {
        Shape = Enum.IsDefined(Shape) ? Shape : default,
        Size = BubbleGeometry.ClampSize(Size),
        Crop = Enum.IsDefined(Crop) ? Crop : default,
        Zoom = double.IsNaN(Zoom) ? 1 : Math.Clamp(Zoom, 1, 4),
        PanX = double.IsNaN(PanX) ? 0.5 : Math.Clamp(PanX, 0, 1),
        PanY = double.IsNaN(PanY) ? 0.5 : Math.Clamp(PanY, 0, 1),
    };
}
#endregion

/// <summary>Its place on the screen, and its Size.</summary>
public static class BubbleGeometry
{
    /// <summary>The range a Bubble's Size may take.</summary>
    public const int MinSize = 120, MaxSize = 480;

    #region Where a window sits, and the size it starts at
    /// <summary>The size a first run and a reset both start it at, so the coded and persisted defaults cannot drift.</summary>
    public const int DefaultSize = 200;

    /// <summary>The gap it keeps from the screen edge it snaps to.</summary>
    /// <remarks>Scaled by the DPI, since the rect's coordinates are device pixels.</remarks>
    public const int Margin = 24;
    #endregion

    /// <summary>A scroll-wheel notch's share of its Size.</summary>
    public const int WheelStep = 20;

    public static int ClampSize(int size) => Math.Clamp(size, MinSize, MaxSize);

    /// <summary>The Size after a wheel turn, in whole <see cref="WheelStep"/>s per notch.</summary>
    /// <remarks>Multiplied as a <see cref="long"/>, since a misbehaving wheel device can report an extreme <paramref name="delta"/>.</remarks>
    public static int Wheel(int size, int delta) => ClampSize(size + (int)(delta * (long)WheelStep / 120));

    /// <summary>The place it snaps to — a corner, or simply held on the screen.</summary>
    /// <param name="window">Its place as it was left.</param>
    /// <param name="workArea">The part of the screen apps may use.</param>
    /// <param name="scale">Converts <see cref="Margin"/> from its 96-DPI value to this screen's.</param>
    /// <param name="toCorner">Whether to pick the corner — left alone, it is held on the screen where it was left.</param>
    public static (int X, int Y) Snap(ScreenRect window, ScreenRect workArea, double scale, bool toCorner = true)
    {
        // Min comes before Max, so a window larger than the work area lines up with its left or
        // top edge. A window 150 wide at X=30 in a work area 0..100 gives Min(30, -50) = -50, then
        // Max(-50, 0) = 0.
        if (!toCorner)
            // Held where it was left, only brought back when it has been dragged off the screen.
            return (Math.Max(Math.Min(window.X, workArea.X + workArea.Width - window.Width), workArea.X),
                    Math.Max(Math.Min(window.Y, workArea.Y + workArea.Height - window.Height), workArea.Y));

        // At 150 % scale, 24 becomes 36 device pixels.
        var margin = (int)Math.Round(Margin * scale);
        // Compares the centres doubled, so odd sizes need no rounding.
        var left = 2L * window.X + window.Width < 2L * workArea.X + workArea.Width;
        // The test is strict, so an exactly centred window goes to the right or the bottom. With
        // y=400, height 200 in a work area 0..1000: 1000 < 1000 is false, so it goes to the
        // bottom.
        var top = 2L * window.Y + window.Height < 2L * workArea.Y + workArea.Height;

        var x = left
            ? workArea.X + margin
            : workArea.X + workArea.Width - margin - window.Width;
        var y = top
            ? workArea.Y + margin
            : workArea.Y + workArea.Height - margin - window.Height;

        // Never above or left of the work area, even when it is smaller than the window.
        return (Math.Max(x, workArea.X + margin), Math.Max(y, workArea.Y + margin));
    }

    /// <summary>The top of the badge, centred on the window's top or bottom edge and kept inside the work area.</summary>
    /// <param name="y">Its window's top.</param>
    /// <param name="pixels">Its window's size in device pixels.</param>
    /// <param name="badgeHeight">Its badge's height.</param>
    /// <param name="waveHeight">The Wave's height.</param>
    /// <param name="workTop">The part of the screen apps may use: its top edge</param>
    /// <param name="workBottom">The part of the screen apps may use: its bottom edge</param>
    public static int BadgeY(int y, int pixels, int badgeHeight, int waveHeight, int workTop, int workBottom)
    {
        // The badge centres on the window's top edge unless the Wave would no longer fit below the
        // window, and then it moves to the bottom edge. With y=800, pixels=200, wave 40,
        // workBottom 1040 it stays on top; at y=801 it moves to the bottom.
        var top = (y + pixels + waveHeight > workBottom ? y + pixels : y) - badgeHeight / 2;
        // Min comes before Max, so workTop wins when the work area is shorter than the badge.
        return Math.Max(workTop, Math.Min(top, workBottom - badgeHeight));
    }

    #region The crop a Bubble is cut from, off the webcam
    /// <summary>Where to crop from, from its settings and the tracked face's centre.</summary>
    /// <remarks><paramref name="followed"/> is the face's centre in source pixels, or <see langword="null"/> when no face is tracked, which crops around the source's centre.</remarks>
    public static PixelRect Crop(BubbleSettings settings, (double X, double Y)? followed) => settings.Crop switch
    {
        BubbleCrop.Manual => CropAt(settings.PanX * GenieConstants.FrameWidth, settings.PanY * GenieConstants.FrameHeight, settings.Zoom),
        // Same zoom: switching crop modes stays at the size.
        BubbleCrop.FollowFace => followed is { } face
            ? CropAt(face.X, face.Y, settings.Zoom)
            : CropAt(960, 540, settings.Zoom),
        _ => CenterCrop,
    };

    /// <summary>A square cut centered there at that zoom, clamped inside the source.</summary>
    /// <remarks>Shared by both off-center crop modes, so its result and its edge cases match.</remarks>
    private static PixelRect CropAt(double centerX, double centerY, double zoom)
    {
        // Its side in source pixels: 1080 when zoomed out, smaller when zoomed in.
        var side = (int)Math.Round(GenieConstants.FrameHeight / Math.Clamp(zoom, 1, MaxZoom));
        // With zoom in [1, MaxZoom], side stays within 270..1080. The upper bounds are then never
        // negative and Clamp never gets min > max. At zoom 2, side is 540, and a centre X of 100
        // clamps x to 0.
        var x = Math.Clamp((int)Math.Round(centerX - side / 2.0), 0, GenieConstants.FrameWidth - side);
        var y = Math.Clamp((int)Math.Round(centerY - side / 2.0), 0, GenieConstants.FrameHeight - side);
        return new PixelRect(x, y, side, side);
    }

    /// <summary>The zoom after a wheel turn.</summary>
    /// <remarks>Each notch zooms by a tenth; clamped to [1, <see cref="MaxZoom"/>].</remarks>
    public static double ZoomBy(double zoom, int delta) => Math.Clamp(zoom * Math.Pow(1.1, delta / 120.0), 1, MaxZoom);

    /// <summary>The pan after a drag of <paramref name="dx"/>, <paramref name="dy"/> device pixels across the Bubble.</summary>
    public static (double PanX, double PanY) Pan(BubbleSettings start, int dx, int dy, int bubblePixels)
    {
        // A hand-edited settings file can hold a size outside the slider's own bounds.
        if (bubblePixels <= 0) return (start.PanX, start.PanY);

        // Source pixels per Bubble pixel: the crop is a square, as is the Bubble.
        var source = GenieConstants.FrameHeight / Math.Clamp(start.Zoom, 1, MaxZoom);
        // At zoom 2 the crop is 540 source pixels across; on a 270-pixel Bubble each dragged pixel
        // moves the pan 2 source pixels.
        var perPixel = source / bubblePixels;
        // Negated in a horizontal mirror, so the picture moves the way the drag does.
        var x = start.PanX * GenieConstants.FrameWidth - dx * perPixel * (start.Mirror ? -1 : 1);
        // Subtracted, so a drag to the right moves the crop left and the picture follows the hand.
        var y = start.PanY * GenieConstants.FrameHeight - dy * perPixel;

        // Half the crop stays inside the source on each side, so the pan never runs off an edge.
        var half = source / 2;
        // half is at most 540, so these bounds are always in order.
        x = Math.Clamp(x, half, GenieConstants.FrameWidth - half);
        y = Math.Clamp(y, half, GenieConstants.FrameHeight - half);
        // Stored as fractions of the source, the same way Crop reads PanX and PanY back.
        return (x / GenieConstants.FrameWidth, y / GenieConstants.FrameHeight);
    }

    /// <summary>The furthest the crop zooms in.</summary>
    public const double MaxZoom = 4;

    /// <summary>The fixed center crop: 1080 px square at x=420..1500.</summary>
    /// <remarks>Width=1080, height=1080.</remarks>
    public static PixelRect CenterCrop { get; } = new(420, 0, 1080, 1080);
    #endregion
}
