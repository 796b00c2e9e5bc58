using GenieTake.Core;
using GenieTake.Mac;

namespace GenieTake.Engine;

/// <summary>
/// Reads a Clip file front to back as 1920×1080 NV12 frames, through the host's decoder
/// (<c>gt_decode_*</c>). A frame the decoder cannot read ends the read as an
/// <see cref="InvalidDataException"/> that carries the decoder's message.
/// </summary>
internal sealed class ClipDecoder : IDisposable
{
    private nint _handle;

    private ClipDecoder(nint handle) => _handle = handle;

    /// <summary>A decoder at the file's first frame, or why the file cannot be read as a Clip.</summary>
    public static unsafe Result<ClipDecoder> Open(string path)
    {
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        var handle = Native.DecodeOpen(path, message, Native.EditMessageLength);
        if (handle == 0)
        {
            var reason = Native.EditMessage(message);
            return Result<ClipDecoder>.Fail($"\"{Path.GetFileName(path)}\" cannot be read as a Clip: "
                + (reason.Length > 0 ? reason : "the decoder refused it."));
        }
        return Result<ClipDecoder>.Success(new ClipDecoder(handle));
    }

    /// <summary>Whether an exception from <see cref="ReadFrame"/> is the file failing to decode,
    /// rather than a fault of the program.</summary>
    public static bool IsDecodeFailure(Exception e) => e is InvalidDataException;

    /// <summary>Reads the next frame into <paramref name="destination"/>: true for a frame, false at the
    /// end of the file.</summary>
    public unsafe bool ReadFrame(byte[] destination)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        if (destination.Length < Nv12Blend.FrameBytes)
        {
            throw new ArgumentException($"A Clip frame needs {Nv12Blend.FrameBytes} bytes.", nameof(destination));
        }
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        int read;
        fixed (byte* frame = destination)
        {
            read = Native.DecodeRead(_handle, frame, message, Native.EditMessageLength);
        }
        return read switch
        {
            > 0 => true,
            0 => false,
            _ => throw new InvalidDataException(Native.EditMessage(message) is { Length: > 0 } reason ? reason : "the decoder failed."),
        };
    }

    /// <summary>Counts the frames of a Clip file by reading it through; why not, when it cannot be read.</summary>
    public static Result<int> CountFrames(string path)
    {
        var opened = Open(path);
        if (!opened.Ok) return Result<int>.Fail(opened.Error);
        using var decoder = opened.Value;
        var frame = new byte[Nv12Blend.FrameBytes];
        var count = 0;
        try
        {
            while (decoder.ReadFrame(frame)) count++;
        }
        catch (Exception e) when (IsDecodeFailure(e))
        {
            return Result<int>.Fail($"Decoding \"{Path.GetFileName(path)}\" failed at frame {count}: {e.Message}");
        }
        return Result<int>.Success(count);
    }

    public void Dispose()
    {
        var handle = Interlocked.Exchange(ref _handle, 0);
        if (handle != 0) Native.DecodeClose(handle);
    }
}
