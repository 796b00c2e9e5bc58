using System.Threading.Channels;
using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core.Markup;
using Microsoft.AspNetCore.Builder;
using Stubs = GenieTake.Stubs;

namespace GenieTake.Tests.StandIns;

/// <summary>
/// Markup through the relay stand-in: the program's MarkupRelayClient (addressed as App does, from
/// GENIETAKE_MARKUP_RELAY) carries a host's MarkupSession and a guest's MarkupGuestSide.
/// </summary>
public sealed class MarkupRelayTests : IAsyncLifetime
{
    private const string Variable = "GENIETAKE_MARKUP_RELAY";
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
    private readonly List<string> _log = [];
    private WebApplication _server = null!;
    private string _address = "";

    public async Task InitializeAsync() => (_server, _address) = await Stubs.StandIns.StartAsync("relay");

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(Variable, null);
        await _server.DisposeAsync();
    }

    /// <summary>Hands each message that arrives to <paramref name="take"/> until it says that was the one awaited.</summary>
    private static async Task UntilAsync(Channel<string> arrived, Func<string, bool> take)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!take(await arrived.Reader.ReadAsync(timeout.Token))) { }
    }

    [Fact]
    public async Task A_host_and_a_guest_exchange_markup_and_a_picture()
    {
        Environment.SetEnvironmentVariable(Variable, _address);
        var relay = new MarkupRelayClient(MarkupRelayClient.FromEnvironment(_log.Add), _log.Add);
        var session = new MarkupSession(GenieTake.Core.InkColor.Red);
        var guest = new MarkupGuestSide("Ana");
        var toHost = Channel.CreateUnbounded<string>();
        var toGuest = Channel.CreateUnbounded<string>();
        var picture = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        var hosted = await relay.HostAsync(t => toHost.Writer.TryWrite(t), _ => { }, CancellationToken.None);
        Assert.True(hosted.Ok, hosted.Error);
        using var host = hosted.Value!;
        await UntilAsync(toHost, t => session.Receive(t, DateTimeOffset.UtcNow) == MarkupChange.Session);
        Assert.StartsWith(_address + "/join/", session.Link);

        var joined = await relay.JoinAsync(session.Code, t => toGuest.Writer.TryWrite(t), picture.SetResult, _ => { }, CancellationToken.None);
        Assert.True(joined.Ok, joined.Error);
        using var guestLine = joined.Value!;
        guest.Connected();
        foreach (var message in guest.TakeOutbox()) guestLine.Send(message);

        await UntilAsync(toHost, t => session.Receive(t, DateTimeOffset.UtcNow) != MarkupChange.None && session.Guests.Count == 1);
        Assert.Equal("Ana", session.Guests[0].Name);
        Assert.True(session.Allow(session.Guests[0].Id));
        foreach (var message in session.TakeOutbox()) host.Send(message);
        await UntilAsync(toGuest, t => { guest.Receive(t, DateTimeOffset.UtcNow); return guest.Stage == JoinStage.Joined; });

        host.SendPicture(Jpeg);
        Assert.Equal(Jpeg, await picture.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        guest.Down(0.25f, 0.5f, 4, fade: false);
        guest.Move(0.75f, 0.5f);
        guest.Up(DateTimeOffset.UtcNow);
        foreach (var message in guest.TakeOutbox()) guestLine.Send(message);
        await UntilAsync(toHost, t => session.Receive(t, DateTimeOffset.UtcNow) != MarkupChange.None && session.Markup() is [{ Points.Count: 2 }]);

        var stroke = Assert.Single(session.Markup());
        Assert.Equal([0.25f, 0.75f], stroke.Points.Select(p => p.X));
        Assert.Equal(0, session.Dropped);
    }

    [Fact]
    public async Task A_guest_who_comes_back_gets_the_strokes_drawn_while_away()
    {
        Environment.SetEnvironmentVariable(Variable, _address);
        var relay = new MarkupRelayClient(MarkupRelayClient.FromEnvironment(_log.Add), _log.Add);
        var posted = Channel.CreateUnbounded<Action>();
        using var folder = new ViewModels.TempFolder();
        var vm = new MainViewModel(new ViewModels.IdleEngine(), new ViewModels.Startup(), folder.Path, TimeProvider.System,
            a => posted.Writer.TryWrite(a)) { MarkupRelay = relay };
        IReadOnlyList<GuestStroke> drawn = [];
        vm.GuestMarkupChanged += strokes => drawn = strokes;
        // The host runs what its relay callbacks post one at a time, as the UI thread does.
        async Task Host(Func<bool> done)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (!done()) (await posted.Reader.ReadAsync(timeout.Token))();
        }
        async Task<(IMarkupConnection, Channel<string>)> Connect(MarkupGuestSide guest, string? session)
        {
            var arrived = Channel.CreateUnbounded<string>();
            var connected = await (session is null
                ? relay.JoinAsync(vm.MarkupCode, t => arrived.Writer.TryWrite(t), _ => { }, _ => { }, CancellationToken.None)
                : relay.ResumeAsync(session, t => arrived.Writer.TryWrite(t), _ => { }, _ => { }, CancellationToken.None));
            Assert.True(connected.Ok, connected.Error);
            guest.Connected();
            foreach (var message in guest.TakeOutbox()) connected.Value!.Send(message);
            return (connected.Value!, arrived);
        }
        async Task<IMarkupConnection> Admit(MarkupGuestSide guest)
        {
            var (line, arrived) = await Connect(guest, null);
            await Host(() => vm.MarkupRequest is not null);
            vm.MarkupRequest!.Allow();
            await UntilAsync(arrived, t => { guest.Receive(t, DateTimeOffset.UtcNow); return guest.Stage == JoinStage.Joined; });
            return line;
        }
        var (ana, ben) = (new MarkupGuestSide("Ana"), new MarkupGuestSide("Ben"));
        await vm.StartMarkupAsync();
        await Host(() => vm.MarkupCode != "");
        using (await Admit(ana)) { }
        using var benLine = await Admit(ben);
        await Host(() => vm.MarkupGuests.Count == 1);

        ben.Down(0.25f, 0.5f, 4, fade: false);
        ben.Move(0.75f, 0.5f);
        ben.Up(DateTimeOffset.UtcNow);
        foreach (var message in ben.TakeOutbox()) benLine.Send(message);
        await Host(() => drawn is [{ Points.Count: 2 }]);
        var (back, toAna) = await Connect(ana, ana.ResumeSession);
        using (back)
        {
            await Host(() => vm.MarkupGuests.Count == 2);
            await UntilAsync(toAna, t => { ana.Receive(t, DateTimeOffset.UtcNow); return ana.Scene(DateTimeOffset.UtcNow).Strokes is [{ Points.Count: 2 }]; });
        }
        vm.StopMarkup();
    }

    [Fact]
    public async Task A_relay_that_cannot_be_reached_fails_the_start()
    {
        var relay = new MarkupRelayClient(new Uri("ws://127.0.0.1:9/"), _log.Add);

        var hosted = await relay.HostAsync(_ => { }, _ => { }, CancellationToken.None);

        Assert.False(hosted.Ok);
        Assert.StartsWith("Could not reach the relay at ws://127.0.0.1:9/", hosted.Error);
    }

    [Theory]
    [InlineData("https://relay.test", "wss://relay.test/", null)]
    [InlineData("ftp://relay.test", "wss://markup.relay.example/", "Markup: GENIETAKE_MARKUP_RELAY \"ftp://relay.test\" is not an http(s) or ws(s) address; using https://markup.relay.example.")]
    public void The_relay_address_comes_from_the_environment_as_a_websocket_address(string named, string used, string? logged)
    {
        Environment.SetEnvironmentVariable(Variable, named);

        Assert.Equal(used, MarkupRelayClient.FromEnvironment(_log.Add).ToString());
        Assert.Equal(logged is null ? [] : [logged], _log);
    }
}
