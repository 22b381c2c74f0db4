/*
 * Builds one record per HTTP request on a relayed connection. Client-to-endpoint bytes go to a
 * request parser and the other direction to a response parser, both under one lock. Each request
 * head becomes a pending exchange queued with a start timestamp. Each final response head dequeues
 * the oldest pending exchange, fills in status, size, content type and duration, and passes it to
 * the emit callback. Pairing is purely by order, so it relies on HTTP/1 responses coming back in
 * request order. Finish must be called when the connection ends so unanswered exchanges are still
 * emitted.
 */
using System.Diagnostics;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.Common;

/// <summary>One HTTP exchange as seen across the two sides of one relayed connection.</summary>
internal sealed class HttpExchange
{
    public DateTime StartedUtc { get; init; }
    public string Proxy { get; init; } = "";
    public int ListenPort { get; init; }
    public bool IsTls { get; init; }
    public string Host { get; init; } = "";                   // Host header first, then the connection's host name
    public string Method { get; init; } = "";
    public string Path { get; init; } = "/";
    public string Query { get; init; } = "";
    public string HttpVersion { get; init; } = "1.1";
    public string Client { get; init; } = "";
    public string? UserAgent { get; init; }
    public string? Referrer { get; init; }
    public long? RequestBytes { get; init; }
    public Guid ConnectionId { get; init; }
    public HttpHead Request { get; init; } = null!;
    public int Status { get; set; }
    public long? ResponseBytes { get; set; }
    public string? ContentType { get; set; }
    public int DurationMs { get; set; }
}

/// <summary>Pairs requests to responses positionally over two parsers; feed per direction, emit per exchange.</summary>
internal sealed class ExchangeTracker
{
    /// <summary>
    /// When the 65th exchange is queued, the oldest is emitted without a response, so the queue
    /// never holds more than 64.
    /// </summary>
    private const int MaxPending = 64; // bounds the pipeline queue against a peer that never responds
    private readonly object _lock = new();
    /// <summary>
    /// Head records whether the request was HEAD, so the matching response can be told it carries
    /// no body.
    /// </summary>
    private readonly Queue<(HttpExchange Exchange, long StartTicks, bool Head)> _pending = new();
    private readonly INpConnection _connection;
    private readonly Func<HttpHead, string> _client;
    private readonly Action<HttpExchange> _emit;
    private readonly Http1StreamParser _requests;
    private readonly Http1StreamParser _responses;

    public ExchangeTracker(INpConnection connection, Func<HttpHead, string> client, Action<HttpExchange> emit)
    {
        _connection = connection;
        _client = client;
        _emit = emit;
        // Both callbacks run synchronously inside Feed, so they touch _pending only while _lock is
        // held.
        _requests = new Http1StreamParser(true, OnRequest);
        _responses = new Http1StreamParser(false, OnResponse);
    }

    public void Feed(NpDataDirection direction, ReadOnlySpan<byte> data)
    {
        lock (_lock)
        {
            (direction == NpDataDirection.ClientToEndpoint ? _requests : _responses).Feed(data);
        }
    }

    /// <summary>The connection is over. What never got a response is emitted without one, not dropped.</summary>
    public void Finish()
    {
        lock (_lock)
        {
            while (_pending.TryDequeue(out var unanswered))
                _emit(unanswered.Exchange);
        }
    }

    private bool OnRequest(HttpHead head)
    {
        var (path, query) = Split(head.Target);
        var exchange = new HttpExchange
        {
            StartedUtc = DateTime.UtcNow,
            Proxy = _connection.Proxy.Name,
            ListenPort = _connection.Proxy.ListenPort,
            IsTls = _connection.ClientTls is not null,
            Host = NormalizeHost(head.Header("Host")) ?? NormalizeHost(_connection.HostName) ?? "",
            Method = head.Method,
            Path = path,
            Query = query,
            HttpVersion = head.Version.EndsWith("1.0", StringComparison.Ordinal) ? "1.0" : "1.1",
            Client = _client(head),
            UserAgent = head.Header("User-Agent"),
            Referrer = head.Header("Referer"),
            RequestBytes = head.ContentLength,
            ConnectionId = _connection.Id,
            Request = head
        };
        // The timestamp is a raw Stopwatch tick count, later turned into elapsed time for
        // DurationMs.
        _pending.Enqueue((exchange, Stopwatch.GetTimestamp(), head.Method == "HEAD"));
        while (_pending.Count > MaxPending)
            _emit(_pending.Dequeue().Exchange);
        // Returning false lets the request parser frame any body from the request's own headers.
        return false;
    }

    private bool OnResponse(HttpHead head)
    {
        var status = head.StatusCode;
        // 101 is treated as final, so it is paired with a request; the response parser then stops
        // on it.
        if (status is >= 100 and < 200 and not 101)
            return false;   // an interim response; the final one follows
        if (_pending.Count == 0)
            return false;   // a response with no request seen for it
        // The oldest pending request is the one this response answers.
        var (exchange, ticks, headRequest) = _pending.Dequeue();
        exchange.Status = status;
        // The cast is clamped, so a very long wait yields int.MaxValue rather than an overflowed
        // value.
        exchange.DurationMs = (int)Math.Min(int.MaxValue, Stopwatch.GetElapsedTime(ticks).TotalMilliseconds);
        exchange.ResponseBytes = head.ContentLength;
        exchange.ContentType = head.Header("Content-Type");
        _emit(exchange);
        // Returning true for a HEAD request tells the parser that no body follows, whatever
        // Content-Length says.
        return headRequest;
    }

    internal static (string Path, string Query) Split(string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var slash = target.IndexOfAny(['/', '?'], target.IndexOf("://", StringComparison.Ordinal) + 3);
            target = slash < 0 ? "/" : target[slash..];
        }
        var fragment = target.IndexOf('#');
        if (fragment >= 0) target = target[..fragment];
        var q = target.IndexOf('?');
        var path = q < 0 ? target : target[..q];
        // The query keeps its leading '?'. For example, "/a?x=1#f" gives path "/a" and query
        // "?x=1", while a bare trailing '?' gives an empty query.
        var query = q < 0 || q == target.Length - 1 ? "" : target[q..];
        return (path.Length == 0 ? "/" : path, query);
    }

    internal static string? NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        host = host.Trim();
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            // A bracketed IPv6 literal keeps the brackets and drops any port, so "[::1]:8080"
            // becomes "[::1]". Without a closing ']' the whole value is returned lowercased.
            return close > 0 ? host[..(close + 1)].ToLowerInvariant() : host.ToLowerInvariant();
        }
        var colon = host.LastIndexOf(':');
        // "Host:8080" becomes "host", but an unbracketed "::1" has more than one colon and is left
        // whole.
        if (colon >= 0 && host.IndexOf(':') == colon)
            host = host[..colon];       // exactly one colon: host:port, IPv6 has more
        // A trailing root dot is dropped, so "host." matches "host". If nothing remains, null is
        // returned and the caller falls back to the next source.
        host = host.TrimEnd('.');
        return host.Length == 0 ? null : host.ToLowerInvariant();
    }
}
