/*
 * Fetches a capture candidate's thumbnail through a native call and copies its pixels into managed
 * memory. Collect passes a GCHandle to a result box as context, and OnPixels resolves that handle
 * and fills the box.
 */
using System.Runtime.InteropServices;
using GenieTake.App.ViewModels;
using GenieTake.Mac;

namespace GenieTake.App;

internal static class CaptureThumbnails
{
    public const int MaxWidth = 240, MaxHeight = 135;

    public static unsafe CaptureThumbnail? Take(CaptureCandidate candidate)
    {
        // Zero handles and part-of-screen targets get no thumbnail.
        if (candidate.Handle == 0 || candidate.Target == ScreenTarget.PartOfAScreen)
            return null;
        // Kind is 0 for displays and 1 for other targets; the request asks for twice the maximum
        // size, 480 by 270.
        int kind = candidate.Target.IsDisplay ? 0 : 1;
        var pixels = MacScreenPixels.Collect(context =>
            Native.ScreenThumbnail(kind, (uint)candidate.Handle,
                MaxWidth * 2, MaxHeight * 2, MacScreenPixels.Callback, context));
        return pixels is { } p ? new CaptureThumbnail(p.Bgra, p.Width, p.Height) : null;
    }
}

internal static partial class MacScreenPixels
{
    private sealed class Box
    {
        public (byte[] Bgra, int Width, int Height)? Value;
    }

    /// <summary>The callback that fills the box behind the context handed to Collect's call.</summary>
    public static unsafe delegate* unmanaged<nint, byte*, int, int, void> Callback => &OnPixels;

    public static (byte[] Bgra, int Width, int Height)? Collect(Func<nint, int> call)
    {
        var box = new Box();
        var handle = GCHandle.Alloc(box);
        // Box.Value counts only when the call returns 1, and the handle is freed even if the call
        // throws.
        try { return call(GCHandle.ToIntPtr(handle)) == 1 ? box.Value : null; }
        finally { handle.Free(); }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnPixels(nint context,
        byte* bgra, int width, int height)
    {
        try
        {
            // A 480 by 270 frame needs 518,400 bytes, four per pixel; any exception is swallowed,
            // leaving the box empty so Collect yields null.
            var pixels = new byte[width * height * 4];
            new ReadOnlySpan<byte>(bgra, pixels.Length).CopyTo(pixels);
            ((Box)GCHandle.FromIntPtr(context).Target!).Value = (pixels, width, height);
        }
        catch { }
    }
}
