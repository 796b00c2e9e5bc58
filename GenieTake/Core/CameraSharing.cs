namespace GenieTake.Core;

/// <summary>
/// Sharing the Camera with other apps: deciding whether a late session
/// failure means another app holds the Camera's hardware, the one failure
/// worth a reopen in sharing mode.
/// </summary>
public static class CameraSharing
{
    /// <summary>
    /// unchecked reinterprets the unsigned literal's bits as a negative int, which is how an
    /// HRESULT arrives.
    /// </summary>
    const int HardwareInUse = unchecked((int)0xC00D3704);

    /// <summary>Whether a late session failure is another app holding the
    /// Camera's hardware — the one condition that justifies retrying
    /// rather than treating the Camera as lost.</summary>
    public static bool IsInUseByAnotherApp(int hresult) => hresult == HardwareInUse;

    /// <summary>Whether a late failure is worth reopening the Camera in
    /// sharing mode.</summary>
    public static bool ReopenShared(int? lateFailure)
        => lateFailure is { } hr && IsInUseByAnotherApp(hr);
}
