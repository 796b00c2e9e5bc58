using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>Signing in through the browser — a Loopback flow (RFC 8252).</summary>
/// <remarks>
/// Opens the server's sign-in page, which sends the browser back to a listener on this PC with a Code;
/// that Code is swapped (with the PKCE verifier) for a Token.
/// Only the REFRESH Token is saved — the ACCESS Token is fetched from it as needed and kept in memory only.
/// </remarks>
public sealed class BrowserSignIn : ISignInService, IAccessTokens
{
    /// <summary>How long to wait for the browser to come back before saying so.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

    private readonly OAuthClient _oauth;
    private readonly IBrowser _browser;
    private readonly Func<ILoopbackListener> _listen;
    private readonly ICredentialStore _store;
    private readonly TimeSpan _timeout;
    private readonly Action<string> _log;
    private readonly TimeProvider _time;
    /// <summary>This PC's place among its owner's, or <see langword="null"/> when there is none.</summary>
    private readonly string? _deviceId;
    /// <summary>
    /// Both GetAccessTokenAsync and SignOutAsync hold this, so a refresh never overlaps another
    /// refresh or a sign-out. Each refresh then sends the Refresh Token the one before it saved.
    /// </summary>
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    private StoredCredential? _credential;

    /// <summary>The saved ACCESS Token and when it stops being the right one to send.</summary>
    private (string Token, DateTimeOffset Until)? _access;

    public BrowserSignIn(OAuthClient oauth, IBrowser browser,
        Func<ILoopbackListener> listen, ICredentialStore store, TimeSpan? timeout = null,
        Action<string>? log = null, TimeProvider? time = null, string? deviceId = null)
    {
        _oauth = oauth;
        _browser = browser;
        _listen = listen;
        _store = store;
        _timeout = timeout ?? DefaultTimeout;
        _log = log ?? (_ => { });
        _time = time ?? TimeProvider.System;
        _deviceId = deviceId;
        // If the saved sign-in cannot be read, _credential stays null and the app starts signed
        // out, so the constructor never throws.
        try { _credential = store.Load(); }
        catch (Exception e)
        { _log($"The saved sign-in could not be read, so QuariRo is signed out: {e.Message}"); }
    }

    /// <inheritdoc/>
    public bool SignedIn => _credential is not null;

    /// <inheritdoc/>
    public string? Email => _credential?.Email;

    /// <inheritdoc/>
    public async Task<SignInResult> SignInAsync(CancellationToken cancel)
    {
        var verifier = Pkce.NewVerifier();
        // 32 random bytes, checked against the reply below so that a reply from another sign-in is
        // refused.
        var state = Pkce.Base64Url(RandomNumberGenerator.GetBytes(32));
        using var timeout = new CancellationTokenSource(_timeout);
        // Either the user's cancel or the timeout ends the wait. The catch below uses `cancel` to
        // tell which one it was.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token);

        string redirectUri;
        IReadOnlyDictionary<string, string> callback;
        // The listener is closed before the code exchange. redirectUri is kept because the
        // exchange has to send the same one the authorize URL used.
        using (var listener = _listen())
        {
            redirectUri = listener.RedirectUri;
            try
            {
                _browser.Open(_oauth.AuthorizeUrl(redirectUri, state, Pkce.Challenge(verifier)));
                callback = await listener.WaitForCallbackAsync(waiting.Token);
            }
            catch (OperationCanceledException) { return cancel.IsCancellationRequested ? SignInResult.Cancelled : SignInResult.TimedOut; }
            catch (Exception e) { return SignInResult.Failed(e.Message); }
        }

        // The state is checked before the error or the code, so even an error reply that belongs
        // to another sign-in counts as a failure.
        if (!callback.TryGetValue("state", out var returned) || returned != state)
            return SignInResult.Failed("the browser's reply was not for this sign-in");
        // The user saying "no" is a cancellation, not a failure.
        if (callback.TryGetValue("error", out var error))
            return error == "access_denied"
                ? SignInResult.Cancelled
                : SignInResult.Failed($"the server refused ({error})");
        if (!callback.TryGetValue("code", out var code))
            return SignInResult.Failed("the browser's reply had no code");

        TokenResponse token;
        // Only the caller's token applies here. The timeout bounds only the wait for the browser.
        try { token = await _oauth.ExchangeCodeAsync(code, redirectUri, verifier, cancel); }
        catch (Exception e) when (ServerCall.Failed(e))
        { return SignInResult.Failed($"the server could not finish it ({e.Message})"); }

        // Only the Refresh Token is saved, so without one there is nothing to keep.
        if (string.IsNullOrEmpty(token.RefreshToken))
            return SignInResult.Failed("the server gave no refresh token");

        // A failed call for the Email is not a failed sign-in.
        string? email = null;
        try { email = await _oauth.EmailAsync(token.AccessToken, cancel); }
        catch (Exception e) when (ServerCall.Failed(e))
        { _log($"Signed in, but the Account's email could not be read: {e.Message}"); }

        var credential = new StoredCredential(token.RefreshToken, email);
        // The credential is saved before it is set in memory, so a failed save leaves the app
        // signed out in both places.
        try { _store.Save(credential); }
        catch (Exception e)
        { return SignInResult.Failed($"the sign-in could not be saved ({e.Message})"); }
        _credential = credential;
        return SignInResult.SignedIn;
    }

    /// <inheritdoc/>
    public async Task<string?> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken cancel = default)
    {
        // A cancelled wait throws before the try block, so Release runs only after a successful
        // WaitAsync.
        await _refreshing.WaitAsync(cancel);
        try
        {
            if (_credential is not { } credential) return null;
            try { return await AccessTokenAsync(credential, forceRefresh, cancel); }
            catch (OAuthException e) when (e.Error == "invalid_grant")
            {
                // invalid_grant means the Refresh Token is dead, so the saved credential is
                // deleted instead of being retried on every call.
                _log("The server no longer accepts the saved sign-in, so QuariRo is signed out.");
                Forget();
                SignedOutByServer?.Invoke();
                return null;
            }
        }
        finally { _refreshing.Release(); }
    }

    private async Task<string> AccessTokenAsync(StoredCredential credential, bool forceRefresh, CancellationToken cancel)
    {
        // The cached Access Token is reused until Until, unless the caller forces a refresh.
        if (!forceRefresh && _access is { } saved && _time.GetUtcNow() < saved.Until)
            return saved.Token;
        var response = await _oauth.RefreshAsync(credential.RefreshToken, cancel);
        // A rotated Refresh Token replaces the saved one.
        if (!string.IsNullOrEmpty(response.RefreshToken))
        {
            // The new Refresh Token is stored before the Access Token is cached. Later refreshes
            // must send the new one.
            _credential = credential with { RefreshToken = response.RefreshToken };
            _store.Save(_credential);
        }
        // Cached 60 s short of the server's expiry. An ExpiresIn of 3600 is kept for 3540 s, and
        // anything under 60 is already stale, so every call refreshes.
        _access = (response.AccessToken, _time.GetUtcNow().AddSeconds(response.ExpiresIn - 60));
        return response.AccessToken;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Asks the server to free this PC's place as well — when that cannot be asked (offline),
    /// the sign-out stands anyway, and the place can still be removed on the account page.
    /// </remarks>
    public Task SignOutAsync() => SignOutAsync(freeDevice: true);

    private async Task SignOutAsync(bool freeDevice)
    {
        // Takes no token, so sign-out always waits for a refresh that is in progress to finish.
        await _refreshing.WaitAsync();
        try
        {
            var revoked = false;
            if (freeDevice && _deviceId is { } deviceId && _credential is { } signedIn)
            {
                try
                {
                    // Calls AccessTokenAsync directly because the semaphore is already held here,
                    // and SemaphoreSlim does not re-enter.
                    var accessToken = await AccessTokenAsync(signedIn, false, CancellationToken.None);
                    await _oauth.SignOutDeviceAsync(accessToken, deviceId);
                    revoked = true;
                }
                catch (Exception e) when (ServerCall.Failed(e))
                { _log($"Signing out without freeing this PC's place on the server (remove it on the account page): {e.Message}"); }
            }
            // Revoking is skipped once the device sign-out has succeeded.
            if (!revoked && _credential is { } credential)
            {
                // Revoking is courtesy — a token nobody uses again expires on its own.
                try { await _oauth.RevokeAsync(credential.RefreshToken, CancellationToken.None); }
                catch (Exception e) when (ServerCall.Failed(e))
                { _log($"Signing out without telling the server (it will expire on its own): {e.Message}"); }
            }
            // Local sign-out always happens, whatever the server calls returned.
            Forget();
        }
        finally { _refreshing.Release(); }
    }

    private void Forget()
    {
        _credential = null;
        _access = null;
        _store.Delete();
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Signs out without freeing this PC's place on the server, then raises <see cref="SignedOutByServer"/>.
    /// </remarks>
    async Task IAccessTokens.SignOutAsync()
    {
        // The interface's sign-out keeps this PC's place on the server.
        await SignOutAsync(freeDevice: false);
        SignedOutByServer?.Invoke();
    }

    /// <inheritdoc/>
    public event Action? SignedOutByServer;
}
