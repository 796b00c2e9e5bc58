namespace GenieTake.Core.Persona;

/// <summary>
/// The photo's side of the animation: its motion readout, its posed
/// keypoints and an optional lip correction.
/// </summary>
public sealed class PersonaSource
{
    /// <summary>
    /// The arrays are stored, not copied. Keypoints feeds stitching; LipDelta, when present, is
    /// added to every driven frame.
    /// </summary>
    public PersonaSource(MotionInfo motion, float[] keypoints, float[]? lipDelta)
    {
        Motion = motion;
        Keypoints = keypoints;
        LipDelta = lipDelta;
    }

    public MotionInfo Motion { get; }
    public float[] Keypoints { get; }
    public float[]? LipDelta { get; }
}
