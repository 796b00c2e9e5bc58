namespace GenieTake.Core.Audio;

/// <summary>What became of one source's frames.</summary>
/// <param name="Received">Frames handed to the mixer.</param>
/// <param name="Late">Frames for audio the mix had already heard, so they were thrown away.</param>
/// <param name="Dropped">Frames past the span the mixer still holds.</param>
/// <param name="Resyncs">
/// Times the stream was set down at a packet's own timestamp again because it arrived too far
/// off where the stream continued.
/// </param>
public readonly record struct AudioSourceStats(long Received, long Late, long Dropped, long Resyncs);

/// <summary>
/// Lays one sample stream per source against the timestamps its capturer presented them at, and
/// mixes them in blocks of <see cref="BlockFrames"/>, soft-clipping the sum. A source whose
/// packets arrive more than <see cref="SlewThresholdFrames"/> frames off the stream it has laid
/// down is slewed a frame per packet; past <see cref="ResyncToleranceFrames"/> it is set down at
/// its timestamp again.
/// </summary>
public sealed class AudioMixer
{
    /// <summary>
    /// Ten milliseconds at 48 kHz.
    /// </summary>
    public const int BlockFrames = 480;

    /// <summary>
    /// A packet further than this off where the source's stream continues is set down at its own
    /// timestamp instead, and counted as a resync. 240 frames is five milliseconds.
    /// </summary>
    public const int ResyncToleranceFrames = 240;

    /// <summary>
    /// An arrival further off the stream than this but within <see cref="ResyncToleranceFrames"/>
    /// is slewed: one frame repeated or left out per packet, so playing audio is never cut.
    /// </summary>
    public const int SlewThresholdFrames = 48;

    /// <summary>
    /// The slew threshold for audio whose clock is not the source's own: 2 400 frames, fifty
    /// milliseconds.
    /// </summary>
    const int ApproximateSlewFrames = 2400;

    /// <summary>
    /// The resync tolerance for audio whose clock is not the source's own: 12 000 frames, a
    /// quarter of a second.
    /// </summary>
    const int ApproximateResyncFrames = 12000;

    /// <summary>Where <see cref="SoftClip"/> starts bending the sum towards full scale.</summary>
    const float Knee = 0.8f;

    readonly long _start, _frequency;
    readonly int _capacity;

    /// <summary>Interleaved stereo per source, a ring <see cref="_capacity"/> frames long.</summary>
    readonly float[][] _rings;

    /// <summary>The first frame each source's ring does not hold: where its next packet continues.</summary>
    readonly long[] _next;

    /// <summary>Whether a source has been placed before.</summary>
    readonly bool[] _placed;

    /// <summary>What became of each source's frames.</summary>
    readonly AudioSourceStats[] _stats;

    /// <summary>The first frame not yet mixed and sent.</summary>
    long _emitted;

    /// <summary>One block, interleaved stereo: reused rather than reallocated per block.</summary>
    readonly short[] _block = new short[BlockFrames * AudioClock.Channels];

    public AudioMixer(int sources, long start, long frequency, int capacityFrames = AudioClock.SampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sources);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);

        // A whole number of blocks, or a block's span wraps two ring ends with one enumeration.
        if (capacityFrames < BlockFrames || capacityFrames % BlockFrames != 0)
            throw new ArgumentException($"The capacity must be a whole number of {BlockFrames}-frame blocks, not {capacityFrames}.", nameof(capacityFrames));

        _start = start;
        _frequency = frequency;
        _capacity = capacityFrames;
        // The default capacity is 48 000 frames, one second per source.
        _rings = [.. Enumerable.Range(0, sources).Select(_ => new float[capacityFrames * AudioClock.Channels])];
        _next = new long[sources];
        _placed = new bool[sources];
        _stats = new AudioSourceStats[sources];
    }

    /// <summary>Frames mixed and sent: the mix's own clock.</summary>
    public long FramesEmitted { get; private set; }

    /// <summary>
    /// Frames passed over rather than emitted, when the mix had fallen further behind than
    /// <see cref="MaxSilenceFill"/>.
    /// </summary>
    public long SkippedFrames { get; private set; }

    public AudioSourceStats Stats(int source) => _stats[source];

    /// <summary>
    /// Lays <paramref name="stereo"/> along the mix at the given Stopwatch timestamp, or where the
    /// source's stream continues when there is none. <paramref name="discontinuity"/> sets the
    /// packet down at its timestamp rather than fitting it onto the stream;
    /// <paramref name="approximate"/> widens the slew and resync limits for audio whose clock is
    /// not the source's own.
    /// </summary>
    public void Write(int source, ReadOnlySpan<float> stereo, long? timestamp, bool discontinuity, bool approximate = false)
    {
        if (stereo.Length % AudioClock.Channels != 0)
            throw new ArgumentException($"Interleaved stereo has an even number of samples, not {stereo.Length}.", nameof(stereo));

        Put(source, stereo, stereo.Length / AudioClock.Channels, timestamp, discontinuity, approximate);
    }

    /// <summary>A lost packet's span, so the stream stays keyed to the clock the next one continues it by.</summary>
    public void WriteSilence(int source, int frames, long? timestamp, bool discontinuity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frames);
        Put(source, [], frames, timestamp, discontinuity, approximate: false);
    }

    void Put(int source, ReadOnlySpan<float> stereo, int frames, long? timestamp, bool discontinuity, bool approximate)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(source);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(source, _rings.Length);

        // An empty packet changes nothing, and a source that was never placed stays unplaced.
        if (frames == 0) return;
        var s = _stats[source];

        int slew = 0;
        long at;
        if (timestamp is { } tick)
        {
            // Frames between where the timestamp puts the packet and where the stream continues. A
            // positive value means the packet is later than the stream.
            long off = AudioClock.TicksToFrames(tick - _start, _frequency) - _next[source];
            var (slewMatch, resync) = approximate
                ? (ApproximateSlewFrames, ApproximateResyncFrames)
                : (SlewThresholdFrames, ResyncToleranceFrames);

            // A source's first packet is never on the stream, so it is always set down at its own
            // timestamp.
            bool onStream = _placed[source] && !discontinuity && Math.Abs(off) <= resync;
            // A flagged discontinuity is expected, so only an unflagged jump counts as a resync.
            if (_placed[source] && !onStream && !discontinuity) s = s with { Resyncs = s.Resyncs + 1 };

            // _next plus off is the timestamp's own frame.
            at = onStream ? _next[source] : _next[source] + off;
            // Slews one frame towards the timestamp per packet: +1 repeats the last frame, -1
            // leaves it out. A single-frame packet is never slewed.
            if (onStream && Math.Abs(off) > slewMatch && frames > 1) slew = Math.Sign(off);
        }
        else
        {
            // With no timestamp, a placed source continues its stream and a new one starts at the
            // first frame not yet mixed.
            at = _placed[source] ? _next[source] : _emitted;
        }

        int copies = frames + slew;
        _placed[source] = true;
        _next[source] = at + copies;
        var ring = _rings[source];
        long late = 0, beyond = 0;
        for (int i = 0; i < copies; i++)
        {
            // Clamped, so a repeated frame copies the last one. With a slew of -1, the last input
            // frame is never written.
            int heard = Math.Min(i, frames - 1);
            long frame = at + i;
            // Frames already mixed are late. Frames a full ring or more past the mix would
            // overwrite unmixed audio, so they are dropped.
            if (frame < _emitted) late++;
            else if (frame >= _emitted + _capacity) beyond++;
            else
            {
                int o = (int)(frame % _capacity) * AudioClock.Channels;
                // Frames are overwritten, not added, so two writes to one frame keep the second.
                // Silence writes zeros.
                ring[o] = stereo.IsEmpty ? 0 : stereo[heard * AudioClock.Channels];
                ring[o + 1] = stereo.IsEmpty ? 0 : stereo[heard * AudioClock.Channels + 1];
            }
        }

        // Received counts the frames handed in, not the copies after slewing.
        _stats[source] = s with { Received = s.Received + frames, Late = s.Late + late, Dropped = s.Dropped + beyond };
    }

    /// <summary>
    /// Mixes every block whole within <paramref name="until"/> and hands each to
    /// <paramref name="emit"/> together with the Stopwatch tick its first sample is laid at,
    /// emitting nothing past it. When the mix has fallen further behind than
    /// <see cref="MaxSilenceFill"/>, the gap is skipped rather than emitted.
    /// </summary>
    public void Advance(long until, AudioBlockHandler emit)
    {
        // Elapsed Stopwatch ticks become frames since the start, truncated. The Int128 product
        // keeps a long run from overflowing.
        long spanEnd = (long)((Int128)(until - _start) * AudioClock.SampleRate / _frequency);
        // Rounded down to whole blocks: 1000 frames gives 960. A time before the start gives 0.
        long target = spanEnd < 0 ? 0 : spanEnd / BlockFrames * BlockFrames;

        // More than 240 000 frames (5 s) behind: the gap is skipped, and every ring is cleared,
        // discarding audio already queued.
        if (target - _emitted > AudioClock.TicksToFrames(MaxSilenceFill.Ticks, 10_000_000))
        {
            SkippedFrames += target - _emitted;
            foreach (var ring in _rings) Array.Clear(ring);
            _emitted = target;
        }

        while (_emitted + BlockFrames <= target)
        {
            // Capacity and _emitted are both whole blocks, so a block never wraps past the ring's
            // end.
            int ring = (int)(_emitted % _capacity) * AudioClock.Channels;

            // Drained as summed, so the next lap of the ring never finds stale audio in it.
            for (int i = 0; i < _block.Length; i++)
            {
                float sum = 0;
                foreach (var source in _rings) { sum += source[ring + i]; source[ring + i] = 0; }
                // SoftClip keeps the sum within ±1, so the scaled value fits a short.
                _block[i] = (short)MathF.Round(SoftClip(sum) * short.MaxValue);
            }

            // The Stopwatch tick of the block's first frame.
            emit(_block, _start + AudioClock.FramesToTicks(_emitted, _frequency));
            _emitted += BlockFrames;
            FramesEmitted += BlockFrames;
        }
    }

    /// <summary>
    /// A sum of everyone's track can exceed full scale even though each alone fits: past the
    /// knee the level is bent towards full scale rather than cut.
    /// </summary>
    public static float SoftClip(float x)
    {
        // NaN mixes as silence.
        if (float.IsNaN(x)) return 0;
        float a = Math.Abs(x);
        if (a <= Knee) return x;
        // Meets the identity at the knee with slope 1. For example, 1.0 gives 0.8 + 0.2 × tanh(1)
        // ≈ 0.952.
        float y = Math.Min(1f, Knee + (1 - Knee) * MathF.Tanh((a - Knee) / (1 - Knee)));
        return x < 0 ? -y : y;
    }

    public static readonly TimeSpan MaxSilenceFill =
        TimeSpan.FromSeconds(5);
}

/// <summary>
/// Meters the loudest sample in windows of a fixed number of frames, reported for every window
/// whether silent or not, so a gauge reads zero during a pause instead of waiting for the next
/// sound.
/// </summary>
public sealed class LevelMeter(int windowFrames = AudioClock.SampleRate / 20)
{
    /// <summary>
    /// The default window is 2400 frames, 50 ms.
    /// </summary>
    readonly int _window = windowFrames > 0 ? windowFrames
        : throw new ArgumentOutOfRangeException(nameof(windowFrames), windowFrames, "A window needs at least one frame.");
    int _frames;
    float _peak;

    public void Add(ReadOnlySpan<float> stereo, Action<float> report)
    {
        // A trailing odd sample is ignored.
        while (stereo.Length >= AudioClock.Channels)
        {
            // A packet may end mid-window or span several; what is left carries over.
            int take = Math.Min(_window - _frames, stereo.Length / AudioClock.Channels);
            _peak = Math.Max(_peak, Peak(stereo[..(take * AudioClock.Channels)]));
            _frames += take;
            stereo = stereo[(take * AudioClock.Channels)..];

            if (_frames == _window)
            {
                report(_peak);
                _frames = 0;
                _peak = 0;
            }
        }
    }

    public static float Peak(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (float s in samples) if (Math.Abs(s) > peak) peak = Math.Abs(s);
        // NaN never exceeds the running peak, so it is ignored. Peaks are capped at 1.
        return Math.Min(peak, 1);
    }
}
