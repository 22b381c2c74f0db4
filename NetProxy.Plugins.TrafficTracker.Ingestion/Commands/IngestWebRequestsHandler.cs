using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetProxy.Plugins.TrafficTracker.Ingestion.Database;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands
{
    /// <summary>
    /// Writes a batch of captured requests into the warehouse. The batch travels to SQL Server as a
    /// table valued parameter and is handed to the ingestion procedure. Batches are written one
    /// at a time.
    /// </summary>
    internal sealed class IngestWebRequestsHandler : ICommandHandler<IngestWebRequests>
    {
        private readonly IOptions<IngestionOptions> _options;
        private readonly ILogger<IngestWebRequestsHandler> _logger;

        /// <summary>
        /// How often an ingestion is attempted, counting the first one.
        /// </summary>
        private const int Attempts = 5;

        private readonly SemaphoreSlim _gate;

        public IngestWebRequestsHandler(IOptions<IngestionOptions> options, ILogger<IngestWebRequestsHandler> logger)
        {
            _options = options;
            _logger = logger;
            // A single permit: at most one batch per handler instance is written at any time,
            // which keeps concurrent batches from deadlocking each other.
            _gate = new SemaphoreSlim(1, 1);
        }

        public async Task HandleAsync(IngestWebRequests command, CancellationToken cancellationToken)
        {
            // An empty batch returns before taking the gate or opening a connection.
            if (command.Requests.Count == 0) return;

            // Cancellation while waiting throws before the gate is held, so the finally block
            // never releases a permit that was not taken.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                await IngestWithRetriesAsync(command, cancellationToken);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Tries an ingestion again when it fails on a deadlock or a key collision.
        /// </summary>
        private async Task IngestWithRetriesAsync(IngestWebRequests command, CancellationToken cancellationToken)
        {
            // No upper bound here; the exception filter ends the loop by letting the fifth
            // failure, or any non-transient error, propagate.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await IngestAsync(command, cancellationToken);
                    return;
                }
                catch (SqlException ex) when (attempt < Attempts && IsTransient(ex))
                {
                    _logger.LogWarning("The ingestion of {Count} requests met a conflict ({Number}) and is tried again.",
                        command.Requests.Count, ex.Number);

                    // Backoff grows linearly with jitter: the first retry waits 100 to 199 ms, the
                    // fourth 400 to 499 ms.
                    await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt + Random.Shared.Next(0, 100)), cancellationToken);
                }
            }
        }

        private async Task IngestAsync(IngestWebRequests command, CancellationToken cancellationToken)
        {
            // Each attempt rebuilds the table and opens a fresh connection, so a retry does not
            // reuse state from the failed attempt.
            using var table = WebRequestTable.Build(command.Source, command.Requests);

            await using var connection = new SqlConnection(_options.Value.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            // The scalar result is the count the procedure reports, which can be lower than the
            // batch size; it is only logged.
            var inserted = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                "traffic.IngestWebRequests",
                new { Requests = table.AsTableValuedParameter(WebRequestTable.TypeName) },
                commandType: CommandType.StoredProcedure,
                commandTimeout: 120,
                cancellationToken: cancellationToken));

            _logger.LogDebug("Ingested {Inserted} of {Count} requests from {Source}.",
                inserted, command.Requests.Count, command.Source);
        }

        /// <summary>
        /// Deadlock victim (1205) and key collisions (2627, 2601).
        /// </summary>
        internal static bool IsTransient(SqlException ex) => ex.Number is 1205 or 2627 or 2601;
    }
}
