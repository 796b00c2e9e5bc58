using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;
using GenieTake.Engine;

namespace GenieTake.Mac;

/// <summary>
/// A live source from AVFoundation's camera input.
/// </summary>
internal sealed partial class MacCameraLiveSource(string? nameFilter, Action<string> log) : ILiveSource
{
    /// <summary>
    /// The name shown before a camera has been chosen.
    /// </summary>
    public const string DefaultName = "(default camera)";

    /// <summary><c>AVAuthorizationStatus</c> for video: not yet decided.</summary>
    private const int NotAsked = 0;

    /// <summary><c>AVAuthorizationStatus</c> for video: a restriction forbids capture.</summary>
    private const int Restricted = 1;

    /// <summary><c>AVAuthorizationStatus</c> for video: denied by the user.</summary>
    private const int Denied = 2;

    /// <summary>Shown when the user has denied camera access.</summary>
    internal const string DeniedText =
        "GenieTake may not use the camera: allow it in System Settings › Privacy & Security › Camera, then restart GenieTake.";
    /// <summary>Shown when a restriction forbids camera access.</summary>
    internal const string RestrictedText =
        "This Mac does not allow apps to use the camera (restricted by a profile or parental controls).";
    /// <summary>
    /// The source that holds the shared camera session, if any.
    /// </summary>
    private static MacCameraLiveSource? _open;

    /// <summary>
    /// Completed by the one native callback.
    /// </summary>
    private static TaskCompletionSource<bool>? _access;

    /// <summary>The one native callback: a grant or a refusal from the platform.</summary>
    [UnmanagedCallersOnly]
    private static void OnAccess(int allowed)
    {
        // TrySetResult and the null check keep a late or repeated answer from throwing.
        try { _access?.TrySetResult(allowed == 1); }
        catch { /* No exception may cross the native callback. */ }
    }

    /// <summary>Asks the platform for camera access; true when it is granted.</summary>
    private static unsafe Task<bool> RequestAccessAsync()
    {
        TaskCompletionSource<bool> access = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _access = access;
        Native.CameraRequestAccess(&OnAccess);
        return access.Task;
    }

    private string? _nameFilter = nameFilter;

    private Action<string> _log = log;

    /// <summary>
    /// Guards _open and the start and stop of the shared Pipeline.
    /// </summary>
    private static readonly Lock OpenLock = new();

    public string Name { get; private set; } = nameFilter ?? DefaultName;

    /// <summary>
    /// Returns no replacement while access is restricted or denied, since it could not start.
    /// </summary>
    public ILiveSource? CreateReplacement() =>
        Native.CameraPermission() is Restricted or Denied ? null : new MacCameraLiveSource(_nameFilter, _log);

    public async Task StartAsync(LiveFrameHandler onFrame, Action<string> onFailed)
    {
        int status = Native.CameraPermission();
        // A grant yields 1 + 2 = 3, which matches neither refusal below. A refusal reads the
        // status from the platform again.
        if (status == NotAsked) status = await RequestAccessAsync() ? Restricted + 2 : Native.CameraPermission();
        // A refusal by the user and one made by a restriction are different instructions.
        if (status == Denied) throw new InvalidOperationException(DeniedText);
        if (status == Restricted) throw new InvalidOperationException(RestrictedText);

        // Enumerating the devices is not instant, so it runs off the main thread.
        IReadOnlyList<string> names = await Task.Run(Native.CameraNames);
        int choice = LiveSourceChooser.Choose(names, _nameFilter);
        // A negative choice means no name was picked.
        if (choice < 0)
            throw new InvalidOperationException(_nameFilter is null
                ? "No camera other than GenieTake was found."
                : $"No camera matching \"{_nameFilter}\" (GenieTake itself is never used).");
        Name = names[choice];

        // The lock is held while the shared session starts, so a dispose cannot tear it down mid-start.
        string? refusal = await Task.Run(() =>
        {
            using (OpenLock.EnterScope())
            {
                // Only 1920 × 1080 frames are passed on; frames of any other size are dropped.
                string? reason = Pipeline.Start(Name, new CameraFrameHandler((y, yStride, uv, uvStride, width, height) => { if (width == GenieConstants.FrameWidth && height == GenieConstants.FrameHeight) onFrame(y, yStride, uv, uvStride); }), onFailed);
                // Records this source only when the start succeeded, so disposing a source that
                // never started leaves another's session running.
                if (reason is null) _open = this;
                return reason;
            }
        });
        if (refusal is not null) throw new InvalidOperationException(refusal);
        _log($"Live Source: {Name}.");
    }

    public ValueTask DisposeAsync()
    {
        using (OpenLock.EnterScope())
        {
            // Only the source that started the shared session stops it.
            if (_open == this)
            {
                _open = null;
                Pipeline.Stop();
            }
        }
        return ValueTask.CompletedTask;
    }
}
