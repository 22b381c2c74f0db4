// Stand-in for the maker's NTDLS.ReliableMessaging library: the client side. Queries are synchronous and
// may be sent from several threads at once; replies are matched to their query by id.
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace NTDLS.ReliableMessaging
{
    public class RmClient
    {
        private sealed class Pending
        {
            public readonly ManualResetEventSlim Done = new(false);
            public RmEnvelope? Reply;
        }

        private readonly ConcurrentDictionary<Guid, Pending> _pending = new();
        private readonly RmHandlers _handlers = new();
        private RmConnection? _connection;

        public delegate void DisconnectedEvent(RmContext context);

        /// <summary>Raised when the connection closes, whichever side closed it.</summary>
        public event DisconnectedEvent? OnDisconnected;

        /// <summary>Registers every public method of the handler that takes (RmContext, notification).</summary>
        public void AddHandler(object handler) => _handlers.Add(handler);

        public bool IsConnected => _connection != null;

        public void Connect(string hostName, int port)
        {
            var tcpClient = new TcpClient();
            tcpClient.Connect(hostName, port);
            var connection = new RmConnection(tcpClient, null);
            _connection = connection;
            new Thread(() => ReceiveLoop(connection)) { IsBackground = true, Name = "RmClient receive" }.Start();
        }

        /// <summary>Closes the connection; OnDisconnected is not raised for a close asked for here.</summary>
        public void Disconnect()
        {
            Interlocked.Exchange(ref _connection, null)?.Close();
        }

        public void SetCryptographyProvider(IRmCryptographyProvider provider)
        {
            Connection.CryptographyProvider = provider;
        }

        public void Notify(IRmNotification notification)
        {
            Connection.Send(RmConnection.Wrap(RmKind.Notification, Guid.NewGuid(), notification));
        }

        public TReply Query<TReply>(IRmQuery<TReply> query) where TReply : IRmQueryReply
            => Query(query, null);

        /// <summary>
        /// Sends the query, then runs <paramref name="afterSend"/> before the reply is decrypted, so that a
        /// cryptography provider set there already applies to the reply.
        /// </summary>
        public TReply Query<TReply>(IRmQuery<TReply> query, Action? afterSend) where TReply : IRmQueryReply
        {
            var connection = Connection;
            var id = Guid.NewGuid();
            var pending = new Pending();
            _pending[id] = pending;
            try
            {
                lock (connection.ReadLock)
                {
                    connection.Send(RmConnection.Wrap(RmKind.Query, id, query));
                    afterSend?.Invoke();
                }

                pending.Done.Wait();

                var reply = pending.Reply ?? throw new IOException("The connection was closed before the reply came.");
                if (reply.Kind == RmKind.Error)
                {
                    throw new Exception(reply.Body);
                }
                return JsonConvert.DeserializeObject<TReply>(reply.Body)
                    ?? throw new InvalidDataException($"The reply to {query.GetType().Name} is empty.");
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private RmConnection Connection => _connection ?? throw new InvalidOperationException("The client is not connected.");

        private void ReceiveLoop(RmConnection connection)
        {
            try
            {
                byte[]? frame;
                while ((frame = connection.ReceiveFrame()) != null)
                {
                    RmEnvelope envelope;
                    lock (connection.ReadLock)
                    {
                        envelope = connection.Open(frame);
                    }
                    if ((envelope.Kind == RmKind.Reply || envelope.Kind == RmKind.Error) && _pending.TryGetValue(envelope.Id, out var pending))
                    {
                        pending.Reply = envelope;
                        pending.Done.Set();
                    }
                    else if (envelope.Kind == RmKind.Notification)
                    {
                        // Handled beside the loop, so that a handler may send queries of its own.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { _handlers.Invoke(connection.Context, envelope); } catch { }
                        });
                    }
                }
            }
            catch
            {
                // A broken connection ends like a closed one.
            }
            finally
            {
                connection.Close();
                foreach (var pending in _pending.Values)
                {
                    pending.Done.Set();
                }
                if (Interlocked.CompareExchange(ref _connection, null, connection) == connection)
                {
                    OnDisconnected?.Invoke(connection.Context);
                }
            }
        }
    }
}
