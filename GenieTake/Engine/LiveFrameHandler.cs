/*
 * Callback taking luma and chroma byte planes, each with its own stride.
 */
using System;

namespace GenieTake.Engine
{
    public delegate void LiveFrameHandler(ReadOnlySpan<byte> luma, int lumaStride, ReadOnlySpan<byte> chroma, int chromaStride);
}
