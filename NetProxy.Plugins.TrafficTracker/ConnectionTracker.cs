using System.Diagnostics;
using System.Linq;
using NetProxy.Plugins.Common.TrafficTracker;
using NetProxy.Plugins.TrafficTracker.Http;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.TrafficTracker
{
    /// <summary>
    /// Reads the HTTP exchanges for one connection.
    ///
    /// <para><b>Attribution.</b> NetProxy hands a plugin a stream, not the connection
    /// underneath it. Over HTTP/1.1 that does not matter: a reused connection carries
    /// its next request only after the previous response completes, so requests and
    /// responses interleave strictly and each response belongs to the oldest request
    /// still waiting — which is exactly how the order below is used.</para>
    /// </summary>
    internal sealed class ConnectionTracker
    {
        public const string StateKey = "NetProxy.TrafficTracker";
        private const int MaxPending = 64;

        private readonly TrackerSettings _settings;
        private readonly Action<WebRequestRecord> _emit;
        private readonly INpConnection _connection;
        private readonly Http1StreamParser _requests;
        private readonly Http1StreamParser _responses;
        private readonly object _lock = new();
        private readonly Queue<Pending> _pending = new();

        public ConnectionTracker(INpConnection connection, TrackerSettings settings, Action<WebRequestRecord> emit)
        {
            _connection = connection;
            _settings = settings;
            _emit = emit;
            _requests = new Http1StreamParser(isRequest: true, OnRequest);
            _responses = new Http1StreamParser(isRequest: false, OnResponse);
        }

        public bool IsFinished => _requests.IsStopped && _responses.IsStopped;

        public void Feed(NpDataDirection direction, ReadOnlySpan<byte> data)
        {
            // The lock keeps both parsers and the pending queue consistent when the two directions
            // are fed from different threads.
            lock (_lock)
            {
                if (direction == NpDataDirection.ClientToEndpoint)
                    _requests.Feed(data);
                else
                    _responses.Feed(data);
            }
        }

        /// <summary>The connection ended without a matching response.</summary>
        public void Finish()
        {
            lock (_lock)
            {
                // Requests still waiting at close are emitted with no status, duration or response
                // size, not lost.
                while (_pending.TryDequeue(out var pending))
                    if (pending.Record is not null)
                        _emit(pending.Record);
            }
        }

        private bool OnRequest(HttpHead head)
        {
            var record = Build(head);
            if (!_settings.RecordResponses)
            {
                if (record is not null) // ignored path/host: keep the pipeline and emit nothing
                    _emit(record);
                return false;
            }

            // An ignored request waits too, with no record, so its response is still told apart
            // from the next one and a HEAD response's length is not taken for a body.
            _pending.Enqueue(new Pending(record, Stopwatch.GetTimestamp(), head.Method == "HEAD"));
            // Past 64 waiting requests the oldest is emitted without a response, so a stream of
            // unanswered requests cannot grow the queue without limit.
            while (_pending.Count > MaxPending)
                if (_pending.Dequeue().Record is { } oldest)
                    _emit(oldest); // no response is coming; do not hold it forever
            return false;
        }

        private bool OnResponse(HttpHead head)
        {
            int status = head.StatusCode;
            // 1xx responses other than 101 are interim and leave the request waiting; 101 ends the
            // exchange, so it is treated as final.
            if (status is >= 100 and < 200 and not 101)
                return false; // provisional response; the final one follows

            if (_pending.Count == 0)
                return false; // a response we were not asked for — never invent a request

            var pending = _pending.Dequeue();
            var record = pending.Record;
            if (record is null)
                return pending.IsHead; // the answer to an ignored request
            record.StatusCode = status;
            // Elapsed time is capped at int.MaxValue before the cast, so a request waiting about
            // 25 days cannot wrap to a negative duration.
            record.DurationMs = (int)Math.Min(
                int.MaxValue,
                Stopwatch.GetElapsedTime(pending.ReceivedTimestamp).TotalMilliseconds);
            record.ResponseBytes = head.ContentLength;
            record.ContentType = MediaType(head.Header("Content-Type"));
            _emit(record);
            // The return value tells the response parser to skip the body; a HEAD response can
            // carry a Content-Length that describes no bytes on the wire.
            return pending.IsHead; // a HEAD response has no body whatever it says
        }

        private WebRequestRecord? Build(HttpHead head)
        {
            var (path, query, hostFromTarget) = SplitTarget(head.Target);
            // Host header first, then the host in an absolute-URI target, then the proxy's host
            // name; the empty string is used only when all three are missing.
            string host = NormalizeHost(head.Header("Host")) ?? hostFromTarget ?? NormalizeHost(_connection.HostName) ?? string.Empty;

            string? client = _connection.ClientAddress;
            if (_settings.TrustForwardedFor)
            {
                var forwarded = head.Header("X-Forwarded-For");
                if (forwarded is { Length: > 0 })
                {
                    var first = forwarded.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (!string.IsNullOrEmpty(first))
                        client = first;
                }
            }

            // Ignore rules are checked after the X-Forwarded-For choice, so IgnoreClients matches
            // the forwarded address when that option is on.
            if (_settings.IsIgnoredHost(host) || _settings.IsIgnoredPath(path) || _settings.IsIgnoredClient(client))
                return null;

            return new WebRequestRecord
            {
                ObservedUtc = DateTime.UtcNow,
                Proxy = _connection.Proxy.Name,
                ListenPort = _connection.Proxy.ListenPort,
                IsTls = _connection.ClientTls is not null,
                Host = host,
                Method = Limit(head.Method, 32),
                Path = Limit(path, 2048),
                Query = _settings.RecordQueryStrings ? LimitOrNull(query, 2048) : null,
                HttpVersion = head.Version.EndsWith("1.0", StringComparison.Ordinal) ? "1.0" : "1.1",
                ClientAddress = Limit(client, 45),
                UserAgent = LimitOrNull(head.Header("User-Agent"), 1024),
                Referrer = _settings.RecordReferrers ? CleanReferrer(head.Header("Referer")) : null,
                RequestBytes = head.ContentLength,
                ConnectionId = _connection.Id,
            };
        }

        private string? CleanReferrer(string? referrer)
        {
            if (string.IsNullOrWhiteSpace(referrer))
                return null;

            // A referrer's query string is often more sensitive than the request's.
            if (!_settings.RecordQueryStrings)
            {
                // Cutting at '#' too keeps a fragment from leaking when queries are off; the
                // referrer is also limited to 2048 characters.
                int cut = referrer.IndexOfAny(['?', '#']);
                if (cut >= 0)
                    referrer = referrer[..cut];
            }
            return Limit(referrer, 2048);
        }

        /// <summary>Splits a request-target into path, query and — for a proxy-style
        /// absolute URI — the host it names.</summary>
        internal static (string Path, string? Query, string? Host) SplitTarget(string target)
        {
            string? host = null;

            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                int schemeEnd = target.IndexOf("://", StringComparison.Ordinal) + 3;
                int authorityEnd = target.IndexOfAny(['/', '?'], schemeEnd);
                string authority = authorityEnd < 0 ? target[schemeEnd..] : target[schemeEnd..authorityEnd];
                host = NormalizeHost(authority);
                target = authorityEnd < 0 ? "/" : target[authorityEnd..];
            }

            int hash = target.IndexOf('#');
            if (hash >= 0)
                target = target[..hash]; // a fragment is never sent, but be safe

            int question = target.IndexOf('?');
            string path = question < 0 ? target : target[..question];
            // A bare trailing "?" gives a null query rather than an empty one.
            string? query = question < 0 || question == target.Length - 1 ? null : target[(question + 1)..];

            return (path.Length == 0 ? "/" : path, query, host);
        }

        /// <summary>Lower-cased and without any port; null when there is no usable host.</summary>
        internal static string? NormalizeHost(string? host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return null;

            host = host.Trim();
            if (host.StartsWith('['))
            {
                // An IPv6 literal, possibly with a port after the closing bracket.
                int close = host.IndexOf(']');
                // For "[::1]:8080" this returns "[::1]"; an unclosed bracket is returned whole,
                // lower-cased.
                return close > 0 ? host[..(close + 1)].ToLowerInvariant() : host.ToLowerInvariant();
            }

            int colon = host.LastIndexOf(':');
            // A port is stripped only when there is exactly one colon, so a bare IPv6 address such
            // as "::1" is left intact.
            if (colon >= 0 && host.IndexOf(':') == colon)
                host = host[..colon]; // strip a single trailing port

            // A trailing dot is dropped so "example.com." matches "example.com"; a host of only
            // dots becomes null.
            host = host.TrimEnd('.');
            return host.Length == 0 ? null : Limit(host.ToLowerInvariant(), 253);
        }

        private static string? MediaType(string? contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return null;

            int semicolon = contentType.IndexOf(';');
            string value = (semicolon < 0 ? contentType : contentType[..semicolon]).Trim().ToLowerInvariant();
            return Limit(value, 127);
        }

        private static string Limit(string value, int length) =>
            value.Length <= length ? value : value[..length];

        private static string? LimitOrNull(string? value, int length) =>
            value is null ? null : Limit(value, length);

        private sealed record Pending(WebRequestRecord? Record, long ReceivedTimestamp, bool IsHead);
    }
}
