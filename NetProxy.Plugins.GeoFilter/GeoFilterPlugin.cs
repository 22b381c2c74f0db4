using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using MaxMind.Db;
using NetProxy.Plugins.Common;
using NetProxy.PluginApi;

namespace NetProxy.Plugins.GeoFilter;

/// <summary>
/// Allows or denies clients by country, and may deny a whole network (an autonomous system, such as every
/// server rented by one hoster).
/// </summary>
/// <remarks>
/// <para>
/// The country comes from databases of IP ranges in the MaxMind format (.mmdb), such as the DB-IP "Country
/// Lite" database or MaxMind's GeoLite2 and GeoIP2. Make <c>CountryDatabase</c> point at a database and it is
/// loaded again when it is replaced.
/// </para>
/// <para>
/// <b>The network needs the MaxMind <i>ASN</i> database</b> (DBIP-ASN-Lite is the free one), the country a
/// separate <i>Country</i> database: two different kinds of database, not one bigger one. Without
/// <c>AsnDatabase</c> <c>DenyAsns</c> and <c>AllowAsns</c> do nothing, and say so in the log.
/// </para>
/// <para>
/// On a web port the plugin also reads <c>CF-IPCountry</c>, which Cloudflare puts on requests through it.
/// That header is believed only when the connection comes from an address named in <c>TrustedProxies</c>:
/// anyone else could send it themselves.
/// </para>
/// <para>
/// Private and loopback addresses are let in whatever the rules say, unless <c>AllowPrivate</c> is switched
/// off. <c>LogOnly</c> keeps the rules but lets everyone through, for a first look on a live system; it is off.
/// </para>
/// </remarks>
[NpPlugin("Geo Filter", Version = "1.0", Author = "WelmeTia",
    Description = "Allows or denies clients by country and network (MaxMind .mmdb databases, or Cloudflare's CF-IPCountry header).")]
public sealed class GeoFilterPlugin : NpPlugin
{
    private readonly object _lookupLock = new();
    private readonly ConcurrentDictionary<string, long> _turnedAway = new();

    internal const string StateKey = "NetProxy.Plugins.GeoFilter";

    private IGeoLookup? _lookup;
    private GeoPolicy _policy = new();
    private TrustedProxies _trusted = new(Array.Empty<string>(), new List<string>(), "TrustedProxies");

    private Func<IGeoLookup>? _load;
    private (string? Country, string? Asn) _loadedStamp;
    private string? _countryFile;
    private string? _asnFile;
    private bool _logOnly;
    private long _count;

    /// <inheritdoc/>
    public override TimeSpan? TickInterval => TimeSpan.FromSeconds(60);

    public GeoFilterPlugin()
    {
    }

    /// <summary>
    /// A plugin given its lookup: what the tests use with databases they build in memory.
    /// </summary>
    internal GeoFilterPlugin(IGeoLookup? lookup) => _lookup = lookup;

    /// <inheritdoc/>
    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        var settings = new SettingsReader(Host.Settings);
        _logOnly = settings.Flag("LogOnly", false);
        _trusted = new(settings.List("TrustedProxies"), settings.Problems, "TrustedProxies");

        var allow = new List<AddressRange>();
        foreach (var value in settings.List("Allow"))
            if (AddressRange.TryParse(value, out var range))
                allow.Add(range);
            else
                settings.Problems.Add($"'{value}' in the setting Allow is not an address or a range of addresses, so it is left out.");

        _policy = new()
        {
            AllowCountries = Countries(settings, "AllowCountries"),
            DenyCountries = Countries(settings, "DenyCountries"),
            DenyAsns = Asns(settings, "DenyAsns"),
            AllowAsns = Asns(settings, "AllowAsns"),
            AllowUnknown = settings.Flag("AllowUnknown", true),
            AllowPrivate = settings.Flag("AllowPrivate", true),
            Allow = allow,
        };

        var countryFile = settings.Text("CountryDatabase");
        var asnFile = settings.Text("AsnDatabase");
        // Relative paths are resolved against the data directory, not the working directory.
        _countryFile = countryFile is null ? null : Path.GetFullPath(countryFile, Host.DataDirectory);
        _asnFile = asnFile is null ? null : Path.GetFullPath(asnFile, Host.DataDirectory);

        // A lookup given to the constructor is kept, and the files are then not loaded.
        if (_lookup is null && (_countryFile is not null || _asnFile is not null))
        {
            foreach (var file in new[] { _countryFile, _asnFile }.OfType<string>().Where(o => !File.Exists(o)))
                settings.Problems.Add($"The database '{file}' does not exist yet. It is loaded when it does.");

            // A file that is missing now is passed as null, so the other database can still load;
            // it is picked up later by the stamp check.
            _load = () => new MaxMindLookup(ExistingOrNull(_countryFile), ExistingOrNull(_asnFile));
            Reload(first: true);
        }

        // A lookup given directly may carry ASNs, so the warning is only for loaded files.
        if (_policy.DenyAsns.Count + _policy.AllowAsns.Count > 0 && _asnFile is null && (_load is not null || _lookup is null))
            settings.Problems.Add("DenyAsns and AllowAsns need an AsnDatabase, so they do nothing.");

        if (_policy.HasRules && _lookup is null && !_trusted.Any)
            settings.Problems.Add("There are rules, but no CountryDatabase and no TrustedProxies to take CF-IPCountry from, so nobody can be placed: set CountryDatabase to a .mmdb file.");

        foreach (var problem in settings.Problems)
            Host.Log(NpPluginLogLevel.Warning, problem);

        Host.Log(NpPluginLogLevel.Information, _policy.HasRules
            ? $"{(_logOnly ? "Log-only: " : string.Empty)}allow {Describe(_policy.AllowCountries)}, deny {Describe(_policy.DenyCountries)}{(_policy.DenyAsns.Count > 0 ? $", deny networks {string.Join(", ", _policy.DenyAsns.Select(o => $"AS{o}"))}" : string.Empty)}."
            : "There are no rules (AllowCountries, DenyCountries, DenyAsns), so everyone is let in.");

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public override ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken)
    {
        lock (_lookupLock)
        {
            (_lookup as IDisposable)?.Dispose();
            _lookup = null;
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public override ValueTask OnTickAsync(CancellationToken cancellationToken)
    {
        Reload(first: false);

        // Exchange reads and zeroes the count in one step, so refusals landing during this tick
        // are counted in the next minute, not lost.
        var count = Interlocked.Exchange(ref _count, 0);
        if (count > 0)
        {
            // Only the five most frequent reasons are named; the total count still covers every
            // refusal since the last tick.
            var top = _turnedAway.OrderByDescending(o => o.Value).Take(5).Select(o => $"{o.Key} ({o.Value})").ToList();
            // Clearing after the snapshot can drop entries added between the two; the summary is
            // approximate by design.
            _turnedAway.Clear();

            Host.Log(NpPluginLogLevel.Information,
                $"{(_logOnly ? "Would have turned away" : "Turned away")} {count} connection(s) and request(s) in the last minute: {string.Join(", ", top)}.");
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public override ValueTask<NpVerdict> OnConnectingAsync(INpConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            // A trusted proxy is not judged by its own address, as its clients are checked per
            // request.
            if (_policy.HasRules
                && AddressRange.TryParseAddress(connection.ClientAddress, out var client) && !_trusted.IsTrusted(client))
            {
                var reason = Check(client, null);
                if (reason is not null)
                    return ValueTask.FromResult(TurnAway(client, reason, connection));
            }
        }
        catch (Exception ex)
        {
            // A lookup that throws (a corrupt file) must not take the connection with it.
            Host.Log(NpPluginLogLevel.Error, $"A connection could not be checked: {ex.GetBaseException().Message}");
        }

        return ValueTask.FromResult(NpVerdict.Allow);
    }

    /// <inheritdoc/>
    public override ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken)
    {
        // CF-IPCountry is read from HTTP/1.x requests only: HTTP/2 is left alone.
        try
        {
            var connection = data.Connection;
            if (data.Direction != NpDataDirection.ClientToEndpoint || !_policy.HasRules || !_trusted.Any
                || connection.Proxy.Traffic is not (NpTrafficKind.Http or NpTrafficKind.Https)
                || connection.IsHttp2 || !AddressRange.TryParseAddress(connection.ClientAddress, out var socket) || !_trusted.IsTrusted(socket))
                return ValueTask.CompletedTask;

            // One reader per connection keeps partial request heads across data chunks, so a
            // header split over two reads is still found.
            if (!connection.State.TryGetValue(StateKey, out var state))
                connection.State[StateKey] = state = new RequestReader(keepBuffer: true);

            foreach (var request in HeadGate.Feed((RequestReader)state!, data))
            {
                // Behind a trusted proxy the client is the address the request names, not the
                // socket.
                var client = _trusted.Client(socket, request);
                var header = request.Header("CF-IPCountry");
                // Only two ASCII letters are taken as a country; "XX" and anything else count as
                // no hint, which leaves the decision to the database or AllowUnknown.
                var hint = header is { Length: 2 } && header.All(char.IsAsciiLetter) && !header.Equals("XX", StringComparison.OrdinalIgnoreCase)
                    ? header.ToUpperInvariant()
                    : null;

                var reason = Check(client, hint);
                if (reason is not null && !TurnAway(client, reason, connection).Allowed)
                {
                    if (data.CanRespond)
                    {
                        // Bytes of the request body still to come are passed along so the response
                        // is framed after them.
                        var body = request.BodyPending;
                        data.Respond(HttpResponse.Text(403, "Access from your location is not available.", body), body);
                    }
                    else
                    {
                        data.CloseConnection($"{client} is not let in ({reason}).");
                    }

                    // After one refusal the connection is answered or closed, so later requests in
                    // the same chunk are not checked.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Host.Log(NpPluginLogLevel.Error, $"A request could not be checked: {ex.GetBaseException().Message}");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Whether a client is let in, at the moment: the policy, against the loaded databases.
    /// </summary>
    internal string? Check(IPAddress client, string? countryHint)
    {
        // The reference is taken under the lock and used outside it, so a slow lookup never blocks
        // a reload; the reload disposes the old one only after the swap.
        IGeoLookup? lookup;
        lock (_lookupLock)
            lookup = _lookup;

        return _policy.Check(client, lookup, countryHint);
    }

    private NpVerdict TurnAway(IPAddress client, string? reason, INpConnection connection)
    {
        Interlocked.Increment(ref _count);
        // A null reason is counted under the empty string, as a dictionary key cannot be null.
        _turnedAway.AddOrUpdate(reason ?? string.Empty, 1, (_, count) => count + 1);

        // One line the first time a reason is turned away in a minute: not one a second for a connection that will not stop.
        if (_turnedAway.Count < 1000 && _turnedAway.GetValueOrDefault(reason) == 1)
            Host.Log(NpPluginLogLevel.Information,
                $"{(_logOnly ? "Would turn away" : "Turning away")} {client} ({reason}) on proxy '{connection.Proxy.Name}'.");

        return _logOnly ? NpVerdict.Allow : NpVerdict.Deny($"{client} is not let in ({reason}).");
    }

    private static HashSet<string> Countries(SettingsReader settings, string name)
    {
        var result = new HashSet<string>();
        foreach (var value in settings.List(name))
            if (value.Length == 2 && value.All(char.IsAsciiLetter))
                result.Add(value.ToUpperInvariant());
            else
                settings.Problems.Add($"'{value}' in the setting {name} is not a two letter country code (US, DE, ...), so it is left out.");

        return result;
    }

    private static HashSet<long> Asns(SettingsReader settings, string name)
    {
        var result = new HashSet<long>();
        foreach (var value in settings.List(name))
            if (long.TryParse(value.StartsWith("AS", StringComparison.OrdinalIgnoreCase) ? value[2..] : value, out var asn) && asn > 0)
                result.Add(asn);
            else
                settings.Problems.Add($"'{value}' in the setting {name} is not an AS number (13335 or AS13335), so it is left out.");

        return result;
    }

    private static string? ExistingOrNull(string? file) => file is not null && File.Exists(file) ? file : null;

    /// <summary>
    /// Opens the databases again when the files changed, so a replaced database is taken up without a restart of the proxy.
    /// </summary>
    private void Reload(bool first)
    {
        if (_load is null)
            return;

        // A stamp is the write time and length of each file, or null when it is missing, so a
        // replaced, created or removed file all count as a change.
        var stamp = (Stamp(_countryFile), Stamp(_asnFile));
        if (!first && stamp == _loadedStamp)
            return;

        try
        {
            // A renamed or removed file serves the other one, or nothing.
            var replacement = ExistingOrNull(_countryFile) is null && ExistingOrNull(_asnFile) is null ? null : _load();
            IGeoLookup? previous;
            lock (_lookupLock)
            {
                // A connection may be using the previous lookup at this moment, so it is closed a minute later, not under it.
                previous = _lookup;
                _lookup = replacement;
            }

            // The stamp is stored even on failure, so a broken file is not read again every
            // minute, only once it changes.
            _loadedStamp = stamp;
            if (previous is IDisposable old)
                _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => old.Dispose());
            if (!first && replacement is not null)
                Host.Log(NpPluginLogLevel.Information, "The geo databases changed and are loaded again.");
        }
        catch (Exception ex)
        {
            // The ones from before keep serving: better a slightly stale database than none.
            _loadedStamp = stamp;
            // Here _lookup is read without the lock; it only picks the wording of the message.
            Host.Log(NpPluginLogLevel.Warning, $"The geo databases could not be read{(_lookup is not null ? ", so the ones from before are kept" : string.Empty)}: {ex.GetBaseException().Message}");
        }
    }

    private static string? Stamp(string? file)
        => file is not null && File.Exists(file) ? $"{File.GetLastWriteTimeUtc(file):O}|{new FileInfo(file).Length}" : null;

    private static string Describe(HashSet<string> countries)
        => countries.Count == 0 ? "-" : string.Join(" ", countries.Order());
}
/// <summary>
/// Looks up the country of an address in a database of IP ranges in the MaxMind format (.mmdb): the free
/// DB-IP "Country Lite" database, or MaxMind's own GeoLite2 and GeoIP2.
/// </summary>
internal sealed class MaxMindLookup : IGeoLookup, IDisposable
{
    private readonly Reader? _country;
    private readonly Reader? _asn;

    public MaxMindLookup(string? countryFile, string? asnFile)
    {
        _country = countryFile is null ? null : new Reader(countryFile, FileAccessMode.Memory);
        _asn = asnFile is null ? null : new Reader(asnFile, FileAccessMode.Memory);
    }

    public string? Country(IPAddress address)
    {
        // No record, or no reader at all, gives null; the caller then falls back to the header
        // hint.
        if (_country?.Find<Dictionary<string, object?>>(address) is not { } data)
            return null;

        // A GeoLite2/GeoIP2 record: "country" is where the address is; "registered_country" is where the network is allocated, and is the fallback.
        foreach (var section in new[] { "country", "registered_country" })
            if (data.TryGetValue(section, out var value) && value is Dictionary<string, object?> country
                && country.TryGetValue("iso_code", out var code) && code is string iso && iso.Length == 2)
                return iso.ToUpperInvariant();

        return null;
    }

    public long? Asn(IPAddress address)
        => _asn?.Find<Dictionary<string, object?>>(address) is { } data && data.TryGetValue("autonomous_system_number", out var number)
            ? Convert.ToInt64(number, CultureInfo.InvariantCulture)
            : null;

    public void Dispose()
    {
        _country?.Dispose();
        _asn?.Dispose();
    }
}

/// <summary>
/// The decision, kept apart from the databases that feed it.
/// </summary>
internal sealed class GeoPolicy
{
    /// <summary>
    /// When any of AllowCountries, DenyCountries or DenyAsns is set the rules apply; with none set, everyone is let in.
    /// </summary>
    public bool HasRules => AllowCountries.Count + DenyCountries.Count + DenyAsns.Count > 0;

    /// <summary>
    /// Whether a client is let in: null, or the reason it is not.
    /// </summary>
    public string? Check(IPAddress address, IGeoLookup? lookup, string? countryHint = null)
    {
        // A private or loopback address says nothing about where the user is: the router and, when in front of the proxy, another proxy.
        if (AllowPrivate && AddressRange.Private.Any(range => range.Contains(address)) || Allow.Any(range => range.Contains(address)))
            return null;

        // The database wins over the header; the hint only fills in when the database has no
        // country.
        var country = lookup?.Country(address) ?? countryHint;
        // The ASN database is only consulted when an ASN rule exists.
        var asn = DenyAsns.Count + AllowAsns.Count > 0 ? lookup?.Asn(address) : null;

        // An allowed network beats every deny rule, country ones included.
        if (asn is { } number && AllowAsns.Contains(number))
            return null;

        if (asn is { } blocked && DenyAsns.Contains(blocked))
            return $"network AS{blocked}";

        if (country is not null && DenyCountries.Contains(country))
            return $"country {country}";

        if (AllowCountries.Count > 0)
            return country is null ? AllowUnknown ? null : "an unknown country" : AllowCountries.Contains(country) ? null : $"country {country}";

        // Nothing allows countries, so the rules are deny-only: an address whose country is unknown is let in, unless that is refused.
        return country is null && lookup is not null && !AllowUnknown && DenyCountries.Count > 0 ? "an unknown country" : null;
    }

    /// <summary>
    /// Two letter country codes. When any are here only those countries are let in; deny applies first.
    /// </summary>
    public HashSet<string> AllowCountries { get; init; } = [];

    /// <summary>
    /// Two letter country codes that are turned away.
    /// </summary>
    public HashSet<string> DenyCountries { get; init; } = [];

    /// <summary>
    /// Autonomous system numbers whose networks are turned away in whole, for the hosters the country rules do not keep out.
    /// </summary>
    public HashSet<long> DenyAsns { get; init; } = [];

    /// <summary>
    /// Autonomous system numbers let in regardless of the rest.
    /// </summary>
    public HashSet<long> AllowAsns { get; init; } = [];

    /// <summary>
    /// Whether an address the databases have no country for is let in: yes, as the decision is only as good as the database.
    /// </summary>
    public bool AllowUnknown { get; init; } = true;

    /// <summary>
    /// Networks let in outright, private or not.
    /// </summary>
    public IReadOnlyList<AddressRange> Allow { get; init; } = Array.Empty<AddressRange>();

    /// <summary>
    /// Private and loopback addresses are let in whatever the rules say.
    /// </summary>
    public bool AllowPrivate { get; init; } = true;
}

/// <summary>
/// Where an address belongs, and who is in it: a database of IP ranges in the MaxMind format.
/// </summary>
internal interface IGeoLookup
{
    /// <summary>
    /// The two letter country code of an address, if the database has one for it.
    /// </summary>
    string? Country(IPAddress address);

    /// <summary>
    /// The autonomous system number of an address (the network the address is announced through: a hoster, a VPN range), if the database has one for it.
    /// </summary>
    long? Asn(IPAddress address);
}
