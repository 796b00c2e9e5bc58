namespace GenieTake.Core;

/// <summary>
/// A cross-process section name is a squattable object: another process may have created a
/// section under the feed's name first. Before reading from it, its kernel allocation attributes
/// and size are vetted: only committed, cached pagefile memory of the feed's size passes.
/// </summary>
public static class OutputFeedSectionCheck
{
    // Section allocation attributes, and the largest section accepted. The floor is the feed
    // itself, which CreateFileMapping may round up but may never shrink.
    public const uint SecFile = 0x00800000, SecImage = 0x01000000, SecReserve = 0x04000000,
        SecCommit = 0x08000000, SecNoCache = 0x10000000, SecWriteCombine = 0x40000000;   // winnt.h
    /// <summary>
    /// 3 &lt;&lt; 20 is 3,145,728 bytes (3 MiB).
    /// </summary>
    public const long MaxSectionSize = 3L << 20;

    /// <summary>Why a section's kernel attributes or size disqualify it, or null if it may be fed.</summary>
    public static string? Problem(uint allocationAttributes, long maximumSize)
    {
        const uint backing = SecFile | SecImage;
        const uint uncached = SecNoCache | SecWriteCombine;
        // The checks run in order, and the first failure is the one reported.
        if ((allocationAttributes & backing) != 0)
            return $"the section is file- or image-backed (attributes 0x{allocationAttributes:X8})";
        if ((allocationAttributes & uncached) != 0)
            return $"the section is uncached or write-combined (attributes 0x{allocationAttributes:X8}): every camera read would be slow";
        // A section passes only with SEC_COMMIT set and SEC_RESERVE clear, so reserved-only or
        // uncommitted sections are refused.
        if ((allocationAttributes & SecReserve) != 0 || (allocationAttributes & SecCommit) == 0)
            return $"the section is not committed pagefile memory (attributes 0x{allocationAttributes:X8})";
        // Both bounds are inclusive.
        if (maximumSize < OutputFeed.MappedBytes || maximumSize > MaxSectionSize)
            return $"the section size {maximumSize} is outside {OutputFeed.MappedBytes}..{MaxSectionSize}";
        return null;
    }
}
