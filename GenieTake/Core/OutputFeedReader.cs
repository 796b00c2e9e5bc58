using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GenieTake.Core;

/// <summary>
/// Consumer-cadence read of the feed's header protocol.
/// Intended for the virtual camera's <c>FillBuffer</c>, which runs on its own thread and must not block.
/// </summary>
public static class OutputFeedReader
{
    /// <summary>
    /// Half a second, which is 5,000,000 ticks of 100 ns.
    /// </summary>
    const long MaximumAge = TimeSpan.TicksPerSecond / 2;
    public const int MaxAttempts = 2;   // two copies and at most one wait bound a single read

    public static FrameReadStatus Read(ReadOnlySpan<byte> mapping, Span<byte> destination, int destinationPitch, long nowUtcTicks) =>
        Read(mapping, destination, destinationPitch, nowUtcTicks, waitForWriter: null);

    /// The blocking overload for non-real-time callers: between attempts it hands control to
    /// <paramref name="waitForWriter"/> instead of retrying at once.
    public static FrameReadStatus Read(ReadOnlySpan<byte> mapping, Span<byte> destination, int destinationPitch,
        long nowUtcTicks, Action waitForWriter) =>
        Read(mapping, destination, destinationPitch, nowUtcTicks, waitForWriter, afterCopy: null);

    /// The probe's overload: <paramref name="afterCopy"/> runs inside the seqlock window with the
    /// attempt number, so a test can force the retry.
    internal static FrameReadStatus Read(ReadOnlySpan<byte> mapping, Span<byte> destination, int destinationPitch,
        long nowUtcTicks, Action<int>? afterCopy) =>
        Read(mapping, destination, destinationPitch, nowUtcTicks, waitForWriter: null, afterCopy);

    internal static FrameReadStatus Read(ReadOnlySpan<byte> mapping, Span<byte> destination, int destinationPitch,
        long nowUtcTicks, Action? waitForWriter, Action<int>? afterCopy)
    {
        // The destination is checked first, so a bad destination throws even when no mapping
        // exists.
        Nv12.ValidateDestination(destination, destinationPitch);
        // An empty mapping means nothing is mapped yet, and it is reported apart from a mapping
        // whose header fails.
        if (mapping.IsEmpty) return FrameReadStatus.NoBuffer;
        if (mapping.Length < OutputFeed.MappedBytes) return FrameReadStatus.Invalid;
        if (BinaryPrimitives.ReadUInt32LittleEndian(mapping) != OutputFeed.Magic ||
            BinaryPrimitives.ReadUInt32LittleEndian(mapping[4..]) != OutputFeed.Version ||
            BinaryPrimitives.ReadUInt32LittleEndian(mapping[8..]) != OutputFeed.Width ||
            BinaryPrimitives.ReadUInt32LittleEndian(mapping[12..]) != OutputFeed.Height ||
            BinaryPrimitives.ReadUInt32LittleEndian(mapping[16..]) != OutputFeed.Format)
            return FrameReadStatus.Invalid;

        ref var sequence = ref Field(mapping, OutputFeed.SequenceOffset);
        ref var timestamp = ref Field(mapping, OutputFeed.TimestampOffset);
        var payload = mapping.Slice(OutputFeed.HeaderBytes, OutputFeed.PayloadBytes);

        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var before = Volatile.Read(ref sequence);
            // An odd sequence means a commit is under way, so this attempt skips the copy and only
            // waits or retries.
            bool stable = (before & 1L) == 0;
            long stamp = 0;
            if (stable)
            {
                // The stamp is read inside the same window as the pixels, so a passing check ties
                // it to this very frame.
                stamp = Volatile.Read(ref timestamp);
                Nv12.CopyFrame(payload, destination, destinationPitch);
            }
            afterCopy?.Invoke(attempt);
            // The full fence keeps the copy's reads from moving past the second sequence read.
            Interlocked.MemoryBarrier();

            if (stable && Volatile.Read(ref sequence) == before)
            {
                // A stale frame has still been copied whole, and only its age fails.
                if (!IsWithinMaxAge(stamp, nowUtcTicks)) return FrameReadStatus.Stale;
                return FrameReadStatus.Fresh;
            }
            // The copy overlapped a commit, so its bytes are invalid. If the writer is still
            // mid-commit, let it land before the second attempt.
            if (attempt + 1 < MaxAttempts && ((Volatile.Read(ref sequence) & 1L) != 0) && waitForWriter is not null)
                waitForWriter();
        }
        // Both attempts overlapped a commit, so the destination may hold a mix of two frames.
        return FrameReadStatus.Invalid;
    }

    static bool IsWithinMaxAge(long timestamp, long now)
    {
        // Clamp the window's edges so an extreme clock cannot overflow them.
        long lowerBound = now < long.MinValue + MaximumAge
            ? long.MinValue
            : now - MaximumAge;
        long upperBound = now > long.MaxValue - MaximumAge
            ? long.MaxValue
            : now + MaximumAge;
        // The window spans half a second either side of now, so a stamp slightly ahead of the
        // reader's clock still counts as fresh.
        return timestamp >= lowerBound && timestamp <= upperBound;
    }

    internal static ref long Field(ReadOnlySpan<byte> mapping, int offset) =>
        ref Unsafe.As<byte, long>(ref Unsafe.Add(ref MemoryMarshal.GetReference(mapping), offset));
}
