// Stand-in for the maker's CatMQ message broker (not served by any registry): named queues, each handed out to its
// subscribers in turn, one message at a time each; a message leaves when it is consumed, and goes to the queue's
// dead-letter list when a subscriber says so or after MaxDeliveryAttempts deliveries. A persistent queue is kept
// in <folder>/<queue>.json, which also shows what a queue holds.
using NTDLS.CatMQ.Shared;
using NTDLS.ReliableMessaging;
using System.Text.Json;

namespace NTDLS.CatMQ.Server
{
    internal class Broker
    {
        internal class Message
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Body { get; set; } = string.Empty;
            public DateTime EnqueuedUtc { get; set; } = DateTime.UtcNow;
            public DateTime NotBeforeUtc { get; set; }
            public int Attempts { get; set; }
            public Guid? DeliveredTo { get; set; }
        }

        internal class Queue
        {
            public CMqQueueConfiguration Configuration { get; set; } = new(string.Empty);
            public List<Message> Messages { get; set; } = [];
            public List<Message> DeadLetters { get; set; } = [];
            public List<Guid> Subscribers { get; set; } = [];
            public int Next { get; set; }
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, Queue> _queues = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _folder;
        private readonly RmServer _server = new(new RmConfiguration());
        private readonly Timer _timer;
        private bool _stopped;

        public Broker(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                var queue = JsonSerializer.Deserialize<Queue>(File.ReadAllText(file))!;
                queue.Subscribers.Clear();
                queue.Messages.ForEach(o => o.DeliveredTo = null);
                _queues[queue.Configuration.QueueName] = queue;
            }
            _server.AddHandler(new Handlers(this));
            _server.OnDisconnected += context => Change(() =>
            {
                foreach (var queue in _queues.Values)
                {
                    queue.Subscribers.Remove(context.ConnectionId);
                    queue.Messages.Where(o => o.DeliveredTo == context.ConnectionId).ToList().ForEach(o => o.DeliveredTo = null);
                }
            });
            _timer = new Timer(_ => Change(null), null, 1000, 1000);
        }

        public void Start(int port) => _server.Start(port);

        public void Stop()
        {
            _timer.Dispose();
            _server.Stop();
            lock (_lock)
            {
                _stopped = true; // Waits for a save in progress; none starts after this.
            }
        }

        private Queue Find(string queueName)
            => _queues.TryGetValue(queueName, out var queue) ? queue : throw new InvalidOperationException($"There is no queue '{queueName}'.");

        /// <summary>
        /// Makes a change (none on the timer's tick), then hands out what can be handed out and saves the persistent
        /// queues, unless nothing changed or the broker has stopped.
        /// </summary>
        private void Change(Action? change)
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                change?.Invoke();
                var now = DateTime.UtcNow;
                foreach (var queue in _queues.Values)
                {
                    var age = queue.Configuration.MaxMessageAge;
                    int removed = queue.Messages.RemoveAll(o => age != null && o.DeliveredTo == null && now - o.EnqueuedUtc > age);
                    var deadAge = queue.Configuration.DeadLetterConfiguration?.MaxMessageAge;
                    removed += queue.DeadLetters.RemoveAll(o => deadAge != null && now - o.EnqueuedUtc > deadAge);
                    bool delivered = Deliver(queue, now);
                    if ((change != null || removed > 0 || delivered) && queue.Configuration.PersistenceScheme == CMqPersistenceScheme.Persistent)
                    {
                        File.WriteAllText(Path.Combine(_folder, queue.Configuration.QueueName + ".json"),
                            JsonSerializer.Serialize(queue, new JsonSerializerOptions { WriteIndented = true }));
                    }
                }
            }
        }

        /// <summary>Whether anything was handed out.</summary>
        private bool Deliver(Queue queue, DateTime now)
        {
            bool delivered = false;
            foreach (var message in queue.Messages.Where(o => o.DeliveredTo == null && o.NotBeforeUtc <= now).ToList())
            {
                var idle = queue.Subscribers.Where(o => !queue.Messages.Any(m => m.DeliveredTo == o)).ToList();
                if (idle.Count == 0)
                {
                    break;
                }
                var subscriber = idle[queue.Next++ % idle.Count];
                message.DeliveredTo = subscriber;
                message.Attempts++;
                delivered = true;
                try
                {
                    _server.Notify(subscriber, new CMqDeliver { QueueName = queue.Configuration.QueueName, MessageId = message.Id, Body = message.Body });
                }
                catch
                {
                    queue.Subscribers.Remove(subscriber);
                    message.DeliveredTo = null;
                }
            }
            return delivered;
        }

        private void Consumed(CMqConsumed result) => Change(() =>
        {
            var queue = Find(result.QueueName);
            var message = queue.Messages.FirstOrDefault(o => o.Id == result.MessageId);
            if (message == null)
            {
                return;
            }
            message.DeliveredTo = null;
            switch (result.Result)
            {
                case CMqConsumeResultKind.Consumed:
                    queue.Messages.Remove(message);
                    return;
                case CMqConsumeResultKind.DeadLetter:
                    queue.Messages.Remove(message);
                    queue.DeadLetters.Add(message);
                    return;
                case CMqConsumeResultKind.Defer:
                    message.NotBeforeUtc = DateTime.UtcNow + result.DeferFor;
                    break;
            }
            if (message.Attempts >= queue.Configuration.MaxDeliveryAttempts)
            {
                queue.Messages.Remove(message);
                queue.DeadLetters.Add(message);
            }
        });

        private class Handlers(Broker broker)
        {
            public CMqOk OnCreateQueue(RmContext context, CMqCreateQueue query)
            {
                if (!CMqQueueConfiguration.IsValidQueueName(query.Configuration.QueueName))
                {
                    throw new ArgumentException($"'{query.Configuration.QueueName}' is not a valid queue name.");
                }
                broker.Change(() => broker._queues.TryAdd(query.Configuration.QueueName, new Queue { Configuration = query.Configuration }));
                return new CMqOk();
            }

            public CMqOk OnEnqueue(RmContext context, CMqEnqueue query)
            {
                broker.Change(() => broker.Find(query.QueueName).Messages.Add(new Message { Body = query.Body }));
                return new CMqOk();
            }

            public CMqOk OnSubscribe(RmContext context, CMqSubscribe query)
            {
                broker.Change(() =>
                {
                    var queue = broker.Find(query.QueueName);
                    if (!queue.Subscribers.Contains(context.ConnectionId))
                    {
                        queue.Subscribers.Add(context.ConnectionId);
                    }
                });
                return new CMqOk();
            }

            public void OnConsumed(RmContext context, CMqConsumed notification) => broker.Consumed(notification);
        }
    }
}
