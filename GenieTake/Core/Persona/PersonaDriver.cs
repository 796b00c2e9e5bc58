using System;
using System.Numerics;

namespace GenieTake.Core.Persona;

/// <summary>
/// The motion half of the PersonaLive loop over one portrait: what happens
/// between "here is a camera frame" and "here are the source's keypoints in
/// the driver's frame". Scratch buffers are allocated once and reused.
///
/// <para>
/// One loop iteration, in order:
/// </para>
/// <list type="number">
///   <item>find the face, or follow the landmarks we were already tracking;</item>
///   <item>crop the driver from the tracked landmarks and run the motion network;</item>
///   <item>record the first settled readout as the neutral motion;</item>
///   <item>driving keypoints: the source moved relative to that neutral
///     readout, then the stitching network's correction and, when the source
///     has one, its lip correction.</item>
/// </list>
/// <para>
/// Per-frame numbers the networks return are unproven inputs, so
/// <see cref="Drive"/> checks every produced value is finite and reports
/// <see cref="DriveOutcome.BadNumbers"/> rather than handing a NaN crop to the
/// next network.
/// </para>
/// </summary>
public sealed partial class PersonaDriver
{
    private readonly IPersonaNetworks _networks;
    private readonly PersonaSource _source;
    private readonly int _detectEvery;
    private bool _tracking;
    private bool _hasNeutral;
    private long _frame;
    /// <summary>
    /// Both hold 203 landmarks; each network pass lands in _pass so a rejected pass leaves _track
    /// intact.
    /// </summary>
    private readonly Vector2[] _track = new Vector2[203];
    private readonly Vector2[] _pass = new Vector2[203];
    private readonly MotionInfo _neutral = new();
    /// <summary>
    /// Source keypoints then driver keypoints, 126 floats.
    /// </summary>
    private readonly float[] _stitchInput = new float[2 * MotionInfo.Values];
    /// <summary>
    /// 63 per-coordinate corrections plus a shared x and y shift.
    /// </summary>
    private readonly float[] _delta = new float[65];

    public PersonaDriver(IPersonaNetworks networks, PersonaSource source, int detectEvery = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(detectEvery, 1);
        _networks = networks;
        _source = source;
        _detectEvery = detectEvery;
    }

    /// <summary>The last settled motion readout — valid after a <see cref="DriveOutcome.Driven"/> outcome.</summary>
    public MotionInfo Driver { get; } = new();

    /// <summary>The 203 points the last settled readout tracks (empty when not tracking).</summary>
    public ReadOnlySpan<Vector2> Track => _tracking ? _track : Array.Empty<Vector2>();

    /// <summary>
    /// Call before re-seating: the identity is pinned to a
    /// <see cref="MotionInfo"/>, so seating somebody new without this would drive
    /// them through the previous person's resting expression.
    /// </summary>
    public void RecaptureNeutral() => _hasNeutral = false;

    /// <summary>
    /// One full driver pass over a camera frame; on <see cref="DriveOutcome.Driven"/>
    /// <paramref name="drivingKeypoints"/> holds 63 floats: the source animated by
    /// the driver.
    /// </summary>
    public DriveOutcome Drive(ReadOnlyNv12Image frame, Span<float> drivingKeypoints)
    {
        if (drivingKeypoints.Length < MotionInfo.Values)
            throw new ArgumentException($"Need room for {MotionInfo.Values} keypoints.", nameof(drivingKeypoints));
        _frame++;

        // Cleared up front so every early return leaves the driver not tracking, forcing a fresh
        // detection next frame.
        bool wasTracking = _tracking;
        _tracking = false;

        // Between detections the tracked landmarks set the next crop.
        DriveOutcome outcome = wasTracking && _frame % _detectEvery != 0
            ? Landmarks(frame, _track, scale: 1.5)
            : DetectAndLandmarks(frame, wasTracking);
        if (outcome != DriveOutcome.Driven)
            return outcome;
        // A failed driver crop counts as no face even though landmarks succeeded.
        if (!CropGeometry.TryCropMatrix(_track, 256, 2.2, -0.1, false, out var driverCrop))
            return DriveOutcome.NoFace;

        // Bad motion numbers clear tracking again, so the next frame re-detects.
        _tracking = true;
        _networks.Motion(frame, driverCrop, Driver);
        if (!Finite(Driver))
        {
            _tracking = false;
            return DriveOutcome.BadNumbers;
        }
        // Only the first good readout after construction or RecaptureNeutral becomes the neutral;
        // later frames are measured against it.
        if (!_hasNeutral)
        {
            _neutral.CopyFrom(Driver);
            _hasNeutral = true;
        }

        // Only the first 63 floats are written; the rest of the caller's span is untouched.
        var driving = drivingKeypoints[..MotionInfo.Values];
        PersonaMotion.Relative(_source.Motion, _neutral, Driver, driving);
        PersonaMotion.StitchingInput(_source.Keypoints, driving, _stitchInput);
        _networks.Stitch(_stitchInput, _delta);
        // On bad stitch numbers tracking and the neutral are kept, and driving already holds
        // partial values the caller must ignore.
        if (!Finite(_delta))
            return DriveOutcome.BadNumbers;
        PersonaMotion.ApplyStitching(driving, _delta);
        // The lip correction comes last, after stitching.
        if (_source.LipDelta != null)
            PersonaMotion.AddDelta(driving, _source.LipDelta);
        return DriveOutcome.Driven;
    }

    /// <summary>
    /// One pass of the landmark network over a crop of <paramref name="points"/>.
    /// On success the new readout is copied into <see cref="_track"/>; on
    /// failure <see cref="_track"/> is untouched.
    /// </summary>
    private DriveOutcome Landmarks(ReadOnlyNv12Image frame, ReadOnlySpan<Vector2> points, double scale)
    {
        // A failed crop reports NoFace with _track unchanged.
        if (!CropGeometry.TryCropMatrix(points, 224, scale, -0.1, true, out var cropMatrix))
            return DriveOutcome.NoFace;
        _networks.Landmarks(frame, cropMatrix, _pass);
        foreach (var point in _pass)
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
                return DriveOutcome.BadNumbers;
        // Copied only after every point passed the finite check.
        _pass.CopyTo(_track, 0);
        return DriveOutcome.Driven;
    }

    private static bool Finite(MotionInfo m) =>
        double.IsFinite(m.Pitch) && double.IsFinite(m.Yaw) && double.IsFinite(m.Roll) &&
        float.IsFinite(m.Scale) && Finite(m.T) && Finite(m.Exp) && Finite(m.Kp);

    private static bool Finite(ReadOnlySpan<float> values)
    {
        foreach (var value in values)
            if (!float.IsFinite(value))
                return false;
        return true;
    }
}
