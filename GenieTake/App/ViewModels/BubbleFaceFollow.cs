using GenieTake.Core.Persona;

namespace GenieTake.App.ViewModels;

/// <summary>The crop's center as it eases toward a tracked face box, kept still by a dead zone.</summary>
public sealed class BubbleFaceFollow
{
    /// <summary>The time constant of its ease, in seconds.</summary>
    private const double Seconds = 0.3;

    /// <summary>The <see cref="Center"/> holds still until the face is this far from it, in source pixels.</summary>
    private const double DeadZone = 16;

    /// <summary>
    /// Once moving, it keeps easing until it lands, even inside the dead zone. The dead zone only
    /// decides whether a settled centre starts moving.
    /// </summary>
    private bool _moving;

    /// <summary>Where its crop looks, in source pixels — the source's centre to begin with.</summary>
    public (double X, double Y) Center { get; private set; } = (960, 540);

    /// <summary>One ease step on, returning the new <see cref="Center"/>.</summary>
    /// <remarks>
    /// Exponential ease: 'value += (target - value) * (1 - Math.Exp(-seconds / Seconds))'. 'seconds' is
    /// the tick's actual frame time.
    /// </remarks>
    public (double X, double Y) Step(FaceBox? face, double seconds)
    {
        // With no face, or a frame time of zero or less, the centre holds still.
        if (face is not { } f || seconds <= 0) return Center;
        var target = ((f.X1 + f.X2) / 2.0, (f.Y1 + f.Y2) / 2.0);

        var gap = Math.Sqrt(Math.Pow(target.Item1 - Center.Item1, 2) + Math.Pow(target.Item2 - Center.Item2, 2));
        // A settled center stays put while the face is inside the dead zone.
        if (!_moving && gap < DeadZone) return Center;

        // A 1/30 s frame covers about 10.5 % of the gap; 0.3 s covers about 63 %.
        var fraction = 1 - Math.Exp(-seconds / Seconds);
        Center = (
            Center.Item1 + (target.Item1 - Center.Item1) * fraction,
            Center.Item2 + (target.Item2 - Center.Item2) * fraction);
        // The gap that is left after this step.
        _moving = gap * (1 - fraction) >= 0.5;
        // Once less than half a pixel is left, it lands on the target, so later ticks change nothing.
        if (!_moving) Center = target;
        return Center;
    }
}
