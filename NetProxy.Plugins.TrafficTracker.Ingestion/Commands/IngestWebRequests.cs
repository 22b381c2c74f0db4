using NetProxy.Plugins.Common.TrafficTracker;
using System.Collections.Generic;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands;

/// <summary>
/// Stores a batch of request records read off the queue.
/// </summary>
public sealed record IngestWebRequests(string Source, IReadOnlyList<WebRequestRecord> Requests) : ICommand;
