using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The account server's OAuth 2.0 calls for a public client: the authorize page, the code and
/// refresh exchanges at the token endpoint (RFC 6749 with PKCE, RFC 7636), revoking (RFC 7009),
/// the account's email, and freeing this PC's place.
/// </summary>
/// <remarks>
/// A reply the server refuses with an OAuth error body throws <see cref="OAuthException"/> with its
/// code; any other refusal throws <see cref="HttpRequestException"/>, and a success whose body does
/// not read throws <see cref="JsonException"/>, all of which <see cref="ServerCall.Failed"/> accepts.
/// </remarks>
public sealed class OAuthClient(HttpClient http, string serverUrl, string clientId)
{
    private readonly string _server = serverUrl.TrimEnd('/');

    /// <summary>The sign-in page the browser opens; it sends the browser back to <paramref name="redirectUri"/>.</summary>
    public string AuthorizeUrl(string redirectUri, string state, string codeChallenge) =>
        $"{_server}/oauth/authorize?" + Query(
            ("response_type", "code"),
            ("client_id", clientId),
            ("redirect_uri", redirectUri),
            ("state", state),
            ("code_challenge", codeChallenge),
            ("code_challenge_method", "S256"));

    /// <summary>Swaps the code the browser brought back, with the verifier its challenge was made from, for tokens.</summary>
    public Task<TokenResponse> ExchangeCodeAsync(string code, string redirectUri, string codeVerifier, CancellationToken cancel) =>
        TokenAsync(cancel,
            ("grant_type", "authorization_code"),
            ("code", code),
            ("redirect_uri", redirectUri),
            ("client_id", clientId),
            ("code_verifier", codeVerifier));

    /// <summary>A new Access Token for the Refresh Token; the reply may carry a new Refresh Token too.</summary>
    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken cancel) =>
        TokenAsync(cancel,
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken),
            ("client_id", clientId));

    /// <summary>The signed-in account's email, or <see langword="null"/> when the server gives none.</summary>
    public async Task<string?> EmailAsync(string accessToken, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_server}/oauth/userinfo");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancel);
        return (await ReadAsync(response, OAuthJson.Default.UserInfo, cancel)).Email;
    }

    /// <summary>Frees this PC's place on the account and ends the sign-in it was made with.</summary>
    public async Task SignOutDeviceAsync(string accessToken, string deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_server}/api/app/device/sign-out")
                            {
                                Content = JsonContent.Create(new DeviceSignOut(deviceId), OAuthJson.Default.DeviceSignOut)
                            };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request);
        await FailUnlessSuccessAsync(response, CancellationToken.None);
    }

    /// <summary>Tells the server the Refresh Token is no longer used.</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken cancel)
    {
        using var content = Form(("token", refreshToken), ("token_type_hint", "refresh_token"), ("client_id", clientId));
        using var response = await http.PostAsync($"{_server}/oauth/revoke", content, cancel);
        await FailUnlessSuccessAsync(response, cancel);
    }

    private async Task<TokenResponse> TokenAsync(CancellationToken cancel, params (string Name, string Value)[] fields)
    {
        using var content = Form(fields);
        using var response = await http.PostAsync($"{_server}/oauth/token", content, cancel);
        return await ReadAsync(response, OAuthJson.Default.TokenResponse, cancel);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, JsonTypeInfo<T> type, CancellationToken cancel)
    {
        await FailUnlessSuccessAsync(response, cancel);
        var body = await response.Content.ReadAsStringAsync(cancel);
        return JsonSerializer.Deserialize(body, type) ?? throw new JsonException("The server's reply was empty.");
    }

    /// <summary>
    /// A refusal that names an OAuth error (<c>{"error": ..., "error_description": ...}</c>) throws
    /// it as <see cref="OAuthException"/>; any other refusal throws <see cref="HttpRequestException"/>.
    /// </summary>
    private static async Task FailUnlessSuccessAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancel);
        OAuthError? error = null;
        try { error = JsonSerializer.Deserialize(body, OAuthJson.Default.OAuthError); }
        catch (JsonException) { }
        if (error?.Error is { Length: > 0 } code) throw new OAuthException(code, error.Description);
        throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
    }

    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Name, f.Value)));

    private static string Query(params (string Name, string Value)[] fields) =>
        string.Join('&', fields.Select(f => $"{f.Name}={Uri.EscapeDataString(f.Value)}"));
}

/// <summary>Proof Key for Code Exchange (RFC 7636), S256 method.</summary>
public static class Pkce
{
    /// <summary>A fresh verifier: 32 random bytes, base64url, 43 characters.</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>The S256 challenge: base64url of the SHA-256 of the verifier's ASCII.</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Base64 with the URL alphabet and no padding.</summary>
    public static string Base64Url(byte[] bytes) => global::System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
