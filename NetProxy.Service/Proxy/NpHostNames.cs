using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// Resolves the host names behind IP addresses by reverse DNS.  Lookups happen in
    /// the background, the results are cached (including negative results, so that an
    /// unresolvable address is only looked up once), and a lookup never delays a
    /// connection - the first connection from an address is simply reported without a name.
    /// </summary>
    internal static class NpHostNames
    {
        private static readonly TimeSpan _lookupTimeout = TimeSpan.FromSeconds(5);
        private static readonly ConcurrentDictionary<string, string> _names = new();
        //Every distinct address adds an entry - cap the cache so that it cannot grow without limit
        private const int MaxEntries = 10_000;

        /// <summary>
        /// Returns the host name for the supplied address if it has already been
        /// resolved, otherwise null (the lookup is started)
        /// </summary>
        public static string? Get(string address)
        {
            // Anything that is not an IP literal is rejected up front, so host names never start a
            // reverse lookup or take a cache slot
            if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address, out _))
            {
                return null;
            }

            if (_names.TryGetValue(address, out var name))
            {
                // An empty string marks a lookup that is pending or found nothing, so both read as
                // "no name"
                return name.Length > 0 ? name : null;
            }

            // Clearing everything is coarse but bounded: lookups still in flight will write their
            // results back into the emptied cache
            if (_names.Count >= MaxEntries)
            {
                _names.Clear();
            }

            // TryAdd makes only one caller start the lookup for an address when several
            // connections from it arrive together
            if (_names.TryAdd(address, string.Empty))
            {
                // Not awaited on purpose; ResolveAsync swallows its own failures, so the discarded
                // task never faults unobserved
                _ = ResolveAsync(address);
            }

            return null;
        }

        private static async Task ResolveAsync(string address)
        {
            try
            {
                // Bounds a reverse lookup that would otherwise hang, so it does not linger in the
                // background
                using var timeout = new CancellationTokenSource(_lookupTimeout);

                var entry = await Dns.GetHostEntryAsync(address, timeout.Token);

                //Dns returns the address itself when there is no reverse record
                if (!string.IsNullOrWhiteSpace(entry.HostName) && entry.HostName != address)
                {
                    _names[address] = entry.HostName;
                }
            }
            catch
            {
                //No reverse DNS, or it timed out - leave the address on its own
            }
        }
    }
}
