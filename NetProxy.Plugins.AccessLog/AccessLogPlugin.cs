/*
 * Writes an access log of proxied HTTP traffic by handing each connection's data to a
 * per-connection tracker and turning the exchanges it reports into formatted lines for a file
 * writer. OnServiceStartingAsync must run first: it reads and checks the settings, reports any
 * problems as warnings and starts the LogWriter, and until it succeeds OnDataReceivedAsync logs
 * nothing. The tracker is kept in the connection's State under StateKey and calls back into Client
 * and Write. OnDisconnectedAsync finishes and removes it, and OnServiceStoppingAsync stops the
 * writer.
 */
using System.Net;
using NetProxy.PluginApi;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.AccessLog;

internal enum AccessLogFormat
{
    Common,
    Combined,
    Json,
}

/// <summary>
/// Writes an access log of the HTTP traffic that goes through the proxy, with a new file each day.
/// </summary>
[NpPlugin("Access Log",
    Version = "1.0",
    Author = "WelmeTia",
    Description = "Writes an access log (common, combined or JSON) of the web traffic of a proxy, with a file per day.")]
public sealed class AccessLogPlugin : NpPlugin
{
    /// <summary>
    /// The one key under which a connection's tracker is stored on the first chunk and looked up
    /// again on disconnect.
    /// </summary>
    internal const string StateKey = "NetProxy.Plugins.AccessLog";

    private readonly TimeProvider _clock;
    private TrustedProxies _trusted = new TrustedProxies(Array.Empty<string>(), new List<string>(), "TrustedProxies");
    private AccessLogFormat _format = AccessLogFormat.Combined;
    private List<string> _ignorePaths = new List<string>();
    private List<string> _ignoreClients = new List<string>();
    private LogWriter? _writer;
    private bool _includeTcp;
    /// <summary>
    /// Stays 0 until the first HTTP/2 connection, then becomes 1, so the HTTP/2 warning is written
    /// once per plugin instance.
    /// </summary>
    private int _warnedHttp2;

    public AccessLogPlugin()
        : this(TimeProvider.System)
    {
    }

    /// <summary>The clock is a parameter, so the day the lines are written on can be tested.</summary>
    internal AccessLogPlugin(TimeProvider clock)
    {
        _clock = clock;
    }

    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        SettingsReader settings = new SettingsReader(Host.Settings);
        string format = settings.Text("Format", "combined");
        // Case is ignored, so "JSON" and "json" both select Json.
        if (Enum.TryParse(format, true, out AccessLogFormat given))
        {
            _format = given;
        }
        else
        {
            settings.Problems.Add("The setting Format must be common, combined or json; '" + format + "' is not, so combined is used.");
        }
        // Problems found in the trusted proxy list go into the same list, so they are reported
        // with the other setting warnings below.
        _trusted = new TrustedProxies(settings.List("TrustedProxies"), settings.Problems, "TrustedProxies");
        _ignorePaths = settings.List("IgnorePathPrefixes");
        _ignoreClients = settings.List("IgnoreClients");
        _includeTcp = settings.Flag("IncludeTcpProxies", false);

        // A relative Directory is resolved against Host.DataDirectory, so the default "logs"
        // becomes a logs folder inside the data directory.
        string directory = Path.GetFullPath(settings.Text("Directory", "logs"), Host.DataDirectory);
        string pattern = settings.Text("FileName", "access-{date}.log");
        // LogWriter swaps {date} for the day as yyyy-MM-dd to get one file a day, and rejecting
        // invalid file name characters keeps path separators out of the name.
        if (!pattern.Contains("{date}") || pattern.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            settings.Problems.Add("The setting FileName must be a file name with {date} in it (access-{date}.log), so that is used.");
            pattern = "access-{date}.log";
        }

        foreach (string problem in settings.Problems)
        {
            Host.Log(NpPluginLogLevel.Warning, problem);
        }

        // Sizes are computed in long: the largest MaxFileMB, 100000, gives 104857600000 bytes,
        // which does not fit in an int. A MaxFileMB of 0 means files are never split by size, and
        // a KeepDays of 0 turns off cleanup of old files.
        _writer = new LogWriter(directory, pattern, settings.Number("MaxFileMB", 0, 0, 100000) * 1024L * 1024L,
            settings.Number("KeepDays", 30, 0, 36500), _clock, text => Host.Log(NpPluginLogLevel.Warning, text));
        try
        {
            _writer.Start();
            Host.Log(NpPluginLogLevel.Information, "Writing the " + _format.ToString().ToLowerInvariant() + " access log to " + directory + ".");
        }
        catch (Exception ex)
        {
            // With the writer null, OnDataReceivedAsync returns straight away for every chunk.
            _writer = null;
            Host.Log(NpPluginLogLevel.Error, "The folder of the access log ('" + directory + "') could not be used, so nothing is logged: " + ex.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
    {
        // Queued lines get up to three seconds to be written before stopping goes on.
        _writer?.Stop(TimeSpan.FromSeconds(3));
        _writer = null;
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            INpConnection connection = data.Connection;
            if (_writer is null || !IsLogged(connection))
            {
                return ValueTask.CompletedTask;
            }
            if (connection.IsHttp2)
            {
                // Interlocked.Exchange lets only one of several concurrent connections see the 0
                // and write the warning.
                if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                {
                    Host.Log(NpPluginLogLevel.Warning, "A client uses HTTP/2, which is compressed and is not logged. Untick Allow HTTP/2 on the proxy to have those requests logged.");
                }
                return ValueTask.CompletedTask;
            }
            // The first chunk of a connection creates its tracker; later chunks reuse the stored
            // one.
            if (!connection.State.TryGetValue(StateKey, out object? stored))
            {
                stored = new ExchangeTracker(connection,
                    head => Client(connection, head),
                    Write);
                connection.State[StateKey] = stored;
            }
            ((ExchangeTracker)stored).Feed(data.Direction, data.Data.Span);
        }
        catch (Exception ex)
        {
            // Exceptions are caught and logged at verbose level instead of being passed back to
            // the host.
            Host.Log(NpPluginLogLevel.Verbose, "A request could not be logged: " + ex.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDisconnectedAsync(INpConnection connection, NpDisconnectInfo info, CancellationToken cancellationToken)
    {
        try
        {
            if (connection.State.TryGetValue(StateKey, out object? stored) && stored is ExchangeTracker tracker)
            {
                tracker.Finish();
                // Removing the entry after Finish leaves no tracker in the connection's State.
                _ = connection.State.Remove(StateKey);
            }
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Verbose, "A connection could not be finished: " + ex.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>HTTP and HTTPS traffic is logged, raw TCP traffic only when that is asked for.</summary>
    private bool IsLogged(INpConnection connection)
    {
        // Any traffic kind other than the three named is not logged.
        return connection.Proxy.Traffic switch
        {
            NpTrafficKind.Http or NpTrafficKind.Https => true,
            NpTrafficKind.Tcp => _includeTcp,
            _ => false,
        };
    }

    /// <summary>The client as it is written, behind a trusted hop its real address is taken from a forwarding header.</summary>
    private string Client(INpConnection connection, HttpHead head)
    {
        // An address that does not parse is written unchanged. Otherwise the peer address and both
        // forwarding headers go to TrustedProxies, which picks the address to write.
        return !AddressRange.TryParseAddress(connection.ClientAddress, out IPAddress? from)
            ? connection.ClientAddress
            : _trusted.Client(from, head.Header("CF-Connecting-IP"), head.Header("X-Forwarded-For")).ToString();
    }

    private void Write(HttpExchange exchange)
    {
        // Path prefixes are matched ignoring case, so "/health" also skips "/Health/live". Clients
        // are matched exactly against the address as it will be written, after any forwarding
        // header has been applied.
        if (_ignorePaths.Any(o => exchange.Path.StartsWith(o, StringComparison.OrdinalIgnoreCase)) ||
            _ignoreClients.Contains(exchange.Client))
        {
            return;
        }
        // The null check covers exchanges reported after stopping has cleared the writer.
        _writer?.Write(AccessLogFormatter.Format(exchange, _format));
    }
}
