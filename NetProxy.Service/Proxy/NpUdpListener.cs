/*
 * Receives UDP datagrams on the proxy's sockets and routes each one, by its normalized client
 * endpoint, to a per-client NpUdpSession, creating a session when the host is not suppressed and
 * the proxy admits it. A background task runs the receive loop and calls Dispatch for every
 * datagram, while a one-second timer expires idle sessions and prunes refusal entries. The session
 * map and refusal map are shared by the loop, the timer and the sessions through Remove and
 * Refuse. StartAll starts the loop and timer, and Stop tears them down.
 */
using NetProxy.Service.Helpers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Service.Proxy
{
    #region Listener.

    /// <summary>
    /// A UDP listening endpoint. Each accepted <i>client endpoint</i> gets its own <see cref="NpUdpSession"/>, which
    /// owns both its client-side socket and its connection to the remote host.
    /// </summary>
    internal sealed class NpUdpListener
    {
        private readonly NpProxy _proxy;
        private readonly Socket _socket;
        private Task? _receiveLoop;
        private Timer? _sweep;

        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Keyed by the unmapped endpoint, so the IPv4-mapped and plain IPv4 forms of one client
        /// share a session.
        /// </summary>
        private readonly ConcurrentDictionary<IPEndPoint, NpUdpSession> _sessions = new();
        /// <summary>
        /// Values are UTC tick counts. Dispatch ignores the client until that tick, and Sweep
        /// deletes entries whose tick has passed.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _refused = new(); // Client key → suppressed until tick.
        private static readonly TimeSpan _refusedFor = TimeSpan.FromSeconds(5);

        private NpUdpListener(NpProxy proxy, Socket socket)
        {
            _proxy = proxy;
            _socket = socket;
        }

        public CancellationToken StopToken => _stop.Token;

        public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;

        public string Description
        {
            get
            {
                var ep = LocalEndPoint;
                // A wildcard address is shown as the port and address family only, not as a host
                // and port.
                bool wildcard = ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any);
                string family = _socket.AddressFamily == AddressFamily.InterNetworkV6 && _socket.DualMode
                    ? "IPv4 and IPv6"
                    : ep.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";

                return wildcard ? $"UDP port {ep.Port} ({family})" : $"UDP {NpNetwork.FormatHostPort(ep.Address.ToString(), ep.Port)}";
            }
        }

        public static List<NpUdpListener> StartAll(NpProxy proxy)
        {
            // One listener is created per socket built from the configuration, and each is started
            // before the list is returned.
            var listeners = NpNetwork.CreateUdpSockets(proxy.Configuration).Select(o => new NpUdpListener(proxy, o)).ToList();
            foreach (var listener in listeners)
            {
                listener.Start();
            }
            return listeners;
        }

        private void Start()
        {
            _receiveLoop = Task.Run(ReceiveLoopAsync);
            // The first sweep runs one second after start and then every second. The listener is
            // passed as the timer state.
            _sweep = new Timer(static state => ((NpUdpListener)state!).Sweep(), this, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public void Stop()
        {
            // Cancel first so the loop exits at its next check. Disposing the socket afterwards
            // ends a pending receive with ObjectDisposedException or OperationAborted.
            try { _stop.Cancel(); } catch (ObjectDisposedException) { }

            _sweep?.Dispose();

            foreach (var session in _sessions.Values)
            {
                session.Abort();
            }

            try { _socket.Dispose(); } catch { }

            // The wait is bounded at five seconds, and any fault from the loop is swallowed.
            try { _receiveLoop?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        }

        private async Task ReceiveLoopAsync()
        {
            // 65535 bytes fits the largest UDP payload. The buffer is reused, so each receive
            // overwrites the previous datagram.
            var buffer = new byte[65535];

            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // A fresh endpoint matching the socket's family is supplied for every receive.
                    var endpoint = NpNetwork.AnyEndPoint(_socket);
                    var result = await _socket.ReceiveFromAsync(buffer.AsMemory(), SocketFlags.None, endpoint);

                    Dispatch((IPEndPoint)result.RemoteEndPoint, buffer, result.ReceivedBytes);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
                {
                    return;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // A datagram we sent elsewhere bounced back ICMP port unreachable. Harmless for UDP.
                }
                catch (Exception ex)
                {
                    // Any other failure concerns one datagram, so it is logged and the listener
                    // goes on serving the next one.
                    Singletons.Logging.Write($"Proxy '{_proxy.Configuration.Name}': a datagram could not be handled", ex);
                }
            }
        }

        private void Dispatch(IPEndPoint client, byte[] buffer, int length)
        {
            // The unmapped form becomes the session key. The raw endpoint is still handed to the
            // session.
            var normalized = new IPEndPoint(NpNetwork.Unmap(client.Address), client.Port);

            if (_sessions.TryGetValue(normalized, out var existing))
            {
                // Any result other than Ended means the live session took the datagram, so no new
                // session is made.
                if (existing.Enqueue(buffer, length) != NpUdpSession.EnqueueResult.Ended)
                {
                    return;
                }

                // The session ended. Fall through and treat this datagram as the start of a new session.
            }

            // The key is the address alone, so every port of one host shares refusal and
            // admission.
            var clientKey = normalized.Address.ToString();

            // A recently refused host cannot overwhelm the log with one message per datagram.
            if (_refused.TryGetValue(clientKey, out var suppressedUntil))
            {
                // Suppression is checked before admission, so a suppressed host triggers neither
                // TryAdmit nor a plugin notice.
                if (DateTime.UtcNow.Ticks < suppressedUntil)
                {
                    return;
                }
            }

            if (!_proxy.IsRunning)
            {
                return;
            }

            if (!_proxy.TryAdmit(clientKey))
            {
                // A limit refusal lasts one second, shorter than the five-second default.
                Refuse(clientKey, _limitRefusedFor);
                // The plugin notice is not awaited.
                _ = _proxy.Plugins.ConnectionRefusedAsync(_proxy.Info, clientKey, "The proxy is at one of its connection limits.").AsTask();
                return;
            }

            var session = new NpUdpSession(this, _proxy, client, normalized, clientKey);
            // The indexer replaces an ended session still stored under this key.
            _sessions[normalized] = session;

            // The first datagram is queued before Start, so it is waiting when the session begins.
            session.Enqueue(buffer, length);
            session.Start();
        }

        internal void Refuse(string clientKey, TimeSpan? duration = null)
        {
            // With no duration, the client is suppressed until now plus five seconds.
            _refused[clientKey] = (DateTime.UtcNow + (duration ?? _refusedFor)).Ticks;
        }

        private static readonly TimeSpan _limitRefusedFor = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Called by a session when its association has closed.
        /// </summary>
        internal void Remove(NpUdpSession session)
        {
            // The pair overload removes the entry only while it still maps to this session, so an
            // ended session cannot evict its replacement.
            _sessions.TryRemove(new KeyValuePair<IPEndPoint, NpUdpSession>(session.Key, session));
        }

        internal async ValueTask SendToClientAsync(IPEndPoint client, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            await _socket.SendToAsync(data, SocketFlags.None, client, cancellationToken);
        }

        private void Sweep()
        {
            // A zero or negative configured timeout falls back to 60 seconds.
            int timeout = _proxy.Configuration.IdleTimeoutSeconds > 0 ? _proxy.Configuration.IdleTimeoutSeconds : 60;
            var maximum = TimeSpan.FromSeconds(timeout);

            foreach (var session in _sessions.Values)
            {
                if (DateTime.UtcNow - session.LastActivityDateTime >= maximum)
                {
                    // Expiry is started for each idle session without awaiting it.
                    session.ExpireAsync(timeout);
                }
            }

            var now = DateTime.UtcNow.Ticks;
            // Removing entries during enumeration is permitted because the dictionary is
            // concurrent.
            foreach (var pair in _refused.Where(o => o.Value <= now))
            {
                _refused.TryRemove(pair.Key, out _);
            }
        }
    }

    #endregion
}
