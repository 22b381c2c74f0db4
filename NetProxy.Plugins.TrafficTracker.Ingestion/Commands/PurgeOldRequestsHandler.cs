/*
 * Deletes old traffic rows by calling the purge procedure again and again on one open connection,
 * with each call limited to a clamped batch size. The loop stops when a call removes fewer rows
 * than the batch size, or when cancellation is requested. The running total is stored on the
 * command so the caller can read it after awaiting, and a log entry is written only when rows were
 * removed.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands
{
    /// <summary>
    /// Removes requests older than a cutoff. The deletion is done in batches, so that no single
    /// transaction has to remove all old rows at once.
    /// </summary>
    internal sealed class PurgeOldRequestsHandler : ICommandHandler<PurgeOldRequests>
    {
        private readonly IOptions<IngestionOptions> _options;
        private readonly ILogger<PurgeOldRequestsHandler> _logger;

        public PurgeOldRequestsHandler(IOptions<IngestionOptions> options, ILogger<PurgeOldRequestsHandler> logger)
        {
            _options = options;
            _logger = logger;
        }

        public async Task HandleAsync(PurgeOldRequests command, CancellationToken cancellationToken)
        {
            // The configured batch size is kept within fixed bounds.
            var batchSize = Math.Clamp(_options.Value.PurgeBatchSize, 100, 1000000);

            await using var connection = new SqlConnection(_options.Value.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            long total = 0;
            int removed;

            // At least one batch always runs. With a batch size of 1000, removing 1000 rows loops
            // again, while removing 999 ends the loop.
            do
            {
                removed = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "traffic.PurgeWebRequests",
                    new { OlderThanUtc = command.OlderThanUtc, BatchSize = batchSize },
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: 300,
                    cancellationToken: cancellationToken));

                total += removed;
            }
            while (removed >= batchSize && !cancellationToken.IsCancellationRequested);

            // Removed is set only after the loop, so an exception leaves it unchanged.
            command.Removed = total;

            if (total > 0)
            {
                _logger.LogInformation("Removed {Count:n0} requests from before {Cutoff:u}.", total, command.OlderThanUtc);
            }
        }
    }
}
