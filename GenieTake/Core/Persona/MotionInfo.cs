using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// The settled output of one run of the motion network: rotation in degrees, the
/// translation, the expression residual, the scale and the 21 canonical
/// keypoints.
/// </summary>
/// <remarks>
/// Per-frame records of this shape are unproven inputs; the driver must
/// validate them before handing keypoints to anything downstream.
/// </remarks>
public sealed class MotionInfo
{
    /// <summary>
    /// Each keypoint is x, y, z, so every keypoint array holds 63 floats.
    /// </summary>
    public const int Keypoints = 21;
    public const int Values = Keypoints * 3;
    public const int PoseBins = 66;

    public double Pitch { get; private set; }
    public double Yaw { get; private set; }
    public double Roll { get; private set; }
    public float Scale { get; set; }
    public float[] R { get; } = new float[9];
    public float[] T { get; } = new float[3];
    public float[] Exp { get; } = new float[Values];

    /// <summary>`kp` of the motion output: the canonical keypoints free of rotation, translation and expression.</summary>
    public float[] Kp { get; } = new float[Values];

    /// <summary>
    /// R is rebuilt from the decoded angles, so after Set it always matches Pitch, Yaw and Roll.
    /// Only the first 3 of t and the first 63 of exp and kp are read; shorter spans throw.
    /// </summary>
    public void Set(ReadOnlySpan<float> pitchBins, ReadOnlySpan<float> yawBins, ReadOnlySpan<float> rollBins,
        ReadOnlySpan<float> t, ReadOnlySpan<float> exp, float scale, ReadOnlySpan<float> kp)
    {
        Pitch = PersonaMotion.BinsToDegrees(pitchBins);
        Yaw = PersonaMotion.BinsToDegrees(yawBins);
        Roll = PersonaMotion.BinsToDegrees(rollBins);
        PersonaMotion.Rotation(Pitch, Yaw, Roll, R);
        t.Slice(0, 3).CopyTo(T);
        exp.Slice(0, Values).CopyTo(Exp);
        kp.Slice(0, Values).CopyTo(Kp);
        Scale = scale;
    }

    /// <summary>Copies another readout without allocating.</summary>
    public void CopyFrom(MotionInfo other)
    {
        Pitch = other.Pitch;
        Yaw = other.Yaw;
        Roll = other.Roll;
        Scale = other.Scale;
        // R is copied rather than recomputed, so the copy matches it exactly.
        other.R.CopyTo(R, 0);
        other.T.CopyTo(T, 0);
        other.Exp.CopyTo(Exp, 0);
        other.Kp.CopyTo(Kp, 0);
    }
}
