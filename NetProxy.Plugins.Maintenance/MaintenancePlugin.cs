using System.Net;
using NetProxy.Plugins.Common;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.Maintenance;

/// <summary>
/// Answers with a 'down for maintenance' page when no endpoint of an HTTP proxy works, or when Maintenance mode is switched
/// on: the client gets a status code (503 by default), a Retry-After header and a friendly page instead of a reset. It
/// works for HTTP/1.1, not for HTTP/2 (which can not carry this as plain bytes).
/// </summary>
[NpPlugin("Maintenance Page", Version = "1.0", Author = "WelmeTia", Description = "Answers with a 'down for maintenance' page when no endpoint of an HTTP proxy works, or on demand.")]
public sealed class MaintenancePlugin : NpPlugin
{
    /// <summary>At most one line per proxy per minute about clients that get the page because no endpoint works.</summary>
    private static readonly TimeSpan LogEvery = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _clock;
    private readonly Dictionary<Guid, DateTime> _logged = new();
    private MaintenanceSettings _settings;
    private PageBuilder? _page;
    private string? _reportedProblem;
    private int _warnedHttp2;
    private bool _plannedWindowOn;

    public MaintenancePlugin() : this(TimeProvider.System)
    {
    }

    internal MaintenancePlugin(TimeProvider clock)
    {
        _clock = clock;
        _settings = MaintenanceSettings.From(new Dictionary<string, string>(), out _);
    }

    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        _settings = MaintenanceSettings.From(Host.Settings, out List<string> problems);
        // Each unusable setting is logged by itself; the defaults have already taken its place, so
        // the service still starts.
        foreach (string problem in problems)
        {
            Host.Log(NpPluginLogLevel.Warning, problem);
        }

        // The page is built once here and stays null before this, so both request handlers do
        // nothing until the service has started.
        _page = new PageBuilder(_settings, Host.DataDirectory, _clock);
        if (_settings.PageFile != null)
        {
            _page.Response(retryAfterSeconds: null); // load and validate it now, so a bad file is reported when the service starts
            ReportPageProblem();
        }

        Host.Log(_settings.Force ? NpPluginLogLevel.Warning : NpPluginLogLevel.Information, _settings.Force
            ? $"Maintenance mode is ON: every request gets the {_settings.StatusCode} page{(_settings.Allow.Count > 0 ? ", except from " + string.Join(", ", _settings.Allow) : "")}."
            : $"Answering with a {_settings.StatusCode} page when no endpoint works.");
        if (!_settings.Schedule.IsEmpty)
        {
            DateTime? next = _settings.Schedule.NextStart(_clock.GetUtcNow().UtcDateTime);
            Host.Log(NpPluginLogLevel.Information,
                $"Planned windows: {_settings.Schedule}. {(next == null ? "None starts in the next week." : $"The next starts {next:u}.")}");
        }

        return ValueTask.CompletedTask;
    }

    public override ValueTask OnEndpointsUnavailableAsync(NpUnavailableEventArgs unavailable, CancellationToken cancellationToken)
    {
        try
        {
            INpConnection connection = unavailable.Connection;
            if (_page == null || !unavailable.CanRespond || !IsWeb(connection))
            {
                // Only a client that can not be answered is counted as the HTTP/2 case; a web
                // client that can be answered gets the page above.
                if (!unavailable.CanRespond && connection.IsHttp2)
                {
                    WarnAboutHttp2();
                }

                return ValueTask.CompletedTask;
            }

            unavailable.Respond(_page.Response(retryAfterSeconds: null));
            ReportPageProblem();

            // At most one line per proxy per LogEvery: with no endpoint working every request
            // lands here, and a line each would flood the log.
            DateTime now = _clock.GetUtcNow().UtcDateTime;
            // Handlers may run at once for many connections, and Dictionary is not safe for
            // concurrent writes, so the check and the store share one lock.
            lock (_logged)
            {
                if (!_logged.TryGetValue(connection.Proxy.Id, out DateTime last) || now - last >= LogEvery)
                {
                    _logged[connection.Proxy.Id] = now;
                    Host.Log(NpPluginLogLevel.Warning, $"No endpoint of proxy '{connection.Proxy.Name}' works, so {connection.ClientAddress} (and the clients after it, for a minute) gets the maintenance page.");
                }
            }
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Warning, "The maintenance page could not be sent: " + ex.GetBaseException().Message);
        }

        return ValueTask.CompletedTask;
    }

    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            INpConnection connection = data.Connection;
            // Only bytes coming from the client are looked at, so a request is caught before it
            // reaches a server; replies from the server pass untouched.
            if (_page == null || data.Direction != NpDataDirection.ClientToEndpoint || !IsWeb(connection) || !IsDown(out DateTime? plannedUntil))
            {
                return ValueTask.CompletedTask;
            }

            // An address that does not parse is treated as not allowed, so such a client gets the
            // page like any other.
            if (AddressRange.TryParseAddress(connection.ClientAddress, out IPAddress? address) && _settings.IsAllowed(address))
            {
                return ValueTask.CompletedTask; // whitelisted for testing: this request goes to the site even while it is switched off
            }

            // When nothing can be written back, closing is the only way to keep the request from
            // reaching the site.
            if (!data.CanRespond)
            {
                if (connection.IsHttp2)
                {
                    WarnAboutHttp2();
                }

                data.CloseConnection("The site is down for maintenance.");
                return ValueTask.CompletedTask;
            }

            // Answering drops the request, so it is not also sent on to the server, and the
            // connection is closed after the page.
            data.Respond(_page.Response(RetryAfter(plannedUntil)), closeConnection: true);
            ReportPageProblem();
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Warning, "The maintenance page could not be sent: " + ex.GetBaseException().Message);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>Whether the site is down: switched on by Force, or in a planned window. When it is down because of a planned window, this is the time it ends.</summary>
    private bool IsDown(out DateTime? plannedUntil)
    {
        // Force has no end time, so no planned end is given and the header falls back to
        // RetryAfterSeconds.
        plannedUntil = _settings.Force ? null : _settings.Schedule.ActiveUntil(_clock.GetUtcNow().UtcDateTime);
        return _settings.Force || plannedUntil != null;
    }

    /// <summary>How long a client should wait before coming back: until the planned window ends when that is known.</summary>
    private int? RetryAfter(DateTime? plannedUntil)
    {
        // Rounded up and kept between 1 and 86,400 seconds: a window ending in 90.2 s gives 91,
        // one ending in three days gives 86400.
        return plannedUntil == null
            ? null
            : (int)Math.Clamp(Math.Ceiling((plannedUntil.Value - _clock.GetUtcNow().UtcDateTime).TotalSeconds), 1, 86_400);
    }

    /// <summary>How often the plugin looks at the planned windows: to log when one starts or ends.</summary>
    public override TimeSpan? TickInterval => TimeSpan.FromSeconds(30);

    /// <summary>Logs when a planned window starts and when it ends. Who is down is decided per request, not here.</summary>
    public override ValueTask OnTickAsync(CancellationToken cancellationToken)
    {
        // While Force is on, a planned window is never logged as started; when Force is off and
        // one is on, its end time is given here.
        DateTime? until = _settings.Force ? null : _settings.Schedule.ActiveUntil(_clock.GetUtcNow().UtcDateTime);
        bool down = until != null;
        // Only a change is logged, so a window that lasts for hours gives one line when it starts
        // and one when it ends, not one every 30 seconds.
        if (down != _plannedWindowOn)
        {
            _plannedWindowOn = down;
            Host.Log(down ? NpPluginLogLevel.Warning : NpPluginLogLevel.Information,
                down
                    ? $"The planned maintenance window has started: every request gets the {_settings.StatusCode} page until {until:u}."
                    : "The planned maintenance window has ended: the site is back.");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>The plugin only answers over HTTP: on SOCKS there is nothing to give back.</summary>
    private static bool IsWeb(INpConnection connection) => connection.Proxy.Traffic is NpTrafficKind.Http or NpTrafficKind.Https;

    /// <summary>A client that negotiated HTTP/2 can not be sent the page; this is logged once.</summary>
    private void WarnAboutHttp2()
    {
        // Exchange makes the warning appear once even when many connections reach this at the same
        // moment.
        if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
        {
            Host.Log(NpPluginLogLevel.Warning, "A client uses HTTP/2 and can not be given the page: the connection is closed. Untick Allow HTTP/2 on the proxy to have those clients given it.");
        }
    }

    /// <summary>Writes the page's problem when it changes.</summary>
    private void ReportPageProblem()
    {
        string? problem = _page?.Problem;
        if (problem != null && problem != _reportedProblem)
        {
            Host.Log(NpPluginLogLevel.Warning, problem);
        }

        // Stored also when null, so a problem that goes away and comes back is logged again.
        _reportedProblem = problem;
    }
}
