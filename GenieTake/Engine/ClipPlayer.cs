using System.Collections.Concurrent;
using GenieTake.Core;

namespace GenieTake.Engine;

/// <summary>A Clip file looping as a shot: NV12 frames from <see cref="ClipDecoder"/>,
/// with each wrap crossfaded so the join never pops (<see cref="ClipLoop"/> plans it,
/// <see cref="Nv12Blend"/> executes).
/// The looping <i>head</i> is decoded up front. The tail is decoded ahead on its own
/// thread into a bounded queue of pooled buffers. If the tail falls behind, the
/// previously adopted frame is repeated (and counted); a decoder that dies leaves its
/// reason in <see cref="Error"/>.</summary>
internal sealed class ClipPlayer : IDisposable
{
    /// <summary>Frames decoded ahead: the producer's depth, and the buffer pool's.</summary>
    private const int QueueDepth = 6;

    /// <summary>Frames decoded into the head beyond <see cref="ClipLoop.HeadFrames"/>, so a
    /// restart's first frames are on hand while the tail decoder reopens the file.</summary>
    private const int ReopenFrames = 15;

    private readonly string _path;
    private readonly byte[][] _head;
    private readonly Thread? _thread;
    private readonly byte[] _composed = new byte[Nv12Blend.FrameBytes];
    private readonly ConcurrentQueue<Decoded> _queue = new();
    private readonly ConcurrentBag<byte[]> _free = [];
    /// <summary>
    /// Counts the buffers sitting in _free. The decode thread takes one per frame it enqueues, and
    /// every Recycle gives one back.
    /// </summary>
    private readonly SemaphoreSlim _freeCount = new(QueueDepth, QueueDepth + 1);
    private readonly CancellationTokenSource _stop = new();
    private byte[]? _current;
    /// <summary>
    /// Restart bumps this. Each queued frame carries the generation it was decoded under, and any
    /// frame from an older generation is recycled without being shown.
    /// </summary>
    private int _generation;
    private volatile string? _error;
    private volatile bool _simulateFailure;
    private volatile int _simulateReopenMs;
    private long _underruns;

    private ClipPlayer(string path, ClipLoop loop, byte[][] head)
    {
        _path = path;
        Loop = loop;
        _head = head;
        // Here every frame is in the head, so Frame never reaches Take, and no thread or buffer
        // pool is created.
        if (loop.FrameCount > head.Length)   // otherwise the head is the whole file
        {
            for (var i = 0; i < QueueDepth; i++)
            {
                _free.Add(new byte[Nv12Blend.FrameBytes]);
            }
            _thread = new Thread(DecodeAhead) { IsBackground = true, Name = "GenieTake Clip decoder" };
            _thread.Start();
        }
    }

    public ClipLoop Loop { get; }

    /// <summary>The shot's first displayable frame.</summary>
    public ReadOnlyMemory<byte> FirstFrame => _head[0];

    /// <summary>What the decoder last died of — never cleared.</summary>
    public string? Error => _error;

    public long Underruns => Interlocked.Read(ref _underruns);

    /// <summary>Consecutive tail frames answered with a repeat or fallback; reset once
    /// the feed resumes.</summary>
    public int ConsecutiveUnderruns { get; private set; }

    public static Result<ClipPlayer> Open(string path, int frameCount, int crossfade)
    {
        if (frameCount < 1)
        {
            return Result<ClipPlayer>.Fail($"\"{Path.GetFileName(path)}\" has no frames.");
        }
        var loop = new ClipLoop(frameCount, crossfade);
        var opened = ClipDecoder.Open(path);
        if (!opened.Ok)
        {
            return Result<ClipPlayer>.Fail(opened.Error);
        }
        // This decoder only fills the head and is disposed when Open returns. The tail thread
        // opens its own.
        using var decoder = opened.Value;
        // the head (restart point + the wrap's right side) plus the reopen margin: so a
        // restart's first frames are always on hand, and the single-frame case needs to
        // decode exactly once, here, before anything else plays.
        var head = new byte[Math.Min(frameCount, loop.HeadFrames + ReopenFrames)][];
        // A file shorter than frameCount fails the whole open rather than playing a short head.
        // For example, if HeadFrames were 20, a 100-frame clip decodes 35 head frames and a
        // 10-frame clip decodes all 10.
        try
        {
            for (var i = 0; i < head.Length; i++)
            {
                head[i] = new byte[Nv12Blend.FrameBytes];
                if (!decoder.ReadFrame(head[i]))
                {
                    return Result<ClipPlayer>.Fail($"\"{Path.GetFileName(path)}\" ended after {i} frames; expected {frameCount}.");
                }
            }
        }
        catch (Exception ex) when (ClipDecoder.IsDecodeFailure(ex))
        {
            return Result<ClipPlayer>.Fail($"Decoding \"{Path.GetFileName(path)}\" failed: {ex.Message}");
        }
        return Result<ClipPlayer>.Success(new ClipPlayer(path, loop, head));
    }

    /// <summary>Fault injection for the self-check: the tail thread ends <i>as</i> a
    /// decoder failure.</summary>
    public void SimulateDecoderFailure() => _simulateFailure = true;

    /// <summary>Fault injection for the self-check: each tail reopen takes this long.
    /// Zero restores the real cost.</summary>
    public void SimulateSlowReopen(int milliseconds) => _simulateReopenMs = milliseconds;

    /// <summary>Drop the queued tail so decoding resumes from the head.</summary>
    public void Restart()
    {
        // The generation is bumped before draining, so a frame the decode thread enqueues during
        // the drain still carries the old generation and Take discards it.
        Interlocked.Increment(ref _generation);
        while (_queue.TryDequeue(out var stale))
        {
            Recycle(stale.Frame);
        }
        // After a restart, an underrun falls back to the last head frame until a tail frame is
        // adopted.
        ForgetCurrent();
        ConsecutiveUnderruns = 0;
    }

    /// <summary>Return the adopted tail frame, if any, to the buffer pool.</summary>
    private void ForgetCurrent()
    {
        if (_current is { } adopted)
        {
            Recycle(adopted);
            _current = null;
        }
    }

    /// <summary>The frame for that moment, advanced to it: a head frame, or the queue's
    /// frame for that position — replacing the previously adopted frame — or the previous
    /// adopted frame again (counted) when it has not arrived. While the moment sits inside
    /// a wrap region, the frame is the blend of both ends (<see cref="ClipLoop.At"/>),
    /// computed into a buffer no decode queue can overrun.</summary>
    public ReadOnlySpan<byte> Frame(long position, out ClipFramePlan plan)
    {
        plan = Loop.At(position);
        byte[] primary;
        if (plan.Primary < _head.Length)
        {
            // Returning to the head hands the adopted tail buffer back to the pool.
            ForgetCurrent();
            primary = _head[plan.Primary];
        }
        else
        {
            primary = Take(position);
        }
        if (plan.Secondary is not int secondary)
        {
            return primary;
        }
        // The secondary is always a head frame. Blending into _composed keeps the result out of
        // queue buffers, which are recycled and overwritten by the decoder.
        Nv12Blend.Blend(primary, _head[secondary], plan.SecondaryWeight, _composed);
        return _composed;
    }

    private byte[] Take(long position)
    {
        var generation = Volatile.Read(ref _generation);
        // This pops everything stale or at/before this position. It stops at the first frame still
        // ahead, which stays queued for a later moment.
        while (_queue.TryPeek(out var next)
            && (next.Generation != generation || next.Position <= position))
        {
            _queue.TryDequeue(out next);
            if (next.Generation == generation && next.Position == position)
            {
                if (_current is { } previous)
                {
                    Recycle(previous);
                }
                _current = next.Frame;
                ConsecutiveUnderruns = 0;
                return next.Frame;
            }
            Recycle(next.Frame);   // superseded before the moment reached it
        }
        Interlocked.Increment(ref _underruns);
        ConsecutiveUnderruns++;
        // The adopted frame is repeated, or the last head frame when none has been adopted yet.
        return _current ?? _head[^1];
    }

    private void Recycle(byte[] frame)
    {
        // The buffer is added before the permit is released, so a taken permit always finds a
        // buffer in the bag.
        _free.Add(frame);
        _freeCount.Release();
    }

    private void DecodeAhead()
    {
        var scratch = new byte[Nv12Blend.FrameBytes];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Each generation runs with a fresh decoder, reopened from frame 0 when the inner
                // loop exits.
                var startingGeneration = Volatile.Read(ref _generation);
                ClipDecoder? decoder = null;
                var decodedFramesThroughCount = 0;
                try
                {
                    // Positions count on from the head, so the first tail position is the first
                    // frame after it.
                    var tailPosition = (long)_head.Length;
                    while (!_stop.IsCancellationRequested
                        && startingGeneration == Volatile.Read(ref _generation))
                    {
                        if (_simulateFailure)
                        {
                            throw new InvalidDataException("simulated decoder failure (self-check)");
                        }
                        var frame = Loop.At(tailPosition).Primary;
                        // Positions that map into the head, for example after a wrap, are served
                        // by Frame from the head and never decoded here.
                        if (frame < _head.Length)
                        {
                            tailPosition++;
                            continue;
                        }
                        // A forward decoder reads on sequentially, skipping frames into
                        // scratch. Reopens stay only for backward jumps.
                        if (decoder is null || frame < decodedFramesThroughCount)
                        {
                            decoder?.Dispose();
                            // the reopen-path fault injection (self-check)
                            Thread.Sleep(_simulateReopenMs);
                            var reopened = ClipDecoder.Open(_path);
                            if (!reopened.Ok)
                            {
                                throw new InvalidDataException(reopened.Error);
                            }
                            decoder = reopened.Value;
                            decodedFramesThroughCount = 0;
                        }
                        // Skipped frames are read into scratch and discarded. With 40 frames read
                        // and a target of 43, frames 40, 41 and 42 go to scratch.
                        while (decodedFramesThroughCount < frame)
                        {
                            if (!decoder.ReadFrame(scratch))
                            {
                                throw new InvalidDataException(
                                    $"\"{Path.GetFileName(_path)}\" ended at frame {decodedFramesThroughCount}; expected {Loop.FrameCount}.");
                            }
                            decodedFramesThroughCount++;
                        }
                        // The buffer is claimed only after skipping, just before the real read.
                        if (!WaitForFreeBuffer(startingGeneration))
                        {
                            break;   // superseded while waiting out the back-pressure
                        }
                        _free.TryTake(out var destination);
                        if (!decoder.ReadFrame(destination!))
                        {
                            throw new InvalidDataException(
                                $"\"{Path.GetFileName(_path)}\" ended at frame {decodedFramesThroughCount}; expected {Loop.FrameCount}.");
                        }
                        decodedFramesThroughCount++;
                        // The frame is tagged with the generation this pass started under, so a
                        // Restart since then makes Take discard it.
                        _queue.Enqueue(new Decoded(tailPosition, startingGeneration, destination!));
                        tailPosition++;
                    }
                }
                finally
                {
                    decoder?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // disposed — the wait for buffer back-pressure was interrupted
        }
        catch (Exception ex)
        {
            // Any other failure ends the thread for good. Frame keeps answering with repeats, each
            // counted as an underrun.
            _error = $"Clip decoder stopped: {ex.Message}";
        }
    }

    /// <summary>Block until a decode buffer is free, giving up (<c>false</c>) the moment
    /// the clip is disposed or the queue is superseded — without this the decode thread
    /// would spin forever the instant the pool empties, because nothing then gives a
    /// buffer back.</summary>
    private bool WaitForFreeBuffer(int generation)
    {
        // The 50 ms timeout lets a Restart be noticed even while no buffer comes back.
        // Cancellation throws OperationCanceledException out to DecodeAhead.
        while (!_freeCount.Wait(50, _stop.Token))
        {
            if (generation != Volatile.Read(ref _generation))
            {
                return false;
            }
        }
        if (generation == Volatile.Read(ref _generation))
        {
            return true;
        }
        _freeCount.Release();   // taken, but superseded: keep the pool balanced
        return false;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most two seconds for the decode thread to exit.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _stop.Dispose();
        _freeCount.Dispose();
    }

    /// <summary>
    /// Position is the playback position, not the file frame index.
    /// </summary>
    private readonly record struct Decoded(long Position, int Generation, byte[] Frame);
}
