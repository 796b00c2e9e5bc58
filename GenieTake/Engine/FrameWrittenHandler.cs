/*
 * Callback given a tick report by read-only reference and base frame bytes.
 */
using System;

namespace GenieTake.Engine
{
    public delegate void FrameWrittenHandler(in TickReport report, ReadOnlySpan<byte> baseFrame);
}
