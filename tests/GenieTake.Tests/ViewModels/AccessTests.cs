using System.Net;
using GenieTake.App.ViewModels;

namespace GenieTake.Tests.ViewModels;

/// <summary>The licence gate, as the program joins it (Access over EntitlementClient).</summary>
public sealed class AccessTests : IDisposable
{
    private const string AccountPage = "http://account.test/account";
    private readonly TempFolder _data = new();
    private readonly Tokens _tokens = new();

    public void Dispose() => _data.Dispose();

    private (Access Access, Answers Server) Gate(params (HttpStatusCode Status, string Body)[] replies)
    {
        var next = 0;
        var server = new Answers(_ =>
        {
            var (status, body) = replies[Math.Min(next++, replies.Length - 1)];
            return Answers.Json(status, body);
        });
        var deviceId = DeviceId.LoadOrCreate(_data.Path);
        var source = new EntitlementClient(new HttpClient(server), "http://account.test/", _tokens,
            DeviceInfo.ForThisPc(deviceId, "1.0"));
        return (new Access(source, [], deviceId, _data.Path, TimeProvider.System, AccountPage), server);
    }

    [Fact]
    public async Task A_refused_entitlement_keeps_the_engine_off_and_shows_the_subscribe_gate()
    {
        var (access, server) = Gate((HttpStatusCode.Forbidden, """{"error":"no_access"}"""));

        Assert.False(await access.CheckAtStartAsync());

        Assert.False(Access.EngineMayStart(gated: true, access.Granted));
        Assert.Equal(GateAction.Subscribe, access.GateAction);
        Assert.Equal("Your access to GenieTake has ended", access.GateTitle);
        Assert.Equal(AccountPage, access.GateLink);
        var asked = Assert.Single(server.Asked);
        Assert.Equal("http://account.test/api/app/entitlement", asked.RequestUri!.ToString());
        Assert.Equal("Bearer cached", asked.Headers.Authorization!.ToString());
        Assert.True(File.Exists(_data[Access.FileName]));
    }

    [Fact]
    public async Task A_removed_device_is_signed_out_and_asked_to_sign_in()
    {
        var (access, _) = Gate((HttpStatusCode.Forbidden, """{"error":"device_removed"}"""));

        Assert.False(await access.CheckAtStartAsync());

        Assert.True(_tokens.SignedOut);
        Assert.Equal(GateAction.SignIn, access.GateAction);
        Assert.Equal("This PC was removed from your account", access.GateTitle);
        Assert.Equal("Sign in with your GenieTake account in your browser.", access.GateMessage);
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, "<html>down</html>")]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"something_else"}""")]
    [InlineData(HttpStatusCode.OK, """{"entitlement":""}""")]
    public async Task Answers_that_settle_nothing_show_the_neutral_gate(HttpStatusCode status, string body)
    {
        var (access, _) = Gate((status, body));

        Assert.False(await access.CheckAtStartAsync());

        Assert.Equal(GateAction.None, access.GateAction);
        Assert.Equal("GenieTake could not check your access", access.GateTitle);
        Assert.Equal("GenieTake could not reach its server. Connect to the internet, then Check again.", access.GateMessage);
        Assert.Null(access.GateLink);
    }

    [Theory]
    [InlineData("https://account.test/devices", "https://account.test/devices")]
    [InlineData("file:///etc/passwd", AccountPage)]
    [InlineData(null, AccountPage)]
    public async Task The_device_limit_gate_opens_only_a_web_page(string? manageUrl, string opens)
    {
        var body = manageUrl is null ? """{"error":"device_limit"}""" : $$"""{"error":"device_limit","manageUrl":"{{manageUrl}}"}""";
        var (access, _) = Gate((HttpStatusCode.Conflict, body));
        await access.CheckAtStartAsync();
        Assert.Equal(GateAction.ManageDevices, access.GateAction);
        Assert.Equal("Your account is already on two PCs", access.GateTitle);
        Assert.Equal(opens, access.GateLink);
    }

    [Fact]
    public async Task A_401_is_retried_once_with_a_fresh_token()
    {
        var (access, server) = Gate((HttpStatusCode.Unauthorized, """{"error":"invalid_token"}"""),
            (HttpStatusCode.Forbidden, """{"error":"no_access"}"""));

        await access.CheckAtStartAsync();

        Assert.Equal([false, true], _tokens.Asked);
        Assert.Equal(["Bearer cached", "Bearer fresh"], server.Asked.Select(r => r.Headers.Authorization!.ToString()));
        Assert.Equal(GateAction.Subscribe, access.GateAction);
    }

    [Fact]
    public async Task A_second_401_is_a_refusal_not_a_sign_in_loop()
    {
        var (access, server) = Gate((HttpStatusCode.Unauthorized, """{"error":"invalid_token"}"""));

        await access.CheckAtStartAsync();

        Assert.Equal(2, server.Asked.Count);
        Assert.Equal(GateAction.None, access.GateAction);
        Assert.False(access.Granted);
    }

    [Fact]
    public async Task A_damaged_access_file_is_logged_and_read_as_none()
    {
        File.WriteAllText(_data[Access.FileName], "{ not json");
        var logged = new List<string>();
        var source = new EntitlementClient(new HttpClient(new Answers(_ => Answers.Json(HttpStatusCode.Forbidden, """{"error":"no_access"}"""))),
            "http://account.test", _tokens, DeviceInfo.ForThisPc("d", "1.0"));

        var access = new Access(source, [], "d", _data.Path, TimeProvider.System, AccountPage, logged.Add);

        Assert.False(await access.CheckAtStartAsync());
        Assert.Contains(logged, line => line.StartsWith("Access: ") && line.Contains("Starting as if no Entitlement was kept."));
    }
}
