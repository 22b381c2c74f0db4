using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetProxy.PluginApi;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Cache;

/// <summary>
/// Keeps the answers to repeated GET requests in memory and answers them again without asking the server.
/// </summary>
/// <remarks>
/// <para>
/// A response is kept only when the request qualifies: it is a GET, it has no body and no conditions
/// attached. The response kept is the response the endpoint gave, and only one that frames its body with a
/// length, because that is the one that can be given back word for word.
/// </para>
/// <para>
/// A response answered from the cache is marked with <c>X-Cache: HIT</c> and with <c>Age</c>.
/// </para>
/// </remarks>
[NpPlugin("Response Cache", Version = "1.0", Author = "WelmeTia",
    Description = "Keeps responses to GET requests in memory and answers repeat requests itself, " +
                  "so the endpoint is asked once.")]
public sealed class CachePlugin : NpPlugin
{
    internal const string StateKey = "NetProxy.Plugins.Cache";

    // Header fields that belong to one connection, and Age, which is worked out again whenever a kept
    // response is served.
    private static readonly string[] NotKept =
    {
        "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "TE", "Trailer",
        "Transfer-Encoding", "Upgrade", "Age",
    };

    private readonly TimeProvider _clock;
    private ResponseCache _cache;
    private CachePolicy _policy = new();
    private long _lastReportedHits;
    private int _warnedHttp2;

    public CachePlugin() : this(TimeProvider.System)
    {
    }

    internal CachePlugin(TimeProvider clock)
    {
        _clock  = clock;
        _cache  = new ResponseCache(64L * 1024 * 1024, 50_000, clock);
    }

    public override TimeSpan? TickInterval => TimeSpan.FromSeconds(30);

    internal ResponseCache Cache => _cache;

    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        var settings     = new SettingsReader(Host.Settings);
        _policy          = CachePolicy.From(settings);
        var megabytes    = settings.Number("MaxMemoryMB", 64, 1, 100_000);
        _cache           = new ResponseCache(megabytes * 1024L * 1024, settings.Number("MaxEntries", 50_000, 10, 10_000_000),
                                             _clock);
        foreach (var problem in settings.Problems)
            Host.Log(NpPluginLogLevel.Warning, problem);
        Host.Log(NpPluginLogLevel.Information,
                 $"Keeping GET responses for {_policy.DefaultTtlSeconds} second(s) unless they say otherwise, up to {megabytes} MB.");
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
    {
        _cache.Clear();
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnTickAsync(CancellationToken cancellationToken)
    {
        _cache.Purge();
        if (_cache.Hits + _cache.Misses != _lastReportedHits)
        {
            _lastReportedHits = _cache.Hits + _cache.Misses;
            Host.Log(NpPluginLogLevel.Verbose,
                     $"Cache: {_cache.Hits} hit(s), {_cache.Misses} miss(es), {_cache.Count} kept ({_cache.Bytes / 1024} KB), {_cache.Evicted} dropped to make room.");
        }
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            var connection = data.Connection;
            if (connection.Proxy.Traffic is not (NpTrafficKind.Http or NpTrafficKind.Https))
                return ValueTask.CompletedTask;

            // Only HTTP/1.1 is followed; HTTP/2 is compressed and is left to the endpoint.
            if (connection.IsHttp2)
            {
                // Warned once per plugin instance, however many connections use HTTP/2; Exchange
                // keeps two connections from both logging it.
                if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                    Host.Log(NpPluginLogLevel.Warning,
                             "A client uses HTTP/2, which is compressed and is not cached. Untick Allow HTTP/2 " +
                             "on the proxy to have those requests cached.");
                return ValueTask.CompletedTask;
            }

            // The state is made the first time either direction is seen on a connection, so it is
            // shared by both directions from then on.
            if (!connection.State.TryGetValue(StateKey, out var value))
            {
                // Responses are followed too, so it is known when every request asked on the connection has
                // been answered; only then is a request answered from the cache.
                var state = new CacheConnection();
                // The parser follows answers only to count them off; a response to HEAD, or a 1xx,
                // carries no body even when it states a length, so the parser is told not to wait
                // for one.
                state.Responses = new Http1StreamParser(
                    isRequest: false,
                    onHead: head => head.StatusCode is < 100 or >= 200
                                       && state.Methods.TryPeek(out var method) && method == "HEAD",
                    onMessageEnd: () =>
                    {
                        // A 1xx answer does not end here (the parser waits for the final head), as
                        // the request it belongs to is still waiting; Outstanding is floored at zero
                        // so a stray answer cannot push it negative and open the cache early.
                        state.Methods.TryDequeue(out _);
                        state.Outstanding = Math.Max(0, state.Outstanding - 1);
                    });
                value                              = state;
                connection.State[StateKey] = value;
            }
            var cache = (CacheConnection) value;

            // Both directions are followed on one lock: what ties an answer to the request it answers is
            // the order of what was asked, and two directions being followed on their own would not keep
            // that order once a request and its answer arrived together.
            lock (cache.Lock)
                if (data.Direction == NpDataDirection.ClientToEndpoint) FromClient(cache, data);
                else FromEndpoint(cache, data);
        }
        catch (Exception caught)
        {
            // Any failure is only logged; the data still passes on unchanged, so a fault in
            // caching never stops traffic.
            Host.Log(NpPluginLogLevel.Verbose, "A request could not be cached: " + caught.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    // ---- Requests ---------------------------------------------------------------------------------------

    private void FromClient(CacheConnection state, NpDataEventArgs data)
    {
        if (state.Disabled) return;

        // Bodies of requests are discarded by the reader; only the heads decide whether a request
        // is kept or answered.
        var requests = HeadGate.Feed(state.Reader, data);
        // Once the reader cannot follow the stream, requests can no longer be matched to answers,
        // so the connection is given up for good.
        if (state.Reader.IsStopped)
        {
            state.Disabled = true;
            state.Capture  = null;
        }
        if (requests.Count == 0) return;

        // A request after one already being followed: the response to that one is not its, so the capture
        // under way is abandoned rather than kept against the wrong request. Until the one said earlier has
        // been answered, what is asked is left to the endpoint.
        state.Capture = null;
        // Only a single request with nothing outstanding is looked up; with two in one read, or
        // one still unanswered, an answer from here would come out ahead of the endpoint's.
        if (requests.Count == 1 && state.Outstanding == 0 && !state.Disabled)
        {
            var key = _policy.KeyFor(requests[0], data.Connection.ClientTls != null ? "https" : "http");
            if (key != null)
            {
                // Even when the proxy cannot answer itself, the response is still captured so a
                // later request can be served.
                if (data.CanRespond)
                {
                    var hit = _cache.Get(key);
                    if (hit != null)
                    {
                        // A request whose body has not all arrived leaves bytes on the connection
                        // that no answer covers, so the connection is closed after the kept
                        // answer.
                        var close = requests[0].BodyPending ||
                                    requests[0].Header("Connection") is { } c &&
                                    c.Contains("close", StringComparison.OrdinalIgnoreCase);
                        // The request is answered here and never reaches the endpoint, so it is
                        // not counted as outstanding.
                        data.Respond(Serve(hit, close), close);
                        return;
                    }
                }
                state.Capture = new Capture(key);
            }
        }

        // Every request is counted, including the one being captured, so each response the
        // endpoint sends brings the count back down.
        foreach (var request in requests)
        {
            state.Outstanding++;
            state.Methods.Enqueue(request.Method);
        }
    }

    // ---- Responses --------------------------------------------------------------------------------------

    private void FromEndpoint(CacheConnection state, NpDataEventArgs data)
    {
        if (state.Disabled) return;

        // The parser is fed before the capture so Outstanding drops as soon as the captured answer
        // ends.
        state.Responses.Feed(data.Data.Span);
        if (state.Responses.IsStopped) state.Disabled = true;

        var capture = state.Capture;
        if (capture == null) return;

        // A capture is only started when nothing else is outstanding, so what the endpoint sends next is
        // the response to it. One that cannot be kept is abandoned.
        if (capture.Feed(data.Data.Span, _policy.MaxObjectBytes))
        {
            state.Capture = null;
            Keep(capture);
        }
        else if (capture.Failed)
        {
            state.Capture = null;
        }
    }

    private void Keep(Capture capture)
    {
        var head = capture.Head!;
        // A null TTL means the response must not be kept; the capture is dropped without a trace.
        if (_policy.TtlFor(head, capture.Body.Length) is not { } ttl) return;

        // The version is always stored as HTTP/1.1, since a kept answer is given back on an
        // HTTP/1.1 connection.
        var stored = new HttpResponseHead { Version = "HTTP/1.1", Status = head.Status, Reason = head.Reason };
        foreach (var pair in head.Headers.Where(o => !NotKept.Contains(o.Key, StringComparer.OrdinalIgnoreCase)))
            stored.Headers.Add(pair);

        var now = _clock.GetUtcNow().UtcDateTime;
        _cache.Put(capture.Key, new CachedResponse
        {
            Head      = stored,
            Body      = capture.Body,
            StoredUtc = now,
            ExpiresUtc = now + ttl,
        });
    }

    private byte[] Serve(CachedResponse response, bool close)
    {
        var head = new HttpResponseHead { Version = "HTTP/1.1", Status = response.Head.Status, Reason = response.Head.Reason };
        head.Headers.AddRange(response.Head.Headers);
        // Age is whole seconds since storing, floored at zero in case the clock has gone back; for
        // example stored 90.7 s ago gives 89 or 90 depending on rounding, here 90.
        head.Set("Age", Math.Max(0, (int) (_clock.GetUtcNow().UtcDateTime - response.StoredUtc).TotalSeconds).ToString());
        head.Set("X-Cache", "HIT");
        // Connection is set afresh because the kept head lost its own; close is sent when the
        // connection must end after this answer.
        head.Set("Connection", close ? "close" : "keep-alive");

        var headBytes = head.ToBytes();
        var body      = response.Body;
        var all       = new byte[headBytes.Length + body.Length];
        var position = 0;
        headBytes.AsSpan().CopyTo(all.AsSpan(position, headBytes.Length));
        position += headBytes.Length;
        body.AsSpan().CopyTo(all.AsSpan(position, body.Length));
        return all;
    }

    // ---- State ------------------------------------------------------------------------------------------

    /// <summary>
    /// What is kept for a connection.
    /// </summary>
    private sealed class CacheConnection
    {
        public Http1StreamParser Responses = null!;
        public Capture? Capture;
        public int Outstanding;
        public bool Disabled;
        public readonly object Lock = new();
        public readonly RequestReader Reader = new(keepBuffer: true);
        public readonly Queue<string> Methods = new();
    }

    /// <summary>
    /// One response being gathered: its head, and its body once all of it has come.
    /// </summary>
    private sealed class Capture
    {
        private readonly MemoryStream _buffer = new();
        private int _headLength;
        private int _bodyLength;

        public Capture(string key)
        {
            Key  = key;
            Body = Array.Empty<byte>();
        }

        public string Key { get; }
        public HttpResponseHead? Head { get; private set; }
        public byte[] Body { get; private set; }
        public bool Failed { get; private set; }

        /// <summary>Whether the whole response has now been gathered.</summary>
        public bool Feed(ReadOnlySpan<byte> data, int maxBytes)
        {
            if (Failed) return false;

            _buffer.Write(data);
            // GetBuffer avoids copying all gathered bytes on every read; only the first Length
            // bytes are valid.
            var span = _buffer.GetBuffer().AsSpan(0, (int) _buffer.Length);

            if (Head == null)
            {
                var end = HttpResponseHead.FindEnd(span);
                if (end < 0)
                {
                    // A head that never ends would hold all this memory waiting for one.
                    Failed = span.Length > 32_768;
                    return false;
                }
                var parsed = HttpResponseHead.TryParse(span.Slice(0, end));
                // A 1xx is not kept, and without a Content-Length the end of the body cannot be
                // known, so those responses are abandoned.
                if (parsed == null || parsed.Status < 200 || parsed.ContentLength is not {} length ||
                    length > maxBytes)
                {
                    // Not a response that can be kept.
                    Failed = true;
                    return false;
                }
                Head        = parsed;
                // FindEnd gives where the head ends before its blank line; the four bytes of
                // CRLFCRLF are skipped to reach the body.
                _headLength = end + 4;
                _bodyLength = (int) length;
            }
            // Bytes past the body are ignored, which holds only because nothing else is
            // outstanding while a capture runs.
            if (span.Length < _headLength + _bodyLength) return false;

            Body = span.Slice(_headLength, _bodyLength).ToArray();
            return true;
        }
    }
}
