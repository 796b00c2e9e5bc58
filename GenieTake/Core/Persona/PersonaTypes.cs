using System.Numerics;

namespace GenieTake.Core.Persona;

/// <summary>How a resampler weighs the source pixels around each output pixel.</summary>
public enum ResizeFilter { Linear, Cubic, Area, Bilinear = Linear }

/// <summary>What a warp reads outside its source.</summary>
public enum WarpBorder { Replicate, Transparent }

/// <summary>What one driver pass over a camera frame came to.</summary>
public enum DriveOutcome { Driven, NoFace, BadNumbers }

/// <summary>What one Persona frame showed, for the log.</summary>
public enum PersonaFrameOutcome { Animated, NoFace, BadNumbers, Failed }

/// <summary>The frame the portrait is composited into: 1080p, its canvas BGRA.</summary>
public static class PeopleModel
{
    public const int Width = GenieConstants.FrameWidth;
    public const int Height = GenieConstants.FrameHeight;
    /// <summary>Bytes per row of the BGRA canvas.</summary>
    public const int Stride = Width * 4;
    public const int FrameBytes = Width * Height * 3 / 2;
}

/// <summary>
/// The networks behind <see cref="PersonaDriver"/>: face detection, landmarks, motion and
/// stitching. Crops are given as the frame-to-crop matrix.
/// </summary>
public interface IPersonaNetworks
{
    /// <summary>The most likely face in the frame, or null when there is none.</summary>
    DetectedFace? Detect(ReadOnlyNv12Image frame);

    /// <summary>The 203 landmarks of the face in the 224-px crop, in frame pixels.</summary>
    void Landmarks(ReadOnlyNv12Image frame, Affine2x3 crop, Vector2[] into);

    /// <summary>The motion network's readout of the 256-px driver crop.</summary>
    void Motion(ReadOnlyNv12Image frame, Affine2x3 crop, MotionInfo into);

    /// <summary>The stitching network: 126 keypoint values in, 65 corrections out.</summary>
    void Stitch(float[] input, float[] delta);
}
