using System.Threading.Channels;
using NetProxy.Plugins.Common.TrafficTracker;
using NTDLS.CatMQ.Client;

namespace NetProxy.Plugins.TrafficTracker
{
    /// <summary>
    /// Sends request records to the message queue without ever blocking a proxy
    /// connection. Records are written to a bounded channel; when the queue or the
    /// network is slow the oldest records are dropped and counted rather than letting
    /// memory grow, because a traffic proxy must never be held up by its logging.
    ///
    /// <para>The channel is drained in batches — one queue message holding many requests
    /// — so that a busy proxy produces a handful of messages per second rather than one
    /// per request.</para>
    /// </summary>
    public sealed class TrafficPublisher : IDisposable
    {
        private readonly TrackerSettings _settings;
        private readonly Action<string, bool> _log;
        private readonly CMqClient _client = new();
        private readonly Channel<WebRequestRecord> _buffer;
        private readonly CancellationTokenSource _stop = new();
        private static readonly TimeSpan _reconnectDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan _logInterval = TimeSpan.FromMinutes(1);

        private Task? _connectTask, _sendTask;
        private long _enqueued, _sent, _dropped;
        private int _queueCreated;
        private DateTime _lastLoggedUtc = DateTime.UtcNow;

        public TrafficPublisher(TrackerSettings settings, Action<string, bool> log)
        {
            _settings = settings;
            _log = log;
            _buffer = Channel.CreateBounded<WebRequestRecord>(new BoundedChannelOptions(settings.MaxQueued)
            {
                // When the buffer is full the oldest record goes, not the newest and not
                // the caller: losing history is better than stalling a proxy connection.
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            }, _ => Interlocked.Increment(ref _dropped));

            _client.OnException += (_, _, ex) => _log($"The message queue reported an error: {ex.GetBaseException().Message}", true);
            _client.OnConnected += (_, isReconnect) => OnConnected(isReconnect);
            _client.OnDisconnected += _ => _log("The connection to the message queue was lost. Requests are kept and sent when it comes back.", true);
        }

        public bool IsConnected => _client.IsConnected;
        public long Sent => Interlocked.Read(ref _sent);
        public long Dropped => Interlocked.Read(ref _dropped);

        public void Start()
        {
            _connectTask = Task.Run(ConnectLoopAsync);
            _sendTask = Task.Run(SendLoopAsync);
        }

        /// <summary>Queues a record for sending. Never blocks and never throws.</summary>
        public void Enqueue(WebRequestRecord record)
        {
            // With DropOldest, TryWrite succeeds even when full, evicting the oldest record
            // instead of waiting.
            if (_buffer.Writer.TryWrite(record))
                Interlocked.Increment(ref _enqueued);
        }

        /// <summary>Keeps a connection open and remakes it after a drop. This runs for
        /// the whole life of the plugin, but only acts while the client is down.</summary>
        private async Task ConnectLoopAsync()
        {
            bool warned = false;
            while (!_stop.IsCancellationRequested)
            {
                if (!_client.IsConnected)
                {
                    try
                    {
                        _client.Connect(_settings.MqHost, _settings.MqPort);
                        warned = false;
                    }
                    catch (Exception ex)
                    {
                        if (!warned)
                        {
                            _log($"Could not connect to the message queue at {_settings.MqHost}:{_settings.MqPort} ({ex.GetBaseException().Message}). Trying again every {_reconnectDelay.TotalSeconds:0} seconds; requests are kept meanwhile.", true);
                            warned = true;
                        }
                    }
                }

                // The delay runs whether or not the client is connected; cancellation ends the
                // loop at once.
                try { await Task.Delay(_reconnectDelay, _stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        private void OnConnected(bool isReconnect)
        {
            _log(isReconnect
                ? "Reconnected to the message queue."
                : $"Connected to the message queue at {_settings.MqHost}:{_settings.MqPort}.", false);

            // Off the library's own thread: queue creation is a round-trip.
            _ = Task.Run(() =>
            {
                try
                {
                    _client.CreateQueue(TrafficQueue.CreateConfiguration(_settings.Queue));
                    // The send loop waits on this flag, so nothing is sent to a queue that has not
                    // been created.
                    Interlocked.Exchange(ref _queueCreated, 1);
                }
                catch (Exception ex)
                {
                    _log($"The queue '{_settings.Queue}' could not be made: {ex.GetBaseException().Message}", true);
                    // Dropping the connection has the connect loop make it again, and this try
                    // again with it.
                    _client.Disconnect(false);
                }
            });
        }

        private async Task SendLoopAsync()
        {
            var batch = new List<WebRequestRecord>(_settings.BatchSize);
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    // While disconnected or before queue creation, records stay in the channel up
                    // to MaxQueued rather than being read and lost.
                    if (!_client.IsConnected || Volatile.Read(ref _queueCreated) == 0)
                    {
                        // Keep the records we already have; just wait for the queue.
                        await Task.Delay(500, _stop.Token);
                        LogProgress();
                        continue;
                    }

                    batch.Clear();
                    using var interval = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    try
                    {
                        // The first wait has no interval limit; the flush timer starts only once a
                        // record is available, so an idle proxy sends no empty batches.
                        if (!await _buffer.Reader.WaitToReadAsync(_stop.Token))
                            return;

                        // A batch is sent when it reaches BatchSize or FlushIntervalMs after its
                        // first record, whichever comes first; e.g. 200 records or 1 s.
                        interval.CancelAfter(_settings.FlushIntervalMs);
                        while (batch.Count < _settings.BatchSize)
                        {
                            if (_buffer.Reader.TryRead(out var item))
                            {
                                batch.Add(item);
                                continue;
                            }
                            if (!await _buffer.Reader.WaitToReadAsync(interval.Token))
                                break;
                        }
                    }
                    // A Stop while the batch fills still sends what was taken from the channel,
                    // which the final flush cannot see.
                    catch (OperationCanceledException) { }

                    await SendAsync(batch);
                    LogProgress();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log($"Sending to the message queue stopped: {ex.GetBaseException().Message}", true);
            }
        }

        private async Task SendAsync(List<WebRequestRecord> records)
        {
            if (records.Count == 0)
                return;

            try
            {
                await _client.EnqueueExpedientAsync(_settings.Queue, new WebRequestBatch
                {
                    Source = _settings.Source,
                    Requests = records.ToList(),
                });
                Interlocked.Add(ref _sent, records.Count);
            }
            catch (Exception ex)
            {
                // A failed batch is not retried; its records are counted as dropped.
                Interlocked.Add(ref _dropped, records.Count);
                _log($"A batch of {records.Count} requests could not be sent: {ex.GetBaseException().Message}", true);
            }
        }

        private void LogProgress()
        {
            // Progress is logged at most once a minute and only when something has been dropped.
            if (DateTime.UtcNow - _lastLoggedUtc < _logInterval)
                return;
            _lastLoggedUtc = DateTime.UtcNow;

            long dropped = Dropped;
            if (dropped > 0)
                _log($"{Sent:n0} requests sent so far, {dropped:n0} dropped because the message queue could not take them.", true);
        }

        /// <summary>
        /// Stops the send loop and makes one final attempt to send what is buffered,
        /// for no longer than the given time.
        /// </summary>
        public void Stop(TimeSpan flushTime)
        {
            try
            {
                var deadline = DateTime.UtcNow + flushTime;
                _stop.Cancel();
                // Both loops are given up to two seconds to stop, so the final flush is not racing
                // the send loop on the single-reader channel.
                try { Task.WaitAll([_connectTask ?? Task.CompletedTask, _sendTask ?? Task.CompletedTask], TimeSpan.FromSeconds(2)); }
                catch { }

                if (_client.IsConnected && Volatile.Read(ref _queueCreated) == 1)
                {
                    var batch = new List<WebRequestRecord>();
                    // The deadline is taken before stopping the loops, so their shutdown time
                    // counts against flushTime.
                    while (DateTime.UtcNow < deadline && _buffer.Reader.TryRead(out var item))
                    {
                        batch.Add(item);
                        if (batch.Count >= _settings.BatchSize)
                        {
                            SendAsync(batch).GetAwaiter().GetResult();
                            batch = new();
                        }
                    }
                    SendAsync(batch).GetAwaiter().GetResult();
                }
            }
            catch { }
            finally
            {
                try { _client.Disconnect(false); } catch { }
            }
        }

        public void Dispose()
        {
            Stop(TimeSpan.FromSeconds(1));
            _client.Dispose();
            _stop.Dispose();
        }
    }
}
