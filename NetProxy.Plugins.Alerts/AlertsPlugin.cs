/*
 * Turns proxy host events into alert messages and hands them to an AlertDispatcher, which sends
 * them over the channels set up when the service starts. OnServiceStartingAsync must run first
 * because it reads the settings, builds the shared HttpClient and the channel list, and starts the
 * dispatcher. Until then, and after OnServiceStoppingAsync, Tell drops every alert because the
 * dispatcher is null. Endpoint failures are counted per endpoint id, so a down alert goes out once
 * when the threshold is reached and a recovered alert once on the next successful connect. Failed
 * proxy starts are tracked in a set of ids, and failed management logins in a list of times from
 * the last ten minutes.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using NetProxy.Plugins.Common;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.Alerts;

/// <summary>
/// Tells you when something is wrong, in Discord, Slack, by e-mail or at an address of your own:
/// an endpoint that goes down or comes back, a proxy with no working endpoint, a proxy that fails
/// to start, reported errors and repeated failed logins to the management interface.
/// </summary>
[NpPlugin( "Alerts", Version = "1.0", Description = "Tells you in Discord, Slack, a webhook or an e-mail when an endpoint is down, a proxy fails to start, or someone fails to log in.",
           Author = "WelmeTia" )]
public sealed class AlertsPlugin : NpPlugin
{
    /// <summary>
    /// Handler from the test constructor; null makes a plain HttpClient. The client is created with
    /// disposeHandler false, so disposing the client on stop leaves this handler usable for a later
    /// start.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional mail sender handed to SmtpChannel; it is null when the public constructor is used.
    /// </summary>
    private readonly Func<MailMessage, CancellationToken, Task>? _mail;
    /// <summary>
    /// Failure count and down time per endpoint id. An entry is created on the first failure and is
    /// not removed afterwards, and each entry is only read or changed under a lock on itself.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EndpointState> _endpoints = new();
    /// <summary>
    /// Ids of proxies whose last start failed; only a key's presence matters, so that the next
    /// successful start can send a recovered alert.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _failedToStart = new();
    /// <summary>
    /// UTC times of recent failed logins, guarded by locking the list itself.
    /// </summary>
    private readonly List<DateTime> _failedLogins = new();

    /// <summary>
    /// These defaults match the ones used when a setting is absent, and OnServiceStartingAsync
    /// replaces them.
    /// </summary>
    private string _source = Environment.MachineName;
    private int _failuresBeforeDown = 3;
    private int _failedLoginsBeforeAlert = 3;
    private bool _alertOnErrors = true;
    private HttpClient? _http;
    private AlertDispatcher? _dispatcher;

    /// <summary>
    /// Uses the real clock, a default HttpClient and no mail override.
    /// </summary>
    public AlertsPlugin()
      : this( null, TimeProvider.System, null )
    {
    }

    /// <summary>Replaceable in tests, so a webhook can be pointed at a fake one.</summary>
    internal AlertsPlugin( HttpMessageHandler? handler, TimeProvider clock, Func<MailMessage, CancellationToken, Task>? mail )
    {
        _handler = handler;
        _clock = clock;
        _mail = mail;
    }

    public override ValueTask OnServiceStartingAsync( CancellationToken cancellationToken )
    {
        SettingsReader settings = new( Host.Settings );
        _source = settings.Text( "Source", Environment.MachineName )!;
        _failuresBeforeDown = settings.Number( "FailuresBeforeDown", 3, 1, 1000 );
        _failedLoginsBeforeAlert = settings.Number( "FailedLoginsBeforeAlert", 3, 1, 1000 );
        _alertOnErrors = settings.Flag( "AlertOnErrors", true );
        // MinSecondsBetween defaults to 300 and is handed to the dispatcher as a TimeSpan window;
        // for example, 300 gives five minutes.
        TimeSpan window = TimeSpan.FromSeconds( settings.Number( "MinSecondsBetween", 300, 0, 86400 ) );

        // One client with a 15-second timeout is shared by every HTTP channel and is disposed on
        // stop.
        _http = _handler is not null ? new HttpClient( _handler, disposeHandler: false ) : new HttpClient();
        _http.Timeout = TimeSpan.FromSeconds( 15 );
        List<IAlertChannel> channels = new();
        string? discord = Url( settings, "Discord.Url" );
        if( discord is not null )
        {
            channels.Add( new DiscordChannel( _http, discord ) );
        }

        string? slack = Url( settings, "Slack.Url" );
        if( slack is not null )
        {
            channels.Add( new SlackChannel( _http, slack ) );
        }

        string? webhook = Url( settings, "Webhook.Url" );
        if( webhook is not null )
        {
            channels.Add( new WebhookChannel( _http, webhook, settings.Text( "Webhook.Authorization" ) ) );
        }

        // E-mail is considered if either the host or the recipients are set, so a half-finished
        // e-mail setup produces a warning instead of being skipped without notice.
        if( settings.Has( "Smtp.Host" ) || settings.Has( "Smtp.To" ) )
        {
            List<string> recipients = settings.List( "Smtp.To" );
            string? from = settings.Text( "Smtp.From" );
            if( false == settings.Has( "Smtp.Host" ) || recipients.Count == 0 || from is null )
            {
                settings.Problems.Add( "E-mail needs Smtp.Host, Smtp.From and Smtp.To, so it is not used." );
            }
            else
            {
                try
                {
                    // The MailAddress objects are built only to validate the addresses. A
                    // malformed From or To throws FormatException, which is caught below, and the
                    // SMTP channel is left out.
                    MailAddress _ = new( from );
                    recipients.ForEach( each => new MailAddress( each ) );
                    bool tls = settings.Flag( "Smtp.Tls", true );
                    // The port defaults to 587 with TLS and to 25 without it.
                    channels.Add( new SmtpChannel( new SmtpSettings(
                        settings.Text( "Smtp.Host" )!,
                        settings.Number( "Smtp.Port", tls ? 587 : 25, 1, 65535 ),
                        settings.Text( "Smtp.User" ),
                        settings.Text( "Smtp.Password" ),
                        from,
                        recipients,
                        tls ), _mail ) );
                }
                catch( FormatException ex )
                {
                    settings.Problems.Add( "An e-mail address in Smtp.From or Smtp.To is not one, so e-mail is not used: " + ex.Message );
                }
            }
        }

        // Problems noted earlier, including those from Url and the e-mail checks, are logged
        // together once all channels are built.
        foreach( string problem in settings.Problems )
        {
            Host.Log( NpPluginLogLevel.Warning, problem );
        }

        // The log callback maps true to Warning and false to Information. The second argument
        // joins a fixed text with the Source setting.
        _dispatcher = new AlertDispatcher( channels, "NetProxy on " + _source, window, _clock, ( warn, text ) =>
        {
            Host.Log( warn ? NpPluginLogLevel.Warning : NpPluginLogLevel.Information, text );
        } );
        _dispatcher.Start();
        if( channels.Count == 0 )
        {
            Host.Log( NpPluginLogLevel.Warning,
                      "No place to send alerts to is set: set Discord.Url, Slack.Url, Webhook.Url or Smtp.Host, Smtp.From and Smtp.To." );
        }
        else
        {
            Host.Log( NpPluginLogLevel.Information, "Alerts go to " + string.Join( ", ", channels.Select( each => each.Name ) ) + "." );
            // The optional start notice is sent only when at least one channel exists.
            if( settings.Flag( "NotifyOnStart", false ) )
            {
                Tell( "start", AlertSeverity.Information, "NetProxy started", "The Alerts plug-in is running on " + _source + "." );
            }
        }

        return ValueTask.CompletedTask;
    }

    public override ValueTask OnServiceStoppingAsync( CancellationToken cancellationToken )
    {
        // Clearing _dispatcher makes Tell do nothing for events that arrive after the stop.
        _dispatcher?.Stop( TimeSpan.FromSeconds( 3 ) );
        _dispatcher = null;
        _http?.Dispose();
        _http = null;
        return ValueTask.CompletedTask;
    }

    /// <summary>The setting's value if it is an http:// or https:// address, otherwise null with a problem noted.</summary>
    private string? Url( SettingsReader settings, string name )
    {
        string? value = settings.Text( name );
        if( value is null )
        {
            return null;
        }

        // Only absolute http or https addresses pass. An ftp address or a relative path is
        // rejected, a problem is noted, and that channel is skipped.
        if( Uri.TryCreate( value, UriKind.Absolute, out Uri? address ) && ( address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps ) )
        {
            return value;
        }

        settings.Problems.Add( "The setting " + name + " must be an http:// or https:// address, so it is not used." );
        return null;
    }

    private void Tell( string key, AlertSeverity severity, string title, string text )
    {
        // Stamps each message with the current UTC time from the injected clock.
        _dispatcher?.Tell( new AlertMessage( key, severity, title, text, _clock.GetUtcNow().UtcDateTime ) );
    }

    public override ValueTask OnEndpointConnectFailedAsync( INpConnection connection, NpEndpointInfo endpoint, string error, CancellationToken cancellationToken )
    {
        EndpointState state = _endpoints.GetOrAdd( endpoint.Id, _ => new EndpointState() );
        bool down;
        lock( state )
        {
            state.Failures += 1;
            // This is true only on the failure that reaches the threshold while the endpoint is
            // not already down. With FailuresBeforeDown 3, failures 1 and 2 send nothing, failure
            // 3 sets DownSince and alerts, and failure 4 onwards stays silent until a connect
            // resets the state.
            down = state.Failures >= _failuresBeforeDown && state.DownSince is null;
            if( down )
            {
                state.DownSince = _clock.GetUtcNow().UtcDateTime;
            }
        }

        if( down )
        {
            // The recovered alert for the same endpoint uses this same key.
            Tell( $"endpoint:{endpoint.Id}", AlertSeverity.Critical, $"Endpoint down: {endpoint.Address}:{endpoint.Port}",
                  $"Proxy '{connection.Proxy.Name}' could not connect to {endpoint.Address}:{endpoint.Port} {_failuresBeforeDown} time(s) in a row.\nLast error: {error}" );
        }

        return ValueTask.CompletedTask;
    }

    public override ValueTask OnEndpointConnectedAsync( INpConnection connection, NpEndpointInfo endpoint, CancellationToken cancellationToken )
    {
        // An endpoint that never failed has no state, so a successful connect to it takes no lock
        // and sends nothing.
        if( false == _endpoints.TryGetValue( endpoint.Id, out EndpointState? state ) )
        {
            return ValueTask.CompletedTask;
        }

        DateTime? down;
        // Every success resets the count, even below the threshold, so the failures have to be
        // consecutive to mark an endpoint down.
        lock( state )
        {
            down = state.DownSince;
            state.DownSince = null;
            state.Failures = 0;
        }

        if( down is not null )
        {
            // For example, an endpoint down for 90 minutes is described as "1.5 hour(s)".
            TimeSpan downFor = _clock.GetUtcNow().UtcDateTime - down.Value;
            Tell( $"endpoint:{endpoint.Id}", AlertSeverity.Recovered, $"Endpoint back: {endpoint.Address}:{endpoint.Port}",
                  $"Proxy '{connection.Proxy.Name}' is connected to {endpoint.Address}:{endpoint.Port} again after {Describe( downFor )}." );
        }
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnEndpointsUnavailableAsync( NpUnavailableEventArgs unavailable, CancellationToken cancellationToken )
    {
        NpProxyInfo proxy = unavailable.Connection.Proxy;
        // An empty failure list means nothing could be tried, and the message says so.
        string tried = unavailable.Failures.Count == 0
                     ? "It has no endpoints that are switched on."
                     : "Tried: " + string.Join( "; ", unavailable.Failures.Select( each => $"{each.Endpoint.Address}:{each.Endpoint.Port} ({each.Error})" ) );
        Tell( $"unavailable:{proxy.Id}", AlertSeverity.Critical, "No endpoint works: " + proxy.Name,
              $"Proxy '{proxy.Name}' (port {proxy.ListenPort}) can not connect {unavailable.Connection.ClientAddress} to anything.\n{tried}" );
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnProxyStartFailedAsync( NpProxyInfo proxy, string error, CancellationToken cancellationToken )
    {
        // The proxy is marked before the alert so that its next successful start sends a recovered
        // alert.
        _failedToStart[proxy.Id] = true;
        Tell( $"start:{proxy.Id}", AlertSeverity.Critical, "Proxy could not start: " + proxy.Name,
              $"Proxy '{proxy.Name}' (port {proxy.ListenPort}) did not start.\n{error}" );
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnProxyStartedAsync( NpProxyInfo proxy, IReadOnlyList<string> listeningOn, CancellationToken cancellationToken )
    {
        // A start with no earlier failure is not reported, and TryRemove clears the mark so that
        // only the first success after a failure alerts.
        if( false == _failedToStart.TryRemove( proxy.Id, out _ ) )
        {
            return ValueTask.CompletedTask;
        }

        Tell( $"start:{proxy.Id}", AlertSeverity.Recovered, "Proxy started: " + proxy.Name,
              $"Proxy '{proxy.Name}' is listening on {string.Join( ", ", listeningOn )}." );
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnErrorAsync( NpPluginError error, CancellationToken cancellationToken )
    {
        if( false == _alertOnErrors )
        {
            return ValueTask.CompletedTask;
        }

        // The key uses at most the first 80 characters, so errors that differ only after that
        // share a key; the body still carries the full message.
        string cause = error.Message.Length <= 80 ? error.Message : error.Message[..80];
        Tell( "error:" + cause, AlertSeverity.Warning, "NetProxy reported an error",
              error.Message + ( error.Proxy is not null ? "\nProxy: " + error.Proxy.Name : string.Empty ) );
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnManagementLoginAsync( NpLoginInfo login, CancellationToken cancellationToken )
    {
        if( login.Succeeded )
        {
            return ValueTask.CompletedTask;
        }

        int count;
        lock( _failedLogins )
        {
            DateTime now = _clock.GetUtcNow().UtcDateTime;
            // Times older than ten minutes are dropped before the new one is added, so count
            // covers the last ten minutes including this failure. With a threshold of 3, failures
            // at minutes 0, 4 and 12 leave a count of 2, and nothing is sent.
            _failedLogins.RemoveAll( each => now - each > TimeSpan.FromMinutes( 10 ) );
            _failedLogins.Add( now );
            count = _failedLogins.Count;
            if( count >= _failedLoginsBeforeAlert )
            {
                // Clearing the list starts a fresh count, so another alert needs a whole new run
                // of failures.
                _failedLogins.Clear();
            }
        }

        // count was copied under the lock, so the check and the message use the same value while
        // Tell runs outside the lock.
        if( count >= _failedLoginsBeforeAlert )
        {
            Tell( "logins", AlertSeverity.Warning, "Failed logins to the management interface",
                  $"{count} failed logins in the last 10 minutes. The last was for the user '{login.UserName}'." );
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Picks the largest unit that reaches one, with one decimal place for hours and minutes. Under
    /// a minute it shows whole seconds with a minimum of 1, so 0.2 seconds reads "1 second(s)" and
    /// 90 seconds reads "1.5 minute(s)".
    /// </summary>
    private static string Describe( TimeSpan span ) =>
        span.TotalHours >= 1 ? $"{span.TotalHours:0.#} hour(s)"
      : span.TotalMinutes >= 1 ? $"{span.TotalMinutes:0.#} minute(s)"
      : $"{Math.Max( span.TotalSeconds, 1 ):0} second(s)";

    /// <summary>
    /// Has no locking of its own, so callers lock the instance. A null DownSince means the endpoint
    /// is not currently reported down.
    /// </summary>
    private sealed class EndpointState
    {
        public int Failures;
        public DateTime? DownSince;
    }
}
