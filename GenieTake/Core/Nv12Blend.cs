using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;

namespace GenieTake.Core;

/// <summary>
/// Rounded, weighted blend of two NV12 plane slices, vectorized where the hardware allows.
/// </summary>
public static class Nv12Blend
{
    public const int MaxWeight = 1 << 8;  // = 256, so the divide is a shift; luma and chroma alike
    /// <summary>A 1080p frame's luma plane, and the whole frame with its chroma.</summary>
    public const int LumaBytes = GenieConstants.FrameWidth * GenieConstants.FrameHeight, FrameBytes = LumaBytes * 3 / 2;

    /// <summary>
    /// Writes (a * (256 - weightOfB) + b * weightOfB + 128) >> 8 per byte; a weight of 0 or 256
    /// copies a or b unchanged.
    /// </summary>
    public static void Blend(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, int weightOfB, Span<byte> destination)
    {
        // Valid weights are 0 through 256 inclusive, and both ends are handled by plain copies
        // below.
        ArgumentOutOfRangeException.ThrowIfNegative(weightOfB);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(weightOfB, MaxWeight);
        if (a.Length != b.Length || destination.Length != a.Length)
            throw new ArgumentException("a, b and destination must be the same length.");

        if (weightOfB == 0) { a.CopyTo(destination); return; }
        if (weightOfB == MaxWeight) { b.CopyTo(destination); return; }

        // Whole vectors first, then the scalar tail; the 128 rounds the shift.
        var wa = new Vector<ushort>((ushort)(MaxWeight - weightOfB));
        // From here the weight is 1..255, so a lane peaks at 255 * 256 + 128 = 65408 and the
        // ushort sum never overflows.
        var wb = new Vector<ushort>((ushort)weightOfB);
        var round = new Vector<ushort>((ushort)(1 << 7));

        int done = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // Cast yields only whole vectors, and the bytes left over go to the scalar loop below.
            var sourceA = MemoryMarshal.Cast<byte, Vector<byte>>(a);
            var from = MemoryMarshal.Cast<byte, Vector<byte>>(b);
            var into = MemoryMarshal.Cast<byte, Vector<byte>>(destination);
            for (int i = 0; i < sourceA.Length; i++)
            {
                Vector.Widen(sourceA[i], out var lowA, out var highA);
                Vector.Widen(from[i], out var lowB, out var highB);
                var low = Vector.ShiftRightLogical(lowA * wa + lowB * wb + round, 8);
                var high = Vector.ShiftRightLogical(highA * wa + highB * wb + round, 8);
                // After the shift every lane is at most 255, so narrowing loses nothing.
                into[i] = Vector.Narrow(low, high);
            }
            done = sourceA.Length * Vector<byte>.Count;
        }

        for (int i = done; i < a.Length; i++)
            destination[i] = (byte)((a[i] * (MaxWeight - weightOfB) + b[i] * weightOfB + (1 << 7)) >> 8);
    }
}
