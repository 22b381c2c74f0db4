using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// Chooses which of the proxies sharing a port should take an HTTP or HTTPS
    /// request by looking at the host name it is for
    /// </summary>
    internal static class NpHostRouter
    {
        /// <summary>
        /// The most a connection is allowed to send before the host name has been
        /// found, so that a connection which never does cannot grow the buffer forever
        /// </summary>
        public const int MaxHeaderBytes = 64 * 1024;

        /// <summary>
        /// Chooses the proxy for the supplied host name, or a default one if it matches
        /// nothing, or null if none of those candidates admits one
        /// </summary>
        public static NpProxy? Match(IEnumerable<NpProxy> routes, string? host)
        {
            var name = NpHostMatcher.Normalize(host);
            // Materialized once because the routes are walked for host patterns and then again for
            // the default
            var candidates = routes.ToList();

            if (name != null)
            {
                //Wildcards mean "everything below" so they concede to a host name
                //that names the proxy exactly, and the longest pattern wins
                NpProxy? bestRoute = null;
                string? bestPattern = null;

                foreach (var route in candidates)
                {
                    var pattern = NpHostMatcher.FindBest(route.HostPatterns, name);

                    // Strictly greater keeps the first proxy on a tie in specificity, so route
                    // order decides between equal patterns
                    if (pattern != null && (bestPattern == null || NpHostMatcher.Specificity(pattern) > NpHostMatcher.Specificity(bestPattern)))
                    {
                        bestRoute = route;
                        bestPattern = pattern;
                    }
                }

                if (bestRoute != null)
                {
                    return bestRoute;
                }
            }

            //Passing a name allows a request that named nothing or named something
            //nothing has claimed - e.g. an address of its own - to reach the default
            return candidates.FirstOrDefault(o => o.IsDefaultForPort);
        }

        /// <summary>
        /// Reads the normalized value of the supplied request's Host header, ignoring
        /// whitespace around the header name.  Returns false while there is not yet
        /// enough of the request to decide
        /// </summary>
        public static bool TryReadHost(ReadOnlySpan<byte> data, out string? host)
        {
            host = null;

            // The Host header can only be trusted once the whole header block has arrived; a
            // request split across reads returns false until then
            var headerEnd = data.IndexOf("\r\n\r\n"u8);

            if (headerEnd < 0)
            {
                return false;
            }

            // Latin1 maps every byte to one character, so arbitrary header bytes decode without
            // failing
            var lines = Encoding.Latin1.GetString(data[..headerEnd]).Split("\r\n");

            // The first line is the request line, which has no headers
            foreach (var line in lines.Skip(1))
            {
                var separator = line.IndexOf(':');

                // separator > 0 skips lines that start with a colon, which have no header name
                if (separator > 0 && line.AsSpan(0, separator).Trim().Equals("host".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    host = NpHostMatcher.Normalize(line[(separator + 1)..]);
                    break;
                }
            }

            // A complete header block with no Host header still returns true, with a null host, so
            // the request goes to the default proxy
            return true;
        }

        /// <summary>
        /// Returns a message describing the first problem with sharing the supplied proxy's
        /// port with the others, or null if there is none
        /// </summary>
        public static string? FindSharingConflict(NpProxyConfiguration candidate, IEnumerable<NpProxyConfiguration> others)
        {
            foreach (var other in others)
            {
                // The same Id is skipped so that a proxy being edited is not compared against its
                // own saved copy
                if (other.Id != candidate.Id && other.ListenPort == candidate.ListenPort && BindingsOverlap(candidate, other))
                {
                    //A datagram has no host name to tell proxies sharing a socket apart by, so
                    //the stream rules below cannot apply - and HTTP and HTTPS are streams, so a
                    //stream and a datagram proxy are never using the port for the same reason
                    var udp = candidate.TrafficType == TrafficType.Udp;

                    if (udp != (other.TrafficType == TrafficType.Udp))
                    {
                        continue;
                    }

                    if (udp)
                    {
                        return $"UDP port {candidate.ListenPort} is already used by proxy '{other.Name}'."
                               + " A UDP port cannot be shared: a datagram has no host name to tell proxies apart by.";
                    }

                    var why = $"Port {candidate.ListenPort} is already used by proxy '{other.Name}'.";

                    if (candidate.TrafficType == TrafficType.Tcp || other.TrafficType == TrafficType.Tcp)
                    {
                        return why + " Only HTTP and HTTPS proxies can share a port (a TCP proxy has no host name to tell it apart by).";
                    }

                    // One socket must either terminate TLS or not, so HTTP and HTTPS proxies
                    // cannot be mixed on a port
                    if (candidate.TrafficType != other.TrafficType)
                    {
                        return why + " Proxies can only share a port if they are all HTTP or all HTTPS.";
                    }

                    var candidatePatterns = Patterns(candidate);
                    var otherPatterns = Patterns(other);

                    // Two proxies with no host names would both claim unmatched requests; at most
                    // one default per port
                    if (IsDefault(candidate) && IsDefault(other))
                    {
                        return why + " To share a port, give each proxy host names (at most one proxy per port can have none, and be the default).";
                    }

                    // Only identical patterns are flagged; a wildcard and an exact name below it
                    // can coexist because Match prefers the more specific
                    var shared = candidatePatterns.Intersect(otherPatterns).FirstOrDefault();

                    if (shared != null)
                    {
                        return why + $" Both answer to the host name '{shared}'.";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True if the supplied proxy has no host names, in which case it is the
        /// default for its port and takes whatever matches nothing else
        /// </summary>
        public static bool IsDefault(NpProxyConfiguration configuration)
        {
            // Disabled host names count here too, so a proxy whose only host names are disabled is
            // not the default
            return configuration.HostNames.All(o => string.IsNullOrWhiteSpace(o.Host));
        }

        /// <summary>
        /// The normalized host names this proxy answers to
        /// </summary>
        public static HashSet<string> Patterns(NpProxyConfiguration configuration)
        {
            // OfType drops names that fail to normalize
            return new HashSet<string>(configuration.HostNames.Where(o => o.Enabled).Select(o => NpHostMatcher.Normalize(o.Host)).OfType<string>());
        }

        private static bool BindingsOverlap(NpProxyConfiguration a, NpProxyConfiguration b)
        {
            //Proxies on the same port only conflict if there is some address that both of them listen on
            if (a.ListenOnAllAddresses || b.ListenOnAllAddresses)
            {
                return true;
            }

            // Addresses are compared after removing brackets and case, so [::1] and ::1 count as
            // the same address
            var addresses = new HashSet<string>(a.Bindings.Where(o => o.Enabled).Select(o => NpNetwork.NormalizeHost(o.Address).ToLowerInvariant()));

            return b.Bindings.Where(o => o.Enabled).Any(o => addresses.Contains(NpNetwork.NormalizeHost(o.Address).ToLowerInvariant()));
        }

        /// <summary>
        /// Returns an error message if the proxy's host names are not valid, otherwise
        /// null.  The host names are normalised in place
        /// </summary>
        public static string? NormalizeAndValidate(NpProxyConfiguration configuration)
        {
            var list = new List<NpHostName>();

            foreach (var hostName in configuration.HostNames)
            {
                if (string.IsNullOrWhiteSpace(hostName.Host))
                {
                    continue;
                }

                var host = NpHostMatcher.Normalize(hostName.Host);

                // Normalize may return null for unusable input; IsValidPattern is what rejects it
                if (!NpHostMatcher.IsValidPattern(host))
                {
                    return $"'{hostName.Host}' is not a valid host name (use a name like www.example.com, or *.example.com for all names below a domain).";
                }

                // Compared after normalization, so two spellings of the same name count as
                // duplicates
                if (list.Any(o => o.Host == host))
                {
                    return $"The host name '{host}' is listed more than once.";
                }

                hostName.Host = host;
                hostName.TlsCertificate = hostName.TlsCertificate?.Trim() ?? string.Empty;

                list.Add(hostName);
            }

            // Replacing the list drops the blank entries skipped above
            configuration.HostNames = list;

            return null;
        }
    }
}
