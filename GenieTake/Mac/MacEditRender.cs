using System.Runtime.InteropServices;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Builds a video out of an <see cref="EditPlan"/> on the Mac through
/// <c>AVFoundation</c>, and reads one from it.
/// </summary>
internal static class MacEditRender
{
    /// <summary>
    /// Extensions the Mac reads as film or sound.
    /// </summary>
    public static IReadOnlyList<string> FootageTypes { get; } = [".mp4", ".m4v", ".mov", ".mp3", ".wav", ".m4a", ".aac"];

    /// <summary>Measures the file at <paramref name="path"/>, off the main thread.</summary>
    public static Task<MacMedia> ProbeAsync(string path) => Task.Run(() => Probe(path));

    /// <summary>
    /// Measures the file at <paramref name="path"/>.
    /// </summary>
    static unsafe MacMedia Probe(string path)
    {
        // Pinned so the native side can write its message into it.
        fixed (byte* message = new byte[Native.EditMessageLength])
        {
            // Terminated first, so the message reads as empty when the native side writes none.
            message[0] = 0;
            int accepted = Native.EditProbe(Path.GetFullPath(path), out double length,
                out int width, out int height, out int hasSound,
                out double rate, out int rotation, message, Native.EditMessageLength);
            FootageProbe probe = accepted == 1
                ? new FootageProbe(TimeSpan.FromSeconds(length), width, height, hasSound != 0)
                : FootageProbe.Refused(Native.EditMessage(message), $"AVFoundation: {Native.EditMessage(message)}");
            return new MacMedia(probe, rate, rotation);
        }
    }

    /// <summary>Reads the picture at <paramref name="path"/> as a PNG file's bytes, off the main thread.</summary>
    public static Task<byte[]> ThumbnailAsync(string path, TimeSpan at, int width, int height) =>
        Task.Run(() => Thumbnail(path, at, width, height));

    static unsafe byte[] Thumbnail(string path, TimeSpan at, int width, int height)
    {
        fixed (byte* message = new byte[Native.EditMessageLength])
        {
            message[0] = 0;
            byte* picture = Native.EditThumbnail(Path.GetFullPath(path), at.TotalSeconds, width, height, out int length, message, Native.EditMessageLength);
            // A null picture means failure, and the message says why.
            if (picture == null) throw new InvalidOperationException($"No picture of {Path.GetFileName(path)}: {Native.EditMessage(message)}");
            try
            {
                // Copied into managed memory before the native block is freed.
                return new ReadOnlySpan<byte>(picture, length).ToArray();
            }
            finally
            {
                Native.EditFree(picture);
            }
        }
    }

    /// <summary>
    /// Builds the video at <paramref name="path"/> out of <paramref name="plan"/> on its own thread.
    /// </summary>
    public static unsafe Task ExportAsync(EditPlan plan, string path, int width, int height,
        double fps, uint videoBitrate, uint audioBitrate,
        IProgress<double> progress, CancellationToken cancel)
    {
        string json = plan.ToJson(), full = Path.GetFullPath(path);
        // With no area, OnFrame leaves every frame as it is.
        return RunAsync(full, progress, cancel, null,
            (context, block) => Native.EditProjectMake(json, width, height, fps, Path.GetFullPath(full), videoBitrate, audioBitrate, &OnProgress, &OnFrame, context, block));
    }

    /// <summary>
    /// Rebuilds the video at <paramref name="source"/> at
    /// <paramref name="destination"/> one frame at a time, blurring
    /// <paramref name="area"/> of every frame.
    /// </summary>
    /// <remarks>
    /// Each frame is copied out of the decoder, blurred through <see cref="Nv12Blur"/>
    /// and handed back. Only one frame is ever held, so the length of the recording
    /// does not set a ceiling on the memory used.
    /// </remarks>
    public static unsafe Task BlurAsync(string source, string destination, PixelRect area,
        uint bitrate, IProgress<double> progress, CancellationToken cancel)
    {
        string from = Path.GetFullPath(source), to = Path.GetFullPath(destination);
        return RunAsync(to, progress, cancel, area,
            (context, block) => Native.EditFootageBlur(from, to, bitrate, &OnProgress, &OnFrame, context, block));
    }

    /// <summary>Builds one piece of film on its own thread and returns when it is on disk.</summary>
    /// <remarks>
    /// <paramref name="area"/> is the region to blur in every frame, or none for an export.
    /// </remarks>
    static async Task RunAsync(string output, IProgress<double> progress, CancellationToken cancel, PixelRect? area,
        Func<IntPtr, IntPtr, int> render)
    {
        // Checked before the handle is allocated, so a cancelled call leaves nothing to free.
        cancel.ThrowIfCancellationRequested();
        Job job = new(progress, cancel, area);

        // The native side hands this handle back to the callbacks; it is held until the build has let go of it.
        GCHandle handle = GCHandle.Alloc(job);
        try
        {
            (int code, string answer) = await Task.Run(() => Call(render, GCHandle.ToIntPtr(handle)), CancellationToken.None);
            // Checked before the code, because a callback failure also stops the build through
            // OnProgress, and it must not read as a cancellation.
            if (job.Failure is not null)
                throw new InvalidOperationException($"the video could not be written ({job.Failure.Message})", job.Failure);
            if (code == 1 || cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            if (code != 0) throw new InvalidOperationException($"the video could not be encoded ({answer})");
            // OnProgress never reports 100%, so completion is reported only once the file is
            // written.
            progress.Report(1);
        }
        catch
        {
            // Any failure or cancellation deletes the partial output before rethrowing.
            await TryDeleteAsync(output);
            throw;
        }
        finally
        {
            handle.Free();
        }
    }

    static unsafe (int Code, string Answer) Call(Func<IntPtr, IntPtr, int> render, IntPtr context)
    {
        // The message buffer stays pinned for the whole call and is read after it.
        fixed (byte* message = new byte[Native.EditMessageLength]) return (render(context, (IntPtr)message), Native.EditMessage(message));
    }

    /// <summary>Hands the build's progress to whoever is watching, and reports whether it wants no more.</summary>
    /// <remarks>
    /// Only whole percentages reach the reporter.
    /// </remarks>
    [UnmanagedCallersOnly]
    static unsafe int OnProgress(double done, void* context)
    {
        try
        {
            Job job = (Job)GCHandle.FromIntPtr((IntPtr)context).Target!;
            // Returning 1 asks the build to stop.
            if (job.Cancel.IsCancellationRequested || job.Failure is not null) return 1;
            // Negative values are ignored.
            if (done >= 0)
            {
                // For example, 0.427 gives 42 and 0.431 gives 43, which is reported. 0.999 gives
                // 99, and 100 is left to RunAsync.
                int percent = (int)(done * 100);
                if (percent != job.Percent && percent < 100)
                {
                    job.Percent = percent;
                    job.Progress.Report(done);
                }
            }
            return 0;
        }
        catch
        {
            // Failing here stops the build rather than letting it carry on unwatched.
            return 1;
        }
    }

    /// <summary>
    /// Copies an NV12 frame out of the decoder and back, with the blur on the way:
    /// the pointers are only good until this returns.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe void OnFrame(byte* luma, int lumaStride, byte* chroma, int chromaStride, int width, int height, void* context)
    {
        Job? job = null;
        try
        {
            GCHandle handle = GCHandle.FromIntPtr((IntPtr)context);
            job = (Job)handle.Target!;
            // An export has no area, so its frames pass through untouched.
            if (job.Failure is not null || job.Area is not { } area) return;

            // NV12 is a full luma plane followed by half-height interleaved chroma rows of width
            // bytes. For example, 1920 × 1080 gives 2,073,600 + 1,036,800 = 3,110,400 bytes.
            int luminance = (width * height);
            if (job.Frame.Length != luminance * 3 / 2) job.Frame = new byte[luminance * 3 / 2];
            fixed (byte* destinationPixels = job.Frame)
            {
                // The decoder's strides are dropped, so the blur sees tightly packed planes.
                for (int line = 0; line < height; line++)
                    Buffer.MemoryCopy(luma + (long)line * lumaStride, destinationPixels + (long)line * width, width, width);
                for (int line = 0; line < height / 2; line++)
                    Buffer.MemoryCopy(chroma + (long)line * chromaStride, destinationPixels + luminance + (long)line * width, width, width);

                Nv12Blur.Blur(job.Frame, width, height, area);

                // Written back in place before returning, while the decoder's pointers are still
                // good.
                for (int line = 0; line < height; line++)
                    Buffer.MemoryCopy(destinationPixels + (long)line * width, luma + (long)line * lumaStride, width, width);
                for (int line = 0; line < height / 2; line++)
                    Buffer.MemoryCopy(destinationPixels + luminance + (long)line * width, chroma + (long)line * chromaStride, width, width);
            }
        }
        catch (Exception failure)
        {
            // RunAsync turns this into an answer, and OnProgress stops the build once it is set.
            if (job is not null) job.Failure = failure;
        }
    }

    /// <summary>Deletes the file at <paramref name="path"/>, retrying briefly while it is still in use.</summary>
    public static async Task TryDeleteAsync(string path)
    {
        // Makes 20 attempts 50 ms apart, roughly one second in all, then gives up without
        // throwing.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                File.Delete(path);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(50);
            }
        }
    }

    /// <summary>
    /// What a build is to report and how it is to be stopped, handed to the
    /// unmanaged callbacks through the handle.
    /// </summary>
    private sealed class Job(IProgress<double> progress, CancellationToken cancel, PixelRect? area)
    {
        /// <summary>Where the build's progress is reported.</summary>
        public readonly IProgress<double> Progress = progress;

        /// <summary>The token the build is stopped through.</summary>
        public readonly CancellationToken Cancel = cancel;

        /// <summary>The region the blurring covers, or none where it is not blurring.</summary>
        public readonly PixelRect? Area = area;

        /// <summary>The last whole percentage reported, starting below anything the build can report.</summary>
        public int Percent = -1;

        /// <summary>The NV12 staging, kept between one frame and the next rather than allocated for each of them.</summary>
        public byte[] Frame = [];

        /// <summary>
        /// Why the build callbacks could not carry on.
        /// </summary>
        public Exception? Failure;
    }
}
