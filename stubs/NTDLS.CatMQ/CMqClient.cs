// Stand-in for the maker's NTDLS.CatMQ.Client library (not served by any registry): a client of the broker in
// stubs/NTDLS.CatMQ.Server, over the ReliableMessaging replacement. A lost connection is made again by itself, its
// subscriptions with it, and OnConnected is raised with isReconnect set.
using NTDLS.CatMQ.Shared;
using NTDLS.ReliableMessaging;
using System.Collections.Concurrent;
using System.Text.Json;

namespace NTDLS.CatMQ.Client
{
    public class CMqClient : IDisposable
    {
        public delegate void ConnectedEvent(CMqClient client, bool isReconnect);
        public delegate void DisconnectedEvent(CMqClient client);
        public delegate void ExceptionEvent(CMqClient client, string? queueName, Exception ex);

        public event ConnectedEvent? OnConnected;
        public event DisconnectedEvent? OnDisconnected;
        public event ExceptionEvent? OnException;

        private readonly ConcurrentDictionary<string, Func<CMqClient, CMqReceivedMessage, Task<CMqConsumeResult>>> _subscriptions = new();
        private readonly object _lock = new();
        private RmClient? _messaging;
        private string _host = string.Empty;
        private int _port;
        private volatile bool _wanted;

        public bool IsConnected => _messaging?.IsConnected == true;

        public void Connect(string hostName, int port)
        {
            lock (_lock)
            {
                if (IsConnected)
                {
                    return;
                }
                _host = hostName;
                _port = port;
                _messaging = Open();
                _wanted = true;
            }
            OnConnected?.Invoke(this, false);
        }

        public void Disconnect(bool wait)
        {
            _wanted = false;
            Interlocked.Exchange(ref _messaging, null)?.Disconnect();
        }

        public void CreateQueue(CMqQueueConfiguration configuration)
            => Messaging.Query(new CMqCreateQueue { Configuration = configuration });

        public Task SubscribeAsync(string queueName, Func<CMqClient, CMqReceivedMessage, Task<CMqConsumeResult>> handler)
        {
            _subscriptions[queueName] = handler;
            var messaging = Messaging;
            return Task.Run(() => messaging.Query(new CMqSubscribe { QueueName = queueName }));
        }

        /// <summary>Completes once the broker has the message.</summary>
        public Task EnqueueExpedientAsync<T>(string queueName, T message) where T : ICMqMessage
        {
            var messaging = Messaging;
            var body = JsonSerializer.Serialize(message, message.GetType());
            return Task.Run(() => messaging.Query(new CMqEnqueue { QueueName = queueName, Body = body }));
        }

        private RmClient Messaging => _messaging ?? throw new InvalidOperationException("The client is not connected to the message queue.");

        private RmClient Open()
        {
            var messaging = new RmClient();
            messaging.AddHandler(new DeliveryHandler(this));
            messaging.Connect(_host, _port);
            messaging.OnDisconnected += _ => Lost(messaging);
            return messaging;
        }

        private void Lost(RmClient messaging)
        {
            if (!_wanted || Interlocked.CompareExchange(ref _messaging, null, messaging) != messaging)
            {
                return;
            }
            OnDisconnected?.Invoke(this);
            new Thread(Reconnect) { IsBackground = true, Name = "CMqClient reconnect" }.Start();
        }

        private void Reconnect()
        {
            while (_wanted)
            {
                Thread.Sleep(1000);
                try
                {
                    lock (_lock)
                    {
                        if (!_wanted)
                        {
                            return;
                        }
                        var messaging = Open();
                        foreach (var queueName in _subscriptions.Keys)
                        {
                            messaging.Query(new CMqSubscribe { QueueName = queueName });
                        }
                        _messaging = messaging;
                    }
                    OnConnected?.Invoke(this, true);
                    return;
                }
                catch (Exception ex)
                {
                    OnException?.Invoke(this, null, ex);
                }
            }
        }

        private async Task DeliverAsync(CMqDeliver delivery)
        {
            var result = CMqConsumeResult.NotConsumed();
            try
            {
                if (_subscriptions.TryGetValue(delivery.QueueName, out var handler))
                {
                    result = await handler(this, new CMqReceivedMessage(delivery.QueueName, delivery.Body));
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, delivery.QueueName, ex);
            }

            try
            {
                _messaging?.Notify(new CMqConsumed { QueueName = delivery.QueueName, MessageId = delivery.MessageId, Result = result.Kind, DeferFor = result.DeferFor });
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, delivery.QueueName, ex);
            }
        }

        public void Dispose()
        {
            Disconnect(false);
        }

        private class DeliveryHandler(CMqClient client)
        {
            public void OnDeliver(RmContext context, CMqDeliver delivery)
                => client.DeliverAsync(delivery).GetAwaiter().GetResult();
        }
    }
}
