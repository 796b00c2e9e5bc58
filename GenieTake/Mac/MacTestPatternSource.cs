namespace GenieTake.Mac;

using System.Diagnostics;
using GenieTake.Core;
using GenieTake.Engine;

/// <summary>
/// A source of synthetic 1920x1080 NV12 frames - grey with a sliding bar - at real-time pace, so the
/// camera-to-virtual-camera path can be exercised with no camera attached.
/// </summary>
internal sealed class MacTestPatternSource : ILiveSource
{
    public const string PatternName = "Synthetic test pattern";
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;

    public string Name => PatternName;

    public Task StartAsync(LiveFrameHandler onFrame, Action<string> onFailed)
    {
        _thread = new Thread(() =>
        {
            const int width = GenieConstants.FrameWidth, height = GenieConstants.FrameHeight;
            // A full-size luma plane followed by a half-size interleaved chroma plane.
            byte[] frame = new byte[width * height * 3 / 2];
            // Luma 110 is a mid grey and chroma 128 carries no colour, so the frame stays grey.
            frame.AsSpan(0, width * height).Fill(110);
            frame.AsSpan(width * height).Fill(128);
            Stopwatch clock = Stopwatch.StartNew();
            const int barWidth = 64;
            for (long n = 0; !_stop.IsCancellationRequested; n++)
            {
                // The bar moves 8 px a frame and wraps after 1856 px: 232 frames, about 7.7 s at
                // 30 fps.
                int x = (int)((n * 8) % (width - barWidth));
                // Only the luma is cleared each frame, to wipe the last bar; the chroma is never
                // changed.
                frame.AsSpan(0, width * height).Fill(110);
                // Rows 810 to 944 get video-range white, 235.
                for (int row = height * 3 / 4; row < height * 7 / 8; row++) frame.AsSpan(row * width + x, barWidth).Fill(235);
                // The same buffer is passed every frame and is rewritten on the next pass; both
                // strides equal the width.
                onFrame(frame.AsSpan(0, width * height), width, frame.AsSpan(width * height), width);
                // Each frame's due time comes from its number, so delays do not add up and a late
                // frame goes out with no wait.
                TimeSpan wait = TimeSpan.FromTicks((n + 1) * TimeSpan.TicksPerSecond / 30) - clock.Elapsed;
                // Waiting on the cancel handle lets DisposeAsync end the wait at once.
                if (wait > TimeSpan.Zero) _stop.Token.WaitHandle.WaitOne(wait);
            }
        }) { IsBackground = true, Name = "GenieTake test pattern" };
        _thread.Start();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // The token source is disposed only after the thread has ended, because the thread still
        // reads it.
        _thread?.Join();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
