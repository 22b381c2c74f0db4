/*
 * Handles one accepted client connection from start to close. The run picks a proxy, either fixed
 * by the listener or chosen from the TLS SNI name or the HTTP Host header on a shared port, and
 * may terminate TLS. It then admits the client against the proxy's limits, asks plugins for a
 * verdict and tries endpoints in order until one connects. Two concurrent pumps then relay bytes
 * through plugin hooks and HTTP header rewriting. State such as the disconnect reason, byte
 * counters and the last-activity time is shared by the pumps, the idle watcher and Abort, so
 * counters go through Interlocked and client writes go through one lock. CloseAsync always runs
 * last; it notifies plugins, disposes sockets, undoes admission and completes Completion.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using NetProxy.Library;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using NetProxy.Service.Http;
using NetProxy.Service.Http.Http2;
using NetProxy.Service.Plugins;

namespace NetProxy.Service.Proxy;

/// <summary>
/// Connection to the proxy from a client.
/// </summary>
internal sealed class NpProxyConnection : INpConnection, INpActiveConnection
{
    /// <summary>
    /// Bounds both TLS handshakes and the wait for the first request bytes when routing by Host
    /// header.
    /// </summary>
    private static readonly TimeSpan _handshakeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Applies to each endpoint attempt on its own, so three unreachable endpoints can take about
    /// 30 seconds in all.
    /// </summary>
    private static readonly TimeSpan _endpointConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly NpProxyListener _listener;
    /// <summary>
    /// Null until routing picks a proxy when the listener serves several routes on one port; set by
    /// SelectTlsOptions or PeekAndRouteAsync.
    /// </summary>
    private NpProxy? _proxy;
    private readonly TcpClient _client;
    /// <summary>
    /// Linked to the proxy's stop token, or the listener's when no proxy is fixed yet, so stopping
    /// either one cancels every wait on this connection.
    /// </summary>
    private readonly CancellationTokenSource _abort;
    /// <summary>
    /// Continuations run asynchronously so that code awaiting Completion does not run inline inside
    /// Finish.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Shared by the request-side and response-side HTTP/1 parsers, so the response parser can
    /// learn which requests were HEAD.
    /// </summary>
    private readonly ConcurrentQueue<string> _requestVerbs = new();
    private readonly string _clientKey;
    private readonly string _clientDisplay;
    /// <summary>
    /// Written by both pumps and read by the idle watcher and the grid, hence the Interlocked
    /// access.
    /// </summary>
    private long _lastActivityTicks = DateTime.UtcNow.Ticks;
    private bool _clientIsHttp2;
    /// <summary>
    /// Bytes already read from the client while routing or detecting HTTP/2; the client-to-endpoint
    /// pump sends them before it reads anything new.
    /// </summary>
    private byte[]? _initialClientBytes;
    /// <summary>
    /// True once PeekAndRouteAsync has consumed the start of the stream, which makes
    /// DetectClientHttp2Async skip its own read.
    /// </summary>
    private bool _peeked;
    /// <summary>
    /// Set only after TryAdmit succeeds; Finish releases the client slot and removes the connection
    /// only when this is set.
    /// </summary>
    private bool _admitted;
    /// <summary>
    /// Set just before the plugins' ConnectingAsync call; CloseAsync sends the disconnect
    /// notifications only when this is set.
    /// </summary>
    private bool _connecting;
    private NpPluginSet _plugins = NpPluginSet.Empty;
    private NpDisconnectReason _disconnectReason = NpDisconnectReason.Completed;
    private string? _hostName;
    private NpEndpointInfo? _endpointInfo;
    private readonly ConcurrentDictionary<string, object?> _state = new();
    private Stream? _clientStream;
    /// <summary>
    /// Serialises writes to the client stream, because the endpoint-to-client pump and plugin
    /// replies from the other pump can write at the same time.
    /// </summary>
    private readonly SemaphoreSlim _clientWriteLock = new(1, 1);
    private readonly List<NpEndpointFailure> _endpointFailures = new();
    /// <summary>
    /// Used in log messages that can be written before a proxy has been chosen.
    /// </summary>
    private string ProxyName => _proxy?.Configuration.Name ?? "(not chosen yet)";

    /// <summary>
    /// Uniquely identifies this connection.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// The address of the client, without any interface qualifier, used for limits, stickiness and the like.
    /// </summary>
    public string ClientKey => _clientKey;

    /// <summary>
    /// The moment this connection was accepted.
    /// </summary>
    public DateTime StartDateTime { get; } = DateTime.UtcNow;

    /// <summary>
    /// The most recent moment the client or the endpoint sent anything.
    /// </summary>
    public DateTime LastActivityDateTime => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);
    /// <summary>
    /// Set only when an endpoint connects; stays null while earlier endpoints are being tried.
    /// </summary>
    private TcpClient? _endpointClient;
    private Stream? _endpointStream;
    private NpProxyEndpointStatistics? _endpointStatistics;
    /// <summary>
    /// Bytes read from the client, before plugins or rewriting change them.
    /// </summary>
    private long _bytesIn;
    /// <summary>
    /// Bytes read from the endpoint.
    /// </summary>
    private long _bytesOut;
    private readonly string _listenAddress;
    private readonly int _listenPort;
    private readonly int _clientPort;
    /// <summary>
    /// The address actually reached, which may differ from the configured name; empty until
    /// connected.
    /// </summary>
    private string _endpointAddress;
    private int _endpointPort;

    public Task Completion => _completion.Task;

    /// <summary>
    /// The proxy is null when the listener routes several proxies on one port and the choice waits
    /// for the first bytes or the TLS hello.
    /// </summary>
    public NpProxyConnection(NpProxyListener listener, TcpClient client, NpProxy? proxy)
    {
        _listener = listener;
        _proxy = proxy;
        _client = client;
        _abort = CancellationTokenSource.CreateLinkedTokenSource(proxy?.StopToken ?? listener.StopToken);
        _listenAddress = string.Empty;
        _endpointAddress = string.Empty;

        // When the remote end point is not an IPEndPoint, the key falls back to its string form
        // and the client port stays 0.
        if (client.Client.RemoteEndPoint is IPEndPoint remote)
        {
            _clientKey = NpNetwork.Unmap(remote.Address).ToString();
            _clientDisplay = NpNetwork.FormatHostPort(_clientKey, remote.Port);
            _clientPort = remote.Port;
        }
        else
        {
            _clientKey = $"{client.Client.RemoteEndPoint}";
            _clientDisplay = _clientKey;
        }

        if (client.Client.LocalEndPoint is IPEndPoint local)
        {
            _listenAddress = NpNetwork.Unmap(local.Address).ToString();
            _listenPort = local.Port;
        }
    }

    /// <summary>
    /// The details of this connection, for the client windows.
    /// </summary>
    public Library.Payloads.NpConnectionGridItem GetGridItem()
    {
        // Null when the stream is not TLS, which FormatTls turns into an empty string.
        var clientTls = (_clientStream as SslStream)?.SslProtocol;
        var endpointTls = (_endpointStream as SslStream)?.SslProtocol;
        // Expects a proxy to have been chosen already.
        var type = _proxy!.EffectiveTrafficType;

        return new Library.Payloads.NpConnectionGridItem
        {
            Id = Id,
            StartDateTime = StartDateTime,
            LastActivityDateTime = LastActivityDateTime,
            SourceAddress = _clientKey,
            SourceHostName = NpHostNames.Get(_clientKey),
            SourcePort = _clientPort,
            ListenAddress = _listenAddress,
            ListenPort = _listenPort,
            DestinationAddress = _endpointAddress,
            DestinationHostName = NpHostNames.Get(_endpointAddress),
            DestinationPort = _endpointPort,
            Protocol = type.ToString(),
            Version = type is TrafficType.Http or TrafficType.Https
                ? _clientIsHttp2 ? "HTTP/2" : "HTTP/1.x"
                : string.Empty,
            ClientTls = FormatTls(clientTls),
            EndpointTls = FormatTls(endpointTls),
            IsConnectedToEndpoint = _endpointStream != null,
            BytesIn = (ulong)Interlocked.Read(ref _bytesIn),
            BytesOut = (ulong)Interlocked.Read(ref _bytesOut)
        };
    }

    /// <summary>
    /// Gives short names for TLS 1.2 and 1.3 and the enum's own text for any other protocol; for
    /// example, Tls13 yields "TLS 1.3", and both null and None yield "".
    /// </summary>
    private static string FormatTls(SslProtocols? protocol)  =>
        protocol switch
        {
            null => string.Empty,
            SslProtocols.None => string.Empty,
            SslProtocols.Tls13 => "TLS 1.3",
            SslProtocols.Tls12 => "TLS 1.2",
            _ => protocol.ToString() ?? string.Empty
        };

    /// <summary>
    /// Stops the connection abnormally.
    /// </summary>
    public void Abort()
    {
        // Cancelling first makes every awaited read, write and delay end; the token source may
        // already be disposed by Finish, which is ignored.
        try
        {
            _abort.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            // Close with a zero timeout drops the socket at once so pending reads on either side
            // end, even when they do not observe the token.
            _client.Client?.Close(0);
        }
        catch
        {
        }

        try
        {
            // Null before an endpoint connects; any error from a socket that is already closing is
            // ignored.
            _endpointClient?.Client?.Close(0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the connection from accept to close: route and terminate TLS where needed, admit, ask the plugins,
    /// connect to an endpoint, relay both ways, then close and tell the plugins.
    /// </summary>
    public async Task RunAsync()
    {
        // Each early return still goes through CloseAsync in the finally block.
        try
        {
            // On a shared port the routes either all terminate TLS (the SNI name picks the proxy) or none does (the
            // Host header picks it).
            if (_proxy?.TerminatesTls ?? _listener.Routes.Any(o => o.TerminatesTls))
            {
                if (!await TerminateClientTlsAsync())
                {
                    return;
                }
            }
            else
            {
                // Without TLS the raw network stream is used; peeking at it is needed only when no
                // proxy is fixed for this listener.
                _clientStream = _client.GetStream();
                if (_proxy is null && !await PeekAndRouteAsync())
                {
                    return;
                }
            }

            // Admission needs the proxy to be known, so it comes after routing; HTTP/2 detection
            // comes after admission so refused clients are not read.
            if (!await AdmitAsync() || !await DetectClientHttp2Async())
            {
                return;
            }

            // Set before the verdict so a plugin that refuses still receives the matching
            // disconnect notifications in CloseAsync.
            _connecting = true;
            var verdict = await _plugins.ConnectingAsync(this);
            if (verdict.Allowed is false)
            {
                _disconnectReason = NpDisconnectReason.Denied;
                Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} was refused by a plugin. {verdict.Reason}");
                return;
            }

            // Only reached after the client TLS handshake has completed.
            if (_clientStream is SslStream)
            {
                await _plugins.ClientTlsEstablishedAsync(this);
            }

            if (!await ConnectToEndpointAsync())
            {
                // Set before the plugin answer is sent; AnswerUnavailableAsync restores it after
                // FinishAnsweringClientAsync changes it.
                _disconnectReason = NpDisconnectReason.EndpointUnavailable;
                await AnswerUnavailableAsync();
                return;
            }

            await _plugins.ConnectedAsync(this);

            // The two directions run concurrently; the connection ends when both pumps have
            // returned, each ending on end of stream, on error, or on Abort.
            await Task.WhenAll(
                PumpAsync(_clientStream!, _endpointStream!, ConnectionDirection.ClientToEndpoint, _initialClientBytes),
                PumpAsync(_endpointStream!, _clientStream!, ConnectionDirection.EndpointToClient));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or SocketException)
        {
            // Cancellation and socket errors count as an abort, unless a more specific reason was
            // recorded first.
            MarkEnded(NpDisconnectReason.Aborted);
        }
        catch (Exception ex)
        {
            MarkEnded(NpDisconnectReason.Error);
            Singletons.Logging.Write($"Connection {Id} from {_clientDisplay} failed", ex);
        }
        finally
        {
            await CloseAsync();
        }
    }

    /// <summary>
    /// Plugins see DisconnectingAsync while the sockets are still open and DisconnectedAsync after
    /// they close, with the duration and byte totals; each finally makes sure the sockets close and
    /// Finish runs even when a plugin throws.
    /// </summary>
    private async Task CloseAsync()
    {
        try
        {
            if (_connecting)
            {
                await _plugins.DisconnectingAsync(this, _disconnectReason);
            }
        }
        finally
        {
            CloseSockets();
        }

        try
        {
            if (_connecting)
            {
                await _plugins.DisconnectedAsync(this, new NpDisconnectInfo(_disconnectReason,
                    DateTime.UtcNow - StartDateTime, Interlocked.Read(ref _bytesIn), Interlocked.Read(ref _bytesOut)));
            }
        }
        finally
        {
            Finish();
        }
    }

    private async Task<bool> AdmitAsync()
    {
        // The plugin set is taken here because on a shared port the proxy, and therefore its
        // plugins, is known only after routing.
        _plugins = _proxy!.Plugins;

        // On refusal _admitted stays false, so Finish does not release a slot that was never
        // taken.
        if (!_proxy.TryAdmit(_clientKey))
        {
            _disconnectReason = NpDisconnectReason.Denied;
            await _plugins.ConnectionRefusedAsync(_proxy.Info, _clientKey, "The proxy is at one of its connection limits.");
            return false;
        }

        _admitted = true;
        _proxy.AddConnection(this);
        _proxy.Statistics.ConnectionOpened();

        // The proxy may have stopped between routing and admission; the connection is already
        // registered, so returning false lets Finish undo the registration.
        if (_proxy.IsRunning is false)
        {
            _disconnectReason = NpDisconnectReason.Aborted;
            return false;
        }

        // Runs unawaited until the abort token is cancelled; it stops by itself when the proxy has
        // no idle timeout.
        _ = IdleWatchAsync();

        Singletons.Logging.Write(NpLogging.Severity.Info, $"Proxy '{_proxy.Configuration.Name}' accepted {_clientDisplay} ({Id}).");
        return true;
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Keeps the first specific reason; for example, an IdleTimeout set before Abort is not
    /// overwritten by the Aborted that the cancelled pumps report.
    /// </summary>
    private void MarkEnded(NpDisconnectReason reason)
    {
        if (_disconnectReason == NpDisconnectReason.Completed)
        {
            _disconnectReason = reason;
        }
    }

    // ----------------------------------------------------------------- INpConnection

    NpProxyInfo INpConnection.Proxy => _proxy!.Info;
    DateTime INpConnection.StartedUtc => StartDateTime;
    string INpConnection.ClientAddress => _clientKey;
    int INpConnection.ClientPort => _clientPort;
    string INpConnection.ListenAddress => _listenAddress;
    int INpConnection.ListenPort => _listenPort;
    string? INpConnection.HostName => _hostName;
    string? INpConnection.ClientTls => NullIfEmpty(FormatTls((_clientStream as SslStream)?.SslProtocol));
    string? INpConnection.EndpointTls => NullIfEmpty(FormatTls((_endpointStream as SslStream)?.SslProtocol));
    bool INpConnection.IsHttp2 => _clientIsHttp2;
    NpEndpointInfo? INpConnection.Endpoint => _endpointInfo;
    long INpConnection.BytesFromClient => Interlocked.Read(ref _bytesIn);
    long INpConnection.BytesFromEndpoint => Interlocked.Read(ref _bytesOut);
    IDictionary<string, object?> INpConnection.State => _state;

    /// <summary>
    /// Same effect as a plugin asking a pump to close: the reason is recorded, then both sockets
    /// are dropped.
    /// </summary>
    void INpConnection.Close(string reason)
    {
        _disconnectReason = NpDisconnectReason.ClosedByPlugin;
        Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} was closed by a plugin: {reason}");
        Abort();
    }

    /// <summary>
    /// Plugins get null rather than an empty string for a connection without TLS.
    /// </summary>
    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    private async Task<bool> TerminateClientTlsAsync()
    {
        // Set before the handshake so CloseSockets disposes the SslStream even if the handshake
        // fails.
        var ssl = new SslStream(_client.GetStream());
        _clientStream = ssl;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
        timeout.CancelAfter(_handshakeTimeout);

        try
        {
            // Options are chosen per client hello so the SNI name can pick both the proxy and its
            // certificate.
            await ssl.AuthenticateAsServerAsync(
                new ServerOptionsSelectionCallback((_, hello, _, _) => ValueTask.FromResult(SelectTlsOptions(hello.ServerName))),
                null,
                timeout.Token);

            // ALPN decides HTTP/2 on TLS connections; no preface check is made later, because
            // DetectClientHttp2Async skips proxies that terminate TLS.
            _clientIsHttp2 = ssl.NegotiatedApplicationProtocol == SslApplicationProtocol.Http2;
            return true;
        }
        catch (AuthenticationException ex)
        {
            Singletons.Logging.Write(NpLogging.Severity.Warning, $"TLS handshake with {_clientDisplay} failed on proxy '{ProxyName}': {ex.InnerException?.Message ?? ex.Message}");
            return false;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // A cancellation caused by the handshake timeout is logged; one caused by Abort or a
            // proxy stop is not.
            if (_abort.IsCancellationRequested is false)
            {
                Singletons.Logging.Write(NpLogging.Severity.Info, $"TLS handshake with {_clientDisplay} on proxy '{ProxyName}' did not complete: {ex.GetBaseException().Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// Runs inside the handshake. When the proxy is not fixed, the SNI name picks the route, and a
    /// missing route or certificate throws AuthenticationException so the handshake fails. A
    /// successful match fixes _proxy and the normalised host name for the rest of the connection.
    /// </summary>
    private SslServerAuthenticationOptions SelectTlsOptions(string? serverName)
    {
        var proxy = _proxy ?? NpHostRouter.Match(_listener.Routes, serverName)
            ?? throw new AuthenticationException($"No proxy on this port answers to the host name '{serverName}'.");

        var certificate = proxy.GetCertificate(serverName)
            ?? throw new AuthenticationException($"Proxy '{proxy.Configuration.Name}' has no certificate for the host name '{serverName}'.");

        _proxy = proxy;
        _hostName = NpHostMatcher.Normalize(serverName);

        return new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            ApplicationProtocols = proxy.Configuration.AllowHttp2
                ? new List<SslApplicationProtocol> { SslApplicationProtocol.Http2, SslApplicationProtocol.Http11 }
                : new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
            ClientCertificateRequired = false,
            EnabledSslProtocols = SslProtocols.None,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        };
    }

    /// <summary>
    /// Reads from the client until either the full HTTP/2 client preface or a Host header is seen,
    /// the held bytes reach NpHostRouter.MaxHeaderBytes, the client closes, or the handshake
    /// timeout fires. The held bytes are kept for replay, so the endpoint still receives the whole
    /// request. A matched route sets the proxy; otherwise the client gets a 404 and the connection
    /// ends.
    /// </summary>
    private async Task<bool> PeekAndRouteAsync()
    {
        byte[] preface = Http2StreamParser.ClientPrefaceBytes;
        var held = new MemoryStream();
        byte[] buffer = new byte[4096];
        string? host = null;
        bool isHttp2 = false;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
        timeout.CancelAfter(_handshakeTimeout);

        try
        {
            while (held.Length < NpHostRouter.MaxHeaderBytes)
            {
                int read = await _clientStream!.ReadAsync(buffer.AsMemory(), timeout.Token);
                if (read <= 0)
                {
                    break;
                }

                Touch();
                held.Write(buffer, 0, read);

                // GetBuffer avoids a copy; the span is cut to Length because the underlying array
                // can be larger.
                var view = held.GetBuffer().AsSpan(0, (int)held.Length);

                // A partial preface must match as far as it goes; for example, after 5 bytes only
                // the first 5 preface bytes are compared, and reading continues until the full
                // preface length is reached.
                int comparable = Math.Min(view.Length, preface.Length);
                if (view[..comparable].SequenceEqual(preface.AsSpan(0, comparable)))
                {
                    if (comparable == preface.Length)
                    {
                        isHttp2 = true;
                        // An HTTP/2 preface carries no Host header here, so host stays null and
                        // Match decides from that.
                        break;
                    }

                    continue;
                }

                // Reached only once the bytes stop looking like an HTTP/2 preface.
                if (NpHostRouter.TryReadHost(view, out host))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (_abort.IsCancellationRequested is false)
        {
            Singletons.Logging.Write(NpLogging.Severity.Info, $"{_clientDisplay} did not send a request on {_listener.Description} in time and is closed.");
            return false;
        }

        // The client closed without sending anything, so nothing is logged or answered.
        if (held.Length == 0)
        {
            return false;
        }

        var target = NpHostRouter.Match(_listener.Routes, host);
        if (target is null)
        {
            Singletons.Logging.Write(NpLogging.Severity.Warning,
                $"No proxy on {_listener.Description} answers to the host name '{host ?? "(none)"}' asked for by {_clientDisplay}.");
            try
            {
                // Best effort: the client may already have gone, and the connection ends either
                // way.
                await _clientStream!.WriteAsync("HTTP/1.1 404 Not Found\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), _abort.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
            }
            return false;
        }

        _proxy = target;
        _hostName = host;
        _initialClientBytes = held.ToArray();
        // A preface sent to a proxy that does not allow HTTP/2 is relayed as plain bytes without
        // HTTP/2 parsing.
        _clientIsHttp2 = isHttp2 && target.Configuration.AllowHttp2;
        _peeked = true;

        return true;
    }

    /// <summary>
    /// Checks activity every quarter of the timeout, kept between 0.25 and 5 seconds; for example,
    /// 60 s gives a 5 s interval, 2 s gives 0.5 s, and 1 s gives 0.25 s. When nothing has moved for
    /// the full timeout, it records the reason, tells the plugins and aborts.
    /// </summary>
    private async Task IdleWatchAsync()
    {
        var timeoutSeconds = _proxy!.Configuration.IdleTimeoutSeconds;

        // Zero or a negative value turns idle closing off for this proxy.
        if (timeoutSeconds <= 0)
        {
            return;
        }

        var limit = TimeSpan.FromSeconds(timeoutSeconds);
        var interval = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds / 4.0, 0.25, 5.0));

        try
        {
            while (true)
            {
                // Cancelled by Abort or by CloseSockets, which ends the loop through the catch
                // below.
                await Task.Delay(interval, _abort.Token);

                if (DateTime.UtcNow - LastActivityDateTime < limit)
                {
                    continue;
                }

                Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} on proxy '{_proxy.Configuration.Name}' was idle for {timeoutSeconds} seconds and is closed.");

                // Set before Abort so MarkEnded in the pumps keeps IdleTimeout as the reason.
                _disconnectReason = NpDisconnectReason.IdleTimeout;
                await _plugins.IdleTimeoutAsync(this);
                Abort();
                break;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// For plain HTTP proxies that allow HTTP/2 on connections not already peeked, it reads up to
    /// the preface length and stops at the first byte that differs. For example, an HTTP/1 request
    /// like "GET /..." differs at once, so only that first chunk is held. Every byte read is kept
    /// in _initialClientBytes for the pump to replay. It returns false only when the client closes
    /// before sending anything.
    /// </summary>
    private async Task<bool> DetectClientHttp2Async()
    {
        if (_peeked || _proxy!.TerminatesTls || _proxy.EffectiveTrafficType != TrafficType.Http || _proxy.Configuration.AllowHttp2 is false)
        {
            return true;
        }

        byte[] preface = Http2StreamParser.ClientPrefaceBytes;
        byte[] held = new byte[preface.Length];
        int count = 0;

        while (count < preface.Length)
        {
            // The read is limited to the bytes still missing, so no request bytes beyond the
            // preface are consumed here.
            int read = await _clientStream!.ReadAsync(held.AsMemory(count), _abort.Token);
            if (read <= 0)
            {
                break;
            }

            Touch();
            count += read;

            if (held.AsSpan(0, count).SequenceEqual(preface.AsSpan(0, count)) is false)
            {
                break;
            }
        }

        if (count == 0)
        {
            return false;
        }

        // Only a complete, exact preface counts; a client that closes partway through is treated
        // as HTTP/1.
        _clientIsHttp2 = count == preface.Length && held.AsSpan().SequenceEqual(preface);
        _initialClientBytes = held.AsSpan(0, count).ToArray();

        return true;
    }

    /// <summary>
    /// Tries the endpoints in turn until one accepts the connection.
    /// </summary>
    private async Task<bool> ConnectToEndpointAsync()
    {
        var proxy = _proxy!;
        var order = proxy.GetEndpointAttemptOrder(_clientKey);
        var attempts = new List<string>();
        _endpointFailures.Clear();

        // With a single endpoint there is nothing to reorder, so the hook is not called.
        if (order.Count > 1)
        {
            var reordering = new NpEndpointOrderEventArgs(this,
                order.Select(o => new NpEndpointInfo(o.Id, o.Address, o.Port, o.TrafficType == TrafficType.Https)));

            await _plugins.EndpointsOrderingAsync(reordering);

            if (reordering.IsChanged)
            {
                var byId = order.ToDictionary(o => o.Id);
                // Ids the plugin added that are not in the original order are dropped, and
                // endpoints the plugin left out are not tried.
                order = reordering.Endpoints.Where(o => byId.ContainsKey(o.Id)).Select(o => byId[o.Id]).ToList();
            }
        }

        foreach (var endpoint in order)
        {
            _abort.Token.ThrowIfCancellationRequested();

            var info = new NpEndpointInfo(endpoint.Id, endpoint.Address, endpoint.Port, endpoint.TrafficType == TrafficType.Https);
            var verdict = await _plugins.EndpointConnectingAsync(this, info);
            if (verdict.Allowed is false)
            {
                attempts.Add($"{NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}: skipped. {verdict.Reason}");
                _endpointFailures.Add(new NpEndpointFailure(info, $"skipped. {verdict.Reason}"));
                continue;
            }

            var statistics = proxy.EndpointStatistics.GetOrAdd(endpoint.Id, _ => new NpProxyEndpointStatistics());
            // Reserved before the attempt; every path afterwards either calls Established or
            // ReleaseFailed.
            statistics.Reserve();

            TcpClient? client = null;

            try
            {
                client = await NpNetwork.ConnectAsync(endpoint.Address, endpoint.Port, _endpointConnectTimeout, _abort.Token);

                Stream stream = client.GetStream();

                if (endpoint.TrafficType == TrafficType.Https)
                {
                    // Wraps the TCP stream; on failure the wrapper disposes itself and the
                    // exception is handled below as a failed attempt.
                    stream = await StartEndpointTlsAsync(endpoint, stream);
                }

                _endpointClient = client;
                _endpointStream = stream;
                _endpointStatistics = statistics;
                _endpointPort = endpoint.Port;
                // Records the address actually connected, which may differ from the configured
                // host name, and falls back to the configured address when no IP is available.
                _endpointAddress = client.Client.RemoteEndPoint is IPEndPoint remote
                    ? NpNetwork.Unmap(remote.Address).ToString()
                    : endpoint.Address;

                statistics.Established();

                // Done only after TLS succeeds, so a client is never pinned to an endpoint whose
                // handshake failed.
                proxy.RememberStickySession(_clientKey, endpoint);

                _endpointInfo = info;

                await _plugins.EndpointConnectedAsync(this, info);

                Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} is connected to endpoint {NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}.");

                return true;
            }
            catch (OperationCanceledException) when (_abort.IsCancellationRequested)
            {
                statistics.ReleaseFailed();
                try { client?.Dispose(); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                // Read before ReleaseFailed so it reflects the state from before this failure; it
                // picks Info when statistics already hold a failure and Warning otherwise.
                bool everConnected = statistics.LastFailure.HasValue;

                statistics.ReleaseFailed();
                try { client?.Dispose(); } catch { }

                string line = $"{NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}: {ex.GetBaseException().Message}";
                attempts.Add(line);
                _endpointFailures.Add(new NpEndpointFailure(info, ex.GetBaseException().Message));
                await _plugins.EndpointConnectFailedAsync(this, info, ex.GetBaseException().Message);

                Singletons.Logging.Write(everConnected ? NpLogging.Severity.Info : NpLogging.Severity.Warning,
                    $"Proxy '{proxy.Configuration.Name}' could not connect to endpoint {line}");
            }
        }

        // The summary lists every attempt, skipped or failed, or says none were enabled when the
        // order was empty.
        Singletons.Logging.Write(NpLogging.Severity.Warning,
            $"Proxy '{proxy.Configuration.Name}' could not connect {_clientDisplay} to any endpoint"
            + (attempts.Count > 0 ? $" ({string.Join("; ", attempts)})." : " (there are none enabled)."));

        return false;
    }

    /// <summary>
    /// Sends a response only if a plugin supplies one; otherwise the client is simply closed. After
    /// a response the send side is shut down and the client is read until it closes or the
    /// five-second abort set by FinishAnsweringClientAsync fires.
    /// </summary>
    private async Task AnswerUnavailableAsync()
    {
        if (_clientStream is null)
        {
            return;
        }

        // The failure list is copied so the plugin gets a snapshot.
        var unavailable = new NpUnavailableEventArgs(this, _endpointFailures.ToList(), _clientIsHttp2 is false);
        await _plugins.EndpointsUnavailableAsync(unavailable);

        if (unavailable.Response is { } response)
        {
            await RespondToClientAsync(response);

            await FinishAnsweringClientAsync();

            // FinishAnsweringClientAsync records ClosedByPlugin; the real cause is restored here.
            _disconnectReason = NpDisconnectReason.EndpointUnavailable;

            try
            {
                var drain = new byte[4096];
                // Client data is read and discarded so the client can receive the response before
                // the socket closes.
                while (await _clientStream.ReadAsync(drain.AsMemory(), _abort.Token) > 0)
                {
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Opens TLS to the endpoint with the configured host as the target name. ALPN keeps both sides
    /// on one HTTP version: an HTTP/2 client offers only h2, and an HTTP/1 client on an
    /// HTTP/2-enabled proxy offers only http/1.1. When HTTP/2 is not allowed, no ALPN is sent.
    /// </summary>
    private async Task<Stream> StartEndpointTlsAsync(NpEndpoint endpoint, Stream stream)
    {
        var ssl = new SslStream(stream);

        var options = new SslClientAuthenticationOptions
        {
            TargetHost = NpNetwork.NormalizeHost(endpoint.Address),
        };

        if (_clientIsHttp2)
        {
            options.ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http2 };
        }
        else if (_proxy!.Configuration.AllowHttp2)
        {
            options.ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 };
        }

        if (endpoint.TlsValidateSSLCertificate is false)
        {
            options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
        timeout.CancelAfter(_handshakeTimeout);

        try
        {
            await ssl.AuthenticateAsClientAsync(options, timeout.Token);

            // An HTTP/2 client cannot be relayed to an endpoint that speaks HTTP/1, so the
            // handshake counts as failed.
            if (_clientIsHttp2 && ssl.NegotiatedApplicationProtocol != SslApplicationProtocol.Http2)
            {
                throw new AuthenticationException("The client is using HTTP/2 but the endpoint did not agree to it. Turn off [Allow HTTP/2] on the proxy, or enable HTTP/2 on the endpoint.");
            }

            return ssl;
        }
        catch (AuthenticationException ex) when (_clientIsHttp2 && ex.Message.Contains("did not agree") is false)
        {
            ssl.Dispose();

            throw new AuthenticationException($"The client is using HTTP/2 and the TLS handshake with the endpoint failed. This usually means the endpoint does not support HTTP/2. ({ex.InnerException?.Message ?? ex.Message})", ex);
        }
        catch
        {
            ssl.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies bytes from one side of the connection to the other, passing them through plugins and HTTP rewriting where configured.
    /// </summary>
    private async Task PumpAsync(Stream from, Stream to, ConnectionDirection direction, byte[]? initialBytes = null)
    {
        var configuration = _proxy!.Configuration;
        // At least as large as the replayed bytes, so the first copy below always fits.
        var buffer = new PumpBuffer(Math.Max(configuration.InitialBufferSize, initialBytes?.Length ?? 0));
        // Built here rather than earlier because the HTTP/2 scheme rewrite depends on whether the
        // endpoint stream is TLS, which is known only after connecting.
        var parser = CreateHttpParser(direction);
        var dataDirection = direction == ConnectionDirection.ClientToEndpoint ? NpDataDirection.ClientToEndpoint : NpDataDirection.EndpointToClient;
        bool draining = false;

        try
        {
            while (true)
            {
                int read;

                if (initialBytes != null)
                {
                    initialBytes.CopyTo(buffer.Bytes, 0);
                    read = initialBytes.Length;
                    initialBytes = null;
                }
                else
                {
                    read = await from.ReadAsync(buffer.Bytes.AsMemory(), _abort.Token);
                }

                if (read <= 0)
                {
                    // A clean end from this side is passed on as a send shutdown, so the other
                    // pump can still finish in its own direction.
                    FinishSending(to, direction);

                    return;
                }

                // After a plugin answered and asked to close, further client data is read only so
                // the client can end its side, and is discarded.
                if (draining)
                {
                    continue;
                }

                buffer.Length = read;
                Touch();

                if (direction == ConnectionDirection.ClientToEndpoint)
                {
                    Interlocked.Add(ref _bytesIn, read);
                    _proxy.Statistics.AddBytesRead(read);
                }
                else
                {
                    Interlocked.Add(ref _bytesOut, read);
                    // Endpoint-side bytes count toward the endpoint's statistics, client-side
                    // bytes toward the proxy's.
                    _endpointStatistics?.AddBytesRead(read);
                }

                int processable = read;

                if (_plugins.HasDataHooks)
                {
                    var received = new NpDataEventArgs(this, dataDirection,
                        buffer.Bytes.AsMemory(0, read),
                        from is SslStream, to is SslStream,
                        direction == ConnectionDirection.ClientToEndpoint && _clientIsHttp2 is false);

                    await _plugins.DataReceivedAsync(received);

                    if (received.CloseReason != null)
                    {
                        ClosedByPlugin(received.CloseReason);
                        return;
                    }

                    // The response is written under the client write lock, because the
                    // endpoint-to-client pump may be writing at the same time.
                    if (received.Response is { } response)
                    {
                        // The plugin is answering this client itself, so the request never reaches the endpoint.

                        await RespondToClientAsync(response);

                        if (received.CloseAfterResponse)
                        {
                            await FinishAnsweringClientAsync();

                            draining = true;
                        }

                        buffer.AutoResize(configuration.MaxBufferSize);
                        continue;
                    }

                    // A modification to empty data is treated as a drop.
                    if (received.IsDropped || (received.IsModified && received.Data.IsEmpty))
                    {
                        buffer.AutoResize(configuration.MaxBufferSize);
                        continue;
                    }

                    if (received.IsModified)
                    {
                        // The buffer grows only when the replacement does not fit, and AutoResize
                        // later keeps it within MaxBufferSize.
                        if (received.Data.Length > buffer.Bytes.Length)
                        {
                            buffer.Bytes = new byte[received.Data.Length];
                        }

                        received.Data.CopyTo(buffer.Bytes);
                        processable = received.Data.Length;
                    }
                }

                // The parser may return its own array and length, for example after rewriting
                // headers, so the write uses its result and not the buffer.
                var (bytes, length) = parser == null
                    ? (buffer.Bytes, processable)
                    : parser.Process(buffer.Bytes, processable);

                if (length > 0 && _plugins.HasDataHooks)
                {
                    var sending = new NpDataEventArgs(this, dataDirection,
                        bytes.AsMemory(0, length),
                        from is SslStream, to is SslStream,
                        false);

                    await _plugins.DataSendingAsync(sending);

                    if (sending.CloseReason != null)
                    {
                        ClosedByPlugin(sending.CloseReason);
                        return;
                    }

                    // Dropping sets the length to 0, so nothing is written, counted or reported as
                    // sent.
                    if (sending.IsDropped)
                    {
                        length = 0;
                    }
                    else if (sending.IsModified)
                    {
                        bytes = sending.Data.ToArray();
                        length = bytes.Length;
                    }
                }

                if (length > 0)
                {
                    // Only writes to the client need the lock, since plugin replies are sent there
                    // from the other pump; the endpoint stream has one writer.
                    if (direction == ConnectionDirection.EndpointToClient)
                    {
                        await _clientWriteLock.WaitAsync(_abort.Token);
                        try
                        {
                            await to.WriteAsync(bytes.AsMemory(0, length), _abort.Token);
                        }
                        finally
                        {
                            _clientWriteLock.Release();
                        }
                    }
                    else
                    {
                        await to.WriteAsync(bytes.AsMemory(0, length), _abort.Token);
                    }

                    Touch();

                    if (direction == ConnectionDirection.ClientToEndpoint)
                    {
                        _endpointStatistics?.AddBytesWritten(length);
                    }
                    else
                    {
                        _proxy.Statistics.AddBytesWritten(length);
                    }

                    if (_plugins.HasDataSentHook)
                    {
                        await _plugins.DataSentAsync(this, dataDirection, length);
                    }
                }

                buffer.AutoResize(configuration.MaxBufferSize);
            }
        }
        catch (OperationCanceledException)
        {
            MarkEnded(NpDisconnectReason.Aborted);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            MarkEnded(NpDisconnectReason.Aborted);
            Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} ({(direction == ConnectionDirection.ClientToEndpoint ? "client to endpoint" : "endpoint to client")}) ended: {ex.GetBaseException().Message}");
            // One failing direction aborts both, so the other pump does not keep waiting on a
            // read.
            Abort();
        }
        catch (Exception ex)
        {
            MarkEnded(NpDisconnectReason.Error);
            Singletons.Logging.Write($"Connection {Id} from {_clientDisplay} failed", ex);
            await _plugins.ErrorAsync(new NpPluginError($"Connection {Id} from {_clientDisplay} failed: {ex.GetBaseException().Message}", ex, _proxy.Info, this));
            Abort();
        }
    }

    /// <summary>
    /// Sends bytes the proxy says to reply with, and counts them as sent.
    /// </summary>
    private async Task RespondToClientAsync(ReadOnlyMemory<byte> response)
    {
        if (response.Length == 0)
        {
            return;
        }

        await _clientWriteLock.WaitAsync(_abort.Token);
        try
        {
            await _clientStream!.WriteAsync(response, _abort.Token);
        }
        finally
        {
            _clientWriteLock.Release();
        }

        Touch();
        _proxy!.Statistics.AddBytesWritten(response.Length);
    }

    /// <summary>
    /// Ends the reply to the client and lets it read until it closes the connection.
    /// </summary>
    private async Task FinishAnsweringClientAsync()
    {
        _disconnectReason = NpDisconnectReason.ClosedByPlugin;

        Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} was closed by a plugin after it answered the client.");

        await _clientWriteLock.WaitAsync(_abort.Token);
        try
        {
            try
            {
                if (_clientStream is SslStream ssl)
                {
                    await ssl.ShutdownAsync();
                }

                _client.Client?.Shutdown(SocketShutdown.Send);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // If the shutdown fails, the client is unreachable, so the whole connection is
                // dropped.
                Abort();
            }
        }
        finally
        {
            _clientWriteLock.Release();
        }

        _abort.CancelAfter(TimeSpan.FromSeconds(5));
    }

    private void ClosedByPlugin(string reason)
    {
        _disconnectReason = NpDisconnectReason.ClosedByPlugin;
        Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} was closed by a plugin: {reason}");
        Abort();
    }

    /// <summary>
    /// A plain network stream gets a send-side shutdown, so the peer sees end of stream while the
    /// other direction keeps flowing. A TLS stream cannot be half-closed this way, so the whole
    /// connection is aborted instead.
    /// </summary>
    private void FinishSending(Stream to, ConnectionDirection direction)
    {
        try
        {
            if (to is NetworkStream)
            {
                var socket = direction == ConnectionDirection.ClientToEndpoint ? _endpointClient?.Client : _client.Client;
                if (socket is null)
                {
                    return;
                }
                socket.Shutdown(SocketShutdown.Send);
            }
            else
            {
                Abort();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            Abort();
        }
    }

    /// <summary>
    /// Returns null whenever nothing would change, so those bytes are copied unparsed. Non-HTTP
    /// traffic never gets a parser. HTTP/2 gets one only for header rules, a scheme change or
    /// forwarded headers. HTTP/1 gets one for matching rules or forwarded headers, and on the
    /// request side for any enabled rule.
    /// </summary>
    private IHttpStreamProcessor? CreateHttpParser(ConnectionDirection direction)
    {
        if (_proxy!.EffectiveTrafficType != TrafficType.Http && _proxy.EffectiveTrafficType != TrafficType.Https)
        {
            return null;
        }

        var wanted = direction == ConnectionDirection.ClientToEndpoint ? HttpHeaderType.Request : HttpHeaderType.Response;
        bool hasRules = _proxy.Configuration.HttpHeaderRules.Collection.Any(o =>
            o.Enabled && (o.HeaderType == wanted || o.HeaderType == HttpHeaderType.Both));

        var forwarded = direction == ConnectionDirection.ClientToEndpoint && _proxy.Configuration.ForwardedHeaders != ForwardedHeadersMode.None
            ? new NpForwardedHeaders(_proxy.Configuration.ForwardedHeaders, _clientKey, _proxy.TerminatesTls ? "https" : "http")
            : null;

        if (_clientIsHttp2)
        {
            // For example, a plain client relayed to a TLS endpoint gives "http" and "https", so
            // request headers are rewritten to say "https"; responses never change the scheme.
            string clientScheme = _proxy.TerminatesTls ? "https" : "http";
            string endpointScheme = _endpointStream is SslStream ? "https" : "http";
            bool changeScheme = direction == ConnectionDirection.ClientToEndpoint && clientScheme != endpointScheme;

            if (hasRules is false && changeScheme is false && forwarded is null)
            {
                return null;
            }

            return new Http2StreamParser(_proxy.Configuration, direction == ConnectionDirection.ClientToEndpoint)
            {
                RequestScheme = changeScheme ? endpointScheme : null,
                Forwarded = forwarded,
            };
        }

        // HTTP/1 requests are read whenever any rule is on, so that the response side learns which of them were HEAD.
        if (hasRules is false && forwarded is null
            && (direction == ConnectionDirection.EndpointToClient || _proxy.Configuration.HttpHeaderRules.Collection.Any(o => o.Enabled) is false))
        {
            return null;
        }

        return new HttpStreamParser(_proxy.Configuration, direction, forwarded, _requestVerbs);
    }

    /// <summary>
    /// Cancels first so pending operations end, then disposes the streams before the TcpClients.
    /// Each step has its own try so one failure does not stop the rest.
    /// </summary>
    private void CloseSockets()
    {
        try
        {
            _abort.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _clientStream?.Dispose();
        }
        catch
        {
        }

        try
        {
            _client.Dispose();
        }
        catch
        {
        }

        try
        {
            _endpointStream?.Dispose();
        }
        catch
        {
        }

        try
        {
            _endpointClient?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs exactly once, at the end of CloseAsync. It closes the endpoint statistics and, when
    /// admitted, undoes AddConnection and the client's slot. It then disposes the abort token
    /// source, which is why Abort tolerates ObjectDisposedException, and completes Completion.
    /// </summary>
    private void Finish()
    {
        _endpointStatistics?.ConnectionClosed();

        if (_admitted)
        {
            _proxy!.Statistics.ConnectionClosed();
            _proxy.RemoveConnection(this);
            _proxy.ReleaseClient(_clientKey);
        }

        try
        {
            _abort.Dispose();
        }
        catch
        {
        }

        Singletons.Logging.Write(NpLogging.Severity.Info, $"Connection {Id} from {_clientDisplay} is closed.");
        _completion.TrySetResult();
    }
}
