using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// Optional, replaceable data packages (a voice project, the Avalon tiles) and the prompt that
/// offers them when the player asks for something that needs one. Nothing is downloaded until the
/// player says yes; every piece of a package is checked against its size and SHA-256 before its
/// data folder is made visible.
/// </summary>
public sealed class AddOns : Observable
{
    private readonly IReadOnlyList<AddOn> _manifest;
    private readonly IAddOnStore _store;
    private readonly IAddOnDownloads _downloads;
    private readonly Action<Action> _post;

    private List<AddOn>? _current;
    private PromptState _state;
    private TaskCompletionSource<AddOnResult>? _waiting;
    private CancellationTokenSource? _cancel;
    private int _progressPercent;
    private string? _promptMessage;
    private string? _message;
    private string _feature = "";

    /// <summary>Diagnostics (the Settings diagnostics dump).</summary>
    public Action<string> Log { get; init; } = _ => { };

    public AddOns(IReadOnlyList<AddOn> manifest, IAddOnStore store, IAddOnDownloads downloads, Action<Action> post)
    {
        _manifest = manifest;
        _store = store;
        _downloads = downloads;
        _post = post;
        // IsInstalled is read from the store once, here. Later it changes only through
        // InstallAsync and Remove.
        Rows = manifest.Select(a => new AddOnRow(a) { IsInstalled = store.Folder(a) is not null }).ToList();
    }

    /// <summary>The Settings list: one row per add-on this build offers.</summary>
    public List<AddOnRow> Rows { get; }

    /// <summary>The prompt is up: what the player asked for needs an add-on.</summary>
    public bool IsPrompting => _current is not null;

    /// <summary>The download is running (Download is disabled meanwhile).</summary>
    public bool IsDownloading => IsPrompting && _state == PromptState.Downloading;

    /// <summary>Show Download and Not Now.</summary>
    public bool CanDownload => IsPrompting && _state == PromptState.Asking;

    /// <summary>Show Retry and Not Now.</summary>
    public bool CanRetry => IsPrompting && _state == PromptState.Failed;

    /// <summary>The prompt's question: "Avalon CoffeeMud tiles needs a 26 MB download".</summary>
    public string? PromptText => _current is null ? null
        : $"{_feature} needs a {Megabytes(_current.Sum(a => a.Size))} download";

    /// <summary>The download's progress across all the pieces queued.</summary>
    public int ProgressPercent
    {
        get => _progressPercent;
        private set => Set(ref _progressPercent, value);
    }

    /// <summary>What went wrong, plainly, with the Retry it offers (null on the ask, and as a
    /// download starts).</summary>
    public string? PromptMessage
    {
        get => _promptMessage;
        private set => Set(ref _promptMessage, value);
    }

    /// <summary>The outcome of a removal in Settings that did not take; null until Remove
    /// fails.</summary>
    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>The version folder to read the add-on from: null until it has been downloaded and
    /// verified.</summary>
    public string? Folder(string id)
    {
        AddOn? addOn = Find(id);
        return addOn is null ? null : _store.Folder(addOn);
    }

    /// <summary>What the player asked for needs this add-on: Installed once it is here (straight
    /// away, or after the player said yes and it downloaded), otherwise how the prompt ended. Ids
    /// this build does not offer end the request as Failed.</summary>
    public Task<AddOnResult> EnsureAsync(string id, string feature) => EnsureAsync(new[] { id }, feature);

    /// <summary>The whole request's answer, with the size for all of it up front: several
    /// pieces download one after the other behind one prompt (no second ask half way through).
    /// Installed once every piece is on this computer.</summary>
    public Task<AddOnResult> EnsureAsync(IReadOnlyList<string> ids, string feature)
    {
        var missing = new List<AddOn>();
        foreach (string id in ids)
        {
            AddOn? addOn = Find(id);
            if (addOn is null)
            {
                Log($"Add-on {id} is not in this build's manifest.");
                // One id missing from the manifest fails the whole request, even if the other ids
                // are known, and no prompt appears.
                return Task.FromResult(AddOnResult.Failed);
            }
            if (_store.Folder(addOn) is null)
                missing.Add(addOn);
        }
        // When everything is already installed, the answer is Installed at once, even while
        // another prompt is up.
        if (missing.Count == 0)
            return Task.FromResult(AddOnResult.Installed);
        if (_current is not null)
        {
            // Same pieces as the prompt already up: join it. Anything else is turned away.
            return _current.SequenceEqual(missing) ? _waiting!.Task : Task.FromResult(AddOnResult.Cancelled);
        }
        _current = missing;
        _feature = feature;
        // Awaiters resume asynchronously, so their continuations never run inside Close while the
        // prompt is being torn down.
        _waiting = new(TaskCreationOptions.RunContinuationsAsynchronously);
        SetState(PromptState.Asking);
        return _waiting.Task;
    }

    /// <summary>Download what the prompt is about: each missing piece behind one progress bar.
    /// A failure keeps the prompt up for Retry, which goes on with the pieces still missing.</summary>
    public async Task DownloadAsync()
    {
        List<AddOn>? addOns = _current;
        if (addOns is null || IsDownloading)
            return;
        // This is published in _cancel so Cancel can reach the download in progress.
        CancellationTokenSource cancel = _cancel = new();
        try
        {
            PromptMessage = null;
            ProgressPercent = 0;
            SetState(PromptState.Downloading);
            // The total is taken from the pieces still in the list. A Retry after a 10 MB piece of
            // 26 MB finished counts against 16 MB, and the bar restarts at 0.
            long total = addOns.Sum(a => a.Size);
            long done = 0;
            AddOn current = addOns[0];
            try
            {
                while (addOns.Count > 0)
                {
                    current = addOns[0];
                    long before = done;
                    await InstallAsync(Row(current), bytes =>
                    {
                        // After Close, or after a new prompt with a new list, progress reports
                        // that were posted late are dropped.
                        if (ReferenceEquals(_current, addOns)) // the prompt is still the one downloading
                            ProgressPercent = total == 0 ? 100 : (int)((before + bytes) * 100 / total);
                    }, cancel.Token);
                    // A piece leaves the shared list only after it installs, so Retry starts again
                    // at the piece that failed.
                    addOns.RemoveAt(0);
                    done += current.Size;
                    // The size still to download has changed.
                    Notify(nameof(PromptText));
                }
                Close(AddOnResult.Installed);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                Close(AddOnResult.Cancelled);
            }
            catch (Exception e)
            {
                Log($"Add-on {current.Id} {current.Version} download failed: {e.Message}");
                PromptMessage = Why(e);
                // _current and _waiting are kept, so the caller's task stays pending until Retry
                // succeeds or Not Now ends it.
                SetState(PromptState.Failed);
            }
        }
        finally
        {
            _cancel = null;
            cancel.Dispose();
        }
    }

    /// <summary>Not Now: ends the prompt. During a download it only asks the download to stop;
    /// the download itself then closes the prompt as cancelled.</summary>
    public void Cancel()
    {
        if (_current is null)
            return;
        if (_state == PromptState.Downloading)
            _cancel?.Cancel();
        else
            Close(_state == PromptState.Failed ? AddOnResult.Failed : AddOnResult.Cancelled);
    }

    /// <summary>Remove this add-on's data (the Settings Remove button).</summary>
    public void Remove(AddOnRow row)
    {
        Message = null;
        try
        {
            _store.Remove(row.AddOn);
            // The row is marked removed only when the store call succeeded.
            row.IsInstalled = false;
            Log($"Add-on {row.AddOn.Id} removed.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) // in use or denied
        {
            Log($"Add-on {row.AddOn.Id} not removed: {e.Message}");
            Message = $"Could not remove {row.Name}: it is in use. Restart GenieTake, then remove it before using it.";
        }
    }

    /// <summary>Install one add-on through the store, progress reported through the post
    /// callback; the row is marked installed once it is done.</summary>
    internal async Task InstallAsync(
        AddOnRow row, Action<long> progress, CancellationToken cancel)
    {
        await _store.InstallAsync(row.AddOn, _downloads,
            bytes => _post(() => progress(bytes)), cancel);
        Log($"Add-on {row.AddOn.Id} {row.AddOn.Version} installed.");
        row.IsInstalled = true;
    }

    /// <summary>Why a download went wrong, in the words the prompt shows.</summary>
    internal static string Why(Exception e) => e switch
    {
        AddOnException known => known.Message,
        HttpRequestException => "Could not reach the download server. Check the internet connection, then try again.",
        OperationCanceledException => "The download server did not answer in time. Try again.",
        _ => "The download did not finish: " + e.Message + " Try again.",
    };

    /// <summary>The prompt's size words: whole megabytes.</summary>
    internal static string Megabytes(long bytes) => $"{Math.Max(1, (bytes + 999_999) / 1_000_000)} MB";

    private AddOn? Find(string id) => _manifest.FirstOrDefault(a => a.Id == id);

    private AddOnRow Row(AddOn addOn) => Rows.First(r => r.AddOn == addOn);

    private void Close(AddOnResult result)
    {
        TaskCompletionSource<AddOnResult>? waiting = _waiting;
        _current = null;
        // The result is set last, so whoever it wakes already sees the prompt closed. Asking with
        // no _current leaves every Can flag false.
        _waiting = null;
        PromptMessage = null;
        SetState(PromptState.Asking);
        waiting?.TrySetResult(result);
    }

    private void SetState(PromptState state)
    {
        _state = state;
        Notify(nameof(IsPrompting), nameof(IsDownloading), nameof(CanDownload), nameof(CanRetry), nameof(PromptText));
    }

    private enum PromptState { Asking, Downloading, Failed }
}
