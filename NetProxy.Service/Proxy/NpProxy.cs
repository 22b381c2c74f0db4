using Microsoft.Extensions.Caching.Memory;
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using NetProxy.Service.Plugins;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// A proxy runtime instance.
    /// </summary>
    public class NpProxy
    {
        /// <summary>
        /// Guards lifecycle transitions (starting, stopping) and everything gathered while starting, so two callers
        /// can never interleave those.
        /// </summary>
        private readonly object _lifecycleLock = new object();

        private CancellationTokenSource? _stopSource;
        private List<NpProxyListener> _listeners = new List<NpProxyListener>();
        private List<NpUdpListener> _udpListeners = new List<NpUdpListener>();
        private MemoryCache? _stickySessions;
        private long _roundRobinCounter;
        private int _isRunning;

        /// <summary>
        /// How long an endpoint is avoided after a failed connection.
        /// </summary>
        private static readonly TimeSpan _failureBackoff = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The certificates this instance terminates TLS with, loaded in <see cref="LoadCertificate"/>.
        /// </summary>
        private NpCertificateStore? _certificates;

        /// <summary>
        /// Guards the admission count and the per-client counts, so checking and admitting a connection is a single
        /// step no matter which thread accepted it.
        /// </summary>
        private readonly object _admissionLock = new object();

        /// <summary>
        /// Connections admitted and not yet released.
        /// </summary>
        private int _admittedConnections;

        /// <summary>
        /// Admitted connections, by client address.
        /// </summary>
        private readonly Dictionary<string, int> _clientConnectionCounts = new Dictionary<string, int>();

        /// <summary>
        /// The total number of connections refused for the two limits.
        /// </summary>
        private long _refusedConnections;

        /// <summary>
        /// When a refusal was last logged, so a connection flood cannot write the service log to death.
        /// </summary>
        private long _lastRefusedLogTicks;

        /// <summary>
        /// Gets the effective configuration for the proxy instance.
        /// </summary>
        public NpProxyConfiguration Configuration { get; private set; }

        public NpProxyStatistics Statistics { get; } = new NpProxyStatistics();
        internal ConcurrentDictionary<Guid, NpProxyEndpointStatistics> EndpointStatistics { get; } = new ConcurrentDictionary<Guid, NpProxyEndpointStatistics>();
        internal ConcurrentDictionary<Guid, INpActiveConnection> ActiveConnections { get; } = new ConcurrentDictionary<Guid, INpActiveConnection>();

        /// <summary>
        /// Returns true if this instance is running, otherwise false.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref _isRunning) != 0;

        /// <summary>
        /// Identifies this proxy for the plugin callbacks.
        /// </summary>
        internal NpProxyInfo Info => new NpProxyInfo(Configuration.Id, Configuration.Name, Configuration.ListenPort,
            Configuration.TrafficType switch
            {
                TrafficType.Http => NpTrafficKind.Http,
                TrafficType.Https => NpTrafficKind.Https,
                TrafficType.Udp => NpTrafficKind.Udp,
                _ => NpTrafficKind.Tcp
            });

        /// <summary>
        /// Gets the certificate requests for the proxy are terminated with.
        /// </summary>
        internal X509Certificate2? Certificate => _certificates?.Default;

        /// <summary>
        /// Gets the host name patterns requests are routed by (empty when the proxy is the default for its port).
        /// </summary>
        internal IReadOnlyCollection<string> HostPatterns { get; }

        /// <summary>
        /// Gets whether the proxy claims its port outright, rather than being chosen for a host name.
        /// </summary>
        internal bool IsDefaultForPort => NpHostRouter.IsDefault(Configuration);

        /// <summary>
        /// Gets the certificate this proxy presents for a specific host name.
        /// </summary>
        internal X509Certificate2? GetCertificate(string host) => _certificates?.Get(host);

        /// <summary>
        /// Gets the traffic type the proxy is actually relaying, which can differ from what was configured when an
        /// HTTPS proxy has no certificate and so cannot terminate TLS (UDP never degrades, it simply will not start).
        /// </summary>
        internal TrafficType EffectiveTrafficType { get; private set; }

        /// <summary>
        /// Gets whether the proxy terminates TLS itself, so it can read and rewrite requests.
        /// </summary>
        internal bool TerminatesTls => EffectiveTrafficType == TrafficType.Https;

        /// <summary>
        /// Gets a token that is cancelled when the proxy is stopping (or was never started).
        /// </summary>
        internal CancellationToken StopToken => _stopSource?.Token ?? new CancellationToken(true);

        /// <summary>
        /// The plugins that watch this proxy: the host's node (which stops it) plus any configured here.
        /// </summary>
        internal NpPluginSet Plugins => Singletons.Plugins.ForProxy(Configuration);

        /// <summary>
        /// Create a new instance.
        /// </summary>
        public NpProxy(NpProxyConfiguration configuration)
        {
            Configuration = configuration;
            EffectiveTrafficType = configuration.TrafficType;
            HostPatterns = NpHostRouter.Patterns(configuration);
            Singletons.Statistics.Restore(this);
        }

        /// <summary>
        /// Permits the <see cref="Configuration"/> owner to start the proxy sockets.
        /// </summary>
        public bool Start() => Start(out _);

        /// <summary>
        /// Permits the <see cref="Configuration"/> owner to start the proxy sockets.
        /// </summary>
        public bool Start(out string? error)
        {
            lock (_lifecycleLock)
            {
                error = null;

                if (IsRunning)
                {
                    return true; //Already running.
                }

                //Built while _lifecycleLock is held and then published, so a concurrent start or stop can never see a
                //half-filled list or tear down the previous set.
                List<NpProxyListener> listeners = new List<NpProxyListener>();
                List<NpUdpListener> udpListeners = new List<NpUdpListener>();
                NpPluginSet plugins = Plugins;

                try
                {
                    if (Configuration.Endpoints.Collection.Any((o) => o.Enabled) == false)
                    {
                        throw new InvalidOperationException("The proxy has no enabled endpoints.");
                    }

                    // Plugins are asked before any certificate or socket is touched, so a veto
                    // leaves nothing to clean up.
                    NpVerdict verdict = plugins.ProxyStartingAsync(Info).AsTask().GetAwaiter().GetResult();

                    if (verdict.Allowed == false)
                    {
                        // A veto without a reason reports an empty error message.
                        throw new InvalidOperationException(verdict.Reason ?? "");
                    }

                    LoadCertificate();

                    _stopSource = new CancellationTokenSource();
                    // The cache is bounded by entry count: each sticky session is stored with a
                    // size of 1, so at most 100,000 clients are remembered.
                    _stickySessions = new MemoryCache(new MemoryCacheOptions { SizeLimit = 100_000 });
                    _roundRobinCounter = 0;

                    //An endpoint may have been deleted or replaced (a new id), so discard the statistics of endpoints
                    //that no longer exist rather than letting them collect forever.
                    HashSet<Guid> endpointIds = Configuration.Endpoints.Collection.Select((o) => o.Id).ToHashSet();

                    // Keys is a snapshot taken by the concurrent dictionary, so removing entries
                    // while iterating is allowed.
                    foreach (Guid id in EndpointStatistics.Keys.Where((o) => endpointIds.Contains(o) == false))
                    {
                        EndpointStatistics.TryRemove(id, out _);
                    }

                    foreach (Guid id in endpointIds)
                    {
                        // TryAdd keeps existing statistics for endpoints that survived, so
                        // counters carry over across restarts.
                        EndpointStatistics.TryAdd(id, new NpProxyEndpointStatistics());
                    }

                    if (Configuration.TrafficType == TrafficType.Udp)
                    {
                        udpListeners = NpUdpListener.StartAll(this);
                    }
                    else
                    {
                        foreach (TcpListener listener in NpNetwork.CreateListeners(Configuration))
                        {
                            listeners.Add(NpProxyListener.Attach(this, listener));
                        }
                    }

                    //A proxy with no listener at all is not running, so Start must not claim it is and a Stop must not
                    //report that it stopped.
                    if (listeners.Count == 0 && udpListeners.Count == 0)
                    {
                        throw new InvalidOperationException("The proxy has no enabled bindings.");
                    }

                    _listeners = listeners;
                    _udpListeners = udpListeners;
                    // _isRunning is set only after both lists are published, so a reader that sees
                    // IsRunning true also sees the listeners it belongs to.
                    Volatile.Write(ref _isRunning, 1);

                    List<string> bindings = listeners.Select((o) => o.Description)
                        .Concat(udpListeners.Select((o) => o.Description)).ToList();

                    Singletons.Logging.Write(NpLogging.Severity.Debug,
                        $"Proxy '{Configuration.Name}' is listening on {string.Join(", ", bindings)} ({EffectiveTrafficType}).");

                    plugins.ProxyStartedAsync(Info, bindings).AsTask().GetAwaiter().GetResult();

                    return true;
                }
                catch (Exception ex)
                {
                    //Start failed, but a listener that was already bound would be left listening on the port. Closing
                    //it frees that port for a retry.
                    foreach (NpProxyListener listener in listeners)
                    {
                        listener.Detach(this);
                    }

                    foreach (NpUdpListener listener in udpListeners)
                    {
                        listener.Stop();
                    }

                    // Also drops the certificates, cache and token source created by this attempt,
                    // leaving the instance as if never started.
                    Volatile.Write(ref _isRunning, 0);
                    ReleaseResources();
                    error = ex.Message;

                    Singletons.Logging.Write(NpLogging.Severity.Error, $"Failed to start proxy '{Configuration.Name}': {ex.Message}");
                    plugins.ProxyStartFailedAsync(Info, ex.Message).AsTask().GetAwaiter().GetResult();

                    return false;
                }
            }
        }

        /// <summary>
        /// Permits the <see cref="Configuration"/> owner to stop the proxy sockets.
        /// </summary>
        public void Stop()
        {
            List<NpProxyListener> listeners;
            List<NpUdpListener> udpListeners;
            CancellationTokenSource? stopSource;
            NpPluginSet plugins;

            lock (_lifecycleLock)
            {
                if (IsRunning == false)
                {
                    return;
                }

                // Clearing the flag and swapping the lists out under the lock means a second Stop
                // returns at once and a concurrent Start builds fresh lists instead of reusing the
                // ones being torn down.
                Volatile.Write(ref _isRunning, 0);
                listeners = _listeners;
                _listeners = new List<NpProxyListener>();
                udpListeners = _udpListeners;
                _udpListeners = new List<NpUdpListener>();
                stopSource = _stopSource;
            }

            //Everything below runs over user plugins and closes sockets, and any lock held across that risks a plugin
            //calling back into the proxy and deadlocking against it for the duration of this block.
            plugins = Plugins;
            plugins.ProxyStoppingAsync(Info).AsTask().GetAwaiter().GetResult();

            stopSource?.Cancel();

            foreach (NpUdpListener listener in udpListeners)
            {
                listener.Stop();
            }

            foreach (NpProxyListener proxyListener in listeners)
            {
                proxyListener.Detach(this);
            }

            //Nothing new can be admitted now, but connections already relaying are aborted and given time to shut down.
            List<INpActiveConnection> connections = ActiveConnections.Values.ToList();

            foreach (INpActiveConnection connection in connections)
            {
                connection.Abort();
            }

            // Waits at most five seconds; connections that have not finished by then are left to
            // end on their own and do not block the stop.
            Task.WhenAll(connections.Select((o) => o.Completion)).Wait(TimeSpan.FromSeconds(5));

            lock (_lifecycleLock)
            {
                // Resources are released under the lifecycle lock, and only while the proxy is
                // still stopped: a Start that ran while this Stop waited has put its own cache,
                // certificates and token source in their place, and only this run's token source
                // is left to dispose.
                if (IsRunning)
                {
                    stopSource?.Dispose();
                }
                else
                {
                    ReleaseResources();
                }
            }
            Singletons.Logging.Write(NpLogging.Severity.Debug, "Proxy '" + Configuration.Name + "' has stopped.");

            plugins.ProxyStoppedAsync(Info).AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Loads the certificate, when the proxy terminates TLS.
        /// </summary>
        private void LoadCertificate()
        {
            // Reset first, because a previous start may have degraded HTTPS to stream-based and
            // that must not stick.
            EffectiveTrafficType = Configuration.TrafficType; //An instance may be started more than once.

            if (Configuration.TrafficType != TrafficType.Https)
            {
                return;
            }

            //A certificate may be set on the proxy itself or on any enabled host name.
            List<NpHostName> enabledHosts = Configuration.HostNames
                .Where((o) => o.Enabled && string.IsNullOrWhiteSpace(o.TlsCertificate) == false).ToList();

            if (string.IsNullOrWhiteSpace(Configuration.TlsCertificate) && enabledHosts.Count == 0)
            {
                // Only the relayed type changes; Configuration still says HTTPS, so the next start
                // checks again.
                EffectiveTrafficType = TrafficType.Tcp;

                Singletons.Logging.Write(NpLogging.Severity.Error,
                    $"Proxy '{Configuration.Name}' is set to HTTPS but has no certificate, so the encrypted traffic is passed through untouched (header rules do not apply). Choose a certificate (PFX) to terminate TLS at the proxy.");
                return;
            }

            _certificates = NpCertificateStore.Create(Configuration);
        }

        private void ReleaseResources()
        {
            _certificates = null;
            _stickySessions?.Dispose();
            _stickySessions = null;
            _stopSource?.Dispose();
            _stopSource = null;
        }

        /// <summary>
        /// Reserves a connection slot when both the proxy-wide and the per-client limits allow one.
        /// </summary>
        internal bool TryAdmit(string clientKey)
        {
            // A limit of zero or less means no limit.
            int max = Configuration.MaxConnections;
            int maxPerClient = Configuration.MaxConnectionsPerClient;
            string? refused = null;

            lock (_admissionLock)
            {
                _clientConnectionCounts.TryGetValue(clientKey, out int forClient);

                // The proxy-wide limit is checked first, so a refusal at both limits is reported
                // as the proxy-wide one.
                if (max > 0 && _admittedConnections >= max)
                {
                    refused = $"the limit of {max} connections";
                }
                else if (maxPerClient > 0 && forClient >= maxPerClient)
                {
                    refused = $"the limit of {maxPerClient} connections per client";
                }
                else
                {
                    _admittedConnections++;
                    _clientConnectionCounts[clientKey] = forClient + 1;
                    return true;
                }
            }

            long count = Interlocked.Increment(ref _refusedConnections);
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastRefusedLogTicks);

            //A connection flood must not turn the service log into the problem, so refusals are logged at most once a
            //minute, and the running total still tells the size of the flood.
            if (now - last >= TimeSpan.FromMinutes(1).Ticks
                && Interlocked.CompareExchange(ref _lastRefusedLogTicks, now, last) == last)
            {
                Singletons.Logging.Write(NpLogging.Severity.Error,
                    $"Proxy '{Configuration.Name}' refused a connection from {clientKey} because it is at {refused} ({count} refused since it started).");
            }

            return false;
        }

        /// <summary>
        /// Releases a connection slot reserved by <see cref="TryAdmit"/>.
        /// </summary>
        internal void ReleaseClient(string clientKey)
        {
            lock (_admissionLock)
            {
                // Clamped at zero so an unmatched release cannot drive the count negative and open
                // extra slots past the limit.
                _admittedConnections = Math.Max(0, _admittedConnections - 1);

                if (_clientConnectionCounts.TryGetValue(clientKey, out int count))
                {
                    // An entry is removed once its count reaches zero, so the per-client table
                    // holds only clients with live connections and cannot grow with every address
                    // ever seen.
                    if (count <= 1)
                    {
                        _clientConnectionCounts.Remove(clientKey);
                    }
                    else
                    {
                        _clientConnectionCounts[clientKey] = count - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Registers a connection with the proxy, so it can be listed and <see cref="Stop"/> can abort connections
        /// that are still relaying.
        /// </summary>
        internal void AddConnection(INpActiveConnection connection)
        {
            ActiveConnections[connection.Id] = connection;
        }

        /// <summary>
        /// Removes a connection registered by <see cref="AddConnection"/>.
        /// </summary>
        internal void RemoveConnection(INpActiveConnection connection)
        {
            ActiveConnections.TryRemove(connection.Id, out _);
        }

        /// <summary>
        /// Gets whether the endpoint is inside its back-off window.
        /// </summary>
        private bool IsFailing(NpEndpoint endpoint)
        {
            if (EndpointStatistics.TryGetValue(endpoint.Id, out NpProxyEndpointStatistics? statistics)
                && statistics.LastFailure != null)
            {
                return DateTime.UtcNow - statistics.LastFailure.Value < _failureBackoff;
            }

            return false;
        }

        /// <summary>
        /// Gets the endpoints to try (in order) for a new connection.
        /// </summary>
        internal List<NpEndpoint> GetEndpointAttemptOrder(string clientKey)
        {
            List<NpEndpoint> endpoints = Configuration.Endpoints.Collection.Where((o) => o.Enabled).ToList();

            if (endpoints.Count == 0)
            {
                return endpoints;
            }

            List<NpEndpoint> ordered;

            switch (Configuration.Endpoints.ConnectionPattern)
            {
                case ConnectionPattern.RoundRobin:
                    // The counter is incremented before use, so the first connection after a start
                    // begins at index 1 rather than 0. Casting to ulong keeps the modulo
                    // non-negative even after the long wraps; with 3 endpoints and a counter of 4
                    // the order is endpoints 1, 2, 0.
                    int nextIndex = (int)((ulong)Interlocked.Increment(ref _roundRobinCounter) % (ulong)endpoints.Count);
                    ordered = new List<NpEndpoint>();
                    ordered.AddRange(endpoints.Skip(nextIndex));
                    ordered.AddRange(endpoints.Take(nextIndex));
                    break;
                case ConnectionPattern.LessConnections:
                    // Endpoints without statistics count as having no connections and sort first.
                    ordered = endpoints.OrderBy((o) =>
                        EndpointStatistics.TryGetValue(o.Id, out var endpointStats) ? endpointStats.CurrentConnections : 0).ToList();
                    break;
                default:
                    ordered = endpoints;
                    break;
            }

            //Endpoints that failed recently are tried last, rather than dropped: when everything is failing, retrying
            //them all is what gets the client a connection back as soon as one recovers.
            ordered = ordered.OrderBy((o) => IsFailing(o) ? 1 : 0).ToList();

            if (Configuration.UseStickySessions && _stickySessions != null
                && _stickySessions.TryGetValue(clientKey, out NpStickySession? session) && session != null)
            {
                NpEndpoint? sticky = ordered.FirstOrDefault((o) => o.Id == session.EndpointId)
                    ?? ordered.FirstOrDefault((o) => o.Address == session.Address && o.Port == session.Port);

                // A sticky endpoint inside its back-off window is left where the failure ordering
                // put it, at the back.
                if (sticky != null && IsFailing(sticky) == false)
                {
                    //A sticky session is still sticky: the client goes back to where it was when that endpoint is up,
                    //and to a live endpoint when it is not, rather than being left without one.
                    ordered.Remove(sticky);
                    ordered.Insert(0, sticky);
                }
            }

            return ordered;
        }

        internal void RememberStickySession(string clientKey, NpEndpoint endpoint)
        {
            if (Configuration.UseStickySessions == false)
            {
                return;
            }

            // A zero or negative expiration falls back to one hour; the expiry is sliding, so each
            // use extends it.
            int expiration = Configuration.StickySessionCacheExpiration > 0 ? Configuration.StickySessionCacheExpiration : 3600;

            // Does nothing while the proxy is stopped, since the cache exists only between a start
            // and a release.
            _stickySessions?.Set(clientKey, new NpStickySession(endpoint.Id, endpoint.Address, endpoint.Port),
                new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(expiration), Size = 1 });
        }
    }
}
