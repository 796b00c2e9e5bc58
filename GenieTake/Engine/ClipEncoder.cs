using GenieTake.Core;
using GenieTake.Mac;

namespace GenieTake.Engine;

/// <summary>
/// Writes a Clip file frame by frame through the host's encoder (<c>gt_encode_*</c>): 1920×1080 NV12
/// at 30 frames a second. A frame number skipped repeats the frame before it.
/// </summary>
internal sealed class ClipEncoder : IDisposable
{
    public const int FramesPerSecond = 30;
    /// <summary>The bitrate asked of the encoder: a 1080p Clip kept for reuse, not for streaming.</summary>
    private const int Bitrate = 12_000_000;

    private nint _handle;

    private ClipEncoder(nint handle) => _handle = handle;

    public static unsafe Result<ClipEncoder> Open(string path)
    {
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        var handle = Native.EncodeOpen(path, SourceSize.Width, SourceSize.Height, FramesPerSecond, Bitrate,
            message, Native.EditMessageLength);
        return handle == 0
            ? Result<ClipEncoder>.Fail($"Recording cannot start: {Native.EditMessage(message)}")
            : Result<ClipEncoder>.Success(new ClipEncoder(handle));
    }

    /// <summary>Appends a packed NV12 frame as frame number <paramref name="index"/>.</summary>
    public unsafe Result Append(ReadOnlySpan<byte> frame, long index)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        fixed (byte* y = frame)
        {
            return Native.EncodeAppend(_handle, y, SourceSize.Width, y + Nv12Blend.LumaBytes, SourceSize.Width, index,
                    message, Native.EditMessageLength) > 0
                ? Result.Success
                : Result.Fail($"Recording failed: {Native.EditMessage(message)}");
        }
    }

    /// <summary>Finishes the file; the encoder is spent either way.</summary>
    public unsafe Result Finish()
    {
        var handle = Interlocked.Exchange(ref _handle, 0);
        ObjectDisposedException.ThrowIf(handle == 0, this);
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        return Native.EncodeFinish(handle, message, Native.EditMessageLength) > 0
            ? Result.Success
            : Result.Fail($"The Clip could not be written: {Native.EditMessage(message)}");
    }

    /// <summary>Drops the file unfinished.</summary>
    public void Dispose()
    {
        var handle = Interlocked.Exchange(ref _handle, 0);
        if (handle != 0) Native.EncodeCancel(handle);
    }
}
