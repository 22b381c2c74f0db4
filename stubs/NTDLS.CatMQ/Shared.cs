// Stand-in for the maker's NTDLS.CatMQ.Shared library (not served by any registry): the queue configuration, the
// messages a subscriber receives and the results it answers with.
using NTDLS.ReliableMessaging;
using System.Text.Json;

namespace NTDLS.CatMQ.Shared
{
    /// <summary>A message that can be put on a queue.</summary>
    public interface ICMqMessage
    {
    }

    public enum CMqPersistenceScheme
    {
        /// <summary>Kept in memory only.</summary>
        Ephemeral,
        /// <summary>Kept on disk, so it outlives a restart of the broker.</summary>
        Persistent
    }

    public enum CMqConsumptionScheme
    {
        /// <summary>A message is done once one subscriber has consumed it.</summary>
        FirstConsumedSubscriber
    }

    public enum CMqDeliveryScheme
    {
        /// <summary>The subscribers get the messages in turn.</summary>
        RoundRobbin
    }

    public class CMqDeadLetterQueueConfiguration
    {
        public CMqPersistenceScheme PersistenceScheme { get; set; }
        /// <summary>Dead letters older than this are dropped; null keeps them.</summary>
        public TimeSpan? MaxMessageAge { get; set; }
    }

    public class CMqQueueConfiguration
    {
        public CMqQueueConfiguration(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; set; }
        public CMqPersistenceScheme PersistenceScheme { get; set; }
        public CMqConsumptionScheme ConsumptionScheme { get; set; }
        public CMqDeliveryScheme DeliveryScheme { get; set; }
        /// <summary>After this many deliveries that were not consumed, a message goes to the dead-letter queue.</summary>
        public int MaxDeliveryAttempts { get; set; } = 10;
        /// <summary>Messages older than this are dropped; null keeps them.</summary>
        public TimeSpan? MaxMessageAge { get; set; }
        public CMqDeadLetterQueueConfiguration? DeadLetterConfiguration { get; set; }

        /// <summary>Letters, digits, '.', '-' and '_', at most 256; the name is also a file name on the broker.</summary>
        public static bool IsValidQueueName(string queueName)
            => !string.IsNullOrEmpty(queueName) && queueName.Length <= 256
                && queueName.All(o => char.IsLetterOrDigit(o) || o is '.' or '-' or '_');
    }

    /// <summary>A message a subscriber was handed.</summary>
    public class CMqReceivedMessage
    {
        private readonly string _body;

        public CMqReceivedMessage(string queueName, string body)
        {
            QueueName = queueName;
            _body = body;
        }

        public string QueueName { get; }

        public T? Deserialize<T>() => JsonSerializer.Deserialize<T>(_body);
    }

    public enum CMqConsumeResultKind
    {
        Consumed,
        NotConsumed,
        Defer,
        DeadLetter
    }

    /// <summary>What a subscriber did with a message.</summary>
    public class CMqConsumeResult
    {
        private CMqConsumeResult(CMqConsumeResultKind kind, TimeSpan deferFor)
        {
            Kind = kind;
            DeferFor = deferFor;
        }

        public CMqConsumeResultKind Kind { get; }
        public TimeSpan DeferFor { get; }

        public static CMqConsumeResult Consumed() => new(CMqConsumeResultKind.Consumed, TimeSpan.Zero);
        /// <summary>Handed out again at once.</summary>
        public static CMqConsumeResult NotConsumed() => new(CMqConsumeResultKind.NotConsumed, TimeSpan.Zero);
        /// <summary>Handed out again once the time has passed.</summary>
        public static CMqConsumeResult Defer(TimeSpan deferFor) => new(CMqConsumeResultKind.Defer, deferFor);
        public static CMqConsumeResult DeadLetter() => new(CMqConsumeResultKind.DeadLetter, TimeSpan.Zero);
    }

    // The messages between a client and the broker.

    internal class CMqOk : IRmQueryReply
    {
    }

    internal class CMqCreateQueue : IRmQuery<CMqOk>
    {
        public CMqQueueConfiguration Configuration { get; set; } = new(string.Empty);
    }

    internal class CMqEnqueue : IRmQuery<CMqOk>
    {
        public string QueueName { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
    }

    internal class CMqSubscribe : IRmQuery<CMqOk>
    {
        public string QueueName { get; set; } = string.Empty;
    }

    internal class CMqDeliver : IRmNotification
    {
        public string QueueName { get; set; } = string.Empty;
        public Guid MessageId { get; set; }
        public string Body { get; set; } = string.Empty;
    }

    internal class CMqConsumed : IRmNotification
    {
        public string QueueName { get; set; } = string.Empty;
        public Guid MessageId { get; set; }
        public CMqConsumeResultKind Result { get; set; }
        public TimeSpan DeferFor { get; set; }
    }
}
