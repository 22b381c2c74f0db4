using NetProxy.Library.Utilities;

namespace NetProxy.Service.Proxy
{
    public class NpProxyCollection : List<NpProxy>
    {
        /// <summary>
        /// Removes the <see cref="NpProxy"/> from the collection and stops the proxy.
        /// </summary>
        public new void Remove(NpProxy item)
        {
            try
            {
                item.Stop();
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write("Failed to stop proxy", ex);
            }

            // The proxy is removed even when stopping it threw, so a failing stop cannot leave it
            // in the collection.
            base.Remove(item);
        }

        /// <summary>
        /// Starts all the proxy instances in the collection.
        /// </summary>
        public void Start()
        {
            //Iterates a snapshot, so the list may change while the proxies are being started.
            foreach (NpProxy proxy in this.ToList())
            {
                if (proxy.Configuration.AutoStart)
                {
                    // A failed start is logged and the remaining proxies are still started.
                    if (proxy.Start(out string? error) == false)
                    {
                        Singletons.Logging.Write(NpLogging.Severity.Error, $"Proxy '{proxy.Configuration.Name}' was not started: {error}");
                    }
                }
            }
        }

        /// <summary>
        /// Stops all the proxy instances in the collection.
        /// </summary>
        public void Stop()
        {
            // Iterates a snapshot, and one proxy that fails to stop is logged without keeping the
            // rest from stopping.
            foreach (var proxy in this.ToList())
            {
                try
                {
                    proxy.Stop();
                }
                catch (Exception loopEx)
                {
                    Singletons.Logging.Write($"Failed to stop proxy '{proxy.Configuration.Name}'", loopEx);
                }
            }
        }
    }
}
