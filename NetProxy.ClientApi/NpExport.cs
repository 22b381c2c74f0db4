using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;

namespace NetProxy.ClientApi
{
    /// <summary>
    /// A whole service configuration, used for backups and for moving a configuration between machines.
    /// </summary>
    public class NpExport
    {
        public int FormatVersion { get; set; } = 1;
        /// <summary>
        /// Null means the export carries no service settings.
        /// </summary>
        public NpServiceSettings? Settings { get; set; }
        /// <summary>
        /// Lists start empty, so an empty export needs no null checks.
        /// </summary>
        public List<NpProxyConfiguration> Proxies { get; set; } = [];
        public List<NpPluginConfiguration> Plugins { get; set; } = [];
        public List<NpCertificateConfiguration> Certificates { get; set; } = [];
    }
}
