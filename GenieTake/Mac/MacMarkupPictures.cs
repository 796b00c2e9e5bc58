/*
 * Shares pictures of a picked window or display over a markup connection. Start checks the target
 * and Screen Recording access, then Feed.Start registers the feed in a static map under a
 * process-wide id and starts native capture on a background thread. Native code calls OnPicture
 * with each frame; it copies the frame into _latest and wakes Run. Run loops on Tick, which asks
 * MarkupPictures whether a picture is due, encodes it to JPEG outside the lock and sends any text
 * and then the picture. Admitted and Dispose come from other threads; _sync guards the shared
 * fields, and each path checks _stopped.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.Mac;

/// <summary>Sends pictures of the picked window or display, for a markup peer that has not enabled
/// markup of its own.</summary>
internal sealed partial class MacMarkupPictures(
    Action<string> log,
    Func<CaptureCandidate, double> scaleOf,
    Func<IReadOnlyList<uint>> helperWindows,
    Action<string> failed) : IMarkupPictures
{
    /// <summary>
    /// Problems found here come back as a failed Result rather than an exception. The feed is
    /// returned before capture is up, and a later start failure arrives through failed.
    /// </summary>
    public Result<IMarkupPictureFeed> Start(IMarkupConnection to, CaptureCandidate target)
    {
        if (target is null)
        {
            return Result<IMarkupPictureFeed>.Fail("Nothing was picked to share.");
        }

        if (Native.ScreenAllowed() == 0)
        {
            return Result<IMarkupPictureFeed>.Fail(
                "GenieTake needs Screen Recording access. Allow GenieTake in System Settings › "
                + "Privacy & Security › Screen & System Audio Recording, then quit and reopen "
                + "GenieTake and try again.");
        }

        // The scale and the excluded helper windows are read once, here. Text and pictures go out
        // through the connection's Send and SendPicture.
        Feed feed = Feed.Start(target, (float)scaleOf(target), helperWindows(), to.Send, to.SendPicture, log,
            error =>
            {
                // Reported and stopped, rather than logged and retried.
                failed("'" + target.Target.Name + "' cannot be shared now: " + error);
            });

        log($"Markup: sending pictures of {(target.Target.IsDisplay ? "the display" : "the window")} "
            + $"'{target.Target.Name}'.");
        return Result<IMarkupPictureFeed>.Success(feed);
    }

    private sealed partial class Feed : IMarkupPictureFeed
    {
        /// <summary>
        /// Shared by all feeds and taken with Interlocked.Increment, so ids start at 1 and are
        /// never 0.
        /// </summary>
        private static long _next;

        private readonly MarkupPictures _rules;
        private readonly Action<string> _text;
        private readonly Action<string> _log;
        private readonly Action<byte[]> _picture;
        private readonly nint _id;
        /// <summary>
        /// Stays 0 until capture is up. The start thread sets it and Dispose reads it, both under
        /// _sync.
        /// </summary>
        private nint _handle;
        private (int Width, int Height, int TargetWidth, int TargetHeight) _size;

        /// <summary>
        /// Set by a new frame, by Admitted or after a failed send, and cleared by Tick once it has
        /// taken a frame.
        /// </summary>
        private bool _wanted;
        private bool _stopped;
        private readonly object _sync = new();
        private readonly AutoResetEvent _wake = new(false);
        /// <summary>
        /// The newest frame as packed BGRA, width * 4 bytes per row. Tick sends nothing while it is
        /// empty.
        /// </summary>
        private byte[] _latest = [];

        /// <summary>
        /// The longest Run sleeps without a wake, so Due is checked again even when no frame
        /// arrives.
        /// </summary>
        private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Maps the context id given to native capture back to its feed, because the callback is
        /// static. Entries leave on Dispose or on a failed start.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, Feed> Feeds = new();

        private Feed(float scale, Action<string> text, Action<byte[]> picture, Action<string> log)
        {
            _rules = new MarkupPictures(scale);
            _text = text;
            _picture = picture;
            _log = log;
            _id = (nint)Interlocked.Increment(ref _next);
        }

        public static Feed Start(
            CaptureCandidate target,
            float scale,
            IReadOnlyList<uint> excluded,
            Action<string> text,
            Action<byte[]> picture,
            Action<string> log,
            Action<string> failed)
        {
            var feed = new Feed(scale, text, picture, log);
            // Registered before capture starts so that the first OnPicture can find the feed.
            Feeds[feed._id] = feed;

            uint id = (uint)target.Handle;
            uint[] ids = [.. excluded];
            int kind = target.Target.IsDisplay ? 0 : 1;

            new Thread(() =>
            {
                (nint handle, string error) = StartCapture(kind, id, ids, feed._id);

                bool run;
                bool stopped;
                // Settled under the lock against Dispose. If Dispose came first, it has already
                // read _handle as 0, so the handle is not stored and this thread stops it.
                lock (feed._sync)
                {
                    stopped = feed._stopped;
                    run = !stopped && handle != 0;
                    if (!stopped)
                    {
                        feed._handle = handle;
                    }
                }

                if (run)
                {
                    feed.Run();
                }
                else
                {
                    if (handle != 0)
                    {
                        // Stopped while the start completed: release the capture that just came up,
                        // or nothing is left to stop it.
                        Native.ScreenPicturesStop(handle);
                    }
                    else
                    {
                        // A failed start is always logged, but failed is called only if nobody
                        // stopped the feed first.
                        Feeds.TryRemove(feed._id, out _);
                        log($"Markup pictures could not start: {error}");
                        if (!stopped)
                        {
                            failed(error);
                        }
                    }
                }
            })
            { IsBackground = true, Name = nameof(GenieTake) + " Markup pictures" }.Start();

            return feed;
        }

        /// <summary>
        /// Asks for a picture at once and wakes Run instead of waiting out the poll.
        /// </summary>
        public void Admitted()
        {
            lock (_sync)
            {
                _rules.Admitted();
                _wanted = true;
            }
            _wake.Set();
        }

        /// <summary>
        /// _stopped is set first so that OnPicture, Tick and the start thread all see it. The wake
        /// then lets Run exit without waiting for the poll.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_stopped)
                {
                    // A second close must not release a handle the first already gave back.
                    return;
                }

                _stopped = true;
            }

            _wake.Set();

            nint handle;
            // Once _stopped is set, the start thread can no longer store a handle, so the value
            // read here is final.
            lock (_sync)
            {
                handle = _handle;
            }

            if (handle != 0)
            {
                Native.ScreenPicturesStop(handle);
            }

            Feeds.TryRemove(_id, out _);
        }

        /// <summary>
        /// Native code calls this with the feed id as context. No exception may escape it, hence
        /// the catch-all.
        /// </summary>
        [UnmanagedCallersOnly]
        private static unsafe void OnPicture(nint context, byte* bgra, int width, int height,
            int stride, int targetWidth, int targetHeight)
        {
            try
            {
                if (!Feeds.TryGetValue(context, out Feed? feed))
                {
                    return;
                }

                lock (feed._sync)
                {
                    if (feed._stopped)
                    {
                        return;
                    }

                    // Rows are copied one by one to drop row padding. With width 1000 and stride
                    // 4096, each row copies 4000 bytes and skips 96.
                    int row = width * 4;
                    // The buffer is reused while the size holds and overwritten in place, which is
                    // why Tick clones before it encodes.
                    if (feed._latest.Length != row * height)
                    {
                        feed._latest = new byte[row * height];
                    }

                    // The bytes are taken out here, never read after returning.
                    for (int y = 0; y < height; y++)
                    {
                        // The long cast keeps y * stride from overflowing int on tall frames.
                        new ReadOnlySpan<byte>(bgra + (long)y * stride, row)
                            .CopyTo(feed._latest.AsSpan(y * row, row));
                    }

                    feed._size = (width, height, targetWidth, targetHeight);
                    feed._wanted = true;
                }
                feed._wake.Set();
            }
            catch
            {
                // A picture dropped; the next one goes through the same door.
            }
        }

        /// <summary>
        /// The loop ends only when it sees _stopped. A failing Tick is retried, and its failure is
        /// logged once until a picture goes out again.
        /// </summary>
        private void Run()
        {
            bool logged = false;
            while (true)
            {
                _wake.WaitOne(Poll);

                lock (_sync)
                {
                    if (_stopped)
                    {
                        break;
                    }
                }

                try
                {
                    if (Tick())
                    {
                        logged = false;
                    }
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        // Marking the picture as not sent makes the next wake retry it.
                        _rules.NotSent();
                        _wanted = true;
                    }
                    if (!logged)
                    {
                        _log("Markup pictures: a picture failed (retrying, logged once): "
                            + ex.Message);
                    }
                    logged = true;
                }
            }
        }

        /// <remarks>True when a picture went out, so a failure elsewhere stops being the last
        /// word heard about.</remarks>
        private bool Tick()
        {
            string? text;
            byte[] bgra;
            (int Width, int Height, int TargetWidth, int TargetHeight) size;
            byte[] jpeg;

            lock (_sync)
            {
                // The elapsed time since timestamp 0 is a monotonic clock for the rules.
                TimeSpan now = Stopwatch.GetElapsedTime(0);
                if (_stopped || !_wanted || _latest.Length == 0 || !_rules.Due(now))
                {
                    return false;
                }

                (int width, int height, int targetWidth, int targetHeight) = _size;
                byte[] frame = _latest;

                // Taken before anything can fail: nothing new waiting is not a loop.
                _wanted = false;

                // The rules decide whether this frame goes out and may supply text to send ahead
                // of it.
                if (!_rules.Offer(frame, targetWidth, targetHeight, now, out text))
                {
                    return false;
                }

                // The frame leaves the lock to be encoded. _latest gets a copy, so OnPicture,
                // which overwrites _latest in place, cannot change the bytes being encoded.
                _latest = (byte[])frame.Clone();
                (bgra, size) = (frame, (width, height, targetWidth, targetHeight));
            }

            // Encoding outside the lock keeps OnPicture and Dispose from waiting on it.
            jpeg = Jpeg(bgra, size.Width, size.Height);

            // Stopped is checked again after encoding, so nothing is sent after Dispose.
            lock (_sync)
            {
                if (_stopped)
                {
                    return false;
                }

                if (text is not null)
                {
                    _text(text);
                }

                _picture(jpeg);
            }
            return true;
        }

        /// <summary>BGRA to a quality-0.6 JPEG, encoded natively.</summary>
        private static unsafe byte[] Jpeg(byte[] bgra, int width, int height)
        {
            int length = 0;
            byte* jpeg;
            fixed (byte* ptr = bgra)
            {
                // Rows are packed, so the stride is width * 4, and 0.6 is the quality. The native
                // call fills in length.
                jpeg = Native.ScreenJpeg(ptr, width, height, width * 4, 0.6, &length);
            }

            if (jpeg == null)
            {
                throw new InvalidOperationException("The picture could not be made into a JPEG.");
            }

            try
            {
                // The native buffer is copied into a managed array and is freed whether or not the
                // copy succeeds.
                return new ReadOnlySpan<byte>(jpeg, length).ToArray();
            }
            finally
            {
                Native.ScreenFree(jpeg);
            }
        }
    }
}
