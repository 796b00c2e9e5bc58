using System.Net;
using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Mac;
using GenieTake.Tests.ViewModels;
using Microsoft.AspNetCore.Builder;
using Stubs = GenieTake.Stubs;

namespace GenieTake.Tests.StandIns;

/// <summary>
/// Sign-in against the account stand-in, joined as the program joins it in its test run: BrowserSignIn with
/// OAuthClient, TcpLoopbackListener and FileBrowser (the sign-in address goes to sign-in-url.txt), Account over it,
/// and Access over EntitlementClient; the sign-in is kept in the Mac layer's keychain store (over the native
/// stand-in), under a service name of the test's own.
/// </summary>
public sealed class AccountTests : IAsyncLifetime
{
    private readonly TempFolder _data = new();
    private readonly MacKeychainCredentialStore _keychain = new("genietake-test-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();
    private readonly List<string> _log = [];
    private WebApplication _server = null!;
    private string _address = "";

    public async Task InitializeAsync() => (_server, _address) = await Stubs.StandIns.StartAsync("account");

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _keychain.Delete();
        _data.Dispose();
    }

    private string UrlFile => _data["sign-in-url.txt"];

    private BrowserSignIn NewSignIn(TimeSpan? timeout = null) => new(
        new OAuthClient(_http, _address, "desktop-app"), new FileBrowser(UrlFile), () => new TcpLoopbackListener(),
        _keychain, timeout, _log.Add, null, DeviceId.LoadOrCreate(_data.Path));

    private Access NewAccess(BrowserSignIn signIn)
    {
        var deviceId = DeviceId.LoadOrCreate(_data.Path);
        return new Access(new EntitlementClient(_http, _address, signIn, DeviceInfo.ForThisPc(deviceId, "1.0")),
            AccountConfig.EntitlementKey, deviceId, _data.Path, TimeProvider.System, _address + "/account", _log.Add);
    }

    /// <summary>The browser: reads the address the program wrote and follows it back to the program's listener.</summary>
    private async Task<string> BrowseAsync()
    {
        for (var i = 0; i < 200 && !File.Exists(UrlFile); i++) await Task.Delay(25);
        return await new HttpClient().GetStringAsync(File.ReadAllText(UrlFile));
    }

    private async Task<(Account Account, BrowserSignIn SignIn)> SignedInAsync()
    {
        var signIn = NewSignIn();
        var account = new Account(signIn);
        var signingIn = account.SignInAsync();
        Assert.Contains("You can close this tab", await BrowseAsync());
        await signingIn;
        return (account, signIn);
    }

    [Fact]
    public async Task Sign_in_through_the_browser_ends_signed_in_and_the_sign_in_is_kept()
    {
        var changes = new List<bool>();
        var signIn = NewSignIn();
        var account = new Account(signIn);
        account.SignedInChanged += changes.Add;

        var signingIn = account.SignInAsync();
        Assert.True(account.SigningIn);
        await BrowseAsync();
        await signingIn;

        Assert.Null(account.Message);
        Assert.Equal("Signed in as " + Stubs.Account.DefaultEmail, account.SignedInText);
        Assert.Equal([true], changes);
        Assert.Equal(Stubs.Account.DefaultEmail, _keychain.Load()?.Email);
        var nextRun = NewSignIn();
        Assert.True(nextRun.SignedIn);
        Assert.NotNull(await nextRun.GetAccessTokenAsync());
    }

    [Fact]
    public async Task Signing_out_forgets_the_sign_in_and_the_gate_asks_to_sign_in()
    {
        var (account, signIn) = await SignedInAsync();
        var access = NewAccess(signIn);

        await account.SignOutAsync();

        Assert.False(account.SignedIn);
        Assert.Null(_keychain.Load());
        Assert.False(await access.CheckAtStartAsync());
        Assert.Equal(GateAction.SignIn, access.GateAction);
        Assert.Equal("Sign in to use GenieTake", access.GateTitle);
    }

    [Fact]
    public async Task A_sign_in_the_server_no_longer_accepts_signs_out_with_a_message()
    {
        await SignedInAsync();
        using var revoke = new FormUrlEncodedContent([KeyValuePair.Create("token", _keychain.Load()!.RefreshToken)]);
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync(_address + "/oauth/revoke", revoke)).StatusCode);
        var signIn = NewSignIn();
        var account = new Account(signIn);

        Assert.Null(await signIn.GetAccessTokenAsync());

        Assert.False(account.SignedIn);
        Assert.Null(_keychain.Load());
        Assert.Equal("The server no longer accepts this sign-in. Sign in again.", account.Message);
    }

    [Fact]
    public async Task A_browser_that_never_comes_back_times_out_and_sign_in_can_be_tried_again()
    {
        var account = new Account(NewSignIn(TimeSpan.FromMilliseconds(300)));

        await account.SignInAsync();

        Assert.Equal("Sign-in timed out: the browser did not come back. You can try again.", account.Message);
        Assert.True(account.CanSignIn);
        Assert.StartsWith(_address + "/oauth/authorize?response_type=code&client_id=desktop-app&redirect_uri=http%3A%2F%2F127.0.0.1%3A", File.ReadAllText(UrlFile));
    }

    [Fact]
    public async Task A_reply_that_belongs_to_another_sign_in_is_refused()
    {
        var account = new Account(NewSignIn());
        var signingIn = account.SignInAsync();
        for (var i = 0; i < 200 && !File.Exists(UrlFile); i++) await Task.Delay(25);
        var redirect = System.Web.HttpUtility.ParseQueryString(new Uri(File.ReadAllText(UrlFile)).Query)["redirect_uri"];

        await new HttpClient().GetStringAsync(redirect + "?code=abc&state=someone-else");
        await signingIn;

        Assert.Equal("Could not sign in: the browser's reply was not for this sign-in. You can try again.", account.Message);
        Assert.Null(_keychain.Load());
    }
}
