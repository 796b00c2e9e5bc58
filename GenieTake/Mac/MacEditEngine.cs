using System.Diagnostics;
using System.Runtime.InteropServices;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// The Mac side of the edit engine: the preview plays through the native player, while
/// <see cref="MacEditRender"/> measures, reads and builds the video.
/// </summary>
internal sealed partial class MacEditEngine : IEditEngine
{
    /// <summary>How long a seek into a held clip waits before giving up on the decoder answering, so a hung one cannot hold a click's turn open.</summary>
    static readonly TimeSpan PlayIntoTimeout = TimeSpan.FromSeconds(2);

    /// <summary>How far past the asked-for clock playing into stops being the right place to listen from.</summary>
    static readonly TimeSpan PlayIntoPast = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// How long a play-into waits for its playback to stop after pausing.
    /// </summary>
    static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Fires every 50 ms from the start and calls Report, which stays quiet until a player exists.
    /// </summary>
    readonly Timer _reporter;
    /// <summary>
    /// Admits one load, seek, play-into or dispose at a time, so none of them runs against a player
    /// another is changing.
    /// </summary>
    readonly SemaphoreSlim _turn = new(1, 1);
    readonly Lock _pictureLock = new();
    readonly Lock _playerLock = new();
    byte[] _picture = [];
    /// <summary>
    /// Counts seeks, so that only the newest of a queued burst reaches the player.
    /// </summary>
    long _seekNumber;
    /// <summary>
    /// Freed in DisposeAsync only after a player existed and was freed.
    /// </summary>
    GCHandle _self;
    IntPtr _player;
    int _pictureWidth, _pictureHeight;
    bool _wasPlaying;
    /// <summary>
    /// While set, Report raises nothing, so the muted run of a play-into never reaches
    /// PlaybackChanged.
    /// </summary>
    volatile bool _playingInto;
    volatile bool _disposed;

    /// <summary>Creates an engine with nothing to play.</summary>
    public MacEditEngine() =>
        _reporter = new Timer(_ => Report(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Extensions the Mac reads as film or sound.
    /// </summary>
    public static IReadOnlyList<string> FootageTypes => MacEditRender.FootageTypes;

    /// <inheritdoc />
    public event Action<TimeSpan, bool>? PlaybackChanged;

    /// <inheritdoc />
    public event Action? PictureChanged;

    /// <inheritdoc />
    public bool CopyPicture(ref byte[] bgra, out int width, out int height)
    {
        using (_pictureLock.EnterScope())
        {
            (width, height) = (_pictureWidth, _pictureHeight);
            // The size is still handed out when there is no picture to copy.
            if (_picture.Length == 0) return false;
            // The caller's buffer is replaced only when the size changes, so frames of the same
            // size reuse it.
            if (bgra.Length != _picture.Length) bgra = new byte[_picture.Length];
            _picture.CopyTo(bgra, 0);
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<FootageProbe> ProbeAsync(string path) => (await MacEditRender.ProbeAsync(path)).Probe;

    /// <inheritdoc />
    public Task<byte[]> ThumbnailAsync(string path, TimeSpan at, int width, int height) =>
        MacEditRender.ThumbnailAsync(path, at, width, height);

    /// <inheritdoc />
    public async Task LoadAsync(Project timeline)
    {
        await _turn.WaitAsync();
        try
        {
            if (_disposed) return;
            // A missing or zero-length timeline loads nothing at all.
            string? json = timeline is not null && Timeline.Length(timeline) > TimeSpan.Zero
                ? EditPlan.From(timeline).ToJson()
                : null;
            IntPtr player = Player();
            (bool loaded, string answer) = await Task.Run(() => Load(player, json));
            // Clears a stale frame when there is nothing to play or the load failed, so an old
            // picture is not shown.
            if (!loaded || json is null) ClearPicture();
            if (!loaded) throw new InvalidOperationException($"The preview did not open: {answer}");
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <inheritdoc />
    public void Play()
    {
        using (_playerLock.EnterScope())
        {
            if (!_disposed && _player != 0) Native.EditPlayerPlay(_player);
        }
    }

    /// <inheritdoc />
    public void Pause()
    {
        using (_playerLock.EnterScope())
        {
            if (!_disposed && _player != 0) Native.EditPlayerPause(_player);
        }
    }

    /// <inheritdoc />
    public async Task SeekAsync(TimeSpan at)
    {
        // The number is taken before waiting. For example, if seeks 5, 6 and 7 queue behind a busy
        // call, 5 and 6 find 7 current and return, and only 7 seeks.
        long mine = Interlocked.Increment(ref _seekNumber);
        await _turn.WaitAsync();
        try
        {
            if (_disposed || _player == 0 || mine != Volatile.Read(ref _seekNumber)) return;
            IntPtr player = _player;
            _ = await Task.Run(() => Native.EditPlayerSeek(player, at.TotalSeconds));
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <inheritdoc />
    public async Task PlayIntoAsync(TimeSpan at)
    {
        await _turn.WaitAsync();
        try
        {
            if (_disposed || _player == 0) return;
            IntPtr player = _player;
            try
            {
                // Set before playing, so the timer cannot report this run as the user's playback.
                _playingInto = true;
                // Muted so that playing up to the clock is never heard.
                Native.EditPlayerMute(player, 1);
                Native.EditPlayerPlay(player);
                bool started = false;
                Stopwatch waited = Stopwatch.StartNew();
                while (waited.Elapsed < PlayIntoTimeout)
                {
                    Native.EditPlayerState(player, out double seconds, out int playing);
                    // For example, with at = 3 s the run stops once the clock reaches 3.05 s.
                    if (TimeSpan.FromSeconds(seconds) >= at + PlayIntoPast) break;
                    // Stopping after having started means the playback ended before reaching the
                    // time, so waiting longer would gain nothing.
                    if (playing != 0) started = true;
                    else if (started) break;
                    await Task.Delay(1);
                }
            }
            finally
            {
                // Runs even when the loop throws: the player is paused and polled until it reports
                // stopped, for at most StopTimeout.
                Native.EditPlayerPause(player);
                Stopwatch waited = Stopwatch.StartNew();
                while (waited.Elapsed < StopTimeout)
                {
                    Native.EditPlayerState(player, out _, out int playing);
                    if (playing == 0) break;
                    await Task.Delay(1);
                }
                // Unmuted only after the stop, so the tail of the run stays silent.
                Native.EditPlayerMute(player, 0);
                _playingInto = false;
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <inheritdoc />
    public Task ExportAsync(Project snapshot, string path, RecordingQuality quality,
        int framesPerSecond, IProgress<double> progress, CancellationToken cancel, ShrinkPlan? shrink = null)
    {
        // The plan's own frame is the Timeline's; shrinking is what says a smaller one.
        PixelSize frame = shrink is { } plan ? new PixelSize(plan.Width, plan.Height) : Timeline.FrameSize(snapshot);
        // A shrink plan brings its own bitrate; otherwise the bitrate follows the quality, the
        // frame and the rate.
        uint bitrate = shrink is { } tuned ? tuned.VideoBitrate : ScreenRecordingQuality.Bitrate(quality, frame.Width, frame.Height, framesPerSecond);
        // With a shrink plan, audio is 128 kbps if the timeline has sound and 0 if it has none;
        // without one, it is always 192 kbps.
        uint audio = (uint)(shrink is not null ? (Timeline.HasSound(snapshot) ? 128000 : 0) : 192000);
        return MacEditRender.ExportAsync(EditPlan.From(snapshot), path, frame.Width, frame.Height, framesPerSecond, bitrate, audio, progress, cancel);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Waiting for any call still in flight before releasing what it reads.
        await _turn.WaitAsync();
        try
        {
            if (_disposed) return;
            IntPtr player;
            // Set together under the player lock, so Play and Pause cannot reach a player that is
            // about to be freed.
            using (_playerLock.EnterScope()) { _disposed = true; player = _player; _player = 0; }
            // Disposing the timer waits for any Report still running before the player goes.
            await _reporter.DisposeAsync();
            if (player != 0)
            {
                await Task.Run(() => Native.EditPlayerFree(player));
                // Freed only after the player, since the player can still call OnPicture with it
                // until then.
                _self.Free();
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Loads <paramref name="json"/> and says whether the decoders took it.</summary>
    static unsafe (bool Loaded, string Answer) Load(IntPtr player, string? json)
    {
        // Holds the native side's answer text and stays pinned while the native side writes it.
        byte[] message = new byte[Native.EditMessageLength];
        fixed (byte* pointer = message)
        {
            bool loaded = Native.EditPlayerLoad(player, json, pointer, message.Length) == 1;
            return (loaded, Native.EditMessage(pointer));
        }
    }

    /// <summary>Removes the held picture, for a document with nothing to play.</summary>
    void ClearPicture()
    {
        using (_pictureLock.EnterScope()) _picture = [];
        PictureChanged?.Invoke();
    }

    /// <summary>Copies one decoded frame out of the native block.</summary>
    [UnmanagedCallersOnly]
    static unsafe void OnPicture(byte* bgra, int stride, int width, int height, void* context)
    {
        try
        {
            MacEditEngine self = (MacEditEngine)GCHandle.FromIntPtr((IntPtr)context).Target!;
            // Rows are packed to width × 4 bytes and the stride padding is dropped; for example,
            // 1920 wide with a 7936-byte stride gives 7680-byte rows.
            int row = width * 4;
            using (self._pictureLock.EnterScope())
            {
                // Reallocated only when the frame size changes.
                if (self._picture.Length != row * height) self._picture = new byte[row * height];
                fixed (byte* destination = self._picture)
                    for (int line = 0; line < height; line++)
                        Buffer.MemoryCopy(bgra + (long)line * stride, destination + (long)line * row, row, row);
                (self._pictureWidth, self._pictureHeight) = (width, height);
            }
            // Raised outside the lock, so handlers can call CopyPicture without deadlocking.
            self.PictureChanged?.Invoke();
        }
        catch
        {
            // No exception may cross the native callback.
        }
    }

    /// <summary>Reports the clock and whether the sound played out, while the engine plays on its own.</summary>
    void Report()
    {
        // Reads the fields without locks; the checks keep it off a freed or muted player.
        if (_disposed || _player == 0 || _playingInto) return;
        try
        {
            Native.EditPlayerState(_player, out double at, out int playing);
            // Raises while playing and once more on the tick that finds it stopped, so listeners
            // see the stop; while idle, it stays silent.
            if (playing != 0 || _wasPlaying) PlaybackChanged?.Invoke(TimeSpan.FromSeconds(at), playing != 0);
            _wasPlaying = playing != 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }
}
