using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Saved text into the focused field: the text goes on the pasteboard, ⌘V is sent, and the
/// text that was on the pasteboard before is put back once the receiving app has read it.
/// </summary>
sealed class MacTextPaster
{
    readonly Action<string> log;
    readonly Action<string> failed;
    readonly Lock _lock;
    /// <summary>
    /// Set to 1 by the first attempt, so only that attempt asks macOS to prompt for access.
    /// </summary>
    int _prompted = 0;
    Task _last;

    /// <summary>Said on the page when macOS has not granted Accessibility access.</summary>
    public const string NeedsAccessibility = "GenieTake needs Accessibility access to paste saved texts. Turn GenieTake on in System Settings › Privacy & Security › Accessibility, then try again.";

    // Shift, Control, Option and Command.
    const ulong AnyModifier = Native.FlagShift | Native.FlagControl | Native.FlagOption | Native.FlagCommand;

    public MacTextPaster(Action<string> log, Action<string> failed)
    {
        this.log = log;
        this.failed = failed;
        _lock = new Lock();
        _last = Task.CompletedTask;
    }

    /// <summary>Puts one saved text in: one paste at a time, since two pastes would race for
    /// the pasteboard.</summary>
    public void Paste(string text, Action? notPasted = null)
    {
        lock (_lock)
        {
            // Each paste is chained after the previous one on the thread pool. The lock stops two
            // callers from chaining onto the same _last.
            _last = _last.ContinueWith(_ => PasteNow(text, notPasted), TaskScheduler.Default);
        }
    }

    void PasteNow(string text, Action? notPasted)
    {
        var sent = false;
        try
        {
            // Exchange returns the old value, so only the first attempt passes 1 and every later
            // one passes 0.
            if (Native.Accessibility(Interlocked.Exchange(ref _prompted, 1) == 0 ? 1 : 0) == 0)
            {
                log("Text not pasted: no Accessibility access.");
                failed(NeedsAccessibility);
                return;
            }
            // The hotkey's keys must be let go first, or ⌘V would arrive with them held.
            var mods = Stopwatch.StartNew();
            // Polls every 10 ms, for up to KeysUpTimeout.
            while ((Native.ModifierFlags() & AnyModifier) != 0)
            {
                if (mods.Elapsed > KeysUpTimeout)
                {
                    Fail("⌘, ⌥, ⇧ or ⌃ was still held 2 s after the hotkey (let go of the keys once it is pressed)");
                    return;
                }
                Thread.Sleep(10);
            }
            var previous = Native.ClipboardRead(out var readOk);
            // Only a successful read that returned nothing counts as empty. A failed read does
            // not.
            var wasEmpty = previous is null && readOk;
            // Line endings are made "\n", so "a\r\nb" becomes "a\nb".
            var written = Native.ClipboardWrite(text.ReplaceLineEndings("\n"), 1);
            if (written < 0)
            {
                // The earlier contents go back before the failure is reported.
                if (Native.ClipboardWrite(previous, 0) < 0)
                    log("Paste: the pasteboard could not be put back after it refused the saved text.");
                Fail("the pasteboard refused the text");
                return;
            }
            sent = Native.SendPaste() == 1;
            if (!sent) Fail("macOS did not send ⌘V");
            // The receiving app reads the pasteboard when it handles ⌘V, which is after the send
            // returns.
            Thread.Sleep(TargetReads);
            if (!TextPasting.ShouldRestoreClipboard(wasEmpty, (uint)written, (uint)Native.ClipboardCount()))
                return;
            if (Native.ClipboardWrite(previous, 0) < 0)
                log("Paste: the text copied before could not be put back on the pasteboard.");
        }
        catch (Exception ex)
        {
            // The page must learn it failed.
            log($"Paste failed: {ex}");
            failed($"Could not paste the text: {ex.Message}");
        }
        finally
        {
            // Every way out of an attempt that put nothing in says so now.
            if (!sent) notPasted?.Invoke();
        }
    }

    void Fail(string why)
    {
        log($"Text not pasted: {why}.");
        failed($"Could not paste the text: {why}. Try again.");
    }

    /// <summary>For Saved Texts' Copy: the text on the pasteboard, never while a paste is
    /// being queued.</summary>
    public bool Copy(string text)
    {
        lock (_lock)
        {
            if (Native.ClipboardWrite(text, 0) >= 0)
                return true;
            log("Copy: the pasteboard refused the text.");
            return false;
        }
    }

    static readonly TimeSpan KeysUpTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Every attempt that reaches the sleep holds the queue for at least this long.
    /// </summary>
    static readonly TimeSpan TargetReads = TimeSpan.FromMilliseconds(400);
}
