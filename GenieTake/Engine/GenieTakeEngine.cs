using System.Diagnostics;
using System.Runtime.ExceptionServices;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;

namespace GenieTake.Engine;

/// <summary>
/// The engine at the centre: every frame of the live source, switched with the stand-in Clip and
/// composed with the overlays and pets, becomes the output frame, which the app reads in process and the
/// Camera Extension is handed (<see cref="Pipeline.Push"/>).
/// <para>
/// Three threads meet here. The live source delivers frames on its own thread into a
/// <see cref="LatestFrame"/>; the tick thread runs at 30 frames a second, takes the latest live frame,
/// ticks the <see cref="BaseSourceSwitch"/>, blends in the <see cref="ClipPlayer"/>'s frame, records,
/// draws the overlays and publishes the output; the callers' threads ask for switches, Clips and
/// overlays. The face sensor, when a pet or the Bubble needs it, runs on a fourth.
/// </para>
/// </summary>
public sealed partial class GenieTakeEngine : IAsyncDisposable
{
    /// <summary>The output's frame rate.</summary>
    public const int FramesPerSecond = 30;

    /// <summary>An output frame older than this reads as <see cref="FrameReadStatus.Stale"/>.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(1);

    /// <summary>How long a failed live source waits before its replacement is tried.</summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    private const int FrameBytes = Nv12Blend.FrameBytes;

    private readonly EngineOptions _options;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _tickThread;

    /// <summary>Guards the switch, the Clip player and its position.</summary>
    private readonly Lock _gate = new();
    private readonly BaseSourceSwitch _switch = new();
    private ClipPlayer? _player;
    private long _clipPosition;
    private string? _reportedClipError;
    private volatile SwitchState _state = SwitchState.Live;

    // ---- live source ----
    private readonly LatestFrame _live = new();
    private readonly Lock _sourceGate = new();
    private ILiveSource _source;
    /// <summary>Bumped by every change of source, so a replaced source's late frames and failures are ignored.</summary>
    private int _sourceGeneration;
    private volatile LiveSourceStatus _liveStatus = LiveSourceStatus.Starting;
    private volatile string? _liveSourceError;
    private volatile bool _mirror;

    // ---- output ----
    private readonly Lock _outputGate = new();
    /// <summary>The frame readers copy. The tick composes into <see cref="_composed"/> and swaps the two.</summary>
    private byte[] _output = new byte[FrameBytes];
    private byte[] _composed = new byte[FrameBytes];
    private long _outputStamp = -1;
    private readonly byte[] _base = new byte[FrameBytes];
    private readonly byte[] _mirrored = new byte[FrameBytes];
    private readonly byte[] _clipFrame = new byte[FrameBytes];

    private readonly Lock _previewGate = new();
    private readonly byte[] _livePreview = new byte[FrameBytes];
    private bool _hasLivePreview;
    private volatile bool _livePreviewWanted;

    private GenieTakeEngine(EngineOptions options, ILiveSource source, Action<string> log, ClipLibrary library,
        GenieTakeSettings settings)
    {
        _options = options;
        _source = source;
        _log = log;
        _library = library;
        _faceFolder = options.FaceModelsFolder;
        _selected = settings.SelectedClipId is { } id ? library.Find(id) : null;
        _tickThread = new Thread(TickLoop) { IsBackground = true, Name = "GenieTake engine tick" };
        _faceThread = new Thread(FaceLoop) { IsBackground = true, Name = "GenieTake face sensor" };
    }

    /// <summary>
    /// Brings the engine up over <paramref name="source"/>: the Clip Library and the saved overlays are
    /// loaded, the selected Clip is opened, the live source is started and the output begins. A live
    /// source that will not start leaves the engine running with the live source paused, as a
    /// camera that goes away later would.
    /// </summary>
    public static async Task<EngineStartResult> StartAsync(EngineOptions options, ILiveSource source, Action<string> log)
    {
        if (options.CreateVirtualCamera)
        {
            return EngineStartResult.Fail(EngineStartFailure.VirtualCamera,
                "This engine has no virtual camera of its own: the platform's camera extension delivers the feed.");
        }

        var library = ClipLibrary.Load(Path.Combine(options.DataFolder, ClipLibrary.FolderName));
        if (!library.Ok) return EngineStartResult.Fail(EngineStartFailure.None, library.Error);
        var settings = GenieTakeSettings.Load(options.DataFolder);
        if (!settings.Ok) return EngineStartResult.Fail(EngineStartFailure.None, settings.Error);

        var engine = new GenieTakeEngine(options, source, log, library.Value, settings.Value);
        engine.LoadOverlays(settings.Value.Overlays);
        if (engine._selected is { } selected)
        {
            var opened = engine.OpenPlayer(selected);
            if (opened.Ok) engine._player = opened.Value;
            else
            {
                log($"The selected Clip \"{selected.Name}\" cannot be played: {opened.Error}");
                engine._selected = null;
            }
        }
        else if (settings.Value.SelectedClipId is { } missing)
        {
            log($"The selected Clip {missing} is no longer in the Clip Library.");
        }

        engine._tickThread.Start();
        engine._faceThread.Start();
        await engine.StartSourceAsync(source, Interlocked.Increment(ref engine._sourceGeneration));
        log($"Engine started: live source {engine.LiveSourceName}, {engine.Clips.Count} Clips, {engine.Overlays.Count} overlays.");
        return new EngineStartResult(engine, null, EngineStartFailure.None);
    }

    /// <summary>Runs <paramref name="work"/> on a thread of the multithreaded apartment, which the
    /// platform's image decoders need on Windows; elsewhere, and on such a thread, it runs here.</summary>
    public static T OnMta<T>(Func<T> work)
    {
        if (!OperatingSystem.IsWindows() || Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
            return work();
        }
        T result = default!;
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
        });
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        failure?.Throw();
        return result;
    }

    // ---- state and events ----

    /// <summary>Where the switch between the live source and the stand-in Clip stands.</summary>
    public SwitchState State => _state;

    public LiveSourceStatus LiveStatus => _liveStatus;

    /// <summary>Why the live source is paused; null while it is not.</summary>
    public string? LiveSourceError => _liveStatus == LiveSourceStatus.Paused ? _liveSourceError : null;

    public string LiveSourceName { get { using (_sourceGate.EnterScope()) return _source.Name; } }

    public bool LiveSourceShared { get { using (_sourceGate.EnterScope()) return _source.SharedWithAnotherApp; } }

    /// <summary>Whether the live picture is shown mirrored. The Clip is never mirrored.</summary>
    public bool Mirror { get => _mirror; set => _mirror = value; }

    public event Action<SwitchState>? StateChanged;
    public event Action<LiveSourceStatus>? LiveStatusChanged;
    public event Action<EngineMessage>? Error;

    /// <summary>Raised after every output frame, with the frame's report and its base picture: the live
    /// source and the Clip, before the overlays.</summary>
    public event FrameWrittenHandler? FrameWritten;

    /// <summary>How long composing the output frames takes.</summary>
    public TickStats Ticks { get; } = new();

    /// <summary>Fades the stand-in Clip in; refused when no Clip is ready to play.</summary>
    public Result RequestStandIn()
    {
        SwitchRequestResult answer;
        using (_gate.EnterScope())
        {
            answer = _switch.RequestStandIn(_player is not null);
        }
        return answer == SwitchRequestResult.NoClipReady
            ? Result.Fail(_selected is null ? "Choose a Clip first." : $"The Clip \"{_selected.Name}\" is not ready to play.")
            : Result.Success;
    }

    /// <summary>Fades back to the live source; refused while the live source delivers nothing.</summary>
    public Result RequestLive()
    {
        SwitchRequestResult answer;
        using (_gate.EnterScope())
        {
            answer = _switch.RequestLive(_liveStatus == LiveSourceStatus.Running);
        }
        return answer == SwitchRequestResult.LiveSourceUnavailable
            ? Result.Fail($"The live source is not available{(LiveSourceError is { } why ? $": {why}" : ".")}")
            : Result.Success;
    }

    // ---- the live source ----

    /// <summary>Stops the live source and starts <paramref name="source"/> in its place.</summary>
    public async Task<Result> ChangeLiveSourceAsync(ILiveSource source)
    {
        ILiveSource previous;
        int generation;
        using (_sourceGate.EnterScope())
        {
            previous = _source;
            _source = source;
            generation = ++_sourceGeneration;
        }
        // The old source stops before the new one opens: a camera may allow one session only.
        await DisposeQuietlyAsync(previous);
        _live.Clear();
        return await StartSourceAsync(source, generation);
    }

    /// <param name="retrying">A reconnect's attempt: the status stays paused until a frame arrives, and a
    /// refusal leaves the next attempt to the reconnect already running.</param>
    private async Task<Result> StartSourceAsync(ILiveSource source, int generation, bool retrying = false)
    {
        if (!retrying) SetLiveStatus(LiveSourceStatus.Starting, null, generation);
        try
        {
            await source.StartAsync(
                (luma, lumaStride, chroma, chromaStride) => OnLiveFrame(generation, luma, lumaStride, chroma, chromaStride),
                reason => OnLiveFailed(generation, reason));
            return Result.Success;
        }
        catch (Exception e)
        {
            Pause(generation, e.Message, reconnect: !retrying);
            return Result.Fail(e.Message);
        }
    }

    private void OnLiveFrame(int generation, ReadOnlySpan<byte> luma, int lumaStride, ReadOnlySpan<byte> chroma, int chromaStride)
    {
        if (generation != Volatile.Read(ref _sourceGeneration)) return;
        _live.Publish(luma, lumaStride, chroma, chromaStride, DateTime.UtcNow.Ticks);
        if (_liveStatus != LiveSourceStatus.Running) SetLiveStatus(LiveSourceStatus.Running, null, generation);
    }

    private void OnLiveFailed(int generation, string reason) => Pause(generation, reason, reconnect: true);

    private void Pause(int generation, string reason, bool reconnect)
    {
        if (generation != Volatile.Read(ref _sourceGeneration)) return;
        using (_gate.EnterScope())
        {
            // A fade back to a live source that just went returns to the Clip instead.
            _switch.LiveSourceLost();
        }
        // The same reason again is not news.
        if (SetLiveStatus(LiveSourceStatus.Paused, reason, generation))
        {
            _log($"Live source {LiveSourceName} stopped: {reason}");
            Error?.Invoke(new EngineMessage(EngineMessageKind.LiveSourceFailure, reason));
        }
        if (reconnect) _ = ReconnectAsync(generation);
    }

    /// <summary>Tries the failed source's replacement, every <see cref="ReconnectDelay"/>, for as long as
    /// the source is still the one that failed and the engine runs.</summary>
    private async Task ReconnectAsync(int generation)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(ReconnectDelay, _stop.Token);
                ILiveSource failed;
                ILiveSource? replacement;
                int next;
                using (_sourceGate.EnterScope())
                {
                    if (generation != _sourceGeneration || _liveStatus != LiveSourceStatus.Paused) return;
                    failed = _source;
                    replacement = failed.CreateReplacement();
                    if (replacement is null) return;
                    _source = replacement;
                    next = ++_sourceGeneration;
                }
                await DisposeQuietlyAsync(failed);
                if ((await StartSourceAsync(replacement, next, retrying: true)).Ok) return;
                generation = next;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Sets the status for the source of <paramref name="generation"/>; false when nothing changed.</summary>
    private bool SetLiveStatus(LiveSourceStatus status, string? error, int generation)
    {
        using (_sourceGate.EnterScope())
        {
            if (generation != _sourceGeneration || (_liveStatus == status && _liveSourceError == error)) return false;
            _liveSourceError = error;
            _liveStatus = status;
        }
        LiveStatusChanged?.Invoke(status);
        return true;
    }

    private async Task DisposeQuietlyAsync(ILiveSource source)
    {
        try
        {
            await source.DisposeAsync();
        }
        catch (Exception e)
        {
            _log($"Stopping the live source {source.Name} failed: {e.Message}");
        }
    }

    // ---- the output feed ----

    /// <summary>Copies the latest output frame.</summary>
    public FrameReadStatus ReadOutputFeed(Span<byte> destination)
    {
        if (destination.Length < FrameBytes) return FrameReadStatus.Invalid;
        using (_outputGate.EnterScope())
        {
            if (_outputStamp < 0) return FrameReadStatus.NoFrameYet;
            _output.CopyTo(destination);
            return Stopwatch.GetElapsedTime(_outputStamp) > StaleAfter ? FrameReadStatus.Stale : FrameReadStatus.Fresh;
        }
    }

    /// <summary>Whether each tick keeps a copy of the live picture for <see cref="ReadLivePreview"/>.</summary>
    public bool LivePreviewWanted
    {
        get => _livePreviewWanted;
        set
        {
            _livePreviewWanted = value;
            if (!value)
            {
                using (_previewGate.EnterScope()) _hasLivePreview = false;
            }
        }
    }

    /// <summary>Copies the latest live picture, mirrored as it is shown, before the Clip and the overlays.</summary>
    public bool ReadLivePreview(Span<byte> destination)
    {
        if (!_livePreviewWanted || destination.Length < FrameBytes) return false;
        using (_previewGate.EnterScope())
        {
            if (!_hasLivePreview) return false;
            _livePreview.CopyTo(destination);
            return true;
        }
    }

    // ---- the tick ----

    private void TickLoop()
    {
        var start = Stopwatch.GetTimestamp();
        var clock = new FrameClock(start, Stopwatch.Frequency / FramesPerSecond);
        string? lastFailure = null;
        for (long tick = 0; !_stop.IsCancellationRequested; tick++)
        {
            var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), clock.NextDeadline);
            if (wait > TimeSpan.Zero && _stop.Token.WaitHandle.WaitOne(wait)) break;
            // The frame's number on the output's clock: frames a stall skipped are counted too.
            var frame = (clock.Advance(Stopwatch.GetTimestamp()) - start) / clock.Period;
            try
            {
                Tick(tick, frame);
                lastFailure = null;
            }
            catch (Exception e)
            {
                // One line per new failure: a fault that repeats every frame is logged once.
                if (e.Message != lastFailure)
                {
                    lastFailure = e.Message;
                    _log($"Engine: a frame failed: {e}");
                    Error?.Invoke(new EngineMessage(EngineMessageKind.Error, $"A frame could not be made: {e.Message}"));
                }
            }
        }
    }

    private void Tick(long tick, long frame)
    {
        var started = Stopwatch.GetTimestamp();
        SwitchFrame step;
        ClipPlayer? player;
        long clipPosition;
        ClipFramePlan? plan = null;
        using (_gate.EnterScope())
        {
            step = _switch.Tick();
            player = _player;
            if (step.StartClip)
            {
                _clipPosition = 0;
                player?.Restart();
            }
            clipPosition = _clipPosition;
            // The Clip's frame is taken while the player cannot be swapped or disposed under it.
            if (step.NeedsClip && player is not null)
            {
                player.Frame(_clipPosition++, out var planned).CopyTo(_clipFrame);
                plan = planned;
            }
        }
        if (plan is not null) ReportClipError(player!);
        if (step.State != _state)
        {
            _state = step.State;
            StateChanged?.Invoke(step.State);
        }

        // The live picture, mirrored when asked.
        var liveAvailable = _live.TryAcquire(out var liveFrame, out _, out var liveSequence);
        ReadOnlySpan<byte> live = default;
        if (liveAvailable)
        {
            if (_mirror)
            {
                Nv12.Mirror(liveFrame, _mirrored);
                live = _mirrored;
            }
            else
            {
                live = liveFrame;
            }
            Record(live, liveSequence, frame);
            if (_livePreviewWanted)
            {
                using (_previewGate.EnterScope())
                {
                    live.CopyTo(_livePreview);
                    _hasLivePreview = true;
                }
            }
            OfferFaceFrame(live, liveSequence);
        }

        // The base: the live picture, the Clip, or the two blended through a fade.
        ReadOnlySpan<byte> clip = plan is null ? default : _clipFrame;
        var wrote = true;
        if (!clip.IsEmpty && liveAvailable && step.NeedsLive) Nv12Blend.Blend(live, clip, step.ClipWeight, _base);
        else if (!clip.IsEmpty) clip.CopyTo(_base);
        else if (liveAvailable) live.CopyTo(_base);
        else wrote = false;

        var visible = 0;
        if (wrote)
        {
            _base.CopyTo(_composed);
            visible = DrawOverlays(_composed);
            using (_outputGate.EnterScope())
            {
                (_output, _composed) = (_composed, _output);
                _outputStamp = Stopwatch.GetTimestamp();
            }
            // Only this thread writes the frames, so the new output is read here outside the gate.
            Pipeline.Push(_output);
        }

        var milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        Ticks.Add(milliseconds);
        if (FrameWritten is { } written)
        {
            var report = new TickReport(tick, step.State, step.ClipWeight, wrote, liveAvailable, liveSequence,
                clipPosition, plan, visible, milliseconds);
            written(in report, wrote ? _base : ReadOnlySpan<byte>.Empty);
        }
    }

    /// <summary>A Clip decoder that died says so once; the Clip then repeats its last frame.</summary>
    private void ReportClipError(ClipPlayer player)
    {
        if (player.Error is not { } error || error == _reportedClipError) return;
        _reportedClipError = error;
        _log(error);
        Error?.Invoke(new EngineMessage(EngineMessageKind.Error, error));
    }

    // ---- stopping ----

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        ILiveSource source;
        using (_sourceGate.EnterScope())
        {
            source = _source;
            _sourceGeneration++;
        }
        await DisposeQuietlyAsync(source);
        _tickThread.Join();
        _faceSignal.Set();
        _faceThread.Join();
        StopRecordingOnDispose();
        using (_gate.EnterScope())
        {
            _player?.Dispose();
            _player = null;
        }
        DisposeOverlays();
        _log($"Engine stopped: {Ticks}.");
    }
}
