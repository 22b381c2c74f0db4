/*
 * Rewrites HTTP/1 response heads passing through the proxy, adding configured security headers and
 * removing headers that name the server. Settings are read once at service start into a list of
 * header rules and a list of names to remove. Client data feeds a per-connection request reader
 * whose methods are queued, so each response can be matched to its request. Server data feeds a
 * per-connection response parser whose callback records where each head lies in the current chunk;
 * those heads are then rebuilt and the chunk replaced. The per-connection state lives in the
 * connection's state under StateKey, and every use of it is guarded by its lock; HTTP/2 traffic
 * passes unchanged.
 */
using System.Text.RegularExpressions;
using NetProxy.Plugins.Common;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.SecurityHeaders;

/// <summary>
/// Puts the security headers on the responses, and takes off the ones that give the server away.
/// </summary>
[NpPlugin("Security Headers", Version = "1.0", Author = "WelmeTia",
    Description = "Adds security headers (HSTS, nosniff, referrer policy, CSP, ...) to responses and removes the ones that give away the server.")]
public sealed class SecurityHeadersPlugin : NpPlugin
{
    /// <summary>
    /// The key under which a connection keeps its parsers and the heads found in the current data.
    /// </summary>
    internal const string StateKey = "NetProxy.Plugins.SecurityHeaders";

    /// <summary>
    /// Set to 1 by Interlocked.Exchange, so the HTTP/2 warning is logged once per plugin instance
    /// even when connections race.
    /// </summary>
    private int _warnedHttp2;

    /// <summary>
    /// Matches the token characters HTTP allows in a field name; used for both added and removed
    /// names.
    /// </summary>
    private static readonly Regex HeaderName = new Regex(@"^[!#$%&'*+.^_`|~0-9A-Za-z-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Rebuilt on each service start; order is the order in which headers are set on a response.
    /// </summary>
    private List<Rule> _rules = new();
    private List<string> _remove = new();
    private bool _onlyIfMissing = true;

    /// <summary>
    /// Reads the settings.
    /// </summary>
    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        var settings = new SettingsReader(Host.Settings);

        _onlyIfMissing = settings.Flag("OnlyIfMissing", true);
        // When the setting is absent, the four common server-identifying headers are removed.
        _remove = settings.Has("RemoveHeaders")
            ? settings.List("RemoveHeaders")
            : new List<string> { "Server", "X-Powered-By", "X-AspNet-Version", "X-AspNetMvc-Version" };

        _rules = new List<Rule>();

        if (settings.Flag("ContentTypeOptions", true))
            Add(settings, "X-Content-Type-Options", "nosniff", false);

        Add(settings, "Referrer-Policy", settings.Text("ReferrerPolicy", "strict-origin-when-cross-origin"), false);

        // HSTS stays off unless a positive number of seconds is configured, so the default adds
        // nothing.
        int hstsSeconds = settings.Number("HstsSeconds", 0, 0, 63072000);
        if (hstsSeconds > 0)
        {
            bool subDomains = settings.Flag("HstsIncludeSubDomains", false);
            bool preload = settings.Flag("HstsPreload", false);
            // For 31536000 with both flags on, the value is "max-age=31536000; includeSubDomains;
            // preload"; the rule applies only to connections whose client side uses TLS.
            Add(settings, "Strict-Transport-Security",
                $"max-age={hstsSeconds}{(subDomains ? "; includeSubDomains" : string.Empty)}{(preload ? "; preload" : string.Empty)}",
                true);
        }

        // A setting with no value reaches Add as blank and is skipped there.
        Add(settings, "X-Frame-Options", settings.Text("FrameOptions"), false);
        Add(settings, "Content-Security-Policy", settings.Text("ContentSecurityPolicy"), false);
        Add(settings, "Permissions-Policy", settings.Text("PermissionsPolicy"), false);
        Add(settings, "Cross-Origin-Opener-Policy", settings.Text("CrossOriginOpenerPolicy"), false);

        // Custom headers come after the built-in ones, and Add drops any earlier rule of the same
        // name, so a custom entry overrides a built-in one.
        foreach (var (numberText, header) in settings.Numbered("Header"))
        {
            // Splits at the first colon: "X-Test: a:b" gives name "X-Test" and value "a:b"; a
            // missing colon or one at the start (empty name) is reported.
            int colon = header.IndexOf(':');
            if (colon <= 0)
            {
                settings.Problems.Add($"{numberText} is left out: a header is 'Name: value'.");
                continue;
            }

            Add(settings, header[..colon].Trim(), header[(colon + 1)..].Trim(), false);
        }

        // ToList takes a snapshot, because removing from _remove while enumerating it would throw.
        foreach (string badName in _remove.Where(o => !HeaderName.IsMatch(o)).ToList())
        {
            settings.Problems.Add($"'{badName}' in the setting RemoveHeaders is not a header name, so it is left out.");
            _remove.Remove(badName);
        }

        foreach (string problem in settings.Problems)
            Host.Log(NpPluginLogLevel.Warning, problem);

        Host.Log(NpPluginLogLevel.Information,
            $"Adding {string.Join(", ", _rules.Select(o => o.Name))}; removing {(_remove.Count == 0 ? "nothing" : string.Join(", ", _remove))}.");
        return ValueTask.CompletedTask;
    }

    /// <summary>Validates and stores one header to add.</summary>
    private void Add(SettingsReader settings, string name, string value, bool onlyOnHttps)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        // A value goes straight into the response, so CR or LF in it would split it into two headers.
        if (!HeaderName.IsMatch(name) || value.Any(c => c < 0x20 && c != '\t' || c == 0x7F))
        {
            settings.Problems.Add($"The header '{name}' is not left in: its name or its value has characters that a header can not have.");
            return;
        }

        // Names compare case-insensitively, so "x-frame-options" replaces "X-Frame-Options"
        // instead of adding a second header.
        _rules.RemoveAll(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _rules.Add(new Rule(name, value, onlyOnHttps));
    }

    /// <summary>
    /// Reads the requests, to know whether a HEAD one is waiting for an answer.
    /// </summary>
    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            var connection = data.Connection;
            // Only HTTP/1 requests going to the endpoint are read; their methods are queued in
            // arrival order, so pipelined requests pair with responses in turn.
            if (data.Direction != NpDataDirection.ClientToEndpoint || !IsHttp(connection) || connection.IsHttp2)
                return ValueTask.CompletedTask;

            var state = StateOf(connection);
            lock (state.Lock)
            {
                // One chunk can hold several requests, or none if a request is still incomplete.
                foreach (var request in state.Requests.Feed(data.Data.Span))
                    state.Methods.Enqueue(request.Method);
            }
        }
        catch (Exception exception)
        {
            Host.Log(NpPluginLogLevel.Verbose, "A request could not be followed: " + exception.GetBaseException().Message);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Rewrites the response heads.
    /// </summary>
    public override ValueTask OnDataSendingAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            var connection = data.Connection;
            if (data.Direction != NpDataDirection.EndpointToClient || !IsHttp(connection))
                return ValueTask.CompletedTask;

            if (connection.IsHttp2)
            {
                if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                    Host.Log(NpPluginLogLevel.Warning,
                        "A client uses HTTP/2, which is compressed, so its responses are not changed. Untick Allow HTTP/2 on the proxy to have the headers added.");
                return ValueTask.CompletedTask;
            }

            var state = StateOf(connection);
            lock (state.Lock)
            {
                // Offsets are relative to this chunk only, so the list is emptied before the
                // parser's callback fills it during Feed.
                state.Heads.Clear();
                state.Responses.Feed(data.Data.Span);
                // No head was found in this chunk, so it is forwarded untouched.
                if (state.Heads.Count == 0)
                    return ValueTask.CompletedTask;

                // Whether the client side uses TLS decides whether HTTPS-only rules such as HSTS
                // are applied.
                data.Replace(Rewrite(data.Data.Span, state.Heads, connection.ClientTls != null));
            }
        }
        catch (Exception exception)
        {
            Host.Log(NpPluginLogLevel.Verbose, "A response could not be changed: " + exception.GetBaseException().Message);
        }

        return ValueTask.CompletedTask;
    }

    private static bool IsHttp(INpConnection connection)
    {
        return connection.Proxy.Traffic is NpTrafficKind.Http or NpTrafficKind.Https;
    }

    /// <summary>Gets a connection's state, making it when it has none.</summary>
    private ConnectionState StateOf(INpConnection connection)
    {
        // Reused on later chunks, so the parsers keep their position across the connection's data.
        if (connection.State.TryGetValue(StateKey, out object? found) && found is ConnectionState existing)
            return existing;

        var created = new ConnectionState();
        created.Responses = new Http1StreamParser(
            false,
            head =>
            {
                // Interim 1xx responses are neither rewritten nor matched to a request; a head is
                // recorded only when its start offset in this feed is non-negative.
                if (head.StatusCode >= 200 && created.Responses.HeadStartInFeed >= 0)
                    created.Heads.Add((created.Responses.HeadStartInFeed, created.Responses.HeadEndInFeed));

                // Answers true only for a final response whose oldest waiting request is HEAD; the
                // method is peeked here, and the second callback removes it from the queue.
                return head.StatusCode >= 200 && created.Methods.TryPeek(out string? method) && method == "HEAD";
            },
            () => { created.Methods.TryDequeue(out _); });

        connection.State[StateKey] = created;
        return created;
    }

    /// <summary>
    /// Copies <paramref name="data"/>, with the rules applied to each head listed in <paramref name="heads"/>.
    /// </summary>
    private byte[] Rewrite(ReadOnlySpan<byte> data, List<(int Start, int End)> heads, bool isTls)
    {
        // The extra 256 bytes of capacity leave room for added headers without regrowing.
        var output = new List<byte>(data.Length + 256);
        int position = 0;

        foreach (var (start, end) in heads)
        {
            // Bytes before each head, such as bodies, are copied unchanged.
            output.AddRange(data[position..start].ToArray());
            // The last four bytes of the span, the CRLF CRLF that ends a head, are left out of
            // parsing.
            var head = HttpResponseHead.TryParse(data[start..(end - 4)]);
            if (head == null)
                output.AddRange(data[start..end].ToArray()); // A head that does not parse is passed on as it was.
            else
            {
                Apply(head, isTls);
                output.AddRange(head.ToBytes());
            }
            // Heads are listed in feed order, so the next copy starts where this head ended.
            position = end;
        }

        output.AddRange(data[position..].ToArray());
        return output.ToArray();
    }

    /// <summary>
    /// Applies the rules to one response head.
    /// </summary>
    internal void Apply(HttpResponseHead head, bool isTls)
    {
        // Removal comes first, so a rule can still set a header of a removed name, and with
        // OnlyIfMissing a removed header does not count as present.
        foreach (string name in _remove)
            head.Remove(name);

        foreach (var rule in _rules)
        {
            if (rule.OnlyOnHttps && !isTls)
                continue;

            // With OnlyIfMissing on, a header the server already sent keeps its value.
            if (_onlyIfMissing && head.Has(rule.Name))
                continue;

            head.Set(rule.Name, rule.Value);
        }
    }

    private sealed record Rule(string Name, string Value, bool OnlyOnHttps);

    private sealed class ConnectionState
    {
        public readonly object Lock = new();
        /// <summary>
        /// Assigned right after construction, because its callbacks capture the state object that
        /// holds it.
        /// </summary>
        public Http1StreamParser Responses = null!;
        public readonly RequestReader Requests = new(false);
        public readonly Queue<string> Methods = new();
        /// <summary>
        /// Start and end offsets of the response heads found in the current chunk, the end
        /// including the blank-line terminator.
        /// </summary>
        public readonly List<(int Start, int End)> Heads = new();
    }
}
