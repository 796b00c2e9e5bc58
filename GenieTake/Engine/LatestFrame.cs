/*
 * Copies strided live-source NV12 planes into one of three fixed buffers and hands the newest one
 * to a consumer. Publish chooses a buffer and copies into it outside the lock, then swaps the
 * index, timestamp and sequence under the lock. TryAcquire marks the latest buffer as in use, so
 * later publishes write around it. Clear hides the latest frame without touching any buffer.
 */
using System.Runtime.CompilerServices;
using GenieTake.Core;

namespace GenieTake.Engine;

/// <summary>Latest-NV12-frame exchange: three owned frames rotate so the producer never
/// writes the frame the renderer holds or the latest published one. Producer may lose
/// frames.</summary>
internal sealed class LatestFrame
{
    private readonly byte[][] _buffers = new byte[][]
    {
        new byte[Nv12Blend.FrameBytes],
        new byte[Nv12Blend.FrameBytes],
        new byte[Nv12Blend.FrameBytes],
    };
    private readonly System.Threading.Lock _lock = new();
    private int _latest = -1;
    private int _inUse = -1;
    private long _timestamp;
    private long _sequence;

    public byte[] Publish(ReadOnlySpan<byte> luma, int lumaStride, ReadOnlySpan<byte> chroma, int chromaStride, long timestampUtcTicks)
    {
        var publishing = FindFreeBuffer();
        var frame = _buffers[publishing];
        CopyPlane(luma, lumaStride, frame.AsSpan(0, Nv12Blend.LumaBytes), SourceSize.Height);
        // The chroma plane has half the luma rows, each the full source width in bytes.
        CopyPlane(chroma, chromaStride, frame.AsSpan(Nv12Blend.LumaBytes), SourceSize.Height / 2);
        lock (_lock)
        {
            _latest = publishing;
            _timestamp = timestampUtcTicks;
            // The sequence lets a consumer tell a fresh publish from the same frame acquired
            // again; Clear leaves it and the timestamp as they are.
            _sequence++;
        }
        return frame;
    }

    public bool TryAcquire(out byte[] frame, out long timestampUtcTicks, out long sequence)
    {
        lock (_lock)
        {
            // The reservation lasts until the next TryAcquire replaces it; after Clear it becomes
            // -1.
            _inUse = _latest;
            timestampUtcTicks = _timestamp;
            sequence = _sequence;
            frame = _latest >= 0 ? _buffers[_latest] : [];
            return _latest >= 0;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _latest = -1;
        }
    }

    private int FindFreeBuffer()
    {
        var publishing = 0;
        lock (_lock)
        {
            // At most two indices are excluded, so with three buffers the loop stops at 0, 1 or 2.
            for (; publishing == _latest || publishing == _inUse; publishing++);
        }
        return publishing;
    }

    private static void CopyPlane(ReadOnlySpan<byte> source, int stride, Span<byte> destination, int rows)
    {
        // The length check needs rows-1 full strides plus one width, so the last row may lack
        // padding. For example, stride 2000 and 4 rows need 6000 bytes plus one width.
        if (stride < SourceSize.Width || source.Length < (long)stride * (rows - 1) + SourceSize.Width)
        {
            throw new ArgumentException($"Live Source plane needs stride >= {SourceSize.Width} and {rows} rows.");
        }
        if (stride == SourceSize.Width)
        {
            source[..(SourceSize.Width * rows)].CopyTo(destination);
            return;
        }
        for (var row = 0; row < rows; row++)
        {
            source.Slice(row * stride, SourceSize.Width)
                .CopyTo(destination.Slice(row * SourceSize.Width, SourceSize.Width));
        }
    }
}
