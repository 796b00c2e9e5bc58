using System;
using System.Collections.Generic;

namespace GenieTake.Core.Persona;

/// <summary>
/// The motion pipeline between a motion network's reading of a frame and the
/// warp, as pure float arithmetic: pose angles to a rotation matrix, canonical
/// keypoints to posed ones, expressions combined across source and driver, and
/// a stitching answer folded back in.
/// </summary>
public static class PersonaMotion
{
    public const float LipNormalizeThreshold = 0.03f;
    public const float LipTarget = 0.05f;

    /// <summary>
    /// Keypoint indices whose whole expression row comes from the driver in Absolute.
    /// </summary>
    private static readonly int[] AbsoluteRows = [1, 2, 6, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20];

    public static ReadOnlySpan<int> AbsoluteExpressionRows => AbsoluteRows;

    /// <summary>
    /// Euler angles in degrees to the matrix the chain uses, stored transposed
    /// so keypoints multiply it as row vectors.
    /// </summary>
    public static void Rotation(double pitch, double yaw, double roll, Span<float> r)
    {
        // Degrees to radians.
        double a = pitch * Math.PI / 180.0, b = yaw * Math.PI / 180.0, c = roll * Math.PI / 180.0;
        double ca = Math.Cos(a), sa = Math.Sin(a), cb = Math.Cos(b), sb = Math.Sin(b), cc = Math.Cos(c), sc = Math.Sin(c);
        // Row-major 3x3; with all three angles zero this is the identity.
        r[0] = (float)(cc * cb);                r[1] = (float)(sc * cb);                r[2] = (float)-sb;
        r[3] = (float)(cc * sb * sa - sc * ca); r[4] = (float)(sc * sb * sa + cc * ca); r[5] = (float)(cb * sa);
        r[6] = (float)(cc * sb * ca + sc * sa); r[7] = (float)(sc * sb * ca - cc * sa); r[8] = (float)(cb * ca);
    }

    /// <summary>
    /// Posed keypoints: rotate, add expression, scale by the scalar, then
    /// translate — x and y only. `t`'s z never reaches the geometry.
    /// </summary>
    public static void Keypoints(ReadOnlySpan<float> kp, ReadOnlySpan<float> r, ReadOnlySpan<float> exp, float scale, ReadOnlySpan<float> t, Span<float> x)
    {
        for (int k = 0; k < MotionInfo.Keypoints; k++)
        {
            var p = kp.Slice(k * 3, 3);
            for (int i = 0; i < 3; i++)
            {
                // A row vector times r: component i takes column i, that is r[i], r[3+i] and
                // r[6+i].
                float rotated = p[0] * r[i] + p[1] * r[3 + i] + p[2] * r[6 + i];
                // Expression is added before scaling, so it scales with the face. Scale 2, rotated
                // 0.1, exp 0.05, t 0.3 gives 2*0.15 + 0.3 = 0.6.
                x[k * 3 + i] = scale * (rotated + exp[k * 3 + i]) + (i == 2 ? 0f : t[i]);
            }
        }
    }

    /// <summary>The source's resting keypoints: its own motion readout, nobody else's.</summary>
    public static void SourceKeypoints(MotionInfo source, Span<float> x) =>
        Keypoints(source.Kp, source.R, source.Exp, source.Scale, source.T, x);

    /// <summary>
    /// The source's keypoints posed by the driver's rotation and translation,
    /// with the driver's expression on <see cref="AbsoluteExpressionRows"/> and
    /// a few single coordinates, and the source's expression everywhere else.
    /// </summary>
    public static void Absolute(MotionInfo source, MotionInfo driver, Span<float> x)
    {
        // Starts from the source's expression; the driver's overrides follow.
        Span<float> exp = stackalloc float[MotionInfo.Values];
        source.Exp.CopyTo(exp);
        foreach (int k in AbsoluteExpressionRows)
            driver.Exp.AsSpan(k * 3, 3).CopyTo(exp.Slice(k * 3, 3));
        // Single coordinates from the driver: y of keypoints 3, 4 and 9, z of keypoints 5, 8 and
        // 9.
        exp[3 * 3 + 1] = driver.Exp[3 * 3 + 1];
        exp[4 * 3 + 1] = driver.Exp[4 * 3 + 1];
        exp[5 * 3 + 2] = driver.Exp[5 * 3 + 2];
        exp[8 * 3 + 2] = driver.Exp[8 * 3 + 2];
        exp[9 * 3 + 1] = driver.Exp[9 * 3 + 1];
        exp[9 * 3 + 2] = driver.Exp[9 * 3 + 2];
        // Shape and scale stay the source's; rotation and translation come from the driver.
        Keypoints(source.Kp, driver.R, exp, source.Scale, driver.T, x);
    }

    /// <summary>
    /// A pose head's bins to degrees: the softmax-weighted mean bin, 3 degrees a bin, centred
    /// so the 66 bins span -97.5 to 97.5.
    /// </summary>
    public static double BinsToDegrees(ReadOnlySpan<float> bins)
    {
        // The largest logit is taken off first so no exponent overflows.
        float max = float.NegativeInfinity;
        foreach (float b in bins) max = Math.Max(max, b);
        double total = 0, weighted = 0;
        for (int i = 0; i < bins.Length; i++)
        {
            double e = Math.Exp(bins[i] - max);
            total += e;
            weighted += e * i;
        }
        return weighted / total * 3 - 97.5;
    }

    /// <summary>
    /// The source's keypoints moved as the driver has moved since its neutral readout: the
    /// driver's rotation relative to the neutral one applied on top of the source's, and the
    /// expression, scale and translation changed by as much as the driver's did.
    /// </summary>
    public static void Relative(MotionInfo source, MotionInfo neutral, MotionInfo driver, Span<float> x)
    {
        // R = (Rd · Rnᵀ) · Rs, in the transposed storage Keypoints multiplies by.
        Span<float> relative = stackalloc float[9];
        Span<float> r = stackalloc float[9];
        MultiplyTransposed(driver.R, neutral.R, relative);
        Multiply(relative, source.R, r);
        Span<float> exp = stackalloc float[MotionInfo.Values];
        for (int i = 0; i < MotionInfo.Values; i++)
            exp[i] = source.Exp[i] + (driver.Exp[i] - neutral.Exp[i]);
        Span<float> t = stackalloc float[3];
        for (int i = 0; i < 3; i++)
            t[i] = source.T[i] + (driver.T[i] - neutral.T[i]);
        Keypoints(source.Kp, r, exp, source.Scale * (driver.Scale / neutral.Scale), t, x);
    }

    /// <summary>
    /// Stitching network input: the source's 63 keypoint values, then the
    /// driver's 63.
    /// </summary>
    public static void StitchingInput(ReadOnlySpan<float> xs, ReadOnlySpan<float> xd, Span<float> input)
    {
        // input must hold at least 126 floats.
        xs.Slice(0, MotionInfo.Values).CopyTo(input);
        xd.Slice(0, MotionInfo.Values).CopyTo(input.Slice(MotionInfo.Values));
    }

    /// <summary>
    /// Folds the network's 65 outputs back in: the first 63 per coordinate, and
    /// the last two as an x and y shift shared by every keypoint.
    /// </summary>
    public static void ApplyStitching(Span<float> xd, ReadOnlySpan<float> delta)
    {
        for (int i = 0; i < MotionInfo.Values; i++)
            xd[i] += delta[i] + (i % 3 == 2 ? 0f : delta[MotionInfo.Values + i % 3]);
    }

    /// <summary>Lip network input: 63 keypoints, the measured ratio, the target.</summary>
    public static void LipInput(ReadOnlySpan<float> xs, float lipRatio, Span<float> input)
    {
        xs.Slice(0, MotionInfo.Values).CopyTo(input);
        // input must hold 65 floats: 63 keypoints, the ratio, the target.
        input[MotionInfo.Values] = lipRatio;
        input[MotionInfo.Values + 1] = LipTarget;
    }

    /// <summary>Folds a 63-wide correction in as a plain add.</summary>
    public static void AddDelta(Span<float> x, ReadOnlySpan<float> delta)
    {
        for (int i = 0; i < MotionInfo.Values; i++)
            x[i] += delta[i];
    }

    private static void Multiply(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> c)
    {
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                c[row * 3 + column] = a[row * 3] * b[column] + a[row * 3 + 1] * b[3 + column] + a[row * 3 + 2] * b[6 + column];
    }

    private static void MultiplyTransposed(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> c)
    {
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                c[row * 3 + column] = a[row * 3] * b[column * 3] + a[row * 3 + 1] * b[column * 3 + 1] + a[row * 3 + 2] * b[column * 3 + 2];
    }

}
