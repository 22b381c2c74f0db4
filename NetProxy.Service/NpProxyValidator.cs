/*
 * Gathers every rule a proxy configuration breaks into a list of messages, so one call can report
 * all problems at once; an empty list means the proxy passes. It checks the proxy's own fields
 * first (name, ports, endpoints, bindings, the UDP limits, host names and certificates), then
 * compares it with the other proxies for a duplicate name and a sharing conflict. The host-name
 * result from NpHostRouter.NormalizeAndValidate decides whether the sharing check runs at all.
 */
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Service.Proxy;
using System.Net;

namespace NetProxy.Service
{
    /// <summary>
    /// The rules a proxy has to satisfy before the service will keep it.
    /// </summary>
    internal static class NpProxyValidator
    {
        /// <param name="certificateNames">
        /// The certificates on the service, when the caller knows them; a caller without them leaves
        /// this out and the check is made against <see cref="Singletons.Certificates"/> alone.
        /// </param>
        public static List<string> Validate(NpProxyConfiguration configuration, IEnumerable<NpProxyConfiguration> others, IReadOnlyCollection<string>? certificateNames = null)
        {
            var errors = new List<string>();
            // Messages use this label so a proxy without a name still gets readable errors after
            // the "needs a name" message.
            var which = string.IsNullOrWhiteSpace(configuration.Name) ? "(no name)" : configuration.Name;

            if (string.IsNullOrWhiteSpace(configuration.Name))
            {
                errors.Add("The proxy needs a name.");
            }

            // Port 0 is rejected here as well, so a proxy cannot ask for a port picked by the
            // system.
            if (configuration.ListenPort < 1 || configuration.ListenPort > 65535)
            {
                errors.Add($"Proxy '{which}': the listen port must be between 1 and 65535.");
            }

            if (configuration.Endpoints.Collection.Count == 0)
            {
                errors.Add($"Proxy '{which}': it needs at least one endpoint.");
            }

            foreach (var endpoint in configuration.Endpoints.Collection)
            {
                // One message per bad endpoint; an empty endpoint list is caught above and adds no
                // messages here.
                if (string.IsNullOrWhiteSpace(endpoint.Address) || endpoint.Port < 1 || endpoint.Port > 65535)
                {
                    errors.Add($"Proxy '{which}': the endpoint '{endpoint.Address}:{endpoint.Port}' needs an address and a port between 1 and 65535.");
                }
            }

            // Bindings are checked only when the proxy listens on chosen addresses; with all
            // addresses on, even bad bindings pass.
            if (!configuration.ListenOnAllAddresses)
            {
                foreach (var binding in configuration.Bindings.Where(o => o.Enabled))
                {
                    var address = binding.Address.Trim();
                    // Bracketed IPv6 is accepted: "[::1]" becomes "::1" before parsing, while the
                    // message still shows the address as entered.
                    if (address.StartsWith('[') && address.EndsWith(']'))
                    {
                        address = address[1..^1];
                    }
                    if (!IPAddress.TryParse(address, out _))
                    {
                        errors.Add($"Proxy '{which}': '{binding.Address}' is not a valid IPv4 or IPv6 address.");
                    }
                }

                // Disabled bindings do not count, so a proxy whose bindings are all switched off
                // fails unless it listens on all addresses.
                if (!configuration.Bindings.Any(o => o.Enabled))
                {
                    errors.Add($"Proxy '{which}': it needs a binding, or to listen on all addresses.");
                }
            }

            // The HTTP and TLS features below are refused for UDP; a TCP proxy skips this block.
            if (configuration.TrafficType == TrafficType.Udp)
            {
                if (configuration.HostNames.Any(o => !string.IsNullOrWhiteSpace(o.Host)))
                {
                    errors.Add($"Proxy '{which}': a UDP proxy cannot have host names (a datagram does not say which host it is for).");
                }
                if (!string.IsNullOrWhiteSpace(configuration.TlsCertificate))
                {
                    errors.Add($"Proxy '{which}': a UDP proxy cannot have a TLS certificate.");
                }
                if (configuration.ForwardedHeaders != ForwardedHeadersMode.None)
                {
                    errors.Add($"Proxy '{which}': a UDP proxy cannot add forwarded headers.");
                }
                if (configuration.HttpHeaderRules.Collection.Count > 0)
                {
                    errors.Add($"Proxy '{which}': a UDP proxy cannot have HTTP header rules.");
                }
            }

            // This limit is checked for every traffic type, and 0 passes as meaning no limit.
            if (configuration.MaxDatagramsPerSecondPerClient < 0)
            {
                errors.Add($"Proxy '{which}': the most datagrams per second cannot be negative (0 is no limit).");
            }

            var hostNameError = NpHostRouter.NormalizeAndValidate(configuration);
            if (hostNameError != null)
            {
                errors.Add($"Proxy '{which}': {hostNameError}");
            }

            //  Every certificate the proxy names - its own, and any a host name offers - must be one
            //  the service has.
            var certificates = new List<string?>{ configuration.TlsCertificate };
            certificates.AddRange(configuration.HostNames.Select(o => o.TlsCertificate));
            // Names are trimmed and compared without case, so "Web" and " web " are checked once.
            foreach (var certificate in certificates.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // When the caller passes a list, only that list is searched and
                // Singletons.Certificates is not consulted.
                var exists = certificateNames != null ? certificateNames.Any(o => string.Equals(o, certificate, StringComparison.OrdinalIgnoreCase)) : Singletons.Certificates.Exists(certificate);
                if (!exists)
                {
                    errors.Add($"Proxy '{which}': the TLS certificate '{certificate}' is not set up for the service (add it under Settings, Certificates).");
                }
            }

            // The proxy's own Id is left out, so saving an existing proxy does not clash with its
            // stored copy.
            var otherProxies = others.Where(o => o.Id != configuration.Id).ToList();

            if (!string.IsNullOrWhiteSpace(configuration.Name))
            {
                if (otherProxies.Any(o => o.Name.Equals(configuration.Name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    errors.Add($"There is already a proxy named '{configuration.Name}'.");
                }
            }

            // The sharing conflict is looked for only when the host-name check reported no error.
            if (hostNameError == null)
            {
                var sharingConflict = NpHostRouter.FindSharingConflict(configuration, otherProxies);
                if (sharingConflict != null)
                {
                    errors.Add($"Proxy '{which}': {sharingConflict}");
                }
            }

            return errors;
        }
    }
}
