using System.Net;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>
/// The settings the Anti-Hammer plugin is configured with, read from the plugin's settings in NetProxy.
/// </summary>
/// <remarks>
/// <para>
/// Every banned address that hits again before <see cref="OffenceMemoryHours"/> have passed is held for twice as
/// long as the last time, up to <see cref="MaxBanHours"/>. A ban's length is <see cref="BanMinutes"/> the first
/// time the address is banned, twice that the second, and so on up to <see cref="MaxBanHours"/></para>
/// </remarks>
public sealed class AntiHammerSettings
{
    /// <summary>When on, it only logs what would be banned. Set it to false once the log shows it is right.</summary>
    public bool LogOnly { get; init; } = true;

    /// <summary>Minutes an address stays banned for the first time.</summary>
    public int BanMinutes { get; init; } = 60;

    /// <summary>Whether an address's next ban is twice as long as the one before it, up to
    /// <see cref="MaxBanHours"/>.</summary>
    public bool Escalate { get; init; } = true;

    /// <summary>The longest a ban is ever held, whatever escalation would give; at least an hour.</summary>
    public int MaxBanHours { get; init; } = 168;

    /// <summary>How long after a ban ends an offence still counts: an address that goes quiet for this long is
    /// banned for the first <see cref="BanMinutes"/> again next time.</summary>
    public int OffenceMemoryHours { get; init; } = 168;

    /// <summary>Requests from one address within <see cref="RequestWindowSeconds"/> before it is banned.</summary>
    public int MaxRequests { get; init; } = 200;

    /// <summary>Seconds in which <see cref="MaxRequests"/> is counted.</summary>
    public int RequestWindowSeconds { get; init; } = 10;

    /// <summary>Requests for the same page within <see cref="SamePathWindowSeconds"/> before the address is
    /// banned, which is what a stuck script that keeps hitting one page looks like.</summary>
    public int MaxSamePath { get; init; } = 120;

    /// <summary>Seconds in which <see cref="MaxSamePath"/> is counted.</summary>
    public int SamePathWindowSeconds { get; init; } = 60;

    /// <summary>Connections from one address within <see cref="ConnectionWindowSeconds"/> before it is banned.</summary>
    public int MaxConnections { get; init; } = 100;

    /// <summary>Seconds in which <see cref="MaxConnections"/> is counted.</summary>
    public int ConnectionWindowSeconds { get; init; } = 10;

    /// <summary>Requests for pages that do not exist within <see cref="ProbeWindowMinutes"/> before the address
    /// is banned, whatever its rate is - the scanners walk known paths slowly, and that is the tell.</summary>
    public int MaxProbes { get; init; } = 3;

    /// <summary>Minutes in which <see cref="MaxProbes"/> is counted.</summary>
    public int ProbeWindowMinutes { get; init; } = 10;

    /// <summary>The paths that are never a page here: a request for one is a probe. Starting with a <c>*</c>
    /// means anywhere in the path.</summary>
    public IReadOnlyList<string> ProbePaths { get; init; } = DefaultProbePaths;

    /// <summary>The addresses or ranges that are never banned; loopback and the local network are left alone
    /// by <see cref="AllowPrivate"/>.</summary>
    public IReadOnlyList<string> Allow { get; init; } = Array.Empty<string>();

    /// <summary>Whether loopback and the local network are never banned, which is how it should be: the proxy's
    /// own checks and a server next door do not hammer it.</summary>
    public bool AllowPrivate { get; init; } = true;

    /// <summary>The addresses we trust, either <c>cloudflare</c> for them all or an address or a range: when the
    /// proxy connected from one of these, the address that is banned is the one in <c>CF-Connecting-IP</c>, and
    /// when it has none, the last address in <c>X-Forwarded-For</c> that is not one of these.</summary>
    public IReadOnlyList<string> TrustedProxies { get; init; } = Array.Empty<string>();

    /// <summary>How long the first ban lasts.</summary>
    public TimeSpan BanDuration => TimeSpan.FromMinutes(BanMinutes);

    /// <summary>The longest a ban is ever held, never less than an hour.</summary>
    public TimeSpan MaxBanDuration => TimeSpan.FromHours(Math.Max(MaxBanHours, 1));

    /// <summary>How long after a ban ends an offence still counts.</summary>
    public TimeSpan OffenceMemory => TimeSpan.FromHours(OffenceMemoryHours);

    /// <summary>The longest of the windows in which anything is counted.</summary>
    public TimeSpan LongestWindow =>
        TimeSpan.FromSeconds(Math.Max(Math.Max(RequestWindowSeconds, SamePathWindowSeconds), Math.Max(ConnectionWindowSeconds, ProbeWindowMinutes * 60)));

    /// <summary>
    /// Never throws on bad input: every bad value is reported in problems and its default is used,
    /// so the plugin always starts.
    /// </summary>
    public static AntiHammerSettings From(IReadOnlyDictionary<string, string> settings, out List<string> problems)
    {
        problems = new List<string>();
        // Setting names are matched without regard to case; of two that differ only in case, the
        // first is used.
        var found = new Dictionary<string, string>(settings.DistinctBy(o => o.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var errors = problems;

        // A missing or blank value quietly takes the fallback; only text that is there and out of
        // range is reported. For example MaxRequests of 1 is below its minimum of 2, so 200 is
        // used and a problem is added.
        var Number = (string name, int fallback, int min, int max) =>
        {
            if (found.TryGetValue(name, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                if (int.TryParse(text, out var value) && value >= min && value <= max)
                    return value;
                errors.Add($"The setting {name} must be a number from {min} to {max}; '{text}' is not, so {fallback} is used.");
            }
            return fallback;
        };

        var Flag = (string name, bool fallback) =>
        {
            if (found.TryGetValue(name, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                if (bool.TryParse(text, out var value))
                    return value;
                errors.Add($"The setting {name} must be true or false; '{text}' is not, so {fallback} is used.");
            }
            return fallback;
        };

        // Entries can be separated by commas, semicolons or line breaks; empty ones are dropped.
        var List = (string name) => found.TryGetValue(name, out var text)
            ? text.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : new List<string>();

        // Setting ProbePaths replaces the default list, even when it is empty; ExtraProbePaths
        // adds to whichever list is in use.
        var paths = found.ContainsKey("ProbePaths") ? List("ProbePaths") : DefaultProbePaths.ToList();
        paths.AddRange(List("ExtraProbePaths"));

        var allow = List("Allow");
        var trusted = List("TrustedProxies");
        return new AntiHammerSettings
        {
            LogOnly = Flag("LogOnly", true),
            BanMinutes = Number("BanMinutes", 60, 1, 525600),
            Escalate = Flag("Escalate", true),
            MaxBanHours = Number("MaxBanHours", 168, 1, 87600),
            OffenceMemoryHours = Number("OffenceMemoryHours", 168, 1, 87600),
            MaxRequests = Number("MaxRequests", 200, 2, 1000000),
            RequestWindowSeconds = Number("RequestWindowSeconds", 10, 1, 3600),
            MaxSamePath = Number("MaxSamePath", 120, 2, 1000000),
            SamePathWindowSeconds = Number("SamePathWindowSeconds", 60, 1, 3600),
            MaxConnections = Number("MaxConnections", 100, 2, 1000000),
            ConnectionWindowSeconds = Number("ConnectionWindowSeconds", 10, 1, 3600),
            MaxProbes = Number("MaxProbes", 3, 1, 1000),
            ProbeWindowMinutes = Number("ProbeWindowMinutes", 10, 1, 1440),
            ProbePaths = paths.Select(o => o.ToLowerInvariant()).Distinct().ToList(),
            Allow = allow,
            AllowPrivate = Flag("AllowPrivate", true),
            TrustedProxies = trusted,
            _allowRanges = Ranges(allow, "Allow", errors, includeCloudflare: false),
            _trustedRanges = Ranges(trusted, "TrustedProxies", errors, includeCloudflare: true)
        };
    }

    /// <summary>The Cloudflare network can be named instead of all its ranges.</summary>
    private static List<AddressRange> Ranges(IEnumerable<string> texts, string setting, List<string> problems, bool includeCloudflare)
    {
        var ranges = new List<AddressRange>();
        foreach (var text in texts)
        {
            // Only TrustedProxies accepts the word cloudflare; in Allow it is reported as not an
            // address.
            if (includeCloudflare && text.Equals("cloudflare", StringComparison.OrdinalIgnoreCase))
            {
                ranges.AddRange(AddressRange.Cloudflare);
                continue;
            }
            if (AddressRange.TryParse(text, out var range))
                ranges.Add(range);
            else
                problems.Add($"'{text}' in the setting {setting} is not an address or a range of addresses, so it is left out.");
        }
        return ranges;
    }

    /// <summary>Whether this address is never banned, which is loopback and the local network when
    /// <see cref="AllowPrivate"/> is on, and whatever <see cref="Allow"/> names.</summary>
    public bool IsAllowed(IPAddress address) =>
        (AllowPrivate && AddressRange.Private.Any(o => o.Contains(address))) || _allowRanges.Any(o => o.Contains(address));

    /// <summary>Whether this address is one of our own proxies in front of the server.</summary>
    public bool IsTrustedProxy(IPAddress address) => _trustedRanges.Any(o => o.Contains(address));

    /// <summary>Whether the real client is found through a trusted proxy.</summary>
    public bool HasTrustedProxies => _trustedRanges.Count > 0;

    /// <summary>The probe path this path matches, without its leading <c>*</c>; otherwise <see langword="null"/>.</summary>
    public string? MatchProbe(string path)
    {
        // Probe paths are stored in lower case and compared ordinally, so the path passed in has
        // to be lower case already to match. The first probe that matches in list order is
        // returned.
        foreach (var probe in ProbePaths)
            if (probe.StartsWith('*')
                ? path.Contains(probe.Substring(1), StringComparison.Ordinal)
                : path.StartsWith(probe, StringComparison.Ordinal))
                return probe.TrimStart('*');
        return null;
    }

    /// <summary>
    /// Filled by From alone; settings built any other way have no allow or trusted ranges.
    /// </summary>
    private IReadOnlyList<AddressRange> _allowRanges = Array.Empty<AddressRange>();
    private IReadOnlyList<AddressRange> _trustedRanges = Array.Empty<AddressRange>();

    /// <summary>What a scanner asks for before anything else, and what a script that found nothing asks for next.</summary>
    public static readonly IReadOnlyList<string> DefaultProbePaths =
    [
        // secrets and the tools that get left behind with them
        "/.env", "/.git", "/.svn", "/.hg", "/.aws", "/.ssh", "/.ds_store", "/.vscode", "/.idea",
        "/.htaccess", "/.htpasswd", "/wp-login.php", "/wp-admin", "/wp-content", "/wp-includes", "/wp-config", "/wordpress", "/xmlrpc.php",
        "/phpmyadmin", "/pma/", "/myadmin", "/mysql", "/phpinfo", "/info.php", "/adminer", "/vendor/phpunit",
        "/cgi-bin/", "/boaform", "/hnap1", "/actuator", "/server-status", "/solr/", "/console/", "/manager/html",
        "/owa/auth", "/config.json", "/config.php", "/backup.sql", "/db.sql", "/dump.sql", "/id_rsa",
        // things that only appear inside a longer path
        "*eval-stdin.php", "*/etc/passwd", "*../", "*..%2f", "*%2e%2e", "*<script", "*union+select", "*union%20select"
    ];
}
