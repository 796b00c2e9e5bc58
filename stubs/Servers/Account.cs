// Stand-in for the account service at AccountConfig.ServerUrl (default http://localhost:3000): a plain OAuth 2.0
// sign-in for the desktop app (authorization code + PKCE S256 with a loopback redirect, refresh with rotation,
// revoke, the email, freeing a device) and the entitlement endpoint, which always refuses (403 no_access).
// No entitlement is ever issued and no key is made. Keeps everything in memory; for this machine only.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GenieTake.Stubs;

public static class Account
{
    /// <summary>The account every sign-in at this stand-in signs in as.</summary>
    public const string DefaultEmail = "someone@example.com";

    /// <summary>The client id the app sends unless its build names another (AccountConfig.OAuthClientId).</summary>
    public const string DefaultClientId = "desktop-app";

    /// <summary>Access tokens last this long (seconds), as expires_in says.</summary>
    public const int AccessLifetime = 3600;

    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Maps the account endpoints on <paramref name="app"/>; every sign-in is <paramref name="email"/>.</summary>
    public static WebApplication Map(WebApplication app, string email = DefaultEmail, string clientId = DefaultClientId)
    {
        var state = new State(email, clientId);
        app.MapGet("/oauth/authorize", state.Authorize);
        app.MapPost("/oauth/token", state.TokenAsync);
        app.MapPost("/oauth/revoke", state.RevokeAsync);
        app.MapGet("/oauth/userinfo", state.UserInfo);
        app.MapPost("/api/app/device/sign-out", state.SignOutDeviceAsync);
        app.MapPost("/api/app/entitlement", state.EntitlementAsync);
        app.MapGet("/account", () => Results.Content(
            "<!doctype html><meta charset=utf-8><title>Account (stand-in)</title><body style=\"font-family:sans-serif;margin:3em\">" +
            "<h1>Account (stand-in)</h1><p>This stand-in account service has no plans and no devices to manage: " +
            "its entitlement answer is always no_access.</p>", "text/html"));
        return app;
    }

    private sealed record Code(string ClientId, string RedirectUri, string Challenge, string Email, DateTimeOffset Until);

    /// <summary>One sign-in: its refresh token rotates, its access tokens point back to it.</summary>
    private sealed class Grant(string email, string clientId)
    {
        public string Email { get; } = email;
        public string ClientId { get; } = clientId;
        public string RefreshToken = "";
    }

    private sealed class State(string email, string clientId)
    {
        private readonly Lock _gate = new();
        private readonly Dictionary<string, Code> _codes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Grant> _refresh = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (Grant Grant, DateTimeOffset Until)> _access = new(StringComparer.Ordinal);
        /// <summary>Each account's devices, as the entitlement calls named them.</summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> _devices = new(StringComparer.OrdinalIgnoreCase);

        // The browser's page: no form, the stand-in account is signed in at once and the browser is sent back to
        // the app's loopback listener with a code (RFC 6749 4.1.2), or with an error where the request is bad but
        // its redirect can be trusted (4.1.2.1).
        public IResult Authorize(HttpRequest request)
        {
            string? Q(string name) => request.Query[name].FirstOrDefault();
            var redirect = Q("redirect_uri");
            if (Q("client_id") != clientId)
                return Page(HttpStatusCode.BadRequest, "Unknown client_id.");
            if (!IsLoopback(redirect))
                return Page(HttpStatusCode.BadRequest, "redirect_uri must be an http loopback address (RFC 8252).");
            var state = Q("state");
            if (Q("response_type") != "code")
                return Back(redirect!, state, ("error", "unsupported_response_type"));
            if (Q("code_challenge") is not { Length: >= 43 } challenge || Q("code_challenge_method") != "S256")
                return Back(redirect!, state, ("error", "invalid_request"), ("error_description", "PKCE with S256 is required"));
            var code = NewToken();
            lock (_gate) _codes[code] = new Code(clientId, redirect!, challenge, email, DateTimeOffset.UtcNow + CodeLifetime);
            return Back(redirect!, state, ("code", code));
        }

        public async Task<IResult> TokenAsync(HttpRequest request)
        {
            if (!request.HasFormContentType) return Error(HttpStatusCode.BadRequest, "invalid_request", "form body expected");
            var form = await request.ReadFormAsync();
            string? F(string name) => form[name].FirstOrDefault();
            switch (F("grant_type"))
            {
            case "authorization_code":
            {
                Code? code;
                lock (_gate)
                {
                    // A code is good once, used or not.
                    if (_codes.Remove(F("code") ?? "", out code) && code.Until < DateTimeOffset.UtcNow) code = null;
                }
                if (code is null) return Error(HttpStatusCode.BadRequest, "invalid_grant", "unknown, used or expired code");
                if (code.ClientId != F("client_id") || code.RedirectUri != F("redirect_uri"))
                    return Error(HttpStatusCode.BadRequest, "invalid_grant", "the code was issued for another client or redirect_uri");
                if (F("code_verifier") is not { Length: > 0 } verifier)
                    return Error(HttpStatusCode.BadRequest, "invalid_request", "code_verifier is missing");
                if (S256(verifier) != code.Challenge)
                    return Error(HttpStatusCode.BadRequest, "invalid_grant", "the PKCE verifier does not match the challenge");
                return Issue(new Grant(code.Email, code.ClientId));
            }
            case "refresh_token":
            {
                Grant? grant;
                lock (_gate)
                {
                    // Rotation: the refresh token sent is spent, the reply carries the next one.
                    if (_refresh.Remove(F("refresh_token") ?? "", out grant) && grant.ClientId != F("client_id"))
                    {
                        _refresh[grant.RefreshToken] = grant;
                        grant = null;
                    }
                }
                if (grant is null) return Error(HttpStatusCode.BadRequest, "invalid_grant", "unknown or revoked refresh token");
                return Issue(grant);
            }
            default:
                return Error(HttpStatusCode.BadRequest, "unsupported_grant_type", null);
            }
        }

        // RFC 7009: the answer is 200 whether or not the token was known.
        public async Task<IResult> RevokeAsync(HttpRequest request)
        {
            if (!request.HasFormContentType) return Error(HttpStatusCode.BadRequest, "invalid_request", "form body expected");
            var token = (await request.ReadFormAsync())["token"].FirstOrDefault() ?? "";
            lock (_gate)
            {
                if (_refresh.TryGetValue(token, out var grant)) End(grant);
                else _access.Remove(token);
            }
            return Results.Ok();
        }

        public IResult UserInfo(HttpRequest request) =>
            Bearer(request) is { } grant ? Results.Json(new { email = grant.Email }) : Unauthorized();

        // Frees the device on the account and ends the sign-in the access token belongs to.
        public async Task<IResult> SignOutDeviceAsync(HttpRequest request)
        {
            if (Bearer(request) is not { } grant) return Unauthorized();
            var deviceId = (await ReadJsonAsync(request))?.TryGetProperty("deviceId", out var d) == true ? d.GetString() : null;
            if (string.IsNullOrEmpty(deviceId)) return Error(HttpStatusCode.BadRequest, "invalid_request", "deviceId is missing");
            if (_devices.TryGetValue(grant.Email, out var devices)) lock (devices) devices.Remove(deviceId);
            lock (_gate) End(grant);
            return Results.NoContent();
        }

        // The licence check: the caller is known (or told 401 so it refreshes once), its device is noted, and the
        // answer is always the refusal the app reads as "no access".
        public async Task<IResult> EntitlementAsync(HttpRequest request)
        {
            if (Bearer(request) is not { } grant) return Unauthorized();
            var deviceId = (await ReadJsonAsync(request))?.TryGetProperty("deviceId", out var d) == true && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
            if (!string.IsNullOrEmpty(deviceId))
            {
                var devices = _devices.GetOrAdd(grant.Email, _ => []);
                lock (devices) devices.Add(deviceId);
            }
            return Results.Json(new { error = "no_access" }, statusCode: StatusCodes.Status403Forbidden);
        }

        private IResult Issue(Grant grant)
        {
            var access = NewToken();
            lock (_gate)
            {
                grant.RefreshToken = NewToken();
                _refresh[grant.RefreshToken] = grant;
                _access[access] = (grant, DateTimeOffset.UtcNow.AddSeconds(AccessLifetime));
            }
            return Results.Json(new
            {
                access_token = access,
                token_type = "Bearer",
                expires_in = AccessLifetime,
                refresh_token = grant.RefreshToken,
            }, statusCode: StatusCodes.Status200OK);
        }

        /// <summary>Ends a sign-in: its refresh token and every access token made from it. Holds _gate.</summary>
        private void End(Grant grant)
        {
            _refresh.Remove(grant.RefreshToken);
            foreach (var token in _access.Where(a => a.Value.Grant == grant).Select(a => a.Key).ToList())
                _access.Remove(token);
        }

        private Grant? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.FirstOrDefault() ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            lock (_gate)
                return _access.TryGetValue(header[7..].Trim(), out var a) && a.Until > DateTimeOffset.UtcNow ? a.Grant : null;
        }

        private static IResult Unauthorized() =>
            Error(HttpStatusCode.Unauthorized, "invalid_token", "the access token is unknown, revoked or expired");
    }

    private static async Task<JsonElement?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static bool IsLoopback(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback && string.IsNullOrEmpty(u.Fragment);

    private static IResult Back(string redirect, string? state, params (string Name, string Value)[] fields)
    {
        var query = fields.Concat(state is null ? [] : [("state", state)])
            .Select(f => $"{f.Name}={Uri.EscapeDataString(f.Value)}");
        return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + string.Join('&', query));
    }

    private static IResult Error(HttpStatusCode status, string error, string? description) =>
        Results.Json(new { error, error_description = description }, statusCode: (int)status);

    private static IResult Page(HttpStatusCode status, string text) =>
        Results.Content($"<!doctype html><meta charset=utf-8><title>Sign-in</title><p>{WebUtility.HtmlEncode(text)}</p>",
            "text/html", Encoding.UTF8, (int)status);

    private static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string S256(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
