using GenieTake.Core;
using GenieTake.Core.Persona;

namespace GenieTake.Engine.Background;

/// <summary>
/// Wraps the camera so that every frame anything displays or records has already gone through
/// <see cref="BackgroundEffect"/>. The raw NV12 underneath is unchanged, so the webcam and camera
/// features built on it need no knowledge of the effect.
/// </summary>
public sealed class BackgroundLiveSource : ILiveSource
{
    private ILiveSource _camera;
    private BackgroundEffect _effect;
    /// <summary>
    /// The spans handed on point into this one buffer, which the next frame overwrites.
    /// </summary>
    private readonly byte[] _output = new byte[BackgroundCompositor.FrameBytes];
    private LiveFrameHandler? _onFrame;

    public BackgroundLiveSource(ILiveSource camera, BackgroundEffect effect)
    {
        _camera = camera;
        _effect = effect;
    }

    public BackgroundEffect Effect => _effect;

    public string Name => _camera.Name;
    public bool SharedWithAnotherApp => _camera.SharedWithAnotherApp;

    public ILiveSource? CreateReplacement()
    {
        var camera = _camera.CreateReplacement();
        // The replacement shares the same effect, so the mode and the loaded model survive a
        // reconnect.
        return camera is null ? null : new BackgroundLiveSource(camera, _effect);
    }

    public Task StartAsync(LiveFrameHandler onFrame, Action<string> onFailed)
    {
        _onFrame = onFrame;
        // The mask is forgotten before capture restarts, so the first new frame is segmented
        // afresh.
        _effect.Restart();
        return _camera.StartAsync(OnCameraFrame, onFailed);
    }

    private void OnCameraFrame(ReadOnlySpan<byte> luma, int lumaStride, ReadOnlySpan<byte> chroma, int chromaStride)
    {
        bool processed;
        try
        {
            processed = _effect.Process(new ReadOnlyNv12Image(luma, lumaStride, chroma, chromaStride,
                BackgroundCompositor.Width, BackgroundCompositor.Height), _output);
        }
        catch (Exception e)
        {
            _effect.Report(e);
            // A frame that throws is dropped rather than sent on raw, so the unaltered background
            // is never shown in its place.
            return;
        }

        if (!processed)
        {
            _onFrame!(luma, lumaStride, chroma, chromaStride);
            return;
        }

        // NV12 uses 1.5 bytes per pixel: luma takes the first two thirds and the interleaved
        // chroma the rest, both at a stride of Width. At 1280×720 that is 921,600 + 460,800 bytes.
        _onFrame!(_output.AsSpan(0, BackgroundCompositor.FrameBytes / 3 * 2), BackgroundCompositor.Width,
            _output.AsSpan(BackgroundCompositor.FrameBytes / 3 * 2), BackgroundCompositor.Width);
    }

    /// <summary>
    /// Only the camera is disposed here; the effect is shared with any replacements.
    /// </summary>
    public ValueTask DisposeAsync() => _camera.DisposeAsync();
}
