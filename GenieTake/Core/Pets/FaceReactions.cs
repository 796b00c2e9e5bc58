using System.Numerics;
using GenieTake.Core.Persona;

namespace GenieTake.Core.Pets;

public enum FaceCue { Smile, OpenMouth }

public readonly record struct FaceMetrics(double Smile, double Open);

/// What we can see of the sitter's face on one webcam frame: a landmark
/// mesh of 203 points, or nothing when no face was found. Two readings
/// come out of it. One is the distance between mouth points 48 and 66 as
/// a fraction of face width. The other is the lip ratio from CropGeometry.
/// Each is measured against the sitter's own rest, and a gesture fires
/// only once it has been held for a while.
public sealed class FaceReactions
{
    public const double WarmUpMs = 1500;     // the sitter's own rest, no events
    public const double BaselineRiseMs = 10000;
    public const double BaselineFallMs = 1000;
    public const double SmileThreshold = 0.08; // fraction of face width above its own rest
    public const double SmileReArm = 0.04;
    public const double SmileSustainMs = 500;
    public const double OpenThreshold = 0.30;  // above its own rest
    public const double OpenReArm = 0.15;
    public const double OpenSustainMs = 700;
    public const double CooldownMs = 5000;
    public const double GapMs = 1000; // a longer gap drops any pending gesture

    private static readonly FaceCue[] None = [];

    private readonly Cue _smile = new(SmileThreshold, SmileReArm, SmileSustainMs);
    private readonly Cue _open = new(OpenThreshold, OpenReArm, OpenSustainMs);
    private double? _lastSample;
    private double _seenMs;

    public static FaceMetrics? TryMeasure(ReadOnlySpan<Vector2> landmarks)
    {
        // Any other point count is not the mesh these indices belong to.
        if (landmarks.Length != 203) return null;
        // Face width is the distance between the means of two groups of four points, so one
        // jittering point moves it by only a quarter as much.
        var width = Vector2.Distance(
            (landmarks[0] + landmarks[6] + landmarks[12] + landmarks[18]) / 4,
            (landmarks[24] + landmarks[30] + landmarks[36] + landmarks[42]) / 4);
        if (width <= 1e-3f) return null; // the face has folded into itself
        var metrics = new FaceMetrics(
            Vector2.Distance(landmarks[48], landmarks[66]) / width,
            CropGeometry.LipCloseRatio(landmarks));
        return double.IsFinite(metrics.Smile) && double.IsFinite(metrics.Open) ? metrics : null; // overflow in the fit
    }

    public IReadOnlyList<FaceCue> Sample(double timeMs, FaceMetrics? face)
    {
        if (face is not { } f) { _smile.Lost(); _open.Lost(); _lastSample = null; return None; }
        // Time since the last face frame. It is zero on the first frame or after a gap over GapMs,
        // and zero if time runs backwards. Frames at 1000 and 1033 ms give 33.
        var dt = _lastSample is { } last && timeMs - last <= GapMs ? Math.Max(0, timeMs - last) : 0;
        if (_lastSample is not { } prev || timeMs - prev > GapMs) { _smile.Lost(); _open.Lost(); } // first frame or a long gap: drop the pending gesture
        _lastSample = timeMs;
        // Warm-up counts only time between close frames and never resets, so it ends once per
        // instance, after 1500 ms of steady tracking.
        var warmingUp = (_seenMs += dt) < WarmUpMs;
        var smiled = _smile.Sample(timeMs, dt, f.Smile, warmingUp);
        var opened = _open.Sample(timeMs, dt, f.Open, warmingUp);
        // When both fire on the same frame, Smile comes first.
        return smiled ? opened ? [FaceCue.Smile, FaceCue.OpenMouth] : [FaceCue.Smile] : opened ? [FaceCue.OpenMouth] : None;
    }

    /// One smoothed readout with a range of its own: a rest to be measured
    /// from, a threshold a gesture has to cross, a re-arm point it has to
    /// fall back under first, how long it has to stay over, a cooldown.
    private sealed class Cue(double threshold, double reArm, double sustainMs)
    {
        private double _baseline;
        private double _warmSum;
        private int _warmCount;
        private double? _aboveSince;
        private bool _armed = true;
        private double _lastFired = double.NegativeInfinity;

        /// <summary>
        /// Only the hold timer is dropped; the rest, the arming and the cooldown stay as they were.
        /// </summary>
        public void Lost() => _aboveSince = null;

        public bool Sample(double now, double dt, double value, bool warmingUp)
        {
            // While warming up, the rest is the mean of everything seen so far.
            if (warmingUp) { _baseline = (_warmSum += value) / ++_warmCount; return false; }
            var above = value > _baseline + threshold;
            // After a firing, the value must fall back under rest plus reArm before the same
            // gesture can fire again.
            if (!_armed && value < _baseline + reArm) _armed = true;
            _aboveSince = above ? _aboveSince ?? now : null;
            // The rest follows only values under the threshold, so a held gesture never becomes
            // the new rest. It falls quickly and rises slowly: at dt 33 ms it closes about 3.2% of
            // the gap going down and 0.33% going up.
            if (!above) _baseline += (value - _baseline) * (1 - Math.Exp(-dt / (value < _baseline ? BaselineFallMs : BaselineRiseMs)));
            // Fires once the value has stayed over for sustainMs while armed and 5000 ms after
            // this cue last fired. The first firing has no cooldown to wait for.
            if (!_armed || _aboveSince is not { } since || now - since < sustainMs || now - _lastFired < CooldownMs) return false;
            _armed = false;
            _lastFired = now;
            return true;
        }
    }
}
