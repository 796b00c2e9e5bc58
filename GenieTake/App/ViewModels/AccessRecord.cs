using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>The on-device copy of the signed-in account's current access, so a launch can decide sign-in vs app (ADR-0093 / ADR-0053) without a network round trip. A renewal just overwrites the entitlement within the time window.</summary>
/// <param name="Entitlement">The account's current access: <see cref="GenieTake.App.ViewModels.SignInOutcome.Signal"/> for an active signal; other outcomes are never stored.</param>
/// <param name="LatestSeen">When the newest cached lead was last seen (the "last seen" of the freshness statement), or <c>null</c> when the store holds no leads; unlike <paramref name="ReceivedAt"/>, a renewal moves this. ADR-0100.</param>
/// <param name="ReceivedAt">When this entitlement was obtained by a <b>renewal</b>, or <c>null</c> while this install holds none (a sign-in, a migration, or a record from before the field existed). Used to size and label the offline grace window. A read fails closed on EITHER date's null, so a store left by an older build re-checks once then re-stamps. ADR-0143.</param>
internal sealed record AccessRecord(string? Entitlement = null, DateTimeOffset? LatestSeen = null, DateTimeOffset? ReceivedAt = null);

/// <summary>The source-generated serializer for <see cref="AccessRecord"/> (ADR-0093).</summary>
/// <remarks>The tenant platform installs a trimmed runtime at publish that carries no reflection metadata for JSON, so the byte-at-rest path serializes with this instead.</remarks>
[JsonSerializable(typeof(AccessRecord))]
internal sealed partial class AccessJson : JsonSerializerContext;
