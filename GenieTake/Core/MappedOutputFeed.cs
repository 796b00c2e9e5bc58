using System.IO.MemoryMappedFiles;
using Microsoft.Win32.SafeHandles;

namespace GenieTake.Core;

/// <summary>
/// Copy-on-write view of the output feed, over the section the server already owns.
///
/// The pixels are read straight from the mapped section rather than copied to the managed heap. Copy-on-write means a caller that
/// writes through a read-only view gets a private page rather than changing the server's frame.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed unsafe class MappedOutputFeed : IDisposable
{
    /// <summary>
    /// Read access with copy-on-write, so that the section is opened without the right to change it.
    /// </summary>
    private const MemoryMappedFileRights ReadAndQuery = MemoryMappedFileRights.Read | MemoryMappedFileRights.CopyOnWrite;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _pointer;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of the file. On failure it disposes the file before rethrowing, so callers
    /// must not dispose it again.
    /// </summary>
    private MappedOutputFeed(MemoryMappedFile file, MemoryMappedFileAccess access)
    {
        _file = file;

        try
        {
            // The view always covers FeedSize bytes from offset 0, so a shorter section makes this
            // throw.
            _view = file.CreateViewAccessor(0, OutputFeed.FeedSize, access);
            byte* pointer = null;
            // AcquirePointer adds a reference to the view handle. The ReleasePointer in Dispose
            // must balance it, or the handle never closes.
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            // The acquired pointer is the start of the mapped pages, which may lie before the
            // requested offset. PointerOffset moves it to the view's offset 0.
            _pointer = pointer + _view.PointerOffset;
        }
        catch
        {
            // A view that could not be created must not leak the file handle.
            _view?.Dispose();
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the feed read-only. <paramref name="vet"/> runs on the section's handle before any view exists, and its rejection is
    /// returned through <paramref name="rejected"/> rather than thrown.
    /// </summary>
    public static MappedOutputFeed? OpenReadOnly(string name, Func<SafeMemoryMappedFileHandle, string?> vet, out string? rejected)
    {
        // A missing section throws here, and no handle exists yet to release.
        var file = MemoryMappedFile.OpenExisting(name, ReadAndQuery);

        try
        {
            // If vet throws, the section handle is closed before the exception propagates.
            rejected = vet(file.SafeMemoryMappedFileHandle);
        }
        catch
        {
            file.Dispose();
            throw;
        }

        // Once vet accepts, the instance owns the file.
        if (rejected is null)
        {
            return new MappedOutputFeed(file, MemoryMappedFileAccess.Read);
        }

        file.Dispose();
        return null;
    }

    /// <summary>Same mapping, read-write.</summary>
    public static MappedOutputFeed OpenReadWrite(string name) =>
        new(MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite), MemoryMappedFileAccess.ReadWrite);

    /// <summary>
    /// Fixed at FeedSize, whatever the section's real size.
    /// </summary>
    public int Length => OutputFeed.FeedSize;

    /// <summary>
    /// The span points into the mapped view. A span taken before Dispose must not be used after it.
    /// </summary>
    public Span<byte> Span
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return new Span<byte>(_pointer, OutputFeed.FeedSize);
        }
    }

    /// <summary>
    /// Repeated calls do nothing. The pointer is released before the view is disposed so the
    /// reference taken in the constructor is balanced.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _file.Dispose();
    }
}
