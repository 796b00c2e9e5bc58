/*
 * Posts this device's info with a bearer token to the server's entitlement endpoint and turns the
 * reply into a RenewResult. RenewAsync sends once with the current token. On a 401 it asks for a
 * token again with true and sends once more. A missing token at either step means signed out.
 * ReadAsync maps the status and body, and signs out when the device was removed. Exceptions that
 * ServerCall.Failed accepts become Offline with their message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GenieTake.App.ViewModels;

/// <summary>Asks the server what this account may use.</summary>
public sealed class EntitlementClient(HttpClient http, string serverUrl, IAccessTokens tokens, DeviceInfo device) : IAccessSource
{
    public async Task<RenewResult> RenewAsync(CancellationToken cancel)
    {
        try
        {
            var access = await tokens.GetAccessTokenAsync(false, cancel);
            if (access is null) return RenewResult.SignedOut;

            using var first = await PostAsync(access, cancel);
            // Only a 401 leads to a second attempt; every other status, success or not, is read as
            // the final answer.
            if (first.StatusCode != HttpStatusCode.Unauthorized) return await ReadAsync(first, cancel);

            var renewed = await tokens.GetAccessTokenAsync(true, cancel);
            if (renewed is null) return RenewResult.SignedOut;
            using var second = await PostAsync(renewed, cancel);
            return await ReadAsync(second, cancel);
        }
        catch (Exception error) when (ServerCall.Failed(error))
        {
            return RenewResult.Offline(error.Message);
        }
    }

    private async Task<HttpResponseMessage> PostAsync(string token, CancellationToken cancel)
    {
        // The request is disposed once sent; the response goes back to RenewAsync, which disposes
        // it.
        using var request = new HttpRequestMessage(HttpMethod.Post, _url)
                            {
                                Content = JsonContent.Create(device, EntitlementJson.Default.DeviceInfo)
                            };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await http.SendAsync(request, cancel);
    }

    private async Task<RenewResult> ReadAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        int status = (int)response.StatusCode;
        // Server errors count as offline, not refused, so a 503 gives Offline("HTTP 503") without
        // the body being read.
        if (status >= 500) return RenewResult.Offline($"HTTP {status}");

        string body = await response.Content.ReadAsStringAsync(cancel);

        if (response.IsSuccessStatusCode)
        {
            if (!TryRead(body, EntitlementJson.Default.EntitlementReply, out var reply, out var badBody))
                return RenewResult.Offline($"HTTP {status} {badBody}");
            string? token = reply?.Entitlement;
            // A 2xx reply whose Entitlement is missing or empty is treated as offline rather than
            // renewed.
            return token is { Length: > 0 } ? RenewResult.Renewed(token) : RenewResult.Offline($"HTTP {status} without an Entitlement");
        }

        // A failure body that isn't JSON gives Refused, while an unreadable success body gives
        // Offline.
        if (!TryRead(body, EntitlementJson.Default.ErrorReply, out var error, out var bad))
            return RenewResult.Refused($"HTTP {status} {bad}");

        switch ((status, error?.Error))
        {
        case (403, "no_access"):
            // The account said no. The token stays signed in.
            return RenewResult.NoAccess;
        case (403, "device_removed"):
            // This device was removed from the account: sign out.
            await tokens.SignOutAsync();
            return RenewResult.DeviceRemoved;
        case (409, "device_limit"):
            return RenewResult.DeviceLimitAt(error.ManageUrl);
        default:
            // TrimEnd drops the trailing space when no error code was read, giving "HTTP 400", for
            // example.
            return RenewResult.Refused($"HTTP {status} {error?.Error}".TrimEnd());
        }
    }

    private static bool TryRead<T>(string body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, out T? value, out string? error)
    {
        try
        {
            // A body of JSON null returns true with a null value, which is why callers read the
            // result with ?.
            value = JsonSerializer.Deserialize(body, type);
            error = null;
            return true;
        }
        catch (JsonException broke)
        {
            value = default;
            error = "is not JSON: " + broke.Message;
            return false;
        }
    }

    /// <summary>
    /// Trimming trailing slashes keeps exactly one slash before the path, whatever the configured
    /// URL ends with.
    /// </summary>
    private readonly string _url = serverUrl.TrimEnd('/') + "/api/app/entitlement";
}
