using NTDLS.CatMQ.Shared;

namespace NetProxy.Plugins.Common.TrafficTracker;

/// <summary>
/// One web request that went through a reverse proxy. The request line and such,
/// nothing more: what the web server made of it stays with the web server.
/// </summary>
public sealed class WebRequestRecord
{
	/// <summary>
	/// A fresh id is given each time a record is made, so a record that is sent again keeps its id
	/// only if the same object is sent.
	/// </summary>
	public Guid EventId { get; set; } = Guid.NewGuid();
	public DateTime ObservedUtc { get; set; }

	/// <summary>The proxy the request came in on - its name, as the owner's service files it under.</summary>
	public string Proxy { get; set; } = string.Empty;
	/// <summary>The port it came in on, for telling the owner's listeners apart.</summary>
	public int ListenPort { get; set; }
	public bool IsTls { get; set; }

	public string Host { get; set; } = string.Empty;
	public string Method { get; set; } = string.Empty;
	/// <summary>
	/// These defaults match what SeenRequest.Path gives when there is no path.
	/// </summary>
	public string Path { get; set; } = "/";
	/// <summary>
	/// The question part of what was asked for. Null when there was no question part at all.
	/// </summary>
	public string? Query { get; set; }
	/// <summary>Which HTTP version it arrived as, such as 1.1.</summary>
	public string HttpVersion { get; set; } = "1.1";

	/// <summary>The client that made the request - address without port, so it is one series.</summary>
	public string ClientAddress { get; set; } = string.Empty;
	public string? UserAgent { get; set; }
	/// <summary>The address of the site it was sent from, as far as that is known.</summary>
	public string? Referrer { get; set; }

	/// <summary>
	/// The size and response fields are null when nothing is known. Zero means a size that was
	/// measured.
	/// </summary>
	public long? RequestBytes { get; set; }
	public int? StatusCode { get; set; }
	public string? ContentType { get; set; }
	public long? ResponseBytes { get; set; }
	public int? DurationMs { get; set; }

	/// <summary>The connection the request arrived on.</summary>
	public Guid ConnectionId { get; set; }
}

/// <summary>
/// A batch of requests is what crosses the queue, not one message per request.
/// </summary>
public sealed class WebRequestBatch : ICMqMessage
{
	public Guid BatchId { get; set; } = Guid.NewGuid();
	/// <summary>
	/// SentUtc defaults to the time the batch object is made, not the time it is published.
	/// </summary>
	public string Source { get; set; } = string.Empty;
	public DateTime SentUtc { get; set; } = DateTime.UtcNow;
	public List<WebRequestRecord> Requests { get; set; } = [];
}
