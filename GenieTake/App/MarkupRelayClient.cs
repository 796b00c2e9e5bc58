using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.App;

/// <summary>
/// Opens the markup relay's WebSocket: to host, to join with a code, or
/// to resume a session. Text messages carry the view model's JSON and
/// binary messages carry pictures.
///
/// The relay's address may be given as http(s) or ws(s); https and wss
/// become wss, the others ws. Setting GENIETAKE_MARKUP_RELAY overrides
/// the default relay.
/// </summary>
internal sealed class MarkupRelayClient(Uri relay, Action<string> log) : IMarkupRelay
{
    /// <summary>The markup relay used unless the environment names another.</summary>
    private const string DefaultRelay = "https://markup.relay.example";

    /// <summary>The relay to talk to: GENIETAKE_MARKUP_RELAY if it is a valid address, otherwise the default, with a WebSocket scheme.</summary>
    /// <param name="log">Where a bad address is reported.</param>
    public static Uri FromEnvironment(Action<string> log)
    {
        var named = Environment.GetEnvironmentVariable("GENIETAKE_MARKUP_RELAY");
        // An unset or blank variable falls back silently; only a value that is set but unusable is
        // logged.
        if (string.IsNullOrWhiteSpace(named) || !Uri.TryCreate(named, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https" or "ws" or "wss"))
        {
            if (!string.IsNullOrWhiteSpace(named))
                log($"Markup: GENIETAKE_MARKUP_RELAY \"{named}\" is not an http(s) or ws(s) address; using {DefaultRelay}.");
            uri = new Uri(DefaultRelay);
        }
        var secure = uri.Scheme is "https" or "wss" ? "wss" : "ws";
        return new UriBuilder(uri) { Scheme = secure }.Uri;
    }

    /// <summary>
    /// The host passes no picture handler, so binary messages it receives are capped at MaxMessage
    /// and discarded. The host is told the close reason, guests the close status.
    /// </summary>
    public Task<Result<IMarkupConnection>> HostAsync(
        Action<string> received, Action<string> closed, CancellationToken cancel)
        => ConnectAsync("/ws/host", received, null,
            (_, reason) => closed(reason), cancel);

    public Task<Result<IMarkupConnection>> JoinAsync(string code,
        Action<string> received, Action<byte[]> picture, Action<int> closed,
        CancellationToken cancel)
        => ConnectAsync("/ws/guest?code=" + Uri.EscapeDataString(code),
            received, picture, (status, _) => closed(status), cancel);

    public Task<Result<IMarkupConnection>> ResumeAsync(string session,
        Action<string> received, Action<byte[]> picture, Action<int> closed,
        CancellationToken cancel)
        => ConnectAsync("/ws/guest?session=" + Uri.EscapeDataString(session),
            received, picture, (status, _) => closed(status), cancel);

    private async Task<Result<IMarkupConnection>> ConnectAsync(string path,
        Action<string> received, Action<byte[]>? picture,
        Action<int, string> closed, CancellationToken cancel)
    {
        var socket = new ClientWebSocket();
        try
        {
            // The 10-second limit is linked to the caller's token, so either one aborts the
            // connect.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri(relay, path), timeout.Token);
        }
        catch (Exception e)
        {
            // No Connection owns the socket on failure, so it is disposed here; a caller
            // cancellation also lands here and is returned as a failure.
            socket.Dispose();
            log($"Markup: could not reach the relay at {relay}: {e.Message}");
            return Result<IMarkupConnection>.Fail(
                $"Could not reach the relay at {relay} ({e.Message}).");
        }
        return Result<IMarkupConnection>.Success(
            new Connection(socket, received, picture, closed, log));
    }

    /// <summary>
    /// One open socket. A pair of background tasks owns it after the
    /// connect: one reads messages up to the client's own cap and hands
    /// them to the view model, announcing the end exactly once however it
    /// comes (the relay closed, the network fell away or a message was too
    /// large); the other is the only writer, draining a channel so any
    /// thread can Send and two writes never overlap. Sends after the end
    /// are dropped.
    /// </summary>
    private sealed class Connection : IMarkupConnection
    {
        /// <summary>
        /// 262144 is 256 KiB; MaxPicture's 8388608 is 8 MiB.
        /// </summary>
        private const int MaxMessage = 262144; // largest text message read
        /// <summary>Largest picture read.</summary>
        private const int MaxPicture = 8388608;
        private readonly ClientWebSocket _socket;
        private readonly Action<string> _received;
        private readonly Action<string> _log;
        private readonly Action<byte[]>? _picture;
        private readonly Action<int, string> _closed;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Set to 1 once the connection has ended or been disposed; End acts only while it is 0.
        /// </summary>
        private int _ended;
        // pictures waiting in the queue: only the last one waiting is sent
        private int _pictures;
        private readonly Channel<object> _outgoing = Channel.CreateUnbounded<object>(
            new UnboundedChannelOptions { SingleReader = true });

        public Connection(ClientWebSocket socket, Action<string> received,
            Action<byte[]>? picture, Action<int, string> closed, Action<string> log)
        {
            _socket = socket;
            _received = received;
            _picture = picture;
            _closed = closed;
            _log = log;
            // Both loops start only after every field is set, since they read them at once.
            _ = Task.Run(ReceiveAsync);
            _ = Task.Run(SendAsync);
        }

        /// <summary>
        /// Once the writer is completed TryWrite returns false, so the text is dropped.
        /// </summary>
        public void Send(string text) => _outgoing.Writer.TryWrite(text);

        public void SendPicture(byte[] jpeg)
        {
            Interlocked.Increment(ref _pictures);
            // Undoing the count keeps it equal to the number of pictures actually queued.
            if (!_outgoing.Writer.TryWrite(jpeg)) Interlocked.Decrement(ref _pictures);
        }

        public void Dispose()
        {
            // Marking the end first makes End do nothing afterwards, so Dispose never raises the
            // closed callback.
            Interlocked.Exchange(ref _ended, 1);
            // Completing the channel lets the writer send what is already queued, then close.
            _outgoing.Writer.TryComplete();
        }

        private async Task SendAsync()
        {
            try
            {
                await foreach (var outgoing in _outgoing.Reader.ReadAllAsync(_stop.Token))
                    if (outgoing is byte[] jpeg)
                    {
                        // Each dequeued picture decrements the count and only the one reaching
                        // zero is sent: with three queued the count goes 2, 1, 0 and only the
                        // third goes out.
                        if (Interlocked.Decrement(ref _pictures) <= 0)
                            await _socket.SendAsync(new ArraySegment<byte>(jpeg), WebSocketMessageType.Binary, true, _stop.Token);
                    }
                    else await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes((string)outgoing)),
                        WebSocketMessageType.Text, true, _stop.Token);
                // A separate two-second limit bounds the close handshake, so an unresponsive relay
                // cannot hold the writer open.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, "stopped", timeout.Token);
            }
            catch (Exception e)
            {
                // After Dispose or an earlier End this call does nothing, including for the
                // cancellation End itself triggers.
                End($"the connection failed ({e.Message})");
            }
            finally
            {
                // Cancelling also stops the reader; the socket is disposed only here, by the
                // writer.
                _stop.Cancel();
                _socket.Dispose();
            }
        }

        private async Task ReceiveAsync()
        {
            // Messages arrive in reads of up to 16 KiB and are gathered in message until
            // EndOfMessage.
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    var received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        // a close carries its reason when the relay gave
                        // one: every end shows some reason
                        var reason = _socket.CloseStatusDescription is { Length: > 0 } d
                            ? d : "the relay closed the connection";
                        // The close status is 0 when the relay gave none.
                        End(reason, (int?)_socket.CloseStatus ?? 0);
                        return;
                    }
                    message.Write(buffer, 0, received.Count);
                    // The size is checked after each read, so a message is refused as soon as it
                    // passes the cap.
                    if (message.Length > (received.MessageType == WebSocketMessageType.Binary && _picture is not null
                        ? MaxPicture : MaxMessage))
                    {
                        End("the relay sent a message too large to read");
                        return;
                    }
                    if (!received.EndOfMessage) continue;
                    if (received.MessageType == WebSocketMessageType.Text)
                        _received(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    else _picture?.Invoke(message.ToArray());
                    // Resetting the length reuses the stream's memory for the next message.
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                End($"the connection was lost ({e.Message})");
            }
        }

        /// <summary>Stops the connection once, with the event every path ends with.</summary>
        private void End(string reason, int status = 0)
        {
            // Exchange lets exactly one caller through, whichever path ends first.
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            _log($"Markup: {reason}.");
            _outgoing.Writer.TryComplete();
            _stop.Cancel();
            // A throwing callback is logged instead of escaping the background task.
            try { _closed(status, reason); }
            catch (Exception e) { _log($"Markup: reporting the end failed: {e}"); }
        }
    }
}
