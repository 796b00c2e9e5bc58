namespace GenieTake.Core;

/// <summary>The frame everything in the pipeline works on: 1080p NV12, rows packed.</summary>
public static class GenieConstants
{
    public const int FrameWidth = 1920;
    public const int FrameHeight = 1080;
    public const int FrameStride = FrameWidth;
    /// <summary>The luma plane and the half-height interleaved chroma plane: 3,110,400 bytes.</summary>
    public const int FrameBytes = FrameStride * FrameHeight * 3 / 2;
}

/// <summary>
/// The shared section the output feed is published through: a header, then one packed NV12
/// frame. Header fields are little-endian: magic, version, width, height and format as 32-bit
/// values, then the 64-bit sequence and timestamp, each on an 8-byte boundary.
/// </summary>
public static class OutputFeed
{
    /// <summary>"GTOF" as a little-endian 32-bit value.</summary>
    public const uint Magic = 0x464F5447;
    public const uint Version = 1;
    public const int Width = GenieConstants.FrameWidth;
    public const int Height = GenieConstants.FrameHeight;
    /// <summary>The NV12 fourcc.</summary>
    public const uint Format = 0x3231564E;
    public const int SequenceOffset = 24;
    public const int TimestampOffset = 32;
    public const int HeaderBytes = 64;
    public const int LumaBytes = Width * Height;
    public const int PayloadBytes = LumaBytes * 3 / 2;
    /// <summary>The whole feed, header and frame.</summary>
    public const int FeedSize = HeaderBytes + PayloadBytes;
    /// <summary>The least a mapping must hold to be read or written.</summary>
    public const int MappedBytes = FeedSize;
}
