namespace GenieTake.App.ViewModels;

/// <summary>The result of reconciling an account's access against the API at open. Unlike <see cref="SignInOutcome"/>, <see cref="RenewOutcome.SignedOut"/> and <see cref="RenewOutcome.DeviceRemoved"/> are <b>real, distinct end states</b> here, so a route cannot mistake a forced sign-out for a transient outage.</summary>
public sealed record RenewResult(RenewOutcome Outcome, string? Entitlement = null, string? Error = null, string? ManageUrl = null)
{
    /// <summary>A signalled account; the route opens the app.</summary>
    public static RenewResult Renewed(string entitlement) => new(RenewOutcome.Renewed, entitlement);
    /// <summary>An account signalled but rejected as already-signed-in on another device; the route sends it to the API's own manage page.</summary>
    public static RenewResult DeviceLimitAt(string manageUrl) => new(RenewOutcome.DeviceLimit, ManageUrl: manageUrl);
    /// <summary>No cached access and the API is unreachable; the route shows a neutral retry, never a hard stop (ADR-0061).</summary>
    public static RenewResult Offline(string error) => new(RenewOutcome.Offline, Error: error);
    /// <summary>The API rejected the request for another reason; neutral copy, never an upgrade wall (ADR-0058).</summary>
    public static RenewResult Refused(string error) => new(RenewOutcome.Refused, Error: error);

    /// <summary>The access token is gone or no longer valid; route to the sign-in surface.</summary>
    public static RenewResult SignedOut { get; } = new(RenewOutcome.SignedOut);
    /// <summary>The account holds no signal; route to a gateway offering the checkout.</summary>
    public static RenewResult NoAccess { get; } = new(RenewOutcome.NoAccess);
    /// <summary>The account has reached its device limit, with no manage page attached.</summary>
    public static RenewResult DeviceLimit { get; } = new(RenewOutcome.DeviceLimit);
    /// <summary>The API reports this device gone after its removal; the route signs in again to claim a seat free.</summary>
    public static RenewResult DeviceRemoved { get; } = new(RenewOutcome.DeviceRemoved);
}
