/*
 * Fills a caller-supplied byte span and reports the outcome as a FrameReadStatus.
 */
using System;
using GenieTake.Core;

namespace GenieTake.Mac
{
    internal delegate FrameReadStatus MacFeedRead(Span<byte> destination);
}
