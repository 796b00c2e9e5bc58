using System.Buffers.Binary;
using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class OutputFeedTests
{
    const long Now = 638_000_000_000_000_000;
    static readonly int Pitch = OutputFeed.Width;

    readonly byte[] _mapping = new byte[OutputFeed.MappedBytes];
    readonly byte[] _luma = new byte[OutputFeed.LumaBytes];
    readonly byte[] _chroma = new byte[OutputFeed.LumaBytes / 2];
    readonly byte[] _destination = new byte[GenieConstants.FrameBytes];

    public OutputFeedTests()
    {
        for (int i = 0; i < _luma.Length; i++) _luma[i] = (byte)(i * 7);
        for (int i = 0; i < _chroma.Length; i++) _chroma[i] = (byte)(i * 3 + 1);
        OutputFeedWriter.Initialize(_mapping);
    }

    long Sequence => BinaryPrimitives.ReadInt64LittleEndian(_mapping.AsSpan(OutputFeed.SequenceOffset));

    [Fact]
    public void AFrameWrittenIsReadBackWholeAndFresh()
    {
        OutputFeedWriter.WriteFrame(_mapping, _luma, Pitch, _chroma, Pitch, Now);

        Assert.Equal(FrameReadStatus.Fresh, OutputFeedReader.Read(_mapping, _destination, Pitch, Now + 1000));
        Assert.Equal(_luma, _destination[..OutputFeed.LumaBytes]);
        Assert.Equal(_chroma, _destination[OutputFeed.LumaBytes..]);
        Assert.Equal(2, Sequence);
    }

    [Fact]
    public void StridedPlanesArePackedToTheFeedWidth()
    {
        int stride = Pitch + 64;
        var luma = new byte[stride * OutputFeed.Height];
        var chroma = new byte[stride * OutputFeed.Height / 2];
        for (int row = 0; row < OutputFeed.Height; row++)
            _luma.AsSpan(row * Pitch, Pitch).CopyTo(luma.AsSpan(row * stride));
        for (int row = 0; row < OutputFeed.Height / 2; row++)
            _chroma.AsSpan(row * Pitch, Pitch).CopyTo(chroma.AsSpan(row * stride));

        OutputFeedWriter.WriteFrame(_mapping, luma, stride, chroma, stride, Now);
        OutputFeedReader.Read(_mapping, _destination, Pitch, Now);

        Assert.Equal(_luma, _destination[..OutputFeed.LumaBytes]);
        Assert.Equal(_chroma, _destination[OutputFeed.LumaBytes..]);
    }

    [Fact]
    public void AFrameOlderThanHalfASecondIsStale()
    {
        OutputFeedWriter.WriteFrame(_mapping, _luma, Pitch, _chroma, Pitch, Now);

        Assert.Equal(FrameReadStatus.Fresh, OutputFeedReader.Read(_mapping, _destination, Pitch, Now + TimeSpan.TicksPerSecond / 2));
        Assert.Equal(FrameReadStatus.Stale, OutputFeedReader.Read(_mapping, _destination, Pitch, Now + TimeSpan.TicksPerSecond / 2 + 1));
    }

    [Fact]
    public void NothingMappedAndAForeignHeaderAreToldApart()
    {
        Assert.Equal(FrameReadStatus.NoBuffer, OutputFeedReader.Read([], _destination, Pitch, Now));
        _mapping[0] ^= 0xFF;
        Assert.Equal(FrameReadStatus.Invalid, OutputFeedReader.Read(_mapping, _destination, Pitch, Now));
        Assert.Equal(FrameReadStatus.Invalid, OutputFeedReader.Read(new byte[100], _destination, Pitch, Now));
    }

    [Fact]
    public void ASequenceLeftOddByADeadWriterIsSteppedPastWithoutGoingBack()
    {
        BinaryPrimitives.WriteInt64LittleEndian(_mapping.AsSpan(OutputFeed.SequenceOffset), 7);

        // While odd, a reader sees a commit that never ends.
        Assert.Equal(FrameReadStatus.Invalid, OutputFeedReader.Read(_mapping, _destination, Pitch, Now));
        OutputFeedWriter.Initialize(_mapping);
        Assert.Equal(8, Sequence);
        OutputFeedWriter.WriteFrame(_mapping, _luma, Pitch, _chroma, Pitch, Now);
        Assert.Equal(10, Sequence);
        Assert.Equal(FrameReadStatus.Fresh, OutputFeedReader.Read(_mapping, _destination, Pitch, Now));
    }

    [Fact]
    public void ACopyOverlappingACommitIsRetriedOnceThenGivenUp()
    {
        OutputFeedWriter.WriteFrame(_mapping, _luma, Pitch, _chroma, Pitch, Now);
        void Commit(int attempt) => OutputFeedWriter.WriteFrame(_mapping, _luma, Pitch, _chroma, Pitch, Now);

        Assert.Equal(FrameReadStatus.Fresh,
            OutputFeedReader.Read(_mapping, _destination, Pitch, Now, afterCopy: attempt => { if (attempt == 0) Commit(attempt); }));
        Assert.Equal(FrameReadStatus.Invalid,
            OutputFeedReader.Read(_mapping, _destination, Pitch, Now, afterCopy: Commit));
    }

    [Fact]
    public void ShortPlanesAndMappingsAreProgrammingErrors()
    {
        Assert.Throws<ArgumentException>(() => OutputFeedWriter.WriteFrame(_mapping, _luma.AsSpan(1), Pitch, _chroma, Pitch, Now));
        Assert.Throws<ArgumentException>(() => OutputFeedWriter.Initialize(new byte[OutputFeed.MappedBytes - 1]));
        Assert.Throws<ArgumentException>(() => OutputFeedReader.Read(_mapping, _destination, Pitch - 1, Now));
    }

    [Fact]
    public void OnlyCommittedCachedPagefileSectionsOfTheFeedsSizePass()
    {
        const uint commit = OutputFeedSectionCheck.SecCommit;
        Assert.Null(OutputFeedSectionCheck.Problem(commit, OutputFeed.MappedBytes));
        Assert.Null(OutputFeedSectionCheck.Problem(commit, OutputFeedSectionCheck.MaxSectionSize));
        Assert.Contains("file- or image-backed", OutputFeedSectionCheck.Problem(commit | OutputFeedSectionCheck.SecFile, OutputFeed.MappedBytes));
        Assert.Contains("uncached", OutputFeedSectionCheck.Problem(commit | OutputFeedSectionCheck.SecNoCache, OutputFeed.MappedBytes));
        Assert.Contains("not committed", OutputFeedSectionCheck.Problem(commit | OutputFeedSectionCheck.SecReserve, OutputFeed.MappedBytes));
        Assert.Contains("not committed", OutputFeedSectionCheck.Problem(0, OutputFeed.MappedBytes));
        Assert.Contains("size", OutputFeedSectionCheck.Problem(commit, OutputFeed.MappedBytes - 1));
        Assert.Contains("size", OutputFeedSectionCheck.Problem(commit, OutputFeedSectionCheck.MaxSectionSize + 1));
    }

    [Fact]
    public void FeedNamesAreFreshAndOnlyTheirOwnShapePasses()
    {
        var name = OutputFeedName.New();

        Assert.True(OutputFeedName.IsValid(name));
        Assert.NotEqual(name, OutputFeedName.New());
        Assert.False(OutputFeedName.IsValid(OutputFeedName.Prefix + name[OutputFeedName.Prefix.Length..].ToUpperInvariant()));
        Assert.Equal($@"Session\1\{name}", OutputFeedName.SectionPath(1, name));
        Assert.Null(OutputFeedName.SectionPath(0, name));
        Assert.Null(OutputFeedName.SectionPath(1, name + "0"));
    }
}
