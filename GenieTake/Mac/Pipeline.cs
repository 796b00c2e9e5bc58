using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// The rendering pipeline, and the only place that runs per frame on the capture thread.
/// </summary>
internal static class Pipeline
{
    public static long FramesIn, Pushed, Skipped, Failed;

    private static volatile CameraFrameHandler? onFrame;
    private static volatile Action<string>? onFailed;

    /// <summary>Diagnostic lines from the native library and from the frame and failure callbacks.</summary>
    public static readonly ConcurrentQueue<string> Log = new();

    /// <summary>Registers the three callbacks with the native capture; once, before any start.</summary>
    public static unsafe void Attach() => Native.CaptureAttach(&OnFrame, &OnFailed, &OnLog);

    /// <summary>Starts the named device with these handlers; the reason when the device refuses.</summary>
    public static unsafe string? Start(string name, CameraFrameHandler frames, Action<string> failed)
    {
        // Set before the native start, so the first frame already finds its handler.
        onFrame = frames;
        onFailed = failed;
        var message = stackalloc byte[Native.EditMessageLength];
        message[0] = 0;
        if (Native.CaptureStart(name, message, Native.EditMessageLength) != 0) return null;
        onFrame = null;
        onFailed = null;
        var reason = Native.EditMessage(message);
        return reason.Length > 0 ? reason : $"The camera \"{name}\" could not be started.";
    }

    public static void Stop()
    {
        // Cleared before the native stop, so a frame or failure that arrives while capture is
        // stopping reaches no handler.
        onFrame = null;
        onFailed = null;
        Native.CaptureStop();
    }

    /// <summary>Hands one output frame, packed 1920x1080 NV12, to the Camera Extension and counts whether it took it.</summary>
    public static unsafe void Push(ReadOnlySpan<byte> frame)
    {
        fixed (byte* y = frame)
        {
            Interlocked.Increment(ref Native.PushFrame(y, GenieConstants.FrameWidth, y + Nv12Blend.LumaBytes, GenieConstants.FrameWidth,
                GenieConstants.FrameWidth, GenieConstants.FrameHeight) > 0 ? ref Pushed : ref Skipped);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnLog(byte* line)
    {
        // An exception must not escape an UnmanagedCallersOnly method back into native code, so
        // every failure here is caught.
        try { Log.Enqueue(Marshal.PtrToStringUTF8((IntPtr)line) ?? ""); } catch { }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnFailed(byte* reason)
    {
        try { onFailed?.Invoke(Marshal.PtrToStringUTF8((IntPtr)reason) ?? "The camera stopped."); }
        catch (Exception e) { Log.Enqueue("Camera failure handler failed: " + e.Message); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnFrame(byte* y, int yStride, byte* uv, int uvStride, int width, int height, long hostNanoseconds)
    {
        try
        {
            Interlocked.Increment(ref FramesIn);
            // The spans point straight at the native planes, so they are only valid during this
            // call. The NV12 chroma plane has half the rows, so 1080 luma rows come with 540
            // chroma rows.
            onFrame?.Invoke(new ReadOnlySpan<byte>(y, yStride * height), yStride,
                            new ReadOnlySpan<byte>(uv, uvStride * (height / 2)), uvStride, width, height);
        }
        catch (Exception e) { Interlocked.Increment(ref Failed); Log.Enqueue("Frame failed: " + e.GetType().Name + ": " + e.Message); }
    }
}
