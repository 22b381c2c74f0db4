using NetProxy.Plugins.Common.TrafficTracker;

namespace NetProxy.Plugins.TrafficTracker.Ingestion;

/// <summary>
/// Configuration for the ingestion service. It is read from the
/// <c>ConnectionStrings</c>, <c>Mq</c> and <c>Ingestion</c> sections of the
/// configuration.
/// </summary>
public sealed class IngestionOptions
{
	/// <summary>
	/// The connection string to the database.
	/// </summary>
	public string ConnectionString { get; set; } = string.Empty;

	/// <summary>
	/// The host of the message queue broker.
	/// </summary>
	public string MqHost { get; set; } = "localhost";

	/// <summary>
	/// The port of the message queue broker.
	/// </summary>
	public int MqPort { get; set; } = TrafficQueue.DefaultPort;

	/// <summary>
	/// The queue the traffic summaries are published to.
	/// </summary>
	public string Queue { get; set; } = TrafficQueue.DefaultName;

	/// <summary>
	/// Whether the database which the connection string names is created
	/// when it does not exist.
	/// </summary>
	public bool CreateDatabaseIfMissing { get; set; }

	/// <summary>
	/// The number of days the traffic is kept. Requests which are older
	/// are removed. Zero or a negative value disables the retention.
	/// </summary>
	public int RetentionDays { get; set; }

	/// <summary>
	/// The number of requests removed per step when the old requests are
	/// removed.
	/// </summary>
	public int PurgeBatchSize { get; set; } = 10000;
}
