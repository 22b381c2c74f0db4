using NetProxy.Library;
using NetProxy.Library.Utilities;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Service.Proxy;

/// <summary>
/// One accept loop on one port, shared by every proxy that listens on that port.
/// <para>
/// Proxies may only share a port when they are all HTTP or all HTTPS, each answers to its own host names,
/// and at most one of them has no host names and so is the default for the port.
/// Otherwise a second proxy on the port is refused.
/// </para>
/// </summary>
internal class NpProxyListener
{
    /// <summary>
    /// Guards the registry of listeners.
    /// </summary>
    private static readonly object _registryLock = new();

    private static readonly Dictionary<string, NpProxyListener> _registry = [];

    private readonly string _key;
    private readonly CancellationTokenSource _stopSource = new();
    private TcpListener? _listener;
    private Task? _acceptTask;
    /// <summary>
    /// Always replaced as a whole array and never changed in place, so a reader holding the old
    /// array still sees a complete list.
    /// </summary>
    private NpProxy[] _routes = [];

    /// <summary>
    /// The proxies that answer for connections to this listener's port, in no particular order.
    /// </summary>
    public IReadOnlyList<NpProxy> Routes => Volatile.Read(ref _routes);

    /// <summary>
    /// Signalled when the listener is stopped, so anything waiting on it lets go.
    /// </summary>
    public CancellationToken StopToken => _stopSource.Token;

    /// <summary>
    /// A plain description of where this listener is, for the logs.
    /// </summary>
    public string Description
    {
        get
        {
            // Endpoints that are not IP endpoints are shown as they are.
            if (_listener?.LocalEndpoint is not IPEndPoint ip)
            {
                return $"{_listener?.LocalEndpoint}";
            }

            var anyAddress = ip.Address.Equals(IPAddress.Any) || ip.Address.Equals(IPAddress.IPv6Any);
            var family = _listener!.Server.AddressFamily == AddressFamily.InterNetworkV6 && _listener.Server.DualMode
                ? "IPv4 and IPv6"
                : ip.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";

            return anyAddress ? $"port {ip.Port} ({family})" : NpNetwork.FormatHostPort(ip.Address.ToString(), ip.Port);
        }
    }

    private NpProxyListener(string key, TcpListener listener)
    {
        _key = key;
        _listener = listener;
    }

    /// <summary>
    /// Attaches a proxy to a listener on its port, creating and starting the listener if there is not one.
    /// </summary>
    public static NpProxyListener Attach(NpProxy proxy, TcpListener requested)
    {
        // The conflict check, the new route and the registration all happen under one lock, so two
        // proxies cannot both pass the check for the same port.
        lock (_registryLock)
        {
            var key = GetKey(requested);

            if (_registry.TryGetValue(key, out var listener))
            {
                if (listener.FindConflict(proxy) is { } conflict)
                {
                    throw new InvalidOperationException(conflict);
                }

                listener.AddRoute(proxy);
                return listener;
            }

            // If Start throws, the listener is never registered, so no entry is left for a port
            // that did not open.
            listener = new NpProxyListener(key, requested);

            // Start may swap in an IPv4-only TcpListener, but the key stays the one taken from the
            // requested listener.
            listener.Start(proxy);

            listener.AddRoute(proxy);

            _registry[key] = listener;

            return listener;
        }
    }

    /// <summary>
    /// Detaches a proxy, stopping the listener when nothing is left on it.
    /// </summary>
    public void Detach(NpProxy proxy)
    {
        lock (_registryLock)
        {
            // Removes by reference; a proxy that is not on the list leaves it as it was.
            Volatile.Write(ref _routes, _routes.Where(o => !ReferenceEquals(o, proxy)).ToArray());

            // Only drops the entry if it still points at this listener, so a newer listener under
            // the same key is kept.
            if (_routes.Length == 0 && _registry.TryGetValue(_key, out var registered) && ReferenceEquals(registered, this))
            {
                _registry.Remove(_key);
            }

            // Stop runs under the registry lock and can hold it for up to five seconds while the
            // accept loop winds down.
            if (_routes.Length == 0)
            {
                Stop();
            }
        }
    }

    private static string GetKey(TcpListener listener)
    {
        var ip = (IPEndPoint)listener.LocalEndpoint;

        return $"{ip.Address}|{ip.Port}|{(listener.Server.DualMode ? "dual" : "single")}";
    }

    private void AddRoute(NpProxy proxy)
    {
        Volatile.Write(ref _routes, [.. _routes, proxy]);
    }

    /// <summary>
    /// Why a proxy may not share a port with those already on it, or <see langword="null"/> if it may.
    /// </summary>
    private string? FindConflict(NpProxy proxy)
    {
        // The array is read once so every check below sees the same routes.
        var existing = _routes;
        var port = proxy.Configuration.ListenPort;

        if (existing.Length == 0)
        {
            return null;
        }

        var otherName = existing[0].Configuration.Name;
        var basis = $"Port {port} is already in use by proxy '{otherName}'.";

        //  Nothing to tell proxies that may take anything apart, so no sharing with one.
        if (proxy.EffectiveTrafficType == TrafficType.Tcp || existing.Any(o => o.EffectiveTrafficType == TrafficType.Tcp))
        {
            return $"{basis} Only HTTP and HTTPS proxies can share a port.";
        }

        if (existing.Any(o => o.TerminatesTls != proxy.TerminatesTls))
        {
            return $"{basis} Proxies can only share a port if they are all HTTP or all HTTPS.";
        }

        foreach (var other in existing)
        {
            // Two defaults would leave a connection with no matching host name and no single proxy
            // to hand it to.
            if (other.IsDefaultForPort && proxy.IsDefaultForPort)
            {
                return $"{basis} To share a port, give each proxy host names (only one can have none, and be the default).";
            }

            // Only identical patterns count as a clash here.
            if (other.HostPatterns.Intersect(proxy.HostPatterns).FirstOrDefault() is { } host)
            {
                return $"{basis} Both answer to the host name '{host}'.";
            }
        }

        return null;
    }

    /// <summary>
    /// Starts listening and accepting connections in the background with the proxy's listening options.
    /// </summary>
    private void Start(NpProxy proxy)
    {
        // If no option was given let the system determine the best value.
        var backlogSize = proxy.Configuration.AcceptBacklogSize > 0
            ? Math.Max(proxy.Configuration.AcceptBacklogSize, 128) : int.MaxValue;

        try
        {
            _listener!.Start(backlogSize);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressFamilyNotSupported
                                         && _listener!.Server.AddressFamily == AddressFamily.InterNetworkV6
                                         && _listener.Server.DualMode)
        {
            //  The machine cannot listen on IPv6 (it is off), so listen on IPv4 alone rather than fail outright.
            Singletons.Logging.Write(NpLogging.Severity.Warning,
                    $"IPv6 is not available for proxy '{proxy.Configuration.Name}', listening on IPv4 only.");

            // The dual-mode socket is closed before an IPv4 listener is opened on the same port.
            try { _listener.Stop(); } catch { }

            _listener = new TcpListener(IPAddress.Any, proxy.Configuration.ListenPort);
            _listener.Start(backlogSize);
        }

        _acceptTask = Task.Run(AcceptLoopAsync);
    }

    private void Stop()
    {
        try
        {
            // Cancelled first so the accept loop sees the token and treats the socket errors from
            // stopping as a stop, not a failure.
            _stopSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try { _listener?.Stop(); } catch { }
        // Waits at most five seconds; if the loop has not ended by then it is left to finish on
        // its own.
        try { _acceptTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
    }

    private async Task AcceptLoopAsync()
    {
        while (!StopToken.IsCancellationRequested)
        {
            TcpClient? client = null;

            try
            {
                client = await _listener!.AcceptTcpClientAsync(StopToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (StopToken.IsCancellationRequested || ex.SocketErrorCode == SocketError.OperationAborted)
            {
                break;
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning,
                        $"Failed to accept a connection on {Description}: {ex.Message}");

                // A short pause so an error that keeps repeating does not spin the loop.
                await Task.Delay(100);
                continue;
            }

            try
            {
                client.NoDelay = true;

                //  When the only proxy on the port is its default, the connection is handed that proxy up front;
                //  otherwise the proxy is chosen once the connection has been read.
                var routes = Routes;

                if (routes.Count == 0)
                {
                    //  The route list might be empty if the proxy was disabled in the window between it
                    //  enabling the port and the acceptance of the client.

                    client.Dispose();
                    continue;
                }

                // RunAsync is not awaited, so the loop goes straight back to accepting. From here
                // the connection owns the client.
                new NpProxyConnection(this, client,
                    routes.Count == 1 && routes[0].IsDefaultForPort ? routes[0] : null).RunAsync();
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write($"Failed to start a connection on {Description}", ex);

                // The client is disposed here only because starting the connection failed.
                try { client.Dispose(); } catch { }
            }
        }
    }
}
