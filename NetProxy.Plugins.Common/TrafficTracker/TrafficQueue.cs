using NTDLS.CatMQ.Shared;

namespace NetProxy.Plugins.Common.TrafficTracker;

/// <summary>
/// The queue a proxy's tracker publishes to and the owner's service consumes from -
/// declared in the one place both of them can see it, because a producer and a consumer
/// that are not configured the same way cannot find messages in each other.
/// </summary>
public static class TrafficQueue
{
	public const string DefaultName = "NetProxy.Traffic";
	public const int DefaultPort = 45784;

	public static CMqQueueConfiguration CreateConfiguration(string queueName) => new(queueName)
	{
		// Persisted as well as kept in memory: the producer publishes the moment a
		// request is seen, often while the owner's service is still starting up or has
		// restarted, and nothing it saw should be lost in between.
		PersistenceScheme = CMqPersistenceScheme.Persistent,
		ConsumptionScheme = CMqConsumptionScheme.FirstConsumedSubscriber,
		DeliveryScheme = CMqDeliveryScheme.RoundRobbin,
		MaxDeliveryAttempts = 20,
		MaxMessageAge = TimeSpan.FromDays(7),
		DeadLetterConfiguration = new()
		{
			PersistenceScheme = CMqPersistenceScheme.Persistent,
			MaxMessageAge = TimeSpan.FromDays(30),
		},
	};
}
