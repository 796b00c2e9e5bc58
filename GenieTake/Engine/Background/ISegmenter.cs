/*
 * Defines a disposable segmenter that writes an alpha span from float input.
 */
using System;

namespace GenieTake.Engine.Background
{
    public interface ISegmenter : IDisposable
    {
        void Segment(ReadOnlySpan<float> input, Span<float> alpha);
    }
}
