using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetProxy.Plugins.Common.TrafficTracker;
using NetProxy.Plugins.TrafficTracker.Ingestion.Commands;
using NetProxy.Plugins.TrafficTracker.Ingestion.Database;
using NTDLS.CatMQ.Client;
using NTDLS.CatMQ.Shared;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Messaging;

/// <summary>
/// Subscribes to the queue the proxies publish request batches on, and stores them.
/// </summary>
public sealed class TrafficSubscriber : BackgroundService
{
    /// <summary>
    /// One delay serves both the database retries and the queue connection retries, so either waits
    /// 5 seconds between tries.
    /// </summary>
    private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);

    private readonly IngestionOptions _options;
    private readonly CMqClient _client = new();
    private readonly ICommandDispatcher _commands;
    private readonly DatabaseMigrator _migrator;
    private readonly ILogger<TrafficSubscriber> _logger;
    /// <summary>
    /// OnBatchAsync is called by the queue client and not by the host, so it keeps the host's token
    /// here; a stop while a batch is written gives NotConsumed.
    /// </summary>
    private CancellationToken _stopping;
    private volatile bool _subscribed;

    /// <summary>
    /// Creates the subscriber.
    /// </summary>
    public TrafficSubscriber(IOptions<IngestionOptions> options, ICommandDispatcher commands, DatabaseMigrator migrator, ILogger<TrafficSubscriber> logger)
    {
        _options = options.Value;
        _commands = commands;
        _migrator = migrator;
        _logger = logger;

        _client.OnConnected += Client_OnConnected;
        _client.OnDisconnected += (_) => _logger.LogWarning("The connection to the message queue was lost. It is connected again by itself.");
        _client.OnException += (_, queue, ex) => _logger.LogError(ex, "The message queue reported an error{Queue}.", queue == null ? "" : $" for {queue}");
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The scripts must all have run before the queue is connected, so no batch is
                // written to tables that are not there yet.
                await _migrator.MigrateAsync(stoppingToken);
                _logger.LogInformation("The database is ready.");
                break;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // The base exception carries the innermost message, such as the SQL error inside
                // the wrapper RunScriptAsync throws.
                _logger.LogWarning("The database is not ready ({Reason}). Trying again in {Seconds} seconds.", ex.GetBaseException().Message, _retryDelay.TotalSeconds);
                await DelayAsync(stoppingToken);
            }
        }

        // The loop ends on the first connection, and later reconnections are left to the client.
        while (!stoppingToken.IsCancellationRequested && !_client.IsConnected)
        {
            try
            {
                _client.Connect(_options.MqHost, _options.MqPort);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not connect to the message queue at {Host}:{Port} ({Reason}). Trying again in {Seconds} seconds.", _options.MqHost, _options.MqPort, ex.GetBaseException().Message, _retryDelay.TotalSeconds);
                await DelayAsync(stoppingToken);
            }
        }

        /// <summary>
        /// The service keeps running while the client is connected on its own,
        /// and the client is disconnected when it is stopped.
        /// </summary>
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { }
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop runs first, so ExecuteAsync has ended its wait before the client is
        // disconnected.
        await base.StopAsync(cancellationToken);

        try { _client.Disconnect(false); }
        catch { /* The service is being stopped anyway. */ }
    }

    private static async Task DelayAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait returns normally, so the retry loops end by checking the token rather
        // than by an exception.
        try { await Task.Delay(_retryDelay, cancellationToken); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Makes sure the queue and the subscription are there.
    /// </summary>
    private void Client_OnConnected(CMqClient client, bool isReconnect)
    {
        _logger.LogInformation(isReconnect ? "Reconnected to the message queue." : "Connected to the message queue at {Host}:{Port}.", _options.MqHost, _options.MqPort);

        /// <summary>
        /// The queue and the subscription are made outside the connected event.
        /// </summary>
        _ = Task.Run(async () =>
        {
            // Tried again until it works: a connection that stays up gives no other chance.
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    // The queue is made on every connection, reconnections included.
                    client.CreateQueue(TrafficQueue.CreateConfiguration(_options.Queue));

                    /// <summary>
                    /// The subscription is only made once, and the client keeps it over reconnections.
                    /// </summary>
                    if (!_subscribed)
                    {
                        await client.SubscribeAsync(_options.Queue, OnBatchAsync);
                        _subscribed = true;
                        _logger.LogInformation("Subscribed to the queue {Queue}.", _options.Queue);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not subscribe to the queue {Queue}. Trying again in {Seconds} seconds.", _options.Queue, _retryDelay.TotalSeconds);
                    await DelayAsync(_stopping);
                }
            }
        });
    }

    /// <summary>
    /// Stores one batch of request records.
    /// </summary>
    internal async Task<CMqConsumeResult> OnBatchAsync(CMqClient client, CMqReceivedMessage message)
    {
        WebRequestBatch? batch;

        try
        {
            // A message that throws here or comes back null will fail the same way each time, so
            // both go to the dead-letter queue rather than being retried.
            batch = message.Deserialize<WebRequestBatch>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A message on {Queue} is not a batch of requests, and goes to the dead-letter queue.", message.QueueName);
            return CMqConsumeResult.DeadLetter();
        }

        if (batch == null)
        {
            _logger.LogError("A message on {Queue} is not a batch of requests, and goes to the dead-letter queue.", message.QueueName);
            return CMqConsumeResult.DeadLetter();
        }

        // The first SqlException catch takes transient errors and any error that is not about the
        // data, so only data errors reach the second and are dead-lettered.
        try
        {
            await _commands.SendAsync(new IngestWebRequests(batch.Source, batch.Requests), _stopping);
            _logger.LogDebug("Ingested a batch of {Count} requests from {Source}.", batch.Requests.Count, batch.Source);
            return CMqConsumeResult.Consumed();
        }
        catch (OperationCanceledException) { return CMqConsumeResult.NotConsumed(); }
        catch (SqlException ex) when (IngestWebRequestsHandler.IsTransient(ex) || !IsDataError(ex))
        {
            /// <summary>
            /// The error is not with the data of the batch,
            /// so it is not dropped and is tried again in a while.
            /// </summary>
            _logger.LogWarning("A batch of {Count} requests could not be written ({Reason}) and is tried again in a while.", batch.Requests.Count, ex.Message);
            // Deferring waits 30 seconds, longer than the 5 seconds the startup retries wait.
            return CMqConsumeResult.Defer(TimeSpan.FromSeconds(30));
        }
        catch (SqlException ex)
        {
            /// <summary>
            /// The batch was not accepted, and left unread it would block everything
            /// behind it on the queue for ever, so it goes to its dead-letter queue.
            /// </summary>
            _logger.LogError(ex, "A batch of {Count} requests from {Source} is not accepted by the database and goes to the dead-letter queue.", batch.Requests.Count, batch.Source);
            return CMqConsumeResult.DeadLetter();
        }
        catch (Exception ex)
        {
            // Any other failure is deferred as well, so a batch that always fails this way keeps
            // coming back.
            _logger.LogError(ex, "A batch of {Count} requests could not be ingested and is tried again in a while.", batch.Requests.Count);
            return CMqConsumeResult.Defer(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// Whether a database error is with the data itself, and so will never clear up.
    /// </summary>
    internal static bool IsDataError(SqlException ex) => ex.Number switch
    {
        220 or 245 or 515 or 547 or 2628 or 8115 or 8152 => true,
        _ => false
    };

    /// <inheritdoc />
    public override void Dispose()
    {
        // The client is disposed before the base class.
        _client.Dispose();
        base.Dispose();
    }
}
