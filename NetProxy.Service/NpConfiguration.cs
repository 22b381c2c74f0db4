using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using Newtonsoft.Json;

namespace NetProxy.Service
{
    /// <summary>
    /// The stored configuration. Users and Settings start as empty objects, so a file without them
    /// still loads.
    /// </summary>
    public class NpConfiguration
    {
        /// <summary>
        /// The TCP port the service listens on for management connections from the manager.
        /// </summary>
        public int ManagementPort { get; set; }

        /// <summary>
        /// The users and roles.
        /// </summary>
        public NpUsers Users { get; set; } = new();

        /// <summary>
        /// The service-wide settings.
        /// </summary>
        public NpServiceSettings Settings { get; set; } = new();
    }
}
