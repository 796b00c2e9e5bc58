using System;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Blur area on the Mac: the named rectangle blurred in every frame, rendered by the Mac
/// edit renderer at the bit rate of a high-quality screen recording of the same size.
/// </summary>
sealed class MacVideoBlurrer : IVideoBlurrer
{
    public async Task BlurAsync(string source, string destination, PixelRect area, IProgress<double> progress, CancellationToken cancel)
    {
        var name = System.IO.Path.GetFileName(source);
        var probed = await MacEditRender.ProbeAsync(source);
        var video = probed.Probe;
        if (video is null || !video.Playable || video.Width <= 0 || video.Height <= 0)
            throw new System.IO.InvalidDataException(name + " has no video: " + (probed.Probe.Refusal ?? "no pictures"));
        // Any stored rotation is refused before rendering.
        if (probed.Rotation != 0)
            throw new System.IO.InvalidDataException($"{name} is stored turned by {probed.Rotation} degrees, which Blur area cannot handle yet.");
        // Odd sides are refused, for example 1919x1080.
        if (video.Width % 2 != 0 || video.Height % 2 != 0)
            throw new System.IO.InvalidDataException($"{name} is {video.Width}x{video.Height}: Blur area needs a video with even sides.");
        // The renderer re-times the source at one constant frame rate, so the bit rate comes from
        // whole frames per second (a 59.94 fps screen grab is encoded at 60).
        var fps = (int)Math.Max(1, Math.Round(probed.Fps > 0 ? probed.Fps : 30.0));
        // For example, 29.97 fps becomes 30. Math.Max keeps a rate that rounds to 0 at 1.
        await MacEditRender.BlurAsync(
            source, destination, area,
            ScreenRecordingQuality.Bitrate(RecordingQuality.High, video.Width, video.Height, fps),
            progress, cancel
        );
    }
}
