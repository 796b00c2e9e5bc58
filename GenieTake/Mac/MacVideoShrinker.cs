using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Make smaller on the Mac: the whole video re-encoded through the Mac export at the size and
/// bit rate of the plan, with the sound at 128 kbit/s, and "Fit under" is the shared ladder of
/// attempts (VideoShrink). A failed or cancelled export leaves no file behind.
/// </summary>
sealed class MacVideoShrinker : IVideoShrinker
{
    public async Task ShrinkAsync(string source, string destination, ShrinkOptions options, IProgress<double> progress, CancellationToken cancel)
    {
        var name = System.IO.Path.GetFileName(source);
        var probed = await MacEditRender.ProbeAsync(source);
        var video = probed.Probe;
        if (video is null || !video.Playable || video.Width <= 0 || video.Height <= 0)
            throw new InvalidOperationException($"{name} has no video GenieTake can read");
        // Falls back to 30 fps when the probe gives no rate.
        var fps = probed.Fps > 0 ? probed.Fps : 30.0;
        // Fitting under a size needs a length, so this is refused before any planning or export
        // starts.
        if (options.FitUnderMb is not null && video.Length <= TimeSpan.Zero)
            throw new InvalidOperationException($"the length of {name} cannot be read, so it cannot be fitted under a size; choose a Quality instead");
        var plan = VideoShrink.Plan(options, video.Width, video.Height, fps, video.Length, video.HasSound, new FileInfo(source).Length);
        var whole = EditPlan.OfVideo(Path.GetFullPath(source), video.Width, video.Height, video.Length, video.HasSound);
        try
        {
            await VideoShrink.EncodeAsync(options, plan, destination, attempt => MacEditRender.ExportAsync(
                whole, destination, attempt.Width, attempt.Height, fps,
                attempt.VideoBitrate, video.HasSound ? (uint)128000 : 0, progress, cancel));
            // An export that returns normally after cancellation still counts as cancelled, so the
            // catch removes its file.
            cancel.ThrowIfCancellationRequested();
        }
        catch
        {
            // The bare catch also covers cancellation, and the rethrow keeps the original
            // exception.
            await MacEditRender.TryDeleteAsync(destination);
            throw;
        }
    }
}
