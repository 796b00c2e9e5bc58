/*
 * Grabs a rectangle of one display into pixel data on a thread-pool thread, passing the current
 * helper window numbers to the native grab so those windows are left out. The grab then either
 * becomes a Snapshot that is saved and opened, or is run through native text reading and copied to
 * the clipboard. Both flows check Screen Recording access first. Work that touches the window or
 * view model goes through OnUi, which finishes when the queued work finishes. Failures are logged
 * and turned into user-facing messages instead of being thrown.
 */
using System.Linq;
using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Dispatching;

namespace GenieTake.Mac;

/// <summary>
/// Reads pixels off the macOS screen for a finished pick: a Snapshot saved and opened, or the text in a
/// region copied to the clipboard. Our own helper windows are left out of every grab.
/// </summary>
internal sealed class MacScreenGrabs
{
    private readonly MainViewModel _vm;
    private readonly MainWindow _window;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Invoked on every grab, so the list of helper windows is read fresh each time rather than
    /// fixed at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<uint>> _helperWindows;
    private readonly Action<string> _log;

    public MacScreenGrabs(MainViewModel viewModel, MainWindow window, DispatcherQueue ui,
        Func<IReadOnlyList<uint>> helperWindows, Action<string> log)
    {
        _vm = viewModel;
        _window = window;
        _ui = ui;
        _helperWindows = helperWindows;
        _log = log;
    }

    /// <summary>Grabs a region of one display, in points; null when it could not be read.</summary>
    public Task<PhotoPixels?> GrabAsync(double x, double y, double width, double height, uint displayId) =>
        Task.Run<PhotoPixels?>(() =>
        {
            // Grab runs on a pool thread, and its tuple's three items go to PhotoPixels in order.
            if (Grab(x, y, width, height, displayId, _helperWindows().ToArray()) is not { } grabbed)
            {
                _log($"Screen grab: ({x}, {y}) {width}x{height} points on display {displayId} could not be grabbed.");
                return null;
            }
            return new PhotoPixels(grabbed.Item1, grabbed.Item2, grabbed.Item3);
        });

    public async Task TakeSnapshotAsync(double x, double y, double width, double height, uint displayId)
    {
        // Zero means access is missing; checking before the grab gives the user the permission
        // message instead of a generic read failure.
        if (Native.ScreenAllowed() == 0)
        {
            await OnUi(() => _vm.ShowError("Could not take the Snapshot: GenieTake needs Screen Recording access. Allow GenieTake in System Settings › Privacy & Security › Screen & System Audio Recording, then quit and reopen GenieTake and try again."));
            return;
        }

        var pixels = await GrabAsync(x, y, width, height, displayId);
        // The window is shown even when the grab failed, so the error is visible there. The try
        // keeps any exception from saving or opening inside this UI callback, where it is logged
        // and shown.
        await OnUi(async () =>
        {
            try
            {
                _window.ShowAndActivate();
                if (pixels is null)
                {
                    _vm.ShowError("Could not take the Snapshot: the screen could not be read there.");
                    return;
                }
                _log($"Snapshot: {pixels.Width}x{pixels.Height}.");
                // A null path skips opening the photo.
                var path = await _vm.SaveSnapshotAsync(pixels);
                if (path is not null)
                    await _window.OpenInPhotoAsync(path);
            }
            catch (Exception ex)
            {
                _log($"Snapshot failed: {ex}");
                _vm.ShowError("Could not take the Snapshot: " + ex.Message);
            }
        });
    }

    /// <summary>Reads the text in a region and copies it; returns the line to show the user.</summary>
    public async Task<string> CopyTextAsync(double x, double y, double width, double height, uint displayId)
    {
        try
        {
            // Every outcome, including any exception caught below, comes back as a message string
            // instead of throwing.
            if (Native.ScreenAllowed() == 0)
                return "GenieTake needs Screen Recording access: allow it in System Settings › Privacy & Security › Screen & System Audio Recording";

            var pixels = await GrabAsync(x, y, width, height, displayId);
            if (pixels is null)
                return "Could not read text there";

            // Null means reading failed, while an empty string means reading worked but found
            // nothing.
            var text = await Task.Run(() => ReadText(pixels));
            string result;
            if (text is null)
            {
                result = "Could not read text there";
            }
            else if (text.Length == 0)
            {
                result = "No text found there";
            }
            else
            {
                // The line count is the newline count plus one, so "a\nb" gives "Copied 2 lines of
                // text", and a trailing newline counts as one more line. Only a return of exactly
                // 1 from the copy counts as success.
                var lines = text.Split('\n').Length;
                result = Native.ScreenCopyText(text) != 1
                    ? "Could not copy: another app holds the clipboard"
                    : $"Copied {lines} line{(lines == 1 ? "" : "s")} of text";
            }
            _log($"Screen text: read {pixels.Width}x{pixels.Height}, {(text is null ? "failed" : $"{text.Length} characters")}; {result}.");
            return result;
        }
        catch (Exception ex)
        {
            _log($"Reading text from the screen failed: {ex}");
            return "Could not read text there";
        }
    }

    private static unsafe (byte[], int, int)? Grab(double x, double y, double width, double height, uint displayId, uint[] ids)
    {
        // Pinning holds the id array at a fixed address while native code reads it. The address is
        // kept as an nint because the lambda cannot capture a pointer.
        fixed (uint* pinned = ids)
        {
            var address = (nint)pinned;
            return MacScreenPixels.Collect(context =>
                Native.ScreenGrab(displayId, x, y, width, height, (uint*)address, ids.Length, MacScreenPixels.Callback, context));
        }
    }

    private static unsafe string? ReadText(PhotoPixels pixels)
    {
        fixed (byte* bgra = pixels.Bgra)
        {
            // The stride is Width * 4 because each BGRA pixel takes four bytes, so a
            // 100-pixel-wide grab has 400 bytes per row.
            return Native.TakeString(Native.ScreenReadText(bgra, pixels.Width, pixels.Height, pixels.Width * 4));
        }
    }

    private Task OnUi(Action action) => OnUi(() =>
    {
        action();
        return Task.CompletedTask;
    });

    // Runs on the UI thread and finishes when the work does; a queue that refuses the work finishes at once.
    private Task OnUi(Func<Task> action)
    {
        // RunContinuationsAsynchronously stops awaiting code from running inline on the UI thread
        // inside TrySetResult.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_ui.TryEnqueue(async () =>
            {
                try
                {
                    await action();
                }
                finally
                {
                    // The task completes even when the action throws, so callers never hang; the
                    // exception itself is not passed back to them.
                    done.TrySetResult();
                }
            }))
        {
            // A refused enqueue means the action never runs, so the task completes at once.
            done.TrySetResult();
        }
        return done.Task;
    }
}
