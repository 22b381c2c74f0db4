/*
 * Turns the proxy service's plug-in callbacks into labelled counters, gauges and histograms and
 * serves them as Prometheus text over a small HTTP/1.1 listener. MetricsPlugin maps each event to
 * an Add, Set or Observe on one MetricsRegistry, which guards all its values with a single lock.
 * On service start the plug-in reads its settings, builds a MetricsServer around the registry's
 * Render method and starts it. On service stop it disposes that server. Each connection carries a
 * ConnectionMark in its State from OnConnectingAsync to OnDisconnectedAsync, and that mark holds
 * the tracker that turns HTTP/1.x traffic into request metrics.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using NetProxy.PluginApi;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Metrics
{
    /// <summary>
    /// Exposes the service's traffic as a scrapable endpoint.
    ///
    /// A scraper wants the opposite arrangement to a log file: cheap on the proxying threads,
    /// collected elsewhere, with nothing to rotate. So a report is one dictionary update under a
    /// lock, and this plug-in's totals are plug-in-local: they count what was observed and
    /// answered while it was loaded.
    /// </summary>
    [NpPlugin("Metrics", Version = "1.0", Author = "WelmeTia",
        Description = "Publishes connection, traffic and HTTP metrics in the Prometheus text format.")]
    public sealed class MetricsPlugin : NpPlugin
    {
        /// <summary>
        /// Key for the ConnectionMark in connection.State. Its presence marks a connection this
        /// plug-in counted as active, and removing it is what allows the one matching decrement.
        /// </summary>
        internal const string StateKey = "NetProxy.Plugins.Metrics";

        /// <summary>
        /// One registry per plug-in instance. Stopping the service disposes only the server, so
        /// values gathered earlier stay and keep accumulating after a restart.
        /// </summary>
        private readonly MetricsRegistry _metrics = new();
        /// <summary>
        /// Null before start, after stop, and when the listener could not be started.
        /// </summary>
        private MetricsServer _server;
        /// <summary>
        /// Defaults to counting HTTP requests until the HttpMetrics setting is read at service
        /// start.
        /// </summary>
        private bool _http = true;
        /// <summary>
        /// A 0/1 flag kept as an int so Interlocked.Exchange can set it. Concurrent HTTP/2
        /// callbacks therefore log the warning only once.
        /// </summary>
        private int _warnedHttp2;

        internal MetricsRegistry Metrics => _metrics;
        /// <summary>
        /// Reports 0 whenever no server is running. Otherwise it reports the bound port, which
        /// differs from the setting when the setting asked for port 0.
        /// </summary>
        internal int Port => _server?.Port ?? 0;

        /// <summary>
        /// Declaring only stores the help and type text. A metric shows up in Render only after its
        /// first Add, Set or Observe.
        /// </summary>
        public MetricsPlugin()
        {
            _metrics.Declare(
                "netproxy_connections_total", "counter",
                "Client connections accepted by a proxy.");
            _metrics.Declare(
                "netproxy_connections_active", "gauge",
                "Client connections that are open now.");
            _metrics.Declare(
                "netproxy_connections_refused_total", "counter",
                "Connections turned away because a proxy was at one of its limits.");
            _metrics.Declare(
                "netproxy_disconnects_total", "counter", "Connections that ended, by why.");
            _metrics.Declare(
                "netproxy_connection_duration_seconds", "histogram",
                "How long connections lasted.");
            _metrics.Declare(
                "netproxy_bytes_total", "counter",
                "Bytes passed on: direction=in from clients to endpoints, out from endpoints to clients.");
            _metrics.Declare(
                "netproxy_endpoint_connect_failures_total", "counter",
                "Times an endpoint could not be connected to.");
            _metrics.Declare(
                "netproxy_endpoints_unavailable_total", "counter",
                "Clients that could not be connected to any endpoint.");
            _metrics.Declare(
                "netproxy_proxy_up", "gauge",
                "1 when a proxy is listening, 0 when it is stopped or could not start.");
            _metrics.Declare(
                "netproxy_http_requests_total", "counter",
                "HTTP/1.x requests answered, by the class of the status (2xx, 3xx, ...).");
            _metrics.Declare(
                "netproxy_http_request_duration_seconds", "histogram",
                "How long HTTP/1.x requests took to be answered.");
            _metrics.Declare(
                "netproxy_plugin_errors_total", "counter",
                "Failures that the service reported to plug-ins.");
            _metrics.Declare(
                "netproxy_management_logins_total", "counter",
                "Logins to the management interface, by result.");
        }

        /// <summary>
        /// All setting problems are collected first and logged as warnings. Only then does the
        /// server start, so a bad value degrades to a default instead of stopping startup.
        /// </summary>
        public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
        {
            SettingsReader settings = new(Host.Settings);
            _http = settings.Flag("HttpMetrics", true);
            string path = settings.Text("Path", "/metrics");
            // A path without a leading slash is replaced rather than fixed up. For example,
            // "metrics" becomes "/metrics", and a warning quotes the rejected value.
            if (!path.StartsWith('/'))
            {
                settings.Problems.Add(
                    "The setting Path must start with a /, so /metrics is used instead of '"
                        + path + "'.");
                path = "/metrics";
            }

            IPEndPoint listen = ParseListen(settings.Text("Listen", "127.0.0.1:9464"), out string problem);
            if (problem != null)
            {
                settings.Problems.Add(problem);
            }
            string token = settings.Text("Token");

            // Covers the Path and Listen problems added above and anything the SettingsReader
            // itself collected while reading.
            foreach (string reported in settings.Problems)
            {
                Host.Log(NpPluginLogLevel.Warning, reported);
            }

            try
            {
                // The registry's Render is handed over as the source of each page, and warnings
                // from the accept loop are routed to the host log.
                _server = new MetricsServer(listen, path, token, _metrics.Render,
                    text => Host.Log(NpPluginLogLevel.Warning, text));
                _server.Start();
                // The suffix has three cases. With a token, it notes the token. Without one on the
                // IPv4 loopback, there is no suffix. Otherwise it warns that the page is open to
                // anyone who can reach the address.
                Host.Log(NpPluginLogLevel.Information,
                    $"Metrics are at http://{(listen.Address.Equals(IPAddress.Any) ? "<this machine>" : listen.Address.ToString())}"
                        + $":{_server.Port}{path}"
                        + (token != null ? " (with the token)"
                            : listen.Address.Equals(IPAddress.Loopback)
                                ? string.Empty
                                : ". There is no Token, so anyone who can reach that address can read them."));
            }
            catch (Exception exception)
            {
                // Disposing here releases a listener that was created but failed in Start. Nulling
                // the field makes Port report 0 and makes OnServiceStoppingAsync a no-op.
                _server?.Dispose();
                _server = null;
                Host.Log(NpPluginLogLevel.Error,
                    $"The metrics server could not listen on {listen}: {exception.GetBaseException().Message}");
            }
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
        {
            _server?.Dispose();
            _server = null;
            return ValueTask.CompletedTask;
        }

        /// <summary>Reads a <c>127.0.0.1:9464</c>, <c>[::1]:9464</c>, <c>9464</c> or <c>*:9464</c> setting.</summary>
        internal static IPEndPoint ParseListen(string text, out string problem)
        {
            problem = null;
            IPEndPoint fallback = new(IPAddress.Loopback, 9464);
            // A bare number is taken as a port on the IPv4 loopback. Port 0 passes the range
            // check, so the system picks a free port.
            if (int.TryParse(text, out int port) && port is >= 0 and <= 65535)
            {
                return new IPEndPoint(IPAddress.Loopback, port);
            }
            // The last colon is used because IPv6 addresses contain colons themselves. A colon at
            // index 0 (":9464") has no address before it and is rejected.
            int colon = text.LastIndexOf(':');
            if (colon > 0 && int.TryParse(text[(colon + 1)..], out port) && port is >= 0 and <= 65535)
            {
                // Brackets are stripped from both ends so a bracketed IPv6 literal reaches
                // IPAddress.TryParse bare.
                string address = text[..colon].Trim('[', ']');
                if (address == "*")
                {
                    return new IPEndPoint(IPAddress.Any, port);
                }
                if (IPAddress.TryParse(address, out IPAddress parsed))
                {
                    return new IPEndPoint(parsed, port);
                }
            }
            problem = "The setting Listen must be an address and a port (127.0.0.1:9464, 0.0.0.0:9464), not '"
                + text + "', so 127.0.0.1:9464 is used.";
            // A number out of range, such as "70000", or an address that does not parse ends up
            // here with the fixed loopback default.
            return fallback;
        }

        public override ValueTask OnProxyStartedAsync(
            NpProxyInfo proxy, IReadOnlyList<string> listeningOn, CancellationToken cancellationToken)
        {
            // The traffic kind is a label, so a proxy whose kind changes between starts leaves its
            // old series behind at its last value.
            _metrics.Set("netproxy_proxy_up", MetricsRegistry.Labels(
                ("proxy", proxy.Name), ("traffic", proxy.Traffic.ToString())), 1);
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnProxyStartFailedAsync(
            NpProxyInfo proxy, string error, CancellationToken cancellationToken)
        {
            _metrics.Set("netproxy_proxy_up", MetricsRegistry.Labels(
                ("proxy", proxy.Name), ("traffic", proxy.Traffic.ToString())), 0);
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnProxyStoppedAsync(NpProxyInfo proxy, CancellationToken cancellationToken)
        {
            _metrics.Set("netproxy_proxy_up", MetricsRegistry.Labels(
                ("proxy", proxy.Name), ("traffic", proxy.Traffic.ToString())), 0);
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnConnectionRefusedAsync(
            NpProxyInfo proxy, string clientAddress, string reason, CancellationToken cancellationToken)
        {
            _metrics.Add("netproxy_connections_refused_total",
                MetricsRegistry.Labels(("proxy", proxy.Name)));
            return ValueTask.CompletedTask;
        }

        public override ValueTask<NpVerdict> OnConnectingAsync(
            INpConnection connection, CancellationToken cancellationToken)
        {
            string proxy = MetricsRegistry.Labels(("proxy", connection.Proxy.Name));
            _metrics.Add("netproxy_connections_total", proxy);
            _metrics.Add("netproxy_connections_active", proxy);
            // Replaces any earlier mark under the same key. The tracker starts empty and is
            // created on the first HTTP data.
            connection.State[StateKey] = new ConnectionMark(connection.Proxy.Name);
            return ValueTask.FromResult(NpVerdict.Allow);
        }

        public override ValueTask OnEndpointConnectFailedAsync(
            INpConnection connection, NpEndpointInfo endpoint, string error,
            CancellationToken cancellationToken)
        {
            _metrics.Add("netproxy_endpoint_connect_failures_total",
                MetricsRegistry.Labels(("proxy", connection.Proxy.Name),
                    ("endpoint", endpoint.Address + ":" + endpoint.Port)));
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnEndpointsUnavailableAsync(
            NpUnavailableEventArgs unavailable, CancellationToken cancellationToken)
        {
            _metrics.Add("netproxy_endpoints_unavailable_total",
                MetricsRegistry.Labels(("proxy", unavailable.Connection.Proxy.Name)));
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnDataSentAsync(
            INpConnection connection, NpDataDirection direction, int byteCount,
            CancellationToken cancellationToken)
        {
            // ClientToEndpoint counts as "in". Every other direction counts as "out", and
            // byteCount is added as the increment.
            _metrics.Add(
                "netproxy_bytes_total",
                MetricsRegistry.Labels(
                    ("proxy", connection.Proxy.Name),
                    ("direction", direction == NpDataDirection.ClientToEndpoint ? "in" : "out")),
                byteCount);
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnDataReceivedAsync(
            NpDataEventArgs data, CancellationToken cancellationToken)
        {
            try
            {
                INpConnection connection = data.Connection;
                // Request counting applies only to HTTP and HTTPS proxies and only while
                // HttpMetrics is on. Bytes and connections are counted for every kind regardless.
                if (!_http || connection.Proxy.Traffic is not (NpTrafficKind.Http or NpTrafficKind.Https))
                {
                    return ValueTask.CompletedTask;
                }
                // Connections without this plug-in's mark are skipped. This covers connections
                // that opened before the plug-in saw them and State values of another type.
                if (!connection.State.TryGetValue(StateKey, out object value)
                        || value is not ConnectionMark mark)
                {
                    return ValueTask.CompletedTask;
                }
                if (connection.IsHttp2)
                {
                    // Exchange returns the previous value, so only the first caller sees 0 and
                    // logs. All later HTTP/2 data returns silently.
                    if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                    {
                        Host.Log(NpPluginLogLevel.Warning,
                            "A client uses HTTP/2, which is compressed, so its requests are not counted "
                                + "(its connections and bytes are). Untick Allow HTTP/2 on the proxy to "
                                + "have them counted.");
                    }
                    return ValueTask.CompletedTask;
                }
                // The tracker is created lazily on the first HTTP/1.x data and kept on the mark.
                // It is fed both directions' bytes in order and calls Record for each exchange it
                // completes.
                mark.Tracker ??= new ExchangeTracker(connection, _ => string.Empty, Record);
                mark.Tracker.Feed(data.Direction, data.Data.Span);
            }
            catch (Exception exception)
            {
                // A parsing failure is logged at Verbose and swallowed, so bad traffic never fails
                // the data callback.
                Host.Log(NpPluginLogLevel.Verbose,
                    "A request could not be counted: " + exception.GetBaseException().Message);
            }
            return ValueTask.CompletedTask;
        }

        private void Record(HttpExchange exchange)
        {
            // A zero status carries no class to count, so neither the counter nor the duration
            // histogram records such an exchange.
            if (exchange.Status == 0)
            {
                return;
            }
            (string, string) proxy = ("proxy", exchange.Proxy);
            // The status class is integer division by 100. For example, 404 gives 4, so the label
            // is code="4xx".
            _metrics.Add(
                "netproxy_http_requests_total",
                MetricsRegistry.Labels(proxy, ("code", (exchange.Status / 100) + "xx")));
            // Milliseconds become seconds. For example, 120 ms is 0.12, which is counted in the
            // 0.25 bucket and every larger bound.
            _metrics.Observe(
                "netproxy_http_request_duration_seconds",
                MetricsRegistry.Labels(proxy),
                exchange.DurationMs / 1000.0,
                RequestBounds);
        }

        public override ValueTask OnDisconnectedAsync(
            INpConnection connection, NpDisconnectInfo info, CancellationToken cancellationToken)
        {
            // Remove succeeds only for a connection marked in OnConnectingAsync, and only once.
            // This keeps the active gauge from going below its matching increments.
            if (connection.State.Remove(StateKey))
            {
                (string, string) proxy = ("proxy", connection.Proxy.Name);
                _metrics.Add("netproxy_connections_active",
                    MetricsRegistry.Labels(proxy), -1);
                _metrics.Add(
                    "netproxy_disconnects_total",
                    MetricsRegistry.Labels(proxy, ("reason", info.Reason.ToString())));
                _metrics.Observe(
                    "netproxy_connection_duration_seconds",
                    MetricsRegistry.Labels(proxy),
                    info.Duration.TotalSeconds,
                    DurationBounds);
            }
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnErrorAsync(
            NpPluginError error, CancellationToken cancellationToken)
        {
            // An empty label string gives a series written as the bare name, without braces.
            _metrics.Add("netproxy_plugin_errors_total", string.Empty);
            return ValueTask.CompletedTask;
        }

        public override ValueTask OnManagementLoginAsync(
            NpLoginInfo login, CancellationToken cancellationToken)
        {
            _metrics.Add("netproxy_management_logins_total",
                MetricsRegistry.Labels(("result",
                    login.Succeeded ? "success" : "failure")));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Connection lifetimes in seconds, from a tenth of a second to an hour. Anything longer
        /// appears only in the +Inf bucket, the sum and the count.
        /// </summary>
        private static readonly double[] DurationBounds =
            [0.1, 0.5, 1, 5, 30, 120, 600, 3600];
        /// <summary>
        /// Request durations in seconds. These arrays are shared by reference with every histogram
        /// that uses them, so they must not be modified.
        /// </summary>
        private static readonly double[] RequestBounds =
            [0.005, 0.025, 0.1, 0.25, 0.5, 1, 2.5, 10];

        /// <summary>
        /// Per-connection state kept in connection.State. Proxy holds the name given at connect
        /// time, and Tracker is null until the first HTTP/1.x data.
        /// </summary>
        private sealed class ConnectionMark(string proxy)
        {
            public string Proxy { get; } = proxy;
            public ExchangeTracker Tracker { get; set; }
        }
    }

    /// <summary>
    /// Named, labelled values rendered in the Prometheus text exposition format:
    /// an added series is one dictionary entry per label set, behind a single lock.
    ///
    /// Each histogram's buckets, count and sum change under that one lock, so a scrape never
    /// sees them disagree.
    /// </summary>
    internal sealed class MetricsRegistry
    {
        /// <summary>
        /// The single lock guarding all three dictionaries. Render holds it while writing the whole
        /// page, so a scrape sees one consistent moment.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Help and type per metric name. Only names found here get HEAD and TYPE lines.
        /// </summary>
        private readonly Dictionary<string, (string Type, string Help)> _declared = [];
        /// <summary>
        /// Counters and gauges share this map, keyed by metric name plus the rendered label string,
        /// such as {proxy="web"}.
        /// </summary>
        private readonly Dictionary<(string Name, string Labels), double> _values = [];
        /// <summary>
        /// Histograms are kept apart from plain values because each one renders as bucket, sum and
        /// count lines.
        /// </summary>
        private readonly Dictionary<(string Name, string Labels), Histogram> _histograms = [];

        /// <summary>
        /// Counts[i] holds how many observations were at most Bounds[i]. Count and Sum cover every
        /// observation, including those above the last bound.
        /// </summary>
        private sealed class Histogram
        {
            public readonly double[] Bounds;
            public readonly long[] Counts;
            public long Count;
            public double Sum;

            public Histogram(double[] bounds)
            {
                Bounds = bounds;
                Counts = new long[bounds.Length];
            }
        }

        public void Declare(string name, string type, string help)
        {
            lock (_lock)
            {
                _declared[name] = (type, help);
            }
        }

        /// <summary>
        /// A missing series starts at 0 before the delta is applied. A delta of -1 serves the
        /// active-connections gauge.
        /// </summary>
        public void Add(string name, string labels, double delta = 1)
        {
            lock (_lock)
            {
                _values[(name, labels)] = _values.GetValueOrDefault((name, labels)) + delta;
            }
        }

        /// <summary>
        /// Overwrites the value outright; this is used for gauges such as proxy_up.
        /// </summary>
        public void Set(string name, string labels, double value)
        {
            lock (_lock)
            {
                _values[(name, labels)] = value;
            }
        }

        public double Get(string name, string labels)
        {
            lock (_lock)
            {
                return _values.GetValueOrDefault((name, labels));
            }
        }

        /// <summary>
        /// The bounds passed in are used only when a series is first created. Later calls for the
        /// same name and labels keep the original bounds.
        /// </summary>
        public void Observe(string name, string labels, double value, double[] bounds)
        {
            lock (_lock)
            {
                if (!_histograms.TryGetValue((name, labels), out Histogram histogram))
                {
                    histogram = new Histogram(bounds);
                    _histograms[(name, labels)] = histogram;
                }
                // Each bound at or above the value is incremented, which makes the buckets
                // cumulative. For example, 0.3 against RequestBounds raises 0.5, 1, 2.5 and 10 but
                // not 0.25.
                for (int index = 0; index < histogram.Bounds.Length; index++)
                {
                    if (value <= histogram.Bounds[index])
                    {
                        histogram.Counts[index]++;
                    }
                }
                histogram.Count++;
                histogram.Sum += value;
            }
        }

        /// <summary>
        /// Pairs are kept in the order given. For example, Labels(("proxy","a"),("code","2xx"))
        /// gives {proxy="a",code="2xx"}, and no pairs give an empty string.
        /// </summary>
        public static string Labels(params (string Name, string Value)[] labels)
        {
            return labels.Length == 0
                ? string.Empty
                : "{" + string.Join(",",
                    labels.Select(pair => pair.Name + "=\"" + Escape(pair.Value) + "\"")) + "}";
        }

        /// <summary>
        /// Backslash is escaped first so the backslashes added for quotes and newlines are not
        /// doubled again. Carriage returns are dropped rather than escaped.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")
                .Replace("\r", string.Empty);
        }

        /// <summary>
        /// Names are gathered from both maps, de-duplicated and sorted ordinally. Series within a
        /// name are sorted by label string, so identical state always renders identical text.
        /// </summary>
        public string Render()
        {
            StringBuilder output = new();
            lock (_lock)
            {
                foreach (string name in _values.Keys.Select(key => key.Name)
                             .Concat(_histograms.Keys.Select(key => key.Name))
                             .Distinct().Order(StringComparer.Ordinal))
                {
                    // A name that was never declared still has its series written, just without
                    // HELP and TYPE lines.
                    if (_declared.TryGetValue(name, out (string Type, string Help) description))
                    {
                        output.Append("# HELP ").Append(name).Append(' ')
                            .Append(description.Help.Replace("\n", " ")).Append('\n');
                        output.Append("# TYPE ").Append(name).Append(' ')
                            .Append(description.Type).Append('\n');
                    }
                    foreach (var (key, value) in _values.Where(pair => pair.Key.Name == name)
                                 .OrderBy(pair => pair.Key.Labels, StringComparer.Ordinal))
                    {
                        output.Append(name).Append(key.Labels).Append(' ').Append(Number(value))
                            .Append('\n');
                    }
                    foreach (var (key, histogram) in _histograms.Where(pair => pair.Key.Name == name)
                                 .OrderBy(pair => pair.Key.Labels, StringComparer.Ordinal))
                    {
                        // The label string's outer braces are cut off so le can be appended inside
                        // them. For example, {proxy="a"} becomes proxy="a", and the bucket line
                        // reads {proxy="a",le="0.5"}.
                        string labels = key.Labels.Length == 0
                            ? string.Empty
                            : key.Labels[1..^1] + ",";
                        for (int index = 0; index < histogram.Bounds.Length; index++)
                        {
                            output.Append(name).Append("_bucket{").Append(labels).Append("le=\"")
                                .Append(Number(histogram.Bounds[index])).Append("\"} ")
                                .Append(histogram.Counts[index]).Append('\n');
                        }
                        // The +Inf bucket is the total count, which cumulative buckets require.
                        output.Append(name).Append("_bucket{").Append(labels).Append("le=\"+Inf\"} ")
                            .Append(histogram.Count).Append('\n');
                        output.Append(name).Append("_sum").Append(key.Labels).Append(' ')
                            .Append(Number(histogram.Sum)).Append('\n');
                        output.Append(name).Append("_count").Append(key.Labels).Append(' ')
                            .Append(histogram.Count).Append('\n');
                    }
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// The round-trip format in the invariant culture gives a '.' decimal point under any
        /// locale. For example, 0.005 renders as 0.005.
        /// </summary>
        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A small HTTP/1.1 endpoint for the above — one path, read-only, at most sixteen
    /// connections at a time. The Token is compared in constant time.
    /// </summary>
    internal sealed partial class MetricsServer : IDisposable
    {
        /// <summary>
        /// Limits connections counted in _active. A connection beyond this limit is closed right
        /// after being accepted.
        /// </summary>
        private const int MaxConnections = 16;

        private readonly IPEndPoint _endpoint;
        private readonly string _path;
        private readonly string _token;
        private readonly Func<string> _render;
        private readonly Action<string> _warn;
        private readonly CancellationTokenSource _stop = new();
        private TcpListener _listener;
        /// <summary>
        /// Updated only through Interlocked because the accept loop and the tasks it starts run on
        /// different threads.
        /// </summary>
        private int _active;

        public MetricsServer(IPEndPoint endpoint, string path, string token,
            Func<string> render, Action<string> warn)
        {
            _endpoint = endpoint;
            _path = path;
            _token = token;
            _render = render;
            _warn = warn;
        }

        /// <summary>
        /// Reads the listener's real bound port, which matters when port 0 was configured, and
        /// falls back to the configured port before Start.
        /// </summary>
        public int Port => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? _endpoint.Port;

        public void Start()
        {
            _listener = new TcpListener(_endpoint);
            // The argument is the backlog of pending connections the listener queues before they
            // are accepted.
            _listener.Start(32);
            _ = Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            try
            {
                // The loop ends through cancellation. Dispose cancels the token, which makes the
                // pending AcceptTcpClientAsync throw OperationCanceledException.
                while (!_stop.IsCancellationRequested)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    // Increments first and undoes the increment if the limit is exceeded, so the
                    // check and the reservation are one atomic step.
                    if (Interlocked.Increment(ref _active) > MaxConnections)
                    {
                        Interlocked.Decrement(ref _active);
                        client.Dispose();
                        continue;
                    }
                    _ = Task.Run(() => ServeAsync(client));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested)
            {
                // Only failures while no stop was requested reach this point. Errors caused by
                // Dispose stopping the listener are filtered out by the when clause.
                _warn("The metrics server stopped: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads until the blank line that ends an HTTP head and returns the head without that
        /// terminator. It returns null if the peer closes first or 8 KiB fill without a terminator.
        /// </summary>
        private static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[8 * 1024];
            int length = 0;
            while (length < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
                if (read == 0)
                {
                    return null;
                }
                length += read;
                // Latin-1 maps each byte to one character, so the search finds the terminator even
                // when the head contains non-ASCII bytes. The text is decoded again after every
                // read.
                string text = Encoding.Latin1.GetString(buffer, 0, length);
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    return text[..end];
                }
            }
            return null;
        }

        /// <summary>
        /// Expects the request line at index 0 and headers after it, and uses only the first
        /// Authorization header found.
        /// </summary>
        private bool Authorized(string[] lines)
        {
            string header = lines.Skip(1).FirstOrDefault(
                o => o.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase));
            // Everything after the first colon is the value, trimmed. The token after "Bearer " is
            // trimmed again before hashing.
            string value = header != null ? header[(header.IndexOf(':') + 1)..].Trim() : null;
            if (value == null || !value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Constant-time, so that the time a wrong guess takes says nothing about the secret.
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(value[7..].Trim())),
                SHA256.HashData(Encoding.UTF8.GetBytes(_token)));
        }

        /// <summary>
        /// A non-empty extra must end in CRLF because it is placed directly before the
        /// Cache-Control header.
        /// </summary>
        private static byte[] Response(int status, string reason, string body, bool includeBody,
            string extra = "", string contentType = "text/plain; charset=utf-8")
        {
            byte[] payload = Encoding.UTF8.GetBytes(body);
            string head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\n"
                + $"Content-Length: {payload.Length}\r\n{extra}Cache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            // Content-Length still states the full body length when the body is left out, as an
            // answer to a HEAD request does.
            byte[] sent = includeBody ? payload : Array.Empty<byte>();
            byte[] reply = new byte[headBytes.Length + sent.Length];
            headBytes.CopyTo(reply, 0);
            sent.CopyTo(reply, headBytes.Length);
            return reply;
        }

        /// <summary>
        /// Cancelling first makes the accept loop treat the listener's shutdown as a requested
        /// stop. The token source is disposed last, after the listener stops.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
            _stop.Dispose();
        }
    }
}
