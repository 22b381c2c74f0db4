/*
 * Relays datagrams between one UDP client and one endpoint. The listener hands each client
 * datagram to Enqueue, which copies it into a pooled buffer on a bounded queue. Start registers
 * the session and runs RunAsync, which asks plugins for admission, connects to the first endpoint
 * that plugins allow and that opens, and then drains the queue to the endpoint. A second task
 * reads endpoint replies and sends them back through the listener, and both directions pass
 * through the plugin data hooks. Abort cancels the shared token, completes the queue and disposes
 * the socket, after which RunAsync's finally runs EndAsync for cleanup and then completes
 * Completion.
 */
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using NetProxy.Service.Plugins;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// Serves both as the plugin-facing connection and as an active connection that the proxy can
    /// list, expire and abort.
    /// </summary>
    internal sealed class NpUdpSession : INpConnection, INpActiveConnection
    {
        /// <summary>
        /// The queue holds at most 1024 datagrams, and with FullMode Wait, TryWrite returns false
        /// when the queue is full instead of evicting older items, so Enqueue counts that datagram
        /// as dropped.
        /// </summary>
        private const int QueueCapacity = 1024;
        /// <summary>
        /// This is a 1 MiB ceiling on the payload bytes waiting in the queue, checked in Enqueue
        /// against _queuedBytes.
        /// </summary>
        private const long MaxQueuedBytes = 1024 * 1024;
        /// <summary>
        /// This timeout applies to each endpoint attempt separately, so a timed-out attempt moves
        /// on to the next endpoint in the order.
        /// </summary>
        private static readonly TimeSpan _endpointConnectTimeout = TimeSpan.FromSeconds(10);
        private readonly NpUdpListener _listener;
        private readonly NpProxy _proxy;
        private readonly IPEndPoint _client;
        private readonly string _clientKey;
        /// <summary>
        /// The source is linked to the proxy and listener stop tokens, so stopping either one
        /// cancels the queue read, the endpoint receive and any connect in progress, and EndAsync
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _abort;
        /// <summary>
        /// SingleReader holds because only RunAsync reads the queue, and SingleWriter relies on
        /// Enqueue not being called concurrently for one session.
        /// </summary>
        private readonly Channel<Datagram> _queue = Channel.CreateBounded<Datagram>(
            new BoundedChannelOptions(QueueCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        /// <summary>
        /// Continuations run asynchronously so that code awaiting Completion does not run inline
        /// inside EndAsync.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// This holds per-session plugin data, exposed as INpConnection.State, with ordinal key
        /// comparison.
        /// </summary>
        private readonly ConcurrentDictionary<string, object?> _state = new(StringComparer.Ordinal);

        private Socket? _endpointSocket;
        private NpEndpointInfo? _endpointInfo;
        private NpProxyEndpointStatistics? _endpointStatistics;
        private IPAddress? _endpointAddress;
        private Task? _endpointTask;
        private NpPluginSet _plugins = NpPluginSet.Empty;
        private NpDisconnectReason _reason;
        /// <summary>
        /// This is set at the start of RunAsync, and the disconnect hooks in EndAsync fire only
        /// when it is true.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// The field is written by Touch from Enqueue and both relay directions and read by
        /// LastActivityDateTime, so every access uses Interlocked.
        /// </summary>
        private long _lastActivityTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// The field is volatile because Enqueue and ExpireAsync read it from other threads while
        /// EndAsync sets it.
        /// </summary>
        private volatile bool _ended;
        /// <summary>
        /// This 0/1 flag is swapped with Interlocked.Exchange so that only the first ExpireAsync
        /// call proceeds.
        /// </summary>
        private int _expiring;
        /// <summary>
        /// The field is increased after a successful queue write and decreased once RunAsync has
        /// relayed that datagram.
        /// </summary>
        private long _queuedBytes;
        private long _bytesIn;
        private long _bytesOut;
        private long _datagramsDropped;
        /// <summary>
        /// These two fields form a fixed one-second rate window and are touched only inside
        /// Enqueue, without Interlocked.
        /// </summary>
        private long _windowStartTicks;
        private long _windowCount;

        public Guid Id { get; } = Guid.NewGuid();
        public DateTime StartDateTime { get; } = DateTime.UtcNow;

        public DateTime LastActivityDateTime => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

        public IPEndPoint Key { get; }

        public Task Completion => _completion.Task;

        public long DatagramsDropped => Interlocked.Read(ref _datagramsDropped);

        /// <summary>
        /// The client endpoint is where replies are sent, while the port reported for the client
        /// comes from Key and the text address from clientKey, which also keys refusals, sticky
        /// sessions and the client release.
        /// </summary>
        public NpUdpSession(NpUdpListener listener, NpProxy proxy, IPEndPoint client, IPEndPoint key, string clientKey)
        {
            _listener = listener;
            _proxy = proxy;
            _client = client;
            Key = key;
            _clientKey = clientKey;
            _abort = CancellationTokenSource.CreateLinkedTokenSource(proxy.StopToken, listener.StopToken);
        }

        private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

        /// <summary>
        /// Enqueue returns Ended after the session has ended and Dropped when the rate limit, byte
        /// ceiling or queue capacity refuses the datagram. Otherwise it copies the datagram, so the
        /// caller may reuse its buffer right away. With a rate of 100, the 101st datagram inside
        /// one window is dropped. A window that starts at t=0 resets only when a datagram arrives
        /// at t≥1s, for example at 1.2s, which then becomes the new window start.
        /// </summary>
        public EnqueueResult Enqueue(byte[] buffer, int length)
        {
            if (_ended)
            {
                return EnqueueResult.Ended;
            }
            Touch();

            int rate = _proxy.Configuration.MaxDatagramsPerSecondPerClient;
            if (rate > 0)
            {
                long now = DateTime.UtcNow.Ticks;
                if (now - _windowStartTicks >= TimeSpan.TicksPerSecond)
                {
                    _windowStartTicks = now;
                    _windowCount = 0;
                }
                // The counter is increased even for dropped datagrams, so any excess inside a
                // window keeps being refused until the window resets.
                if (++_windowCount > rate)
                {
                    Interlocked.Increment(ref _datagramsDropped);
                    return EnqueueResult.Dropped;
                }
            }
            // As an example, with 1,048,000 bytes queued and a 1,000-byte datagram, the total of
            // 1,049,000 exceeds 1,048,576, so the datagram is dropped.
            if (Interlocked.Read(ref _queuedBytes) + length > MaxQueuedBytes)
            {
                Interlocked.Increment(ref _datagramsDropped);
                return EnqueueResult.Dropped;
            }
            // At least one byte is rented so that a zero-length datagram still gets a pooled
            // array, and Datagram.Length records the real size because the rented array can be
            // larger.
            byte[] copy = ArrayPool<byte>.Shared.Rent(Math.Max(length, 1));
            Buffer.BlockCopy(buffer, 0, copy, 0, length);
            // TryWrite fails when the queue is full or already completed by Abort or EndAsync, and
            // in the second case the result is Ended rather than a counted drop.
            if (!_queue.Writer.TryWrite(new Datagram(copy, length)))
            {
                ArrayPool<byte>.Shared.Return(copy);
                if (_ended)
                {
                    return EnqueueResult.Ended;
                }
                Interlocked.Increment(ref _datagramsDropped);
                return EnqueueResult.Dropped;
            }
            // Bytes are counted only after the write succeeds, so a refused datagram never
            // inflates the total.
            Interlocked.Add(ref _queuedBytes, length);
            return EnqueueResult.Queued;
        }

        /// <summary>
        /// Start should be called once. The plugin set is captured here, so later changes to the
        /// proxy's plugins do not affect this session. RunAsync is fire-and-forget, and its finally
        /// always runs EndAsync.
        /// </summary>
        public void Start()
        {
            _plugins = _proxy.Plugins;
            _proxy.AddConnection(this);
            _proxy.Statistics.ConnectionOpened();
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"Proxy '{_proxy.Configuration.Name}' started a UDP session for {NpNetwork.FormatHostPort(_clientKey, Key.Port)} ({Id}).");
            _ = Task.Run(RunAsync);
        }

        /// <summary>
        /// The order is admission, then endpoint connect, then the Connected hook, then the
        /// endpoint reader, then the client-to-endpoint loop. An early return still reaches
        /// EndAsync with a reason already set, so MarkEnded in the catch blocks does not replace
        /// it.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                _connecting = true;
                NpVerdict admitted = await _plugins.ConnectingAsync(this);
                if (!admitted.Allowed)
                {
                    _reason = NpDisconnectReason.Denied;
                    _listener.Refuse(_clientKey);
                    Singletons.Logging.Write(NpLogging.Severity.Verbose,
                        $"UDP session {Id} from {_clientKey} was not allowed. {admitted.Reason}");
                    return;
                }

                if (!await ConnectToEndpointAsync())
                {
                    _reason = NpDisconnectReason.EndpointUnavailable;
                    _listener.Refuse(_clientKey);
                    return;
                }

                await _plugins.ConnectedAsync(this);
                // The reader starts only after the endpoint socket exists, and it runs alongside
                // the queue loop below.
                _endpointTask = Task.Run(RelayEndpointToClientAsync);
                // The loop ends normally when Abort or EndAsync completes the queue, or throws
                // OperationCanceledException when the token is cancelled.
                await foreach (Datagram datagram in _queue.Reader.ReadAllAsync(_abort.Token))
                {
                    try
                    {
                        await RelayClientToEndpointAsync(datagram);
                    }
                    finally
                    {
                        // This runs even if the relay throws, so the rented buffer goes back to
                        // the pool and the byte budget frees up for Enqueue.
                        ArrayPool<byte>.Shared.Return(datagram.Buffer);
                        Interlocked.Add(ref _queuedBytes, -datagram.Length);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // MarkEnded keeps any reason set earlier, such as IdleTimeout or ClosedByPlugin. The
                // cancellation caused by Abort therefore does not overwrite the real reason.
                MarkEnded(NpDisconnectReason.Aborted);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // Socket and dispose errors count as an abort rather than an error and are logged
                // only at Verbose.
                MarkEnded(NpDisconnectReason.Aborted);
                Singletons.Logging.Write(NpLogging.Severity.Verbose,
                    $"UDP session {Id} from {_clientKey} ended: {ex.GetBaseException().Message}");
            }
            catch (Exception ex)
            {
                // An unexpected exception is logged and reported to the plugins before the cleanup
                // in finally runs.
                MarkEnded(NpDisconnectReason.Error);
                Singletons.Logging.Write($"UDP session {Id} from {_clientKey} failed", ex);
                await _plugins.ErrorAsync(new NpPluginError($"UDP session {Id} from {_clientKey} failed: {ex.GetBaseException().Message}",
                    ex, _proxy.Info, this));
            }
            finally
            {
                await EndAsync();
            }
        }

        /// <summary>
        /// EndAsync runs once per session from RunAsync's finally. The disconnecting hook runs
        /// before Abort disposes the socket, the reader gets up to two seconds to stop, and the
        /// disconnected hook then reports totals before statistics and registrations are released.
        /// </summary>
        private async Task EndAsync()
        {
            // Setting _ended and completing the writer first makes any later Enqueue return Ended
            // instead of adding buffers that would not be returned.
            _ended = true;
            _queue.Writer.TryComplete();
            if (_connecting)
            {
                await _plugins.DisconnectingAsync(this, _reason);
            }
            Abort();
            try
            {
                if (_endpointTask is not null)
                {
                    // A timeout or fault from the reader task is ignored by the empty catch, so
                    // cleanup continues regardless.
                    await _endpointTask.WaitAsync(TimeSpan.FromSeconds(2));
                }
            }
            catch
            {
            }
            if (_connecting)
            {
                await _plugins.DisconnectedAsync(this, new NpDisconnectInfo(_reason,
                    DateTime.UtcNow - StartDateTime, Interlocked.Read(ref _bytesIn), Interlocked.Read(ref _bytesOut)));
            }
            // Datagrams still queued are only returned to the pool, and _queuedBytes is not
            // adjusted because the session is finished.
            while (_queue.Reader.TryRead(out Datagram datagram))
            {
                ArrayPool<byte>.Shared.Return(datagram.Buffer);
            }
            _endpointStatistics?.ConnectionClosed();
            _proxy.Statistics.ConnectionClosed();
            _proxy.RemoveConnection(this);
            _proxy.ReleaseClient(_clientKey);
            _listener.Remove(this);
            try
            {
                // Dispose is wrapped because Abort may still run on another thread, and Abort
                // itself ignores ObjectDisposedException from Cancel.
                _abort.Dispose();
            }
            catch
            {
            }
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"UDP session {Id} from {_clientKey} is closed.");
            // TrySetResult is used so that a repeated completion attempt is harmless.
            _completion.TrySetResult();
        }

        /// <summary>
        /// A reason is replaced only while it is still Completed, so the first specific reason
        /// wins. For example, after ExpireAsync sets IdleTimeout, the cancellation that follows
        /// reaches the catch with Aborted, and MarkEnded keeps IdleTimeout.
        /// </summary>
        private void MarkEnded(NpDisconnectReason reason)
        {
            if (_reason is NpDisconnectReason.Completed)
            {
                _reason = reason;
            }
        }

        /// <summary>
        /// Abort can be called repeatedly and from any thread, including after EndAsync has
        /// disposed the token source. Cancelling wakes the queue loop and the receive, and
        /// disposing the socket interrupts any socket call in progress.
        /// </summary>
        public void Abort()
        {
            try
            {
                _abort.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _queue.Writer.TryComplete();
            try
            {
                _endpointSocket?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The exchange on _expiring makes sure only one expiry proceeds per session. The reason is
        /// set before Abort so the cancellation that follows does not replace it with
        /// Aborted.
        /// </summary>
        public async Task ExpireAsync(int seconds)
        {
            if (_ended || Interlocked.Exchange(ref _expiring, 1) != 0)
            {
                return;
            }
            _reason = NpDisconnectReason.IdleTimeout;
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"UDP session {Id} from {_clientKey} had no datagrams for {seconds} seconds and is closed.");
            // The plugins are told about the idle timeout before Abort, while the session is still
            // running.
            await _plugins.IdleTimeoutAsync(this);
            Abort();
        }

        /// <summary>
        /// Endpoints are tried in the proxy's order for this client. A plugin veto skips an
        /// endpoint, and a failed connect records the failure and moves on. The first success
        /// stores the socket, statistics and info and returns true. Cancellation of the session is
        /// rethrown, and false means no endpoint could be used.
        /// </summary>
        private async Task<bool> ConnectToEndpointAsync()
        {
            var failures = new List<string>();
            foreach (NpEndpoint endpoint in _proxy.GetEndpointAttemptOrder(_clientKey))
            {
                _abort.Token.ThrowIfCancellationRequested();
                var info = new NpEndpointInfo(endpoint.Id, endpoint.Address, endpoint.Port, false);
                NpVerdict verdict = await _plugins.EndpointConnectingAsync(this, info);
                if (!verdict.Allowed)
                {
                    failures.Add($"{NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}: skipped. {verdict.Reason}");
                    continue;
                }

                NpProxyEndpointStatistics statistics = _proxy.EndpointStatistics.GetOrAdd(endpoint.Id, _ => new NpProxyEndpointStatistics());
                // Reserve is always paired with Established on success or ReleaseFailed on any
                // exception.
                statistics.Reserve();
                try
                {
                    Socket socket = await NpNetwork.ConnectUdpAsync(endpoint.Address, endpoint.Port, _endpointConnectTimeout, _abort.Token);
                    _endpointSocket = socket;
                    _endpointStatistics = statistics;
                    _endpointInfo = info;
                    // The address is unmapped for display in GetGridItem, and it stays null if the
                    // remote endpoint is not an IPEndPoint.
                    _endpointAddress = socket.RemoteEndPoint is IPEndPoint remote ? NpNetwork.Unmap(remote.Address) : null;
                    statistics.Established();
                    _proxy.RememberStickySession(_clientKey, endpoint);
                    Singletons.Logging.Write(NpLogging.Severity.Verbose,
                        $"UDP session {Id} from {_clientKey} is relayed to endpoint {NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}.");
                    await _plugins.EndpointConnectedAsync(this, info);
                    return true;
                }
                catch (OperationCanceledException) when (_abort.IsCancellationRequested)
                {
                    statistics.ReleaseFailed();
                    throw;
                }
                catch (Exception ex)
                {
                    // LastFailure is read before ReleaseFailed so the log level reflects the state
                    // before this attempt: Error when no failure was recorded yet, Verbose
                    // otherwise.
                    bool recentlyFailed = statistics.LastFailure.HasValue;
                    statistics.ReleaseFailed();
                    string failure = $"{NpNetwork.FormatHostPort(endpoint.Address, endpoint.Port)}: {ex.GetBaseException().Message}";
                    failures.Add(failure);
                    Singletons.Logging.Write(recentlyFailed ? NpLogging.Severity.Verbose : NpLogging.Severity.Error,
                        $"Proxy '{_proxy.Configuration.Name}' could not set up UDP endpoint {failure}");
                    await _plugins.EndpointConnectFailedAsync(this, info, ex.GetBaseException().Message);
                }
            }
            // An empty failure list means the attempt order produced no endpoints.
            Singletons.Logging.Write(NpLogging.Severity.Error,
                $"Proxy '{_proxy.Configuration.Name}' could not relay {_clientKey} to any endpoint" +
                (failures.Count > 0 ? $" ({string.Join("; ", failures)})." : " (there are none enabled)."));
            return false;
        }

        /// <summary>
        /// Data passes through two plugin stages, received and then sending, and the second stage
        /// sees the first stage's possibly changed Data. Null means do not forward, whether the
        /// data was dropped or a plugin closed the session. Without data hooks, the input is
        /// returned unchanged.
        /// </summary>
        private async ValueTask<ReadOnlyMemory<byte>?> ThroughPluginsAsync(ReadOnlyMemory<byte> data, NpDataDirection direction)
        {
            if (!_plugins.HasDataHooks)
            {
                return data;
            }
            var received = new NpDataEventArgs(this, direction, data, false, false);
            await _plugins.DataReceivedAsync(received);
            if (received.CloseReason is not null)
            {
                ClosedByPlugin(received.CloseReason);
                return null;
            }
            if (received.IsDropped)
            {
                return null;
            }
            var sending = new NpDataEventArgs(this, direction, received.Data, false, false);
            await _plugins.DataSendingAsync(sending);
            if (sending.CloseReason is not null)
            {
                ClosedByPlugin(sending.CloseReason);
                return null;
            }
            return sending.IsDropped ? (ReadOnlyMemory<byte>?)null : sending.Data;
        }

        private void ClosedByPlugin(string reason)
        {
            _reason = NpDisconnectReason.ClosedByPlugin;
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"UDP session {Id} from {_clientKey} was closed by a plugin: {reason}");
            Abort();
        }

        /// <summary>
        /// Client bytes are counted before the plugins run, so dropped datagrams still count as
        /// received.
        /// </summary>
        private async Task RelayClientToEndpointAsync(Datagram datagram)
        {
            Interlocked.Add(ref _bytesIn, datagram.Length);
            _proxy.Statistics.AddBytesRead(datagram.Length);
            ReadOnlyMemory<byte>? data = await ThroughPluginsAsync(datagram.Buffer.AsMemory(0, datagram.Length), NpDataDirection.ClientToEndpoint);
            if (data is null)
            {
                return;
            }
            try
            {
                // The socket is non-null here because the queue loop starts only after
                // ConnectToEndpointAsync has succeeded.
                await _endpointSocket!.SendAsync(data.Value, SocketFlags.None, _abort.Token);
            }
            catch (SocketException ex) when (IsEndpointDown(ex))
            {
                EndpointIsDown(ex);
                return;
            }
            // Activity and bytes written are recorded only after a successful send.
            Touch();
            _endpointStatistics?.AddBytesWritten(data.Value.Length);
            if (_plugins.HasDataSentHook)
            {
                await _plugins.DataSentAsync(this, NpDataDirection.ClientToEndpoint, data.Value.Length);
            }
        }

        /// <summary>
        /// A single pooled buffer is reused for every receive. This is sound because the plugin
        /// pass and SendToClientAsync are awaited before the next ReceiveAsync overwrites the
        /// buffer.
        /// </summary>
        private async Task RelayEndpointToClientAsync()
        {
            // 65535 bytes holds any UDP payload, so no datagram is truncated.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(65535);
            try
            {
                while (!_abort.IsCancellationRequested)
                {
                    int length;
                    try
                    {
                        length = await _endpointSocket!.ReceiveAsync(buffer, SocketFlags.None, _abort.Token);
                    }
                    catch (SocketException ex) when (IsEndpointDown(ex))
                    {
                        EndpointIsDown(ex);
                        return;
                    }
                    Touch();
                    Interlocked.Add(ref _bytesOut, length);
                    _endpointStatistics?.AddBytesRead(length);
                    ReadOnlyMemory<byte>? data = await ThroughPluginsAsync(buffer.AsMemory(0, length), NpDataDirection.EndpointToClient);
                    if (data is not null)
                    {
                        await _listener.SendToClientAsync(_client, data.Value, _abort.Token);
                        _proxy.Statistics.AddBytesWritten(data.Value.Length);
                        if (_plugins.HasDataSentHook)
                        {
                            await _plugins.DataSentAsync(this, NpDataDirection.EndpointToClient, data.Value.Length);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (SocketException ex)
            {
                // Any other socket error ends the whole session as aborted, not just this
                // direction.
                MarkEnded(NpDisconnectReason.Aborted);
                Singletons.Logging.Write(NpLogging.Severity.Verbose,
                    $"UDP session {Id} from {_clientKey} ended: {ex.GetBaseException().Message}");
                Abort();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// These errors mean the endpoint cannot be reached. The endpoint is marked failed and the
        /// session ends with EndpointUnavailable.
        /// </summary>
        private static bool IsEndpointDown(SocketException ex) => ex.SocketErrorCode is
            SocketError.NetworkUnreachable or SocketError.ConnectionReset or SocketError.ConnectionRefused or SocketError.HostUnreachable;

        /// <summary>
        /// This marks the endpoint's statistics as failed, records EndpointUnavailable unless an
        /// earlier reason is already set, and aborts the session.
        /// </summary>
        private void EndpointIsDown(SocketException ex)
        {
            _endpointStatistics?.MarkFailed();
            MarkEnded(NpDisconnectReason.EndpointUnavailable);
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"UDP session {Id} from {_clientKey}: the endpoint is not there ({ex.SocketErrorCode}).");
            Abort();
        }

        /// <summary>
        /// The item is a point-in-time snapshot. Before an endpoint is connected, the destination
        /// address is empty, the destination host name is null and the destination port is 0.
        /// </summary>
        public NpConnectionGridItem GetGridItem()
        {
            IPEndPoint listen = _listener.LocalEndPoint;
            string endpointAddress = _endpointAddress?.ToString() ?? string.Empty;
            return new NpConnectionGridItem
            {
                Id = Id,
                StartDateTime = StartDateTime,
                LastActivityDateTime = LastActivityDateTime,
                SourceAddress = _clientKey,
                SourceHostName = NpHostNames.Get(_clientKey),
                SourcePort = Key.Port,
                ListenAddress = NpNetwork.Unmap(listen.Address).ToString(),
                ListenPort = listen.Port,
                DestinationAddress = endpointAddress,
                DestinationHostName = endpointAddress.Length > 0 ? NpHostNames.Get(endpointAddress) : null,
                DestinationPort = _endpointInfo?.Port ?? 0,
                Protocol = "Udp",
                Version = string.Empty,
                ClientTls = string.Empty,
                EndpointTls = string.Empty,
                IsConnectedToEndpoint = _endpointInfo is not null,
                BytesIn = (ulong)Interlocked.Read(ref _bytesIn),
                BytesOut = (ulong)Interlocked.Read(ref _bytesOut)
            };
        }

        /// <summary>
        /// Queued means the session now owns a copy of the datagram, Dropped means it was refused
        /// and counted in DatagramsDropped, and Ended means the session no longer accepts data.
        /// </summary>
        public enum EnqueueResult
        {
            Queued,
            Dropped,
            Ended
        }

        /// <summary>
        /// Buffer is a rented array that may be longer than Length, so only its first Length bytes
        /// are payload.
        /// </summary>
        private readonly record struct Datagram(byte[] Buffer, int Length);

        #region INpConnection

        /// <summary>
        /// UDP sessions have no TLS, host name or HTTP/2, so those members are fixed as null or
        /// false.
        /// </summary>
        NpProxyInfo INpConnection.Proxy => _proxy.Info;
        DateTime INpConnection.StartedUtc => StartDateTime;
        string INpConnection.ClientAddress => _clientKey;
        int INpConnection.ClientPort => Key.Port;
        string INpConnection.ListenAddress => NpNetwork.Unmap(_listener.LocalEndPoint.Address).ToString();
        int INpConnection.ListenPort => _listener.LocalEndPoint.Port;
        string? INpConnection.HostName => null;
        string? INpConnection.ClientTls => null;
        string? INpConnection.EndpointTls => null;
        bool INpConnection.IsHttp2 => false;
        NpEndpointInfo? INpConnection.Endpoint => _endpointInfo;
        long INpConnection.BytesFromClient => Interlocked.Read(ref _bytesIn);
        long INpConnection.BytesFromEndpoint => Interlocked.Read(ref _bytesOut);
        IDictionary<string, object?> INpConnection.State => _state;

        /// <summary>
        /// Like ClosedByPlugin, this sets the reason before Abort so that the cancellation that
        /// follows does not replace it with Aborted.
        /// </summary>
        void INpConnection.Close(string? reason)
        {
            _reason = NpDisconnectReason.ClosedByPlugin;
            Singletons.Logging.Write(NpLogging.Severity.Verbose,
                $"UDP session {Id} from {_clientKey} was closed by a plugin: {reason}");
            Abort();
        }

        #endregion INpConnection
    }
}
