using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;

namespace NetProxy.Library.Payloads
{
    public class NpServiceSettings
    {
        /// <summary>The log file; empty for none, relative to the service's folder.</summary>
        public string LogPath { get; set; } = Path.Combine("Logs", "NetProxy.log");
        public int LogFileMaxSizeMB { get; set; } = 10;
        public int LogFileRetainedCount { get; set; } = 5;
        /// <summary>
        /// By default everything from Debug up is logged and also sent to the event log.
        /// </summary>
        public NpLogging.Severity LogLevel { get; set; } = NpLogging.Severity.Debug;
        public bool LogToEventLog { get; set; } = true;
        public bool ManagementListenOnIPv6 { get; set; }
    }

    public class NpUsers
    {
        public List<NpUser> Collection { get; set; } = new();

        /// <summary>
        /// Appends with no check for a user already having this name or Id.
        /// </summary>
        public void Add(NpUser user)
        {
            Collection.Add(user);
        }
    }

    public class NpUser
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string. A value set afterwards, as when loading,
        /// replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string UserName { get; set; } = string.Empty;
        /// <summary>The SHA-256 hex of the password.</summary>
        public string PasswordHash { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public enum NpUserAction
    {
        Create,
        SetPassword,
        Remove
    }

    public enum NpProxyAction
    {
        Start,
        Stop,
        Restart,
        ClearStatistics,
        Delete
    }

    public enum NpPluginAction
    {
        Delete,
        MoveUp,
        MoveDown,
        Reload
    }

    /// <summary>
    /// One open connection of a proxy.
    /// </summary>
    public class NpConnectionGridItem
    {
        public Guid Id { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime LastActivityDateTime { get; set; }
        public string SourceAddress { get; set; } = string.Empty;
        public string? SourceHostName { get; set; }
        public int SourcePort { get; set; }
        public string ListenAddress { get; set; } = string.Empty;
        public int ListenPort { get; set; }
        public string DestinationAddress { get; set; } = string.Empty;
        public string? DestinationHostName { get; set; }
        public int DestinationPort { get; set; }
        public string Protocol { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string ClientTls { get; set; } = string.Empty;
        public string EndpointTls { get; set; } = string.Empty;
        public bool IsConnectedToEndpoint { get; set; }
        /// <summary>
        /// Unsigned 64-bit, so the counts cannot go negative.
        /// </summary>
        public ulong BytesIn { get; set; }
        public ulong BytesOut { get; set; }
    }

    public class NpProxyGridItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public TrafficType TrafficType { get; set; }
        public int ListenPort { get; set; }
        public List<Guid> PluginIds { get; set; } = new();
    }

    public class NpProxyGridStats
    {
        public Guid Id { get; set; }
        public ulong BytesRead { get; set; }
        public ulong BytesWritten { get; set; }
        public ulong TotalConnections { get; set; }
        public int CurrentConnections { get; set; }
    }

    /// <summary>
    /// The whole configuration of a service, as exported and imported.
    /// </summary>
    public class NpConfigurationBackup
    {
        /// <summary>
        /// Backups written by this code are marked as format 1.
        /// </summary>
        public int FormatVersion { get; set; } = 1;
        public string ServiceVersion { get; set; } = string.Empty;
        public int ManagementPort { get; set; }
        public NpServiceSettings Settings { get; set; } = new();
        public List<NpUser> Users { get; set; } = new();
        public List<NpCertificateConfiguration> Certificates { get; set; } = new();
        public List<NpPluginConfiguration> Plugins { get; set; } = new();
        public List<NpProxyConfiguration> Proxies { get; set; } = new();
    }
}

namespace NetProxy.Library.Payloads.Routing
{
    public enum NpCertificateAction
    {
        /// <summary>
        /// Certificates have no other action than Delete here.
        /// </summary>
        Delete
    }
}
