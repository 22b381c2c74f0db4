using System.Net;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>
/// The engine. It knows nothing about HTTP or the wire. The caller names a connection
/// or a request and asks whether it draws a ban.
/// A request is counted against up to three windows, each its own:
/// <list type="bullet">
/// <item>the probes, so a scanner hunting for pages that are not there is caught on
/// the few requests it makes rather than the many;</item>
/// <item>all of it, so hammering anything at all is caught;</item>
/// <item>the same path, so refreshing one page is caught.</item>
/// </list>
/// The test is how many were asked within the window, not the rate over the window.
/// </summary>
internal sealed class HammerGuard
{
    private readonly AntiHammerSettings _settings;
    private readonly TimeProvider _clock;

    public HammerGuard(AntiHammerSettings settings, TimeProvider clock)
    {
        _settings = settings;
        _clock = clock;
        Bans = new BanList(settings, clock);
        Rates = new RateTracker(clock);
    }

    public BanList Bans { get; }
    public RateTracker Rates { get; }

    /// <summary>The ban for this address, if it holds one and is not excused.</summary>
    public BanEntry? FindBan(IPAddress address)
    {
        if (_settings.IsAllowed(address)) return null;
        return Bans.GetActive(AddressRange.KeyOf(address));
    }

    /// <summary>Counts a connection. The ban it draws, or null.</summary>
    public BanEntry? CountConnection(IPAddress address)
    {
        var key = AddressRange.KeyOf(address);
        var window = TimeSpan.FromSeconds(_settings.ConnectionWindowSeconds);
        // The count includes this connection, so MaxConnections connections in the window pass and
        // the next one bans.
        if (Rates.Hit("c|" + key, window) <= _settings.MaxConnections) return null;

        var reason = $"more than {_settings.MaxConnections} connections in " +
                     $"{_settings.ConnectionWindowSeconds} seconds";
        return BanFor(key, reason);
    }

    /// <summary>Counts a request. The ban it draws, or null.</summary>
    public BanEntry? CountRequest(IPAddress address, string target)
    {
        var key = AddressRange.KeyOf(address);
        var path = PathOf(target);

        // Probes are checked first so a scanner's ban names the probe. A probe that does not ban
        // still falls through and counts toward the request and same-path windows.
        var probe = _settings.MatchProbe(path);
        if (probe != null &&
            Rates.Hit("x|" + key, TimeSpan.FromMinutes(_settings.ProbeWindowMinutes)) >= _settings.MaxProbes)
        {
            var reason = $"looking for pages that are not there ({probe}), {_settings.MaxProbes} times in " +
                         $"{_settings.ProbeWindowMinutes} minutes";
            return BanFor(key, reason);
        }

        if (Rates.Hit("r|" + key, TimeSpan.FromSeconds(_settings.RequestWindowSeconds)) > _settings.MaxRequests)
        {
            var reason = $"more than {_settings.MaxRequests} requests in " +
                         $"{_settings.RequestWindowSeconds} seconds";
            return BanFor(key, reason);
        }

        // The key holds the path after a second '|'. Forget splits into at most three parts, so a
        // '|' inside the path still leaves the address key as the second part.
        if (Rates.Hit("p|" + key + "|" + path, TimeSpan.FromSeconds(_settings.SamePathWindowSeconds)) >
            _settings.MaxSamePath)
        {
            var reason = $"more than {_settings.MaxSamePath} requests for {Shorten(path)} in " +
                         $"{_settings.SamePathWindowSeconds} seconds";
            return BanFor(key, reason);
        }

        return null;
    }

    /// <summary>
    /// Bans the address and takes its counters with it.
    /// </summary>
    private BanEntry BanFor(string key, string reason)
    {
        // The ban is made before the counters go, so a ban never exists without having been drawn
        // by them.
        var entry = Bans.Ban(key, reason);
        Rates.Forget(key);
        return entry;
    }

    /// <summary>The path of a request target, without the address it was sent to and without query or fragment.</summary>
    public static string PathOf(string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            int slash = target.IndexOf('/', target.IndexOf("//", StringComparison.Ordinal) + 2);
            target = slash < 0 ? "/" : target[slash..];
        }
        int cut = target.IndexOfAny(['?', '#']);
        // Lower-cased, so "/A" and "/a" share one same-path window and match probes alike.
        return (cut < 0 ? target : target[..cut]).ToLowerInvariant();
    }

    private static string Shorten(string text)
    {
        return text.Length <= 80 ? text : text[..80] + "...";
    }

    public void Maintain()
    {
        // Windows are kept five seconds past the longest span, so a key is only purged once none
        // of its hits could still count.
        Rates.Purge(_settings.LongestWindow + TimeSpan.FromSeconds(5));
        Bans.Purge();
    }

    public TimeProvider Clock => _clock;
}
