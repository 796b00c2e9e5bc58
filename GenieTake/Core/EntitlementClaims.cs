namespace GenieTake.Core;

/// <summary>The claims of a cryptographically verified entitlement token.</summary>
/// <remarks>
/// Timestamps are UNIX seconds in the token; here they are absolute instants. The wire names
/// (<c>kind</c>, <c>iat</c>, <c>until</c>...) are fixed by the authority's signer.
/// </remarks>
/// <param name="Account">The account the entitlement is for.</param>
/// <param name="Device">The device the entitlement is bound to.</param>
/// <param name="Kind">Trial, subscription, or comp.</param>
/// <param name="Until">End of the entitlement; <c>null</c> when the token carries none.</param>
/// <param name="IssuedAt">When the authority signed it.</param>
/// <param name="RenewBy">When the holder should fetch a replacement.</param>
public sealed record EntitlementClaims(
    string Account,
    string Device,
    AccessKind Kind,
    DateTimeOffset? Until,
    DateTimeOffset IssuedAt,
    DateTimeOffset RenewBy);
