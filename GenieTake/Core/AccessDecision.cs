namespace GenieTake.Core;

/// <summary>The result of offline access verification for the current moment.</summary>
/// <remarks>
/// Closes HORIZON.md §5.1. This type is pure logic - it holds no mutable state and never reads
/// the system clock; the host supplies "now". Persisting the token and the "latest-seen" clock
/// mark is the host's job.
/// </remarks>
/// <param name="Status">Granted or denied; see <see cref="AccessStatus"/>.</param>
/// <param name="Reason">Set only when access is denied.</param>
/// <param name="Claims">The verified claims, or <c>null</c> when there is no valid token.</param>
/// <param name="TimeLeft">
/// Renewal deadline minus the reviewed instant (now shifted by <see cref="ClockOffset"/>).
/// Zero unless access is granted.
/// </param>
/// <param name="ClockOffset">
/// How far the token's issue time lies ahead of the instant it was received. Zero when no receipt
/// instant applies or the token was received after it was issued.
/// </param>
public readonly record struct AccessDecision(
    AccessStatus Status,
    DeniedReason Reason = DeniedReason.None,
    EntitlementClaims? Claims = null,
    TimeSpan TimeLeft = default,
    TimeSpan ClockOffset = default)
{
    /// <summary>Whether the product is usable right now, even if a replacement is overdue.</summary>
    public bool Granted => Status != AccessStatus.Denied;
}
