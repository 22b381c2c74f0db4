/*
 * Feeds the proxy's HTTP/1.x traffic into one tracker per connection, and the tracker's results go
 * to a background publisher's queue. On service start, settings are read, their problems are
 * logged as warnings and the publisher is started; on stop it gets up to three seconds before
 * being disposed. Each data event on a tracked connection creates its tracker on first use, keeps
 * it in the connection's State, and feeds it the direction and bytes. On disconnect the tracker is
 * finished and removed, and errors in either handler are logged instead of being thrown.
 */
using NetProxy.PluginApi;
using NetProxy.Plugins.TrafficTracker.Http;

namespace NetProxy.Plugins.TrafficTracker;

/// <summary>
/// Tracks the web traffic of a proxy and sends it to a CatMQ queue.
/// </summary>
[NpPlugin("Traffic Tracker", Version = "1.0", Author = "WelmeTia",
    Description = "Tracks the web traffic of a proxy (host, client, user agent, path, status and more) and sends it to a CatMQ queue.")]
public sealed class TrafficTrackerPlugin : NpPlugin
{
    /// <summary>
    /// Key of each connection's tracker in connection.State, shared by the data and disconnect
    /// handlers.
    /// </summary>
    private const string StateKey = "NetProxy.TrafficTracker";

    private TrackerSettings _settings = new();
    private TrafficPublisher? _publisher;
    /// <summary>
    /// Stays 0 until the first HTTP/2 connection is seen, then 1, and is changed only through
    /// Interlocked so that concurrent events warn once.
    /// </summary>
    private int _warnedHttp2;

    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        // Settings are replaced before the publisher is built, because the publisher and every
        // later tracker take _settings.
        _settings = TrackerSettings.From(Host.Settings, out var problems);
        foreach (var problem in problems) Host.Log(NpPluginLogLevel.Warning, problem);

        _publisher = new TrafficPublisher(_settings, (text, isWarning) =>
            Host.Log(isWarning ? NpPluginLogLevel.Warning : NpPluginLogLevel.Information, text));
        _publisher.Start();
        Host.Log(NpPluginLogLevel.Information,
            $"Tracking web traffic to queue '{_settings.Queue}' on {_settings.MqHost}:{_settings.MqPort} as '{_settings.Source}'.");
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
    {
        // The null-conditional calls make a stop without an earlier start do nothing.
        _publisher?.Stop(TimeSpan.FromSeconds(3));
        _publisher?.Dispose();
        _publisher = null;
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            // If the tracker cannot cope with a feed it must never interfere with the proxy itself.
            var publisher = _publisher;
            var connection = data.Connection;
            // The field is read once into a local, so a stop clearing it concurrently cannot leave
            // a null publisher between this check and the Enqueue binding.
            if (publisher is null || !IsTracked(connection)) return ValueTask.CompletedTask;

            if (connection.IsHttp2)
            {
                // Exchange returns the old value, so only the caller that turns 0 into 1 logs.
                if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                {
                    Host.Log(NpPluginLogLevel.Warning,
                        "A client uses HTTP/2, which is compressed and is not tracked. Untick Allow HTTP/2 on the proxy to have those requests tracked.");
                }
                return ValueTask.CompletedTask;
            }

            // Trackers are created lazily on a connection's first data, so a connection with no
            // data never gets one.
            if (!connection.State.TryGetValue(StateKey, out var value))
            {
                value = new ConnectionTracker(connection, _settings, publisher.Enqueue);
                connection.State[StateKey] = value;
            }

            ((ConnectionTracker)value).Feed(data.Direction, data.Data.Span);
        }
        catch (Exception exception)
        {
            Host.Log(NpPluginLogLevel.Error, "A request could not be tracked: " + exception.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDisconnectedAsync(INpConnection connection, NpDisconnectInfo info, CancellationToken cancellationToken)
    {
        try
        {
            // The type check also skips any other kind of value stored under this key.
            if (connection.State.TryGetValue(StateKey, out var value) && value is ConnectionTracker tracker)
            {
                tracker.Finish();
                connection.State.Remove(StateKey);
            }
        }
        catch (Exception exception)
        {
            Host.Log(NpPluginLogLevel.Error, "A connection could not be finished: " + exception.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Only web proxies are tracked, plus TCP proxies when TCP tracking is explicitly switched on.</summary>
    private bool IsTracked(INpConnection connection)
    {
        // TCP proxies are tracked only when TCP tracking is switched on; every other kind of
        // traffic is never tracked.
        return connection.Proxy.Traffic switch
        {
            NpTrafficKind.Tcp => _settings.IncludeTcpProxies,
            NpTrafficKind.Http or NpTrafficKind.Https => true,
            _ => false
        };
    }
}
