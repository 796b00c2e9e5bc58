using System.Buffers.Binary;

namespace GenieTake.Core;

/// <summary>
/// Single-publisher protocol: an odd sequence means a commit is in progress. The sequence only
/// grows, and steps past an odd value left by a writer that died mid-commit.
/// </summary>
public static class OutputFeedWriter
{
    public static void Initialize(Span<byte> mapping)
    {
        RequireMapping(mapping);
        BinaryPrimitives.WriteUInt32LittleEndian(mapping, OutputFeed.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(mapping[4..], OutputFeed.Version);
        BinaryPrimitives.WriteUInt32LittleEndian(mapping[8..], OutputFeed.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(mapping[12..], OutputFeed.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(mapping[16..], OutputFeed.Format);
        ref var sequence = ref OutputFeedReader.Field(mapping, OutputFeed.SequenceOffset);
        // A sequence left odd would read as a commit that never finishes. Stepping to the next
        // even value clears it without going backwards.
        var published = Volatile.Read(ref sequence);
        if ((published & 1) != 0)   // see WriteFrame's seqlock note
            Volatile.Write(ref sequence, published + 1);
    }

    public static void WriteFrame(Span<byte> mapping, ReadOnlySpan<byte> luma, int lumaStride,
        ReadOnlySpan<byte> chroma, int chromaStride, long timestampUtcTicks)
    {
        RequireMapping(mapping);
        RequirePlane(luma, lumaStride, OutputFeed.Height, nameof(luma));
        RequirePlane(chroma, chromaStride, OutputFeed.Height / 2, nameof(chroma));

        ref var sequence = ref OutputFeedReader.Field(mapping, OutputFeed.SequenceOffset);
        ref var timestamp = ref OutputFeedReader.Field(mapping, OutputFeed.TimestampOffset);
        // A sequence of 6 opens at 7 and closes at 8. A leftover 7 becomes 8, then opens at 9 and
        // closes at 10.
        var previous = Volatile.Read(ref sequence);
        // A sequence read back odd can only be left by a writer that died between its two stores;
        // step past it so this commit opens odd and closes even.
        if ((previous & 1L) != 0) previous++;
        Volatile.Write(ref sequence, previous + 1);
        // The odd store must be visible before any payload byte changes, or a reader could pass
        // its check on a half-written frame.
        Interlocked.MemoryBarrier();

        var payload = mapping.Slice(OutputFeed.HeaderBytes, OutputFeed.PayloadBytes);
        CopyPlane(luma, lumaStride, payload[..OutputFeed.LumaBytes], OutputFeed.Height);
        CopyPlane(chroma, chromaStride, payload[OutputFeed.LumaBytes..], OutputFeed.Height / 2);
        // The timestamp is stored before the closing even value, so a reader that sees the new
        // sequence also sees this frame's stamp.
        Volatile.Write(ref timestamp, timestampUtcTicks);
        Volatile.Write(ref sequence, previous + 2);
    }

    /// <summary>Packs a (possibly strided) plane to Width bytes per row.</summary>
    static void CopyPlane(ReadOnlySpan<byte> source, int stride, Span<byte> destination, int rows)
    {
        // Rows that are already packed go in one block copy.
        if (stride == OutputFeed.Width)
        {
            source[..(OutputFeed.Width * rows)].CopyTo(destination);
            return;
        }
        for (int row = 0; row < rows; row++)
            source.Slice(row * stride, OutputFeed.Width).CopyTo(destination.Slice(row * OutputFeed.Width, OutputFeed.Width));
    }

    static void RequireMapping(Span<byte> mapping)
    {
        if (mapping.Length < OutputFeed.MappedBytes)
            throw new ArgumentException($"Mapping must be at least {OutputFeed.MappedBytes} bytes.", nameof(mapping));
    }

    static void RequirePlane(ReadOnlySpan<byte> plane, int stride, int rows, string name)
    {
        // The last row needs only Width bytes, not a whole stride.
        if (stride < OutputFeed.Width || plane.Length < (long)stride * (rows - 1) + OutputFeed.Width)
            throw new ArgumentException($"Plane needs stride >= {OutputFeed.Width} and {rows} rows.", name);
    }
}
