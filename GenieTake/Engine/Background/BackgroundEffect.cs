using GenieTake.Core;
using GenieTake.Core.Persona;

namespace GenieTake.Engine.Background;

/// <summary>
/// Produces the frame the caller is shown and the one it records, from a live capture. Mode None
/// passes the frame through untouched and loads no model: declining is not paying twice.
/// <para>
/// The model is loaded on a background task and, once a mask exists, runs on every second frame.
/// The mask it produced lasts longer than that, because the person's position barely changes
/// between frames.
/// </para>
/// </summary>
public sealed class BackgroundEffect : IDisposable
{
    private readonly Func<ISegmenter> _loadSegmenter;
    private readonly Action<string> _log;
    private readonly Lock _gate = new();

    private readonly BackgroundCompositor _compositor = new();
    /// <summary>
    /// Both buffers are sized once for the model and reused on every segmented frame.
    /// </summary>
    private readonly float[] _input = new float[BackgroundCompositor.ModelPixels * 3];
    private readonly float[] _alpha = new float[BackgroundCompositor.ModelPixels];
    private readonly byte[] _blurred = new byte[BackgroundCompositor.FrameBytes];
    private const int SegmentEvery = 2;
    /// <summary>
    /// This is advanced only while a mask exists, because the &amp;&amp; short-circuits. With a
    /// mask, frames 2, 4, 6… of this count are segmented.
    /// </summary>
    private long _frames;

    // Guarded by _gate.
    private Task<ISegmenter>? _segmenter;
    private BackgroundMode _mode = BackgroundMode.None;
    private int _blurStrength = 100;
    private byte[]? _image;
    private string? _failure;

    // What the live pipeline reports when a frame cannot be processed, read by both threads.
    private string? _frameError;
    private string? _dropError;
    private bool _disposed;

    public BackgroundEffect(Func<ISegmenter> loadSegmenter, Action<string> log)
    {
        _loadSegmenter = loadSegmenter;
        _log = log;
    }

    public BackgroundMode Mode { get { lock (_gate) { return _mode; } } }

    /// <summary>Fault is captured in <see cref="Failure"/>, nothing to observe here.</summary>
    public Task Loaded { get { lock (_gate) { return _segmenter ?? Task.CompletedTask; } } }

    /// <summary>Ranges from 0 to 100.</summary>
    public int BlurStrength
    {
        // This is read and written without the gate; Process reads it the same way.
        get => Volatile.Read(ref _blurStrength);
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 100);
            Volatile.Write(ref _blurStrength, value);
        }
    }

    public bool SegmenterReady => Volatile.Read(ref _segmenter)?.IsCompletedSuccessfully == true;

    public string? Failure => Volatile.Read(ref _failure);

    /// <param name="image">NV12 at the capture size, required for <see cref="BackgroundMode.Image"/> only.</param>
    public void SetMode(BackgroundMode mode, byte[]? image = null)
    {
        // This is checked before taking the gate, so a wrong image throws without changing the
        // mode or the stored picture.
        if (mode == BackgroundMode.Image && (image is not { Length: BackgroundCompositor.FrameBytes }))
        {
            throw new ArgumentException(
                $"A background image must be a {BackgroundCompositor.FrameBytes}-byte NV12 frame.", nameof(image));
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Holding the old frame would bring it back on the new background whenever the person
            // steps out of shot; it was only worth keeping as a stand-in for a moment.
            if (_mode == BackgroundMode.None)
            {
                _compositor.ForgetMask();
            }

            _mode = mode;
            // The picture is dropped on leaving Image mode and has to be supplied again on return.
            _image = mode == BackgroundMode.Image ? image : null;
            // A failed load is retried only when an effect is asked for. The stale message is
            // cleared so Failure describes the new attempt.
            if (_segmenter is { IsFaulted: true } && mode != BackgroundMode.None)
            {
                _segmenter = null;
                Volatile.Write(ref _failure, null);
            }

            // A segmenter that is loading or loaded is kept across every mode change, including a
            // switch to None.
            if (mode != BackgroundMode.None && _segmenter is null)
            {
                // Loading runs off the gate, so SetMode and Process are not held up while the
                // model loads.
                _segmenter = Task.Run(Load);
            }
        }
    }

    private ISegmenter Load()
    {
        try
        {
            return _loadSegmenter();
        }
        catch (Exception e)
        {
            var message = $"Background effects are unavailable: {e.Message}";
            Volatile.Write(ref _failure, message);
            _log(message);
            throw;
        }
    }

    /// <summary>False means nothing was produced and the caller sends the frame on untouched.</summary>
    internal bool Process(ReadOnlyNv12Image frame, Span<byte> output)
    {
        lock (_gate)
        {
            // None returns before the disposal check, so a disposed effect in None mode keeps
            // passing frames through.
            if (_mode == BackgroundMode.None)
            {
                return false;
            }

            ObjectDisposedException.ThrowIf(_disposed, this);

            var segmenter = _segmenter;
            // Until the model has loaded, frames are still composed with whatever mask the
            // compositor already holds.
            if (segmenter is { IsCompletedSuccessfully: true }
                && (!_compositor.HasMask || ++_frames % SegmentEvery == 0))
            {
                // Result does not block here, because the task has already completed successfully.
                Segment(frame, segmenter.Result);
            }

            byte[] background;
            if (_mode == BackgroundMode.Image)
            {
                // This is never null in Image mode, because SetMode rejects Image without a
                // full-size frame.
                background = _image!;
            }
            else
            {
                // The blur runs on every frame, including frames that reuse the previous mask.
                _compositor.Blur(frame, _blurred, Volatile.Read(ref _blurStrength));
                background = _blurred;
            }

            _compositor.Compose(frame, background, output);
            return true;
        }
    }

    private void Segment(ReadOnlyNv12Image frame, ISegmenter segmenter)
    {
        try
        {
            BackgroundCompositor.ModelInput(frame, _input);
            segmenter.Segment(_input, _alpha);
            _compositor.UpdateMask(_alpha);
            _frameError = null;
        }
        catch (Exception e)
        {
            // A mask of the wrong shape is a defect in software, not in one frame. Failing every
            // frame quietly would look like a bug with no cause; sending everything through as
            // background keeps it visible instead.
            _compositor.ForgetMask();
            // The same failure is logged only once, until a success or a different message resets
            // it.
            if (e.Message != _frameError)
            {
                _frameError = e.Message;
                _log($"Background effect: the model failed on a frame, which was sent all background: " +
                    $"{e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>Called by the live source after a reconnect, so the frame seen twice is judged again.</summary>
    internal void Restart()
    {
        lock (_gate)
        {
            _compositor.ForgetMask();
        }
    }

    internal void Report(Exception e)
    {
        lock (_gate)
        {
            // A repeat of the last drop message is not logged again.
            if (e.Message == _dropError)
            {
                return;
            }

            _dropError = e.Message;
        }

        // Logging happens outside the gate so the callback never runs while frames are blocked.
        _log($"Background effect: a frame was dropped: {e}");
    }

    public void Dispose()
    {
        Task<ISegmenter>? segmenter;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            segmenter = _segmenter;
        }

        // A loaded segmenter is disposed now; a faulted one has nothing to release.
        if (segmenter is not null && segmenter.IsCompleted)
        {
            if (segmenter.IsCompletedSuccessfully)
            {
                segmenter.Result.Dispose();
            }
        }
        else
        {
            // Still loading: it must not be left holding a live session behind the caller's back,
            // but nothing useful can be done with a fault that nobody will see.
            segmenter?.ContinueWith(
                t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }
}
