using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The entitlement field of a service reply, which is all this reads of it.
/// </summary>
internal sealed record EntitlementReply(
    [property: JsonPropertyName("entitlement")] string? Entitlement);

/// <summary>
/// The service's {"error": ..., "manageUrl": ...} body on an error response.
/// </summary>
internal sealed record ErrorReply(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("manageUrl")] string? ManageUrl = null);
