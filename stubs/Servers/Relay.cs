// Stand-in for the Markup relay (env GENIETAKE_MARKUP_RELAY, used by MarkupRelayClient): a small WebSocket relay
// for this machine only. Text messages are the JSON of Core's MarkupWire, binary messages are pictures.
//   /ws/host                a host opens a room; it is told {"t":"room","code":..,"link":..,"session":..}
//   /ws/guest?code=CODE     a guest joins with the room's join code
//   /ws/guest?session=S     a guest comes back with the session it was given
// Every guest is first told {"t":"welcome","id":N,"session":S}: its id in the room and what to resume with.
// Guest -> host: each text message, with "from" set to the guest's id; a guest whose socket goes is reported to
// the host as {"t":"bye","from":N}. An admitted guest's drawing (down, pts, up, text, ptr, wave, clear) also goes
// to the other admitted guests while it may draw.
// Host -> guests: a message with "to" goes to that guest only (allow admits it, draw sets its pen, deny and
// remove close it with 1000 after delivery); any other message, and every picture, goes to the admitted guests.
// {"t":"code"} from the host changes the join code: the host gets a new room message, the guests
// {"t":"code","code":NEW}. Close statuses a guest reads: 1000 the host ended the session (or the guest was denied
// or removed), 1001 the host went away without ending it, 4404 no room has that code or session.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace GenieTake.Stubs;

public static class Relay
{
    /// <summary>A guest's close status when no room has its code or session.</summary>
    public const WebSocketCloseStatus Unknown = (WebSocketCloseStatus)4404;

    private const int MaxText = 256 * 1024;
    private const int MaxPicture = 8 * 1024 * 1024;
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; // JoinCode.Alphabet
    private static readonly string[] Drawing = ["down", "pts", "up", "text", "ptr", "wave", "clear"];

    /// <summary>Maps the relay's WebSocket endpoints (and the join link's page) on <paramref name="app"/>.</summary>
    public static WebApplication Map(WebApplication app)
    {
        var rooms = new Rooms();
        app.UseWebSockets();
        app.Map("/ws/host", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var request = context.Request;
            await rooms.HostAsync(new Peer(socket), $"{request.Scheme}://{request.Host}{request.PathBase}/join/");
        });
        app.Map("/ws/guest", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await rooms.GuestAsync(new Peer(socket), context.Request.Query["code"].FirstOrDefault(),
                context.Request.Query["session"].FirstOrDefault());
        });
        app.MapGet("/join/{code}", (string code) => Results.Content(
            $"<!doctype html><meta charset=utf-8><title>Markup</title><p>Markup session: join in GenieTake with the code " +
            $"<b>{System.Net.WebUtility.HtmlEncode(code)}</b>.</p>", "text/html"));
        return app;
    }

    private sealed class Room(Peer host, string session)
    {
        public readonly Peer Host = host;
        public readonly string Session = session;
        public string Code = "";
        public bool Ended;
        public int LastGuest;
        public readonly Dictionary<int, Guest> Guests = [];
    }

    private sealed class Guest(Room room, int id, string session)
    {
        public readonly Room Room = room;
        public readonly int Id = id;
        public readonly string Session = session;
        public Peer? Peer;
        public bool Admitted;
        public bool CanDraw = true;
    }

    private sealed class Rooms
    {
        private readonly Lock _gate = new();
        private readonly Dictionary<string, Room> _byCode = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Guest> _bySession = new(StringComparer.Ordinal);

        public async Task HostAsync(Peer host, string linkBase)
        {
            var room = new Room(host, NewToken());
            lock (_gate) NewCode(room, linkBase);
            while (await host.ReceiveAsync(MaxText) is { } message)
                lock (_gate)
                {
                    if (message.Type == WebSocketMessageType.Binary)
                        foreach (var guest in Admitted(room)) guest.Peer!.SendPicture(message.Data);
                    else if (Parse(message.Data) is { } json) FromHost(room, json, message.Data, linkBase);
                }
            lock (_gate)
            {
                _byCode.Remove(room.Code);
                foreach (var guest in room.Guests.Values)
                {
                    _bySession.Remove(guest.Session);
                    guest.Peer?.Close(room.Ended ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.EndpointUnavailable,
                        room.Ended ? "the host ended the session" : "the host went away");
                }
                room.Guests.Clear();
            }
            await host.FinishAsync();
        }

        public async Task GuestAsync(Peer peer, string? code, string? session)
        {
            Guest? guest = null;
            lock (_gate)
            {
                if (session is not null && _bySession.TryGetValue(session, out guest))
                {
                    // A window that comes back replaces the socket it had, if that one is still open.
                    guest.Peer?.Close(WebSocketCloseStatus.PolicyViolation, "replaced by a newer connection");
                }
                else if (session is null && code is not null && _byCode.TryGetValue(code, out var room))
                {
                    guest = new Guest(room, ++room.LastGuest, NewToken());
                    room.Guests.Add(guest.Id, guest);
                    _bySession.Add(guest.Session, guest);
                }
                if (guest is not null)
                {
                    guest.Peer = peer;
                    peer.Send(Write(new JsonObject { ["t"] = "welcome", ["id"] = guest.Id, ["session"] = guest.Session }));
                }
            }
            if (guest is null)
            {
                peer.Close(Unknown, session is null ? "no Markup session has that code" : "that Markup session is over");
                while (await peer.ReceiveAsync(MaxText) is not null) { }   // until the client answers the close
                await peer.FinishAsync();
                return;
            }
            while (await peer.ReceiveAsync(MaxText) is { } message)
                if (message.Type == WebSocketMessageType.Text && Parse(message.Data) is { } json)
                    lock (_gate) FromGuest(guest, json);
            lock (_gate)
            {
                // Only the socket the guest still uses reports it gone; the host hears it as a bye.
                if (guest.Peer == peer)
                {
                    guest.Peer = null;
                    if (guest.Room.Guests.ContainsKey(guest.Id))
                        guest.Room.Host.Send(Write(new JsonObject { ["t"] = "bye", ["from"] = guest.Id }));
                }
            }
            await peer.FinishAsync();
        }

        /// <summary>Holds _gate.</summary>
        private void FromHost(Room room, JsonObject json, byte[] raw, string linkBase)
        {
            var type = Type(json);
            if (type == "code")
            {
                NewCode(room, linkBase);
                foreach (var guest in Admitted(room))
                    guest.Peer!.Send(Write(new JsonObject { ["t"] = "code", ["code"] = room.Code }));
                return;
            }
            var text = Encoding.UTF8.GetString(raw);
            if (json["to"] is JsonValue to && to.TryGetValue(out int id))
            {
                if (!room.Guests.TryGetValue(id, out var guest)) return;
                if (type == "allow") guest.Admitted = true;
                if (type == "draw" && json["on"] is JsonValue on && on.TryGetValue(out bool canDraw)) guest.CanDraw = canDraw;
                guest.Peer?.Send(text);
                if (type is "deny" or "remove")
                {
                    room.Guests.Remove(id);
                    _bySession.Remove(guest.Session);
                    guest.Peer?.Close(WebSocketCloseStatus.NormalClosure, type == "deny" ? "the host turned the guest away" : "the host removed the guest");
                    guest.Peer = null;
                }
                return;
            }
            foreach (var guest in Admitted(room)) guest.Peer!.Send(text);
            if (type == "end")
            {
                room.Ended = true;
                foreach (var guest in room.Guests.Values)
                {
                    _bySession.Remove(guest.Session);
                    guest.Peer?.Close(WebSocketCloseStatus.NormalClosure, "the host ended the session");
                    guest.Peer = null;
                }
                room.Guests.Clear();
                _byCode.Remove(room.Code);
            }
        }

        /// <summary>Holds _gate.</summary>
        private static void FromGuest(Guest guest, JsonObject json)
        {
            if (!guest.Room.Guests.ContainsKey(guest.Id)) return;
            json["from"] = guest.Id;
            var text = Write(json);
            guest.Room.Host.Send(text);
            if (guest.Admitted && guest.CanDraw && Drawing.Contains(Type(json)))
                foreach (var other in Admitted(guest.Room).Where(g => g != guest)) other.Peer!.Send(text);
        }

        private static IEnumerable<Guest> Admitted(Room room) => room.Guests.Values.Where(g => g.Admitted && g.Peer is not null);

        /// <summary>Gives the room a fresh join code and tells the host. Holds _gate.</summary>
        private void NewCode(Room room, string linkBase)
        {
            _byCode.Remove(room.Code);
            string code;
            do code = string.Concat(Enumerable.Range(0, 6).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]));
            while (_byCode.ContainsKey(code));
            room.Code = code;
            _byCode.Add(code, room);
            room.Host.Send(Write(new JsonObject { ["t"] = "room", ["code"] = code, ["link"] = linkBase + code, ["session"] = room.Session }));
        }
    }

    private static JsonObject? Parse(byte[] data)
    {
        try { return JsonNode.Parse(data, documentOptions: new JsonDocumentOptions { MaxDepth = 8 }) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string? Type(JsonObject json) => json["t"] is JsonValue t && t.TryGetValue(out string? type) ? type : null;

    private static string Write(JsonObject json) => json.ToJsonString();

    private static string NewToken() => System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// One socket: a reader the handler drives, and one writer draining a queue so that any thread can send. Of the
    /// pictures waiting in the queue only the newest goes out, so a slow guest skips pictures rather than lagging.
    /// </summary>
    private sealed class Peer
    {
        private sealed record Closing(WebSocketCloseStatus Status, string Reason);

        private readonly WebSocket _socket;
        private readonly Channel<object> _outgoing = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
        private readonly Task _writer;
        private int _pictures;

        public Peer(WebSocket socket)
        {
            _socket = socket;
            _writer = Task.Run(WriteAsync);
        }

        public void Send(string text) => _outgoing.Writer.TryWrite(text);

        public void SendPicture(byte[] jpeg)
        {
            Interlocked.Increment(ref _pictures);
            if (!_outgoing.Writer.TryWrite(jpeg)) Interlocked.Decrement(ref _pictures);
        }

        /// <summary>Closes after what is already queued has gone out; later sends are dropped.</summary>
        public void Close(WebSocketCloseStatus status, string reason)
        {
            _outgoing.Writer.TryWrite(new Closing(status, reason));
            _outgoing.Writer.TryComplete();
        }

        /// <summary>The next whole message, or null once the socket has closed, failed or sent one too large.</summary>
        public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(int maxText)
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, received.Count);
                    if (message.Length > (received.MessageType == WebSocketMessageType.Binary ? MaxPicture : maxText))
                    {
                        Close(WebSocketCloseStatus.MessageTooBig, "message too large");
                        return null;
                    }
                    if (received.EndOfMessage) return (received.MessageType, message.ToArray());
                }
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>After the reader is done: lets the writer close the socket (two seconds at most).</summary>
        public async Task FinishAsync()
        {
            Close(WebSocketCloseStatus.NormalClosure, "");
            await Task.WhenAny(_writer, Task.Delay(TimeSpan.FromSeconds(2)));
            _socket.Abort();
        }

        private async Task WriteAsync()
        {
            try
            {
                await foreach (var item in _outgoing.Reader.ReadAllAsync())
                {
                    switch (item)
                    {
                    case string text:
                        await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                        break;
                    case byte[] picture when Interlocked.Decrement(ref _pictures) <= 0:
                        await _socket.SendAsync(picture, WebSocketMessageType.Binary, true, CancellationToken.None);
                        break;
                    case Closing closing:
                        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        {
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                            await _socket.CloseOutputAsync(closing.Status, closing.Reason, timeout.Token);
                        }
                        return;
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The socket went: the reader sees it too.
            }
        }
    }
}
