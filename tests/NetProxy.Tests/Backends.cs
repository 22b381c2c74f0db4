/*
 * Provides loopback peers and a client helper for the proxy tests. A Backend binds to a
 * system-chosen port, accepts connections on a background loop and serves each one on its own
 * task: in plain mode it echoes every read prefixed with its name, in HTTP mode it splits the
 * stream at blank lines, records each head in Requests and answers it. Net opens a connection or
 * takes a stream, writes text, then reads until a byte count, the peer's close or a complete HTTP
 * response, all within one shared limit.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NetProxy.Tests;

/// <summary>
/// A loopback server for the proxy tests: it answers each TCP connection with its name and what it was sent (or,
/// for HTTP, with its name and the request head it got), optionally over TLS.
/// </summary>
public sealed class Backend : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Port reads the chosen number back once the listener
    /// has started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2? _certificate;
    private readonly bool _http;

    public Backend(string name, bool http = false, X509Certificate2? certificate = null)
    {
        Name = name;
        _http = http;
        _certificate = certificate;
        // Started in the constructor so Port is valid, and connections can queue, before the
        // accept loop runs.
        _listener.Start();
        _ = AcceptAsync();
    }

    public string Name { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public int Connections;
    public List<string> Requests { get; } = [];

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation from Dispose, or the stopped listener, throws here and ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
            // Counted as each connection is accepted, before it is served.
            Interlocked.Increment(ref Connections);
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                // The socket stream is wrapped in TLS only when a certificate was given; both
                // modes then read and write through the same stream variable.
                if (_certificate != null)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(_certificate);
                    stream = ssl;
                }
                var buffer = new byte[65536];
                var received = new StringBuilder();
                int read;
                while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                {
                    // Latin1 maps each byte to one char, so string lengths equal byte counts and
                    // any bytes round-trip.
                    var text = Encoding.Latin1.GetString(buffer, 0, read);
                    if (!_http)
                    {
                        // Each read is answered on its own: "hi" sent to backend "A" returns
                        // "A:hi", and a message split over two reads gets the name twice.
                        await stream.WriteAsync(Encoding.Latin1.GetBytes($"{Name}:{text}"), _stop.Token);
                        continue;
                    }
                    received.Append(text);
                    int end;
                    // Loops so that several heads arriving in one read each get an answer; a
                    // partial head waits in received for the next read.
                    while ((end = received.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal)) >= 0)
                    {
                        var head = received.ToString(0, end);
                        // Drops the head and its four-char blank line, leaving anything after it
                        // for the next search.
                        received.Remove(0, end + 4);
                        // Locked because each connection adds from its own task.
                        lock (Requests) { Requests.Add(head); }
                        // For backend "A" and head "GET / HTTP/1.1\r\nHost: x" the body is "A\n"
                        // followed by that head; Content-Length counts its chars, which equal its
                        // Latin1 bytes, and a HEAD request gets the same length with no body.
                        var body = $"{Name}\n{head}";
                        await stream.WriteAsync(Encoding.Latin1.GetBytes(
                            $"HTTP/1.1 200 OK\r\nServer: test\r\nContent-Type: text/plain\r\nX-Backend: {Name}\r\nContent-Length: {body.Length}\r\n\r\n{(head.StartsWith("HEAD ") ? "" : body)}"), _stop.Token);
                    }
                }
            }
            catch
            {
                // The client went away.
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends pending reads and the accept loop; stopping the listener refuses new
        // connections.
        _stop.Cancel();
        _listener.Stop();
    }
}

public static class Net
{
    /// <summary>
    /// One limit shared by connects, exchanges, IsClosedAsync and the polling in the tests.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Sends the text on a new connection and returns what came back, up to the given length or the close.
    /// </summary>
    public static async Task<string> ExchangeAsync(int port, string text, int expected = int.MaxValue)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        return await ExchangeAsync(client.GetStream(), text, expected);
    }

    public static async Task<string> ExchangeAsync(Stream stream, string text, int expected = int.MaxValue)
    {
        // A single token covers the write and every read, so the whole exchange, not each read,
        // must finish within Timeout; on expiry the cancellation exception propagates.
        using var timeout = new CancellationTokenSource(Timeout);
        await stream.WriteAsync(Encoding.Latin1.GetBytes(text), timeout.Token);
        var result = new StringBuilder();
        var buffer = new byte[65536];
        // Reads whole chunks, so the result can exceed expected; with expected 1 it returns after
        // the first read that yields anything.
        while (result.Length < expected)
        {
            int read = await stream.ReadAsync(buffer, timeout.Token);
            if (read == 0)
            {
                break;
            }
            result.Append(Encoding.Latin1.GetString(buffer, 0, read));
            // Only when no length was asked for can an HTTP response end the read early; otherwise
            // it runs to the count or the close.
            if (expected == int.MaxValue && HttpComplete(result.ToString()))
            {
                break;
            }
        }
        return result.ToString();
    }

    private static bool HttpComplete(string response)
    {
        int end = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // Text that does not start as an HTTP response never counts as complete.
        if (end < 0 || !response.StartsWith("HTTP/"))
        {
            return false;
        }
        // "Content-Length:" is 15 chars, so Substring(15) leaves the number; the header name
        // matches in any case.
        var length = response.Substring(0, end).Split("\r\n").FirstOrDefault(o => o.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
        // A head ending at index 40 with Content-Length 5 is complete once the text reaches 49
        // chars; without the header this stays false and the read runs to the close.
        return length != null && response.Length - end - 4 >= int.Parse(length.Substring(15).Trim());
    }

    /// <summary>
    /// Whether a new connection is closed by the other side (or reset) without an answer.
    /// </summary>
    public static async Task<bool> IsClosedAsync(int port)
    {
        try
        {
            // Asking for one byte makes any answer give false, while an immediate close yields the
            // empty string and true.
            return await ExchangeAsync(port, "anyone?", 1) == string.Empty;
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            // A reset shows up as one of these and also counts as closed; timeouts are not caught
            // here.
            return true;
        }
    }

    public static async Task<bool> IsClosedAsync(Stream stream)
    {
        try
        {
            // Zero bytes read means an orderly close, data means still open, and a read that
            // outlasts Timeout throws.
            return await stream.ReadAsync(new byte[16]).AsTask().WaitAsync(Timeout) == 0;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// extra must end each of its header lines with CRLF; the final CRLF then closes the head.
    /// </summary>
    public static string Get(string host, string path = "/", string extra = "")
        => $"GET {path} HTTP/1.1\r\nHost: {host}\r\n{extra}\r\n";
}
