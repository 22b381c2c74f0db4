using System.Threading.Channels;

namespace NetProxy.Plugins.Alerts;

/// <summary>
/// One event on the runtime's bus, carried to whoever has to be told.
/// </summary>
internal sealed record AlertMessage(
    string Key,
    AlertSeverity Severity,
    string Title,
    string Text,
    DateTime TimeUtc)
{
    /// <summary>The title, then the text.</summary>
    public string Plain => $"{Title}\n{Text}";
}

internal sealed record SmtpSettings(
    string Host,
    int Port,
    string? User,
    string? Password,
    string From,
    IReadOnlyList<string> To,
    bool Tls);

/// <summary>
/// Hands alerts to the destinations configured for them without ever letting a
/// destination's trouble back into the proxy: a bounded queue sits between the
/// two, and when a destination stops answering the oldest alerts are dropped
/// instead of the new ones blocking.
/// </summary>
internal sealed class AlertDispatcher : IDisposable
{
    private readonly IReadOnlyList<IAlertChannel> _channels;
    private readonly string _source;
    private readonly TimeSpan _minGap;
    private readonly TimeProvider _clock;
    private readonly Action<bool, string> _log;
    /// <summary>
    /// Holds at most 200 alerts. When full, a write drops the oldest queued alert and still
    /// succeeds, so Tell never blocks the proxy.
    /// </summary>
    private readonly Channel<AlertMessage> _queue = Channel.CreateBounded<AlertMessage>(
        new BoundedChannelOptions(200) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Per key: when it was last told and how many repeats have been held back since. Entries are
    /// never removed, so the map grows with the number of distinct keys.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, int Count)> _told = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _worker;

    public AlertDispatcher(IReadOnlyList<IAlertChannel> channels, string source, TimeSpan minGap, TimeProvider clock, Action<bool, string> log)
    {
        _channels = channels;
        _source = source;
        _minGap = minGap;
        _clock = clock;
        _log = log;
    }

    public int ChannelCount => _channels.Count;

    public void Start() => _worker = Task.Run(RunAsync);

    /// <summary>
    /// Queues the alert unless one with the same key was told inside the
    /// interval already. A recovery is always told: it is what lets the first
    /// one be answered.
    /// </summary>
    public bool Tell(AlertMessage alert)
    {
        if (_channels.Count == 0)
        {
            return false;
        }

        if (alert.Severity != AlertSeverity.Recovered)
        {
            lock (_told)
            {
                var now = _clock.GetUtcNow().UtcDateTime;
                // On a miss, last is the default tuple with a zero count, so no held-back note is
                // added for a first alert.
                if (_told.TryGetValue(alert.Key, out var last) && now - last.At < _minGap)
                {
                    // The time stays at the first alert's, so the window counts from the alert
                    // that was told, not the latest repeat: with a five-minute gap, repeats every
                    // minute are still released after five minutes.
                    _told[alert.Key] = (last.At, last.Count + 1);
                    return false;
                }

                _told[alert.Key] = (now, 0);

                // Said in the next one sent, instead of in separate ones.
                if (last.Count > 0)
                {
                    // With two repeats held back, the next alert told carries "(2 more like this
                    // were held back.)".
                    alert = alert with { Text = $"{alert.Text}\n({last.Count} more like this were held back.)" };
                }
            }
        }

        // Returns false only after Stop has completed the writer; a full queue drops the oldest
        // alert instead.
        return _queue.Writer.TryWrite(alert);
    }

    private async Task RunAsync()
    {
        try
        {
            await foreach (var alert in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                await DeliverAsync(alert);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task DeliverAsync(AlertMessage alert)
    {
        foreach (var channel in _channels)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                await channel.SendAsync(alert, _source, timeout.Token);
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested)
            {
                // A channel that fails, or runs out of its twenty seconds, must
                // not keep the alert from the next one.
                _log(true, $"The alert '{alert.Title}' could not be sent to {channel.Name}: {exception.GetBaseException().Message}");
            }
            catch (OperationCanceledException)
            {
                // The dispatcher is stopping.
            }
        }
    }

    public void Stop(TimeSpan wait)
    {
        // Completing first lets the worker drain what is queued. Cancelling only after the wait
        // stops whatever is still in flight once the time is up.
        _queue.Writer.TryComplete();
        try
        {
            // Wait can throw if the worker faulted; stopping goes on to cancel regardless.
            _worker?.Wait(wait);
        }
        catch
        {
        }

        _stop.Cancel();
    }

    public void Dispose() => _stop.Dispose();
}
