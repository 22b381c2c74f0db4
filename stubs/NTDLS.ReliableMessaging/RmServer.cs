// Stand-in for the maker's NTDLS.ReliableMessaging library: a TCP server that answers each query with the
// handler method whose parameters are (RmContext, that query's type), and hands notifications to the
// handler method taking (RmContext, that notification's type).
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace NTDLS.ReliableMessaging
{
    public class RmServer
    {
        public delegate void DisconnectedEvent(RmContext context);

        /// <summary>Raised when a client's connection closes.</summary>
        public event DisconnectedEvent? OnDisconnected;

        private readonly RmConfiguration _configuration;
        private readonly RmHandlers _handlers = new();
        private readonly ConcurrentDictionary<Guid, RmConnection> _connections = new();
        private IRmCryptographyProvider? _cryptographyProvider;
        private TcpListener? _listener;

        public RmServer(RmConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void SetCryptographyProvider(IRmCryptographyProvider provider)
        {
            _cryptographyProvider = provider;
            foreach (var connection in _connections.Values)
            {
                connection.CryptographyProvider = provider;
            }
        }

        /// <summary>Registers every public method of the handler that takes (RmContext, message).</summary>
        public void AddHandler(object handler) => _handlers.Add(handler);

        public void Start(int port)
        {
            var listener = new TcpListener(_configuration.ListenOnIPv6 ? IPAddress.IPv6Any : IPAddress.Any, port);
            if (_configuration.ListenOnIPv6)
            {
                listener.Server.DualMode = true;
            }
            listener.Start();
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "RmServer accept" }.Start();
        }

        public void Stop()
        {
            try { _listener?.Stop(); } catch { }
            _listener = null;
            foreach (var connection in _connections.Values)
            {
                connection.Close();
            }
        }

        public void Notify(Guid connectionId, IRmNotification notification)
        {
            if (_connections.TryGetValue(connectionId, out var connection) == false)
            {
                throw new InvalidOperationException($"There is no connection {connectionId}.");
            }
            connection.Send(RmConnection.Wrap(RmKind.Notification, Guid.NewGuid(), notification));
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = listener.AcceptTcpClient();
                }
                catch
                {
                    return; // Stopped.
                }

                var connection = new RmConnection(tcpClient, _configuration.Parameter) { CryptographyProvider = _cryptographyProvider };
                _connections[connection.Context.ConnectionId] = connection;
                new Thread(() => ConnectionLoop(connection)) { IsBackground = true, Name = "RmServer connection" }.Start();
            }
        }

        private void ConnectionLoop(RmConnection connection)
        {
            try
            {
                byte[]? frame;
                while ((frame = connection.ReceiveFrame()) != null)
                {
                    // Handled in order, on this thread: a reply is encrypted as the cryptography stands once
                    // its query has been handled.
                    Handle(connection, connection.Open(frame));
                }
            }
            catch
            {
                // A broken connection ends like a closed one.
            }
            finally
            {
                connection.Close();
                _connections.TryRemove(connection.Context.ConnectionId, out _);
                OnDisconnected?.Invoke(connection.Context);
            }
        }

        private void Handle(RmConnection connection, RmEnvelope envelope)
        {
            if (envelope.Kind != RmKind.Query && envelope.Kind != RmKind.Notification)
            {
                return;
            }

            try
            {
                var result = _handlers.Invoke(connection.Context, envelope);

                if (envelope.Kind == RmKind.Query)
                {
                    if (result == null)
                    {
                        throw new InvalidOperationException($"The handler of {envelope.TypeName} gave no reply.");
                    }
                    connection.Send(RmConnection.Wrap(RmKind.Reply, envelope.Id, result));
                }
            }
            catch (Exception ex) when (envelope.Kind == RmKind.Query)
            {
                connection.Send(new RmEnvelope { Id = envelope.Id, Kind = RmKind.Error, TypeName = ex.GetType().FullName ?? string.Empty, Body = ex.Message });
            }
            catch
            {
                // A notification has nobody to tell of its failure.
            }
        }
    }
}
