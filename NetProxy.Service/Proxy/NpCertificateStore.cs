using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// The certificates that may be served for a proxy - its default one and any
    /// per-host-name ones - so that the right one can be presented for an incoming
    /// client connection by matching the host name in its TLS client hello
    /// </summary>
    internal sealed class NpCertificateStore
    {
        private readonly NpProxyConfiguration _configuration;

        private NpCertificateStore(NpProxyConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The certificate to use when the client did not send its host name, or sent
        /// one that matches nothing more specific; the proxy's default certificate
        /// </summary>
        public X509Certificate2 Default => Singletons.Certificates.Get(_configuration.TlsCertificate);

        /// <summary>
        /// Returns the certificate for the supplied host name (matching wildcards and
        /// preferring the most specific), otherwise the default one
        /// </summary>
        public X509Certificate2 Get(string host)
        {
            var target = NpHostMatcher.Normalize(host);

            if (target != null)
            {
                var names = new Dictionary<string, string>();

                // Only enabled host names that name a certificate are considered here, so a host
                // name without one falls through to the default certificate
                foreach (var hostName in _configuration.HostNames.Where(o => o.Enabled && !string.IsNullOrWhiteSpace(o.TlsCertificate)))
                {
                    var hostPattern = NpHostMatcher.Normalize(hostName.Host);

                    if (hostPattern != null)
                    {
                        // Patterns are normalized before being used as keys, so two entries that
                        // normalize alike collapse and the later one's certificate wins
                        names[hostPattern] = hostName.TlsCertificate!;
                    }
                }

                if (names.Count > 0)
                {
                    // FindBest picks among the patterns that match the target, so a name that none
                    // of them covers returns null and gets the default
                    var bestHost = NpHostMatcher.FindBest(names.Keys, target);

                    if (bestHost != null)
                    {
                        //If it fails to load, fall back to the default certificate rather than
                        //leaving the client hanging
                        return Singletons.Certificates.Get(names[bestHost]) ?? Default;
                    }
                }
            }

            return Default;
        }

        /// <summary>
        /// Returns a store for the proxy's certificates, or null if the proxy is not secured
        /// </summary>
        public static NpCertificateStore? Create(NpProxyConfiguration configuration)
        {
            var names = new List<string>();

            if (!string.IsNullOrWhiteSpace(configuration.TlsCertificate))
            {
                names.Add(configuration.TlsCertificate);
            }

            names.AddRange(configuration.HostNames.Where(o => o.Enabled && !string.IsNullOrWhiteSpace(o.TlsCertificate)).Select(o => o.TlsCertificate!));

            // Every certificate is checked when the store is created, so a proxy with a missing or
            // unusable certificate fails to start rather than failing per connection
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var problem = Singletons.Certificates.GetProblem(name);

                if (problem != null)
                {
                    throw new InvalidOperationException(problem);
                }
            }

            // A proxy is secured if it has a default certificate or any enabled host name with
            // one; a store with no default can still serve per-host certificates
            return names.Count > 0 ? new NpCertificateStore(configuration) : null;
        }
    }
}
