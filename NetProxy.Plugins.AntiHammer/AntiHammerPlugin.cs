/*
 * Bans clients that hammer an HTTP proxy and refuses them at connect and per request. Settings and
 * the HammerGuard are rebuilt at service start, and saved bans are loaded from bans.json in the
 * data directory. Connections are checked against standing bans and then counted.
 * Client-to-endpoint HTTP/1 data is parsed into requests by a reader kept per connection, and each
 * request is counted against the real client, which may sit behind a trusted proxy. A 30-second
 * tick purges old bans, saves when changed and reports the turned-away count, and stopping saves
 * once more.
 */
using System.Net;
using System.Text;
using NetProxy.PluginApi;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>Bans addresses that hammer the proxy: too many requests, the same page again and again, or
/// probes for pages that are not there - and refuses them on the connect so they go no further.</summary>
[NpPlugin(
    "Anti-Hammer",
    Version = "1.0",
    Author = "WelmeTia",
    Description = "Bans the addresses that hammer a proxy for a while: too many requests, the same page "
        + "again and again, or probes for pages that are not there.")]
public sealed class AntiHammerPlugin : NpPlugin
{
    /// <summary>
    /// Key under which each connection's RequestReader is kept in connection.State, so a request
    /// split over several data chunks is assembled by the same reader.
    /// </summary>
    internal const string StateKey = "NetProxy.AntiHammer.Reader";

    private readonly TimeProvider _clock;
    private AntiHammerSettings _settings;
    private HammerGuard _guard;
    private string? _banFile;
    /// <summary>
    /// Turned-away connections and requests since the last tick report, added to from concurrent
    /// hooks and read and reset by the tick.
    /// </summary>
    private long _blocked;
    /// <summary>
    /// Goes from 0 to 1 on the first HTTP/2 request, so the HTTP/2 warning is logged once per
    /// plugin instance.
    /// </summary>
    private int _warnedHttp2;

    /// <summary>Starts the plugin with the real clock.</summary>
    public AntiHammerPlugin() : this(TimeProvider.System)
    {
    }

    internal AntiHammerPlugin(TimeProvider clock)
    {
        // Defaults from an empty dictionary give a working guard before OnServiceStartingAsync
        // runs; an empty dictionary yields no problems, so they are discarded.
        _settings = AntiHammerSettings.From(new Dictionary<string, string>(), out _);
        _clock = clock;
        _guard = new HammerGuard(_settings, clock);
    }

    /// <summary>Twice a minute removes expired bans and saves.</summary>
    public override TimeSpan? TickInterval => TimeSpan.FromSeconds(30);

    internal HammerGuard Guard => _guard;

    /// <inheritdoc />
    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        _settings = AntiHammerSettings.From(Host.Settings, out var problems);
        foreach (var problem in problems)
            Host.Log(NpPluginLogLevel.Warning, problem);

        // The guard is replaced, so counts and bans from the constructor's guard are dropped; Load
        // then fills the new guard's bans.
        _guard = new HammerGuard(_settings, _clock);
        // _banFile stays null until here, which keeps Save from writing before the service has
        // started.
        _banFile = Path.Combine(Host.DataDirectory, "bans.json");
        try
        {
            // Load returns the number of bans still active after lapsed records are purged.
            var carried = _guard.Bans.Load(_banFile);
            if (carried > 0)
                Host.Log(NpPluginLogLevel.Information, $"{carried} ban(s) from before are still in force.");
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Warning, "The bans that were saved could not be read, so there are none: "
                + ex.GetBaseException().Message);
        }

        Host.Log(NpPluginLogLevel.Information, _settings.LogOnly
            ? "Log-only: addresses that would be banned are logged, and not banned. Set LogOnly to false to ban them."
            : $"Banning for {_settings.BanMinutes} minute(s){(_settings.Escalate
                ? ", twice as long every time an address is back" : string.Empty)}.");

        if (!_settings.HasTrustedProxies)
            Host.Log(NpPluginLogLevel.Information, "No TrustedProxies are set, so the address that connects is the client. "
                + "Behind Cloudflare set it to cloudflare.");
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
    {
        Save();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask OnTickAsync(CancellationToken cancellationToken)
    {
        try
        {
            _guard.Maintain();
            Save();
            // Exchange reads and zeroes in one step, so increments made between a read and a reset
            // are not lost.
            var turned = Interlocked.Exchange(ref _blocked, 0);
            if (turned > 0)
                Host.Log(NpPluginLogLevel.Information,
                    $"Turned away {turned} connection(s) and request(s) from {_guard.Bans.ActiveCount} banned address(es) since the last report.");
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Warning, "Could not do the upkeep of the bans: " + ex.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask<NpVerdict> OnConnectingAsync(INpConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            // Allowed addresses and trusted proxies are never counted; a trusted proxy's clients
            // are judged per request from their headers instead.
            if (!AddressRange.TryParseAddress(connection.ClientAddress, out var address) ||
                _settings.IsAllowed(address) || _settings.IsTrustedProxy(address))
                return ValueTask.FromResult(NpVerdict.Allow);

            // An address already banned is turned away without calling CountConnection, so it is
            // not counted again.
            var standing = _guard.FindBan(address);
            if (standing is not null)
                return ValueTask.FromResult(TurnAway(standing));

            var caught = _guard.CountConnection(address);
            if (caught is not null)
            {
                // Only the connection that triggers the ban is announced; later ones are turned
                // away quietly and only add to the counters.
                Announce(caught, address, connection, null);
                return ValueTask.FromResult(TurnAway(caught));
            }
        }
        catch (Exception ex)
        {
            // A bug in this checking must never stop a connection: let it through.
            Host.Log(NpPluginLogLevel.Error, "A connection could not be checked: " + ex.GetBaseException().Message);
        }
        return ValueTask.FromResult(NpVerdict.Allow);
    }

    /// <inheritdoc />
    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        try
        {
            var connection = data.Connection;
            // Only client-to-endpoint data on HTTP or HTTPS proxies from a parseable address is
            // read.
            if (data.Direction != NpDataDirection.ClientToEndpoint ||
                connection.Proxy.Traffic is not (NpTrafficKind.Http or NpTrafficKind.Https) ||
                !AddressRange.TryParseAddress(connection.ClientAddress, out var peer))
                return ValueTask.CompletedTask;

            if (connection.IsHttp2)
            {
                if (Interlocked.Exchange(ref _warnedHttp2, 1) == 0)
                    Host.Log(NpPluginLogLevel.Warning,
                        "A client uses HTTP/2, which is compressed, so its requests are not counted (its connections "
                        + "are). Untick Allow HTTP/2 on the proxy to have them counted.");
                return ValueTask.CompletedTask;
            }

            // The reader is created on the connection's first chunk, and Feed yields only requests
            // that are complete.
            if (!connection.State.TryGetValue(StateKey, out var readerObject))
            {
                readerObject = new RequestReader(false);
                connection.State[StateKey] = readerObject;
            }
            var reader = (RequestReader)readerObject;

            var trustedPeer = _settings.IsTrustedProxy(peer);
            foreach (var request in reader.Feed(data.Data.Span))
            {
                // Behind a trusted proxy one connection can carry many clients, so the client is
                // worked out again for each request.
                var client = trustedPeer ? ClientBehindProxy(peer, request) : peer;
                if (_settings.IsAllowed(client))
                    continue;

                var standing = _guard.FindBan(client);
                if (standing is null)
                {
                    standing = _guard.CountRequest(client, request.Target);
                    if (standing is not null)
                        Announce(standing, client, connection, request);
                }
                // In log-only mode TurnAway allows, so the request goes on after the ban is announced.
                if (standing is null || TurnAway(standing).Allowed)
                    continue;

                // The connection is closed if it belongs to the banned client itself, or if a
                // request body is still unread on it; a trusted proxy's connection is kept alive
                // for its other clients.
                var close = !trustedPeer || request.BodyPending;
                if (data.CanRespond)
                    data.Respond(Forbidden(standing, close), close);
                else
                    data.CloseConnection(client + " is banned.");
                // Once a response is sent or the connection is closed, the rest of the requests in
                // this chunk are not looked at.
                break;
            }
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Error, "A request could not be checked: " + ex.GetBaseException().Message);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>The address of the real client when the proxy connected is a proxy in front of it, which
    /// puts it in <c>CF-Connecting-IP</c>.</summary>
    internal IPAddress ClientBehindProxy(IPAddress peer, SeenRequest request)
    {
        // CF-Connecting-IP wins over X-Forwarded-For when it holds a valid address.
        if (AddressRange.TryParseAddress(request.ConnectingIp, out var connecting))
            return connecting;

        // Without that header, the last address that is not another trusted proxy in the chain is the client.
        if (request.ForwardedFor is { } forwardedFor)
            foreach (var entry in forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
            {
                if (!AddressRange.TryParseAddress(entry, out var address))
                    break;
                if (!_settings.IsTrustedProxy(address))
                    return address;
            }

        return peer;
    }

    private NpVerdict TurnAway(BanEntry ban)
    {
        // In log-only mode nothing is counted as blocked and the caller goes on.
        if (_settings.LogOnly)
            return NpVerdict.Allow;
        // Both the ban's own count and the count for the next tick report go up, and each can be
        // hit from many connections at once.
        Interlocked.Increment(ref ban.Blocked);
        Interlocked.Increment(ref _blocked);
        return NpVerdict.Deny(ban.Address + " is banned until " + ban.ExpiresUtc.ToString("u") + ": " + ban.Reason + ".");
    }

    private void Announce(BanEntry ban, IPAddress client, INpConnection connection, SeenRequest? request)
    {
        // A request adds its host, taken from the request, then the connection, then "no host",
        // followed by its path; a connection gives only the proxy name.
        var where = request is null ? "proxy '" + connection.Proxy.Name + "'"
            : $"proxy '{connection.Proxy.Name}', {request.Host ?? connection.HostName ?? "no host"}{HammerGuard.PathOf(request.Target)}";
        Host.Log(NpPluginLogLevel.Warning, _settings.LogOnly
            ? $"Would ban {client} for {Describe(ban.Duration)}: {ban.Reason} ({where})."
            : $"Banned {client} for {Describe(ban.Duration)} (offence {ban.Offences}): {ban.Reason} ({where}).");
    }

    /// <summary>How long a ban lasts, in the words someone reading the log would use.</summary>
    private static string Describe(TimeSpan span) =>
        span.TotalHours >= 1 ? span.TotalHours.ToString("0.#") + " hour(s)" : Math.Max(span.TotalMinutes, 1).ToString("0.#") + " minute(s)";

    /// <summary>The page that says why, when the request arrives as HTTP.</summary>
    private byte[] Forbidden(BanEntry ban, bool close)
    {
        const string body = "Too many requests, or requests for pages that are not here. Try again later.";
        // The remaining seconds are rounded up and never less than 1. For example, 90.2 s left
        // gives 91, and a ban that ended a moment ago gives 1.
        var seconds = Math.Max((int)Math.Ceiling((ban.ExpiresUtc - _clock.GetUtcNow().UtcDateTime).TotalSeconds), 1);
        // The body is ASCII, so its character count used for Content-Length equals its byte count.
        return Encoding.ASCII.GetBytes(
            "HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nRetry-After: {seconds}\r\n" +
            "Connection: " + (close ? "close" : "keep-alive") + "\r\n\r\n" + body);
    }

    private void Save()
    {
        // Writes only once the file path is known, not in log-only mode, and only when the ban
        // list changed since it was last loaded or saved.
        if (_banFile is not null && !_settings.LogOnly && _guard.Bans.IsDirty)
            _guard.Bans.Save(_banFile);
    }
}
