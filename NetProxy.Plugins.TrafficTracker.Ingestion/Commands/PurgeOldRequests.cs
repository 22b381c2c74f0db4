/*
 * Carries the purge cutoff in and the handler's removed-row count back out.
 */
namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands
{
    public sealed record PurgeOldRequests(DateTime OlderThanUtc) : ICommand
    {
        public long Removed { get; set; }
    }
}
