/*
 * Records that System.Text.Json fills from server replies: a token grant, an OAuth error, user
 * info and a device sign-out, each property bound to its exact wire name by attribute.
 */
using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

public sealed record TokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

sealed record OAuthError([property: JsonPropertyName("error")] string? Error,
                  [property: JsonPropertyName("error_description")] string? Description);

sealed record UserInfo([property: JsonPropertyName("email")] string? Email);
sealed record DeviceSignOut([property: JsonPropertyName("deviceId")] string? DeviceId);
