using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// An NV12 camera frame we can only read: a full-size luma plane and a
/// half-height interleaved chroma plane, each with its own stride.
/// </summary>
public readonly ref struct ReadOnlyNv12Image
{
    public ReadOnlyNv12Image(ReadOnlySpan<byte> luma, int lumaStride, ReadOnlySpan<byte> chroma, int chromaStride, int width, int height)
    {
        // Chroma is subsampled 2x2, so each side must cover at least one full chroma sample.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 2);
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException($"NV12 needs an even size, got {width}x{height}.");
        // The last row needs only Width bytes, not a full stride: a 4x2 plane with stride 8 needs
        // 8*1+4 = 12 bytes. The long product keeps a large stride times height from overflowing
        // int.
        if (lumaStride < width || luma.Length < (long)lumaStride * (height - 1) + width)
            throw new ArgumentException($"A {width}x{height} luma plane needs stride >= {width} and enough bytes.", nameof(luma));
        // Height/2 rows of interleaved chroma pairs, each row Width bytes wide.
        if (chromaStride < width || chroma.Length < (long)chromaStride * (height / 2 - 1) + width)
            throw new ArgumentException($"A {width}x{height} chroma plane needs stride >= {width} and enough bytes.", nameof(chroma));
        Luma = luma;
        LumaStride = lumaStride;
        Chroma = chroma;
        ChromaStride = chromaStride;
        Width = width;
        Height = height;
    }

    /// <summary>A packed frame: the luma rows, then the chroma rows, both <paramref name="width"/> bytes apart.</summary>
    public ReadOnlyNv12Image(ReadOnlySpan<byte> frame, int width, int height)
        : this(frame[..(width * height)], width, frame[(width * height)..], width, width, height)
    {
    }

    public ReadOnlySpan<byte> Luma { get; }
    public int LumaStride { get; }
    public ReadOnlySpan<byte> Chroma { get; }
    public int ChromaStride { get; }
    public int Width { get; }
    public int Height { get; }
}
