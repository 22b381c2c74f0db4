/*
 * Holds the tracker's options with their defaults and builds them from NetProxy's string-to-string
 * settings. Keys match case-insensitively; blank values fall back to defaults, and numbers, flags
 * and the queue name that cannot be read add a message to the returned problem list instead of
 * throwing. The IsIgnored methods test a request's host, path or client against the
 * comma-separated ignore lists.
 */
using System.Linq;
using NetProxy.Plugins.Common.TrafficTracker;
using NTDLS.CatMQ.Shared;

namespace NetProxy.Plugins.TrafficTracker
{
    /// <summary>What the tracker does and where it sends what it sees. Built from the
    /// single flat settings dictionary NetProxy hands a plugin, which is always
    /// string-to-string — hence the defaulting here.</summary>
    public sealed class TrackerSettings
    {
        /// <summary>
        /// These defaults are the same values From uses as fallbacks, so an instance built without
        /// From behaves like one built from empty settings.
        /// </summary>
        public string MqHost { get; init; } = "localhost";
        public int MqPort { get; init; } = TrafficQueue.DefaultPort;
        public string Queue { get; init; } = TrafficQueue.DefaultName;
        public string Source { get; init; } = Environment.MachineName;

        public int BatchSize { get; init; } = 200;
        public int FlushIntervalMs { get; init; } = 1000;
        public int MaxQueued { get; init; } = 50000;

        public bool RecordResponses { get; init; } = true;
        public bool RecordQueryStrings { get; init; } = false;
        public bool RecordReferrers { get; init; } = true;
        public bool TrustForwardedFor { get; init; } = false;
        public bool IncludeTcpProxies { get; init; } = false;

        public IReadOnlyList<string> IgnoreHosts { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> IgnorePathPrefixes { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> IgnoreClients { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Reads the settings and reports anything that could not be understood instead
        /// of throwing, so a typo in one setting does not take the queue down with it.
        /// </summary>
        public static TrackerSettings From(IReadOnlyDictionary<string, string> settings, out List<string> problems)
        {
            problems = new();
            // The copy makes lookups case-insensitive, so "mq.host" finds Mq.Host; input keys
            // differing only by case make this constructor throw.
            var found = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            // Local functions cannot capture an out parameter, so they add problems through this
            // alias of the same list.
            var errors = problems;

            string Text(string name, string fallback)
            {
                // A whitespace-only value counts as absent, and free text is never reported as a
                // problem.
                return found.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
                    ? value.Trim()
                    : fallback;
            }

            int Number(string name, int fallback, int min, int max)
            {
                if (found.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    // Bounds are inclusive: for Mq.Port, "70000" fails the 65535 limit, so a
                    // message is added and TrafficQueue.DefaultPort is used.
                    if (int.TryParse(value, out int number) && number >= min && number <= max)
                        return number;
                    errors.Add($"The setting {name} must be a number from {min} to {max}; '{value}' is not, so {fallback} is used.");
                }
                return fallback;
            }

            bool Flag(string name, bool fallback)
            {
                if (found.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    // bool.TryParse accepts "true" or "false" in any case; "yes" or "1" are
                    // reported and the fallback used.
                    if (bool.TryParse(value, out bool flag))
                        return flag;
                    errors.Add($"The setting {name} must be true or false; '{value}' is not, so {fallback} is used.");
                }
                return fallback;
            }

            IReadOnlyList<string> List(string name)
            {
                // Entries are trimmed and empty ones dropped, so "a.com, ,b.com" gives two entries
                // and a blank value gives none, without any problem being reported.
                return found.TryGetValue(name, out var value)
                    ? value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    : Array.Empty<string>();
            }

            string queue = Text("Mq.Queue", TrafficQueue.DefaultName);
            // Checked with the message queue library's own rule before use, so a bad name is
            // replaced here rather than failing queue creation.
            if (!CMqQueueConfiguration.IsValidQueueName(queue))
            {
                problems.Add($"'{queue}' is not a valid queue name, so {TrafficQueue.DefaultName} is used.");
                queue = TrafficQueue.DefaultName;
            }

            // Keys not named below are read by nothing and are ignored without a problem.
            return new TrackerSettings
            {
                MqHost = Text("Mq.Host", "localhost"),
                MqPort = Number("Mq.Port", TrafficQueue.DefaultPort, 1, 65535),
                Queue = queue,
                Source = Text("Source", Environment.MachineName),

                BatchSize = Number("BatchSize", 200, 1, 5000),
                FlushIntervalMs = Number("FlushIntervalMs", 1000, 50, 60000),
                MaxQueued = Number("MaxQueued", 50000, 100, 5000000),

                RecordResponses = Flag("RecordResponses", true),
                RecordQueryStrings = Flag("RecordQueryStrings", false),
                RecordReferrers = Flag("RecordReferrers", true),
                TrustForwardedFor = Flag("TrustForwardedFor", false),
                IncludeTcpProxies = Flag("IncludeTcpProxies", false),

                IgnoreHosts = List("IgnoreHosts"),
                IgnorePathPrefixes = List("IgnorePathPrefixes"),
                IgnoreClients = List("IgnoreClients"),
            };
        }

        /// <summary>Whether a request should be ignored. Patterns are exact host names,
        /// or start with "*." to cover all subdomains of a site.</summary>
        public bool IsIgnoredHost(string host)
        {
            foreach (var pattern in IgnoreHosts)
            {
                // For "*.example.com" the suffix tested is ".example.com", which matches
                // "a.example.com" but not "example.com" itself, so list both to cover both.
                if (pattern.StartsWith("*.", StringComparison.Ordinal)
                    ? host.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase)
                    : host.Equals(pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A prefix match, so "/health" also ignores "/healthz" and "/health/live"; an empty list
        /// ignores nothing.
        /// </summary>
        public bool IsIgnoredPath(string path) =>
            IgnorePathPrefixes.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Exact text only, with no ranges; a null address is never ignored.
        /// </summary>
        public bool IsIgnoredClient(string? address) =>
            address is not null && IgnoreClients.Any(client => client.Equals(address, StringComparison.OrdinalIgnoreCase));
    }
}
