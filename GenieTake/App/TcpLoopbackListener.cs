using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

/// <summary>
/// Catches the browser's redirect to http://127.0.0.1:PORT/callback
/// during sign-in. Loopback redirects are plain HTTP to the machine
/// itself, so no TLS is involved, and PORT is a free one chosen
/// fresh each time.
/// </summary>
internal sealed class TcpLoopbackListener : ILoopbackListener, IDisposable
{
    private const string Page =
        "<!doctype html><meta charset=utf-8><title>GenieTake</title>" +
        "<body style=\"font-family:sans-serif;margin:3em\">" +
        "<h1>You can close this tab</h1>" +
        "<p>GenieTake has your sign-in. Go back to the app.</p>";

    /// <summary>
    /// Port 0 lets the OS pick a free port. Binding to loopback keeps other machines out.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public TcpLoopbackListener()
    {
        _listener.Start();
        // The port is only known after Start has bound the socket.
        RedirectUri = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/callback";
    }

    public string RedirectUri { get; }

    public async Task<IReadOnlyDictionary<string, string>?> WaitForCallbackAsync(CancellationToken cancel)
    {
        // Returns only on a callback. Cancellation surfaces as an exception from the accept.
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync(cancel);
            var result = await ReadCallbackAsync(client, cancel);
            if (result is not null) return result;
        }
    }

    /// <summary>
    /// One connection at a time. Returns the query parameters of a
    /// request for /callback, and null for anything else so the caller
    /// goes back to accepting: the browser's own requests, favicons,
    /// and clients that connect and then vanish.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>?> ReadCallbackAsync(
        TcpClient client, CancellationToken cancel)
    {
        using var stream = client.GetStream();
        string? target;
        try
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Five seconds per connection, so a silent client cannot stall the accept loop. The
            // token is linked so the caller's cancel still applies.
            idle.CancelAfter(TimeSpan.FromSeconds(5));
            target = await ReadRequestTargetAsync(stream, idle.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // This tells the caller's cancel apart from the idle timeout.
            if (cancel.IsCancellationRequested) throw;
            return null; // a dud connection or a timeout
        }

        // A null target (hang-up, non-GET, oversized headers) gives a null path and a 404.
        var path = target?.Split('?')[0];
        var isCallback = path == "/callback";
        await RespondAsync(stream,
            isCallback ? "200 OK" : "404 Not Found",
            isCallback ? Page : "", cancel);
        if (!isCallback) return null;

        var mark = target!.IndexOf('?');
        var query = mark < 0 ? "" : target[(mark + 1)..];
        // Names are compared ordinally. TryAdd keeps the first of repeated names:
        // "code=a&code=b&state" gives code=a and state="".
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            result.TryAdd(Decode(i < 0 ? pair : pair[..i]),
                          i < 0 ? "" : Decode(pair[(i + 1)..]));
        }
        return result;
    }

    /// <summary>
    /// '+' becomes a space before unescaping, so an encoded plus survives: "a+b%2Bc" gives "a b+c".
    /// </summary>
    private static string Decode(string value) =>
        Uri.UnescapeDataString(value.Replace('+', ' '));

    /// <summary>
    /// The request target of the first request line, once its headers
    /// have arrived; null if the client hangs up first.
    /// </summary>
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken cancel)
    {
        // Headers not finished within 8192 bytes end as null.
        var buffer = new byte[8192];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancel);
            if (read == 0) return null;
            length += read;
            var text = Encoding.ASCII.GetString(buffer, 0, length);
            var requestLine = text.IndexOf("\r\n", StringComparison.Ordinal);
            // It waits for the blank line that ends the headers before answering.
            if (requestLine >= 0 && text.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                var parts = text[..requestLine].Split(' ');
                // Only a GET request line with exactly three parts is accepted.
                return parts.Length == 3 && parts[0] == "GET" ? parts[1] : null;
            }
        }
        return null;
    }

    private static async Task RespondAsync(NetworkStream stream, string status, string body, CancellationToken cancel)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length and Connection: close mark the end of the body. no-store keeps the
        // callback page out of the cache.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {bytes.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancel);
            await stream.WriteAsync(bytes, cancel);
        }
        catch (IOException)
        {
            // The browser often goes away the moment it has the bits.
        }
    }

    /// <summary>
    /// Stopping frees the port, and a pending accept fails.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
