namespace GenieTake.Core.Pets;

using System;
using GenieTake.Core.Persona;

/// <summary>
/// Keeps the pet's box at a fixed anchor on the user's face, in face-widths — not pixels — so
/// differently sized portraits all land the same way.
/// <para/>
/// The ease is a first-order low-pass with a 250ms time constant. The anchor is captured from
/// the pet's position relative to the face so the pet glides there instead of teleporting, and
/// is re-captured whenever something else moves the box.
/// </summary>
public sealed class FaceFollow
{
    /// <summary>The time constant of the ease.</summary>
    public const double EaseMs = 250;

    /// <summary>
    /// Hysteresis on the target, in face-widths: the goal only chases the anchor once it strays
    /// this far, so small jitter in the face box doesn't keep nudging the pet.
    /// </summary>
    public const double DeadBandFaceWidths = 0.03;

    private (double X, double Y)? _anchor;
    private PixelRect _last;
    private (double X, double Y) _goal;
    private (double X, double Y) _eased;

    /// <summary>Forget the captured anchor so the next step re-captures where the pet sits now.</summary>
    public void Reanchor() => _anchor = null;

    /// <summary>
    /// The new pixel origin for this frame, or <c>null</c> to leave the box alone (no face, a
    /// face with no usable width, a canvas that cannot hold the box, an anchor just captured,
    /// or no movement this frame).
    /// </summary>
    public (int X, int Y)? Step(PixelRect pet, FaceBox? face, double dtMs)
    {
        // The canvas is 1920×1080. A larger box, or a face at most one pixel wide, is left alone.
        if (face is not { } box || box.X2 - box.X1 <= 1 || pet.Width > 1920 || pet.Height > 1080)
            return null;

        double faceWidth = box.X2 - box.X1;
        double faceCenterX = (box.X1 + box.X2) / 2;
        double faceCenterY = (box.Y1 + box.Y2) / 2;
        double placedCenterX = pet.X + pet.Width / 2.0;
        double placedCenterY = pet.Y + pet.Height / 2.0;

        // Re-captures on the first step, or when the box is not where this class last put it, i.e.
        // something else moved it.
        if (_anchor is not { } anchor || pet != _last)
        {
            // Example: face centre (500, 400), width 200, and pet centre (700, 300) give anchor
            // (1, −0.5).
            _anchor = ((placedCenterX - faceCenterX) / faceWidth, (placedCenterY - faceCenterY) / faceWidth);
            _last = pet;
            _goal = _eased = (pet.X, pet.Y);
            return null;
        }

        // The settle rate is recomputed over the real interval, so a slower tick takes a bigger
        // step. A zero or negative interval moves nothing.
        (double X, double Y) ideal = (faceCenterX + anchor.X * faceWidth - pet.Width / 2.0, faceCenterY + anchor.Y * faceWidth - pet.Height / 2.0);
        // With a 200-pixel face, the dead band is 6 pixels.
        if (Math.Sqrt(Square(ideal.X - _goal.X) + Square(ideal.Y - _goal.Y)) > DeadBandFaceWidths * faceWidth)
            _goal = ideal;

        // Example: a 16 ms tick closes about 6% of the gap, and a 250 ms tick about 63%.
        double rate = dtMs > 0 ? 1 - Math.Exp(-dtMs / EaseMs) : 0;
        _eased = (_eased.X + (_goal.X - _eased.X) * rate, _eased.Y + (_goal.Y - _eased.Y) * rate);
        // Keeping the eased point on the canvas stops it drifting where Snap can't follow.
        _eased = (Fit(_eased.X, pet.Width, 1920), Fit(_eased.Y, pet.Height, 1080));

        // Moves in steps of 2, so the origin keeps its parity.
        int newX = Snap(pet.X, _eased.X, pet.Width, 1920);
        int newY = Snap(pet.Y, _eased.Y, pet.Height, 1080);
        if (newX == pet.X && newY == pet.Y) return null;

        // The caller must place the box exactly here, or the next step sees a moved box and
        // re-captures.
        _last = pet with { X = newX, Y = newY };
        return (newX, newY);
    }

    /// <summary>
    /// Nearest frame offset to <paramref name="to"/> that keeps <paramref name="from"/>'s parity
    /// and stays on the canvas.
    /// </summary>
    internal static int Snap(int from, double to, int size, int frame)
    {
        int parity = from & 1, min = parity, max = frame - size;
        // Subtraction binds before &, so max drops by 1 when its parity differs. Frame 1920, size
        // 101 and an even origin give 1818.
        max -= max - parity & 1;
        if (max < min) return from; // no valid origin of this parity fits at all

        // The long cast keeps the doubled step from overflowing int.
        return (int)Math.Clamp(from + 2L * (long)Math.Round((Math.Clamp(to, min, max) - from) / 2.0), min, max);
    }

    /// <summary>
    /// Clamp a position to the canvas only when the box actually fits. A box wider than the frame
    /// keeps its position, and <c>Math.Clamp</c> would throw once its bounds invert.
    /// </summary>
    internal static double Fit(double v, int size, int frame) =>
        size <= frame ? Math.Clamp(v, 0, frame - size) : v;

    private static double Square(double v) => v * v;
}
