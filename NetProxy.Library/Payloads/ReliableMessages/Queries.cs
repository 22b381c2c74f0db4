using NetProxy.Library.Payloads.Routing;
using Newtonsoft.Json;
using NTDLS.ReliableMessaging;

namespace NetProxy.Library.Payloads.ReliableMessages.Queries
{
    public class QueryRequestKeyExchange : IRmQuery<QueryRequestKeyExchangeReply>
    {
        [JsonConstructor]
        public QueryRequestKeyExchange(byte[] negotiationToken)
        {
            NegotiationToken = negotiationToken;
        }

        public byte[] NegotiationToken { get; set; }
    }

    public class QueryRequestKeyExchangeReply : IRmQueryReply
    {
        /// <summary>
        /// Defaults to an empty array, so a reply that sets no token still carries an array rather
        /// than null.
        /// </summary>
        public byte[] NegotiationToken { get; set; } = [];
    }

    /// <summary>
    /// Like the other empty queries here, it has no fields; the type alone says what is asked.
    /// </summary>
    public class QueryApplyCryptography : IRmQuery<QueryApplyCryptographyReply>
    {
    }

    public class QueryApplyCryptographyReply : IRmQueryReply
    {
    }

    /// <summary>
    /// The constructor stores both strings as given; nothing here checks them for null, empty or
    /// hash format.
    /// </summary>
    public class QueryLogin : IRmQuery<QueryLoginReply>
    {
        [JsonConstructor]
        public QueryLogin(string userName, string passwordHash)
        {
            UserName = userName;
            PasswordHash = passwordHash;
        }

        public string UserName { get; set; }
        public string PasswordHash { get; set; }
    }

    public class QueryLoginReply : IRmQueryReply
    {
        public bool Result { get; set; }
        public string? Message { get; set; }
    }

    public class QueryServiceInfo : IRmQuery<QueryServiceInfoReply>
    {
    }

    public class QueryServiceInfoReply : IRmQueryReply
    {
        public string ServiceVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public int Proxies { get; set; }
        public int Plugins { get; set; }
        public int Certificates { get; set; }
    }

    public class QueryReloadConfiguration : IRmQuery<QueryReloadConfigurationReply>
    {
        public bool DryRun { get; set; }
    }

    public class QueryReloadConfigurationReply : IRmQueryReply
    {
        public bool Success { get; set; }
        /// <summary>
        /// Changes and Problems start empty, so a reply built without adding to them serializes
        /// empty lists rather than null.
        /// </summary>
        public List<string> Changes { get; set; } = new();
        public List<string> Problems { get; set; } = new();
    }

    public class QueryLogTail : IRmQuery<QueryLogTailReply>
    {
        /// <summary>
        /// Nothing here bounds the count; zero or a negative value goes out unchanged.
        /// </summary>
        public int Lines { get; set; }
    }

    public class QueryLogTailReply : IRmQueryReply
    {
        public List<string> Lines { get; set; } = new();
        public string? Message { get; set; }
    }

    public class QueryExportConfiguration : IRmQuery<QueryExportConfigurationReply>
    {
    }

    public class QueryExportConfigurationReply : IRmQueryReply
    {
        public string? Document { get; set; }
        public string? Message { get; set; }
    }

    public class QueryImportConfiguration : IRmQuery<QueryImportConfigurationReply>
    {
        /// <summary>
        /// Defaults to empty rather than null, so a request built without a document still
        /// serializes a string.
        /// </summary>
        public string Document { get; set; } = string.Empty;
        public bool DryRun { get; set; }
    }

    public class QueryImportConfigurationReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public List<string> Problems { get; set; } = new();
        public int Proxies { get; set; }
        public int Certificates { get; set; }
        public int Plugins { get; set; }
        public int Users { get; set; }
        public string? PreviousConfigurationFile { get; set; }
    }

    public class QueryCertificateList : IRmQuery<QueryCertificateListReply>
    {
    }

    public class QueryCertificateListReply : IRmQueryReply
    {
        public List<NpCertificateGridItem> Collection { get; set; } = new();
    }

    public class QueryUpsertCertificate : IRmQuery<QueryUpsertCertificateReply>
    {
        /// <summary>
        /// The default configuration draws a fresh Id, so a request whose JSON gives no certificate
        /// Id gets a random one rather than Guid.Empty.
        /// </summary>
        public NpCertificateConfiguration Certificate { get; set; } = new();
        public bool MatchByName { get; set; }
    }

    public class QueryUpsertCertificateReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? LoadError { get; set; }
    }

    public class QueryCertificateAction : IRmQuery<QueryCertificateActionReply>
    {
        /// <summary>
        /// Id is not nullable here, so a request that names the certificate only by Name arrives
        /// with Guid.Empty.
        /// </summary>
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public NpCertificateAction Action { get; set; }
    }

    public class QueryCertificateActionReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class QueryBrowse : IRmQuery<QueryBrowseReply>
    {
        public string? Path { get; set; }
        public bool FoldersOnly { get; set; }
        public List<string> Extensions { get; set; } = new();
    }

    public class QueryBrowseReply : IRmQueryReply
    {
        public string Path { get; set; } = string.Empty;
        public string? Parent { get; set; }
        public string? Selected { get; set; }
        public bool Truncated { get; set; }
        public string? Message { get; set; }
        public List<NpBrowseEntry> Entries { get; set; } = new();
    }

    public class QueryServiceSettings : IRmQuery<QueryServiceSettingsReply>
    {
    }

    public class QueryServiceSettingsReply : IRmQueryReply
    {
        public NpServiceSettings Settings { get; set; } = new();
    }

    public class QueryProxyConfigurationList : IRmQuery<QueryProxyConfigurationListReply>
    {
    }

    public class QueryProxyConfigurationListReply : IRmQueryReply
    {
        public List<NpProxyGridItem> Collection { get; set; } = new();
    }

    public class QueryProxyStatistics : IRmQuery<QueryProxyStatisticsReply>
    {
    }

    public class QueryProxyStatisticsReply : IRmQueryReply
    {
        public List<NpProxyGridStats> Collection { get; set; } = new();
    }

    public class QueryProxyConfiguration : IRmQuery<QueryProxyConfigurationReply>
    {
        [JsonConstructor]
        public QueryProxyConfiguration(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; set; }
    }

    public class QueryProxyConfigurationReply : IRmQueryReply
    {
        /// <summary>
        /// Nullable, so a reply can carry no configuration; a caller has to check before use.
        /// </summary>
        public NpProxyConfiguration? ProxyConfiguration { get; set; }
    }

    public class QueryValidateProxy : IRmQuery<QueryValidateProxyReply>
    {
        /// <summary>
        /// The default proxy draws a fresh Id, the same as the certificate upsert.
        /// </summary>
        public NpProxyConfiguration Proxy { get; set; } = new();
        public bool MatchByName { get; set; }
    }

    public class QueryValidateProxyReply : IRmQueryReply
    {
        public List<string> Problems { get; set; } = new();
        public string? Message { get; set; }
    }

    public class QueryUpsertProxy : IRmQuery<QueryUpsertProxyReply>
    {
        public NpProxyConfiguration Proxy { get; set; } = new();
        public bool MatchByName { get; set; }
    }

    public class QueryUpsertProxyReply : IRmQueryReply
    {
        public bool Success { get; set; }
        /// <summary>
        /// A string, empty by default, unlike the enum the action queries carry.
        /// </summary>
        public string Action { get; set; } = string.Empty;
        public string? StartError { get; set; }
        public string? Message { get; set; }
    }

    public class QueryProxyAction : IRmQuery<QueryProxyActionReply>
    {
        /// <summary>
        /// Nullable, unlike the Id of the certificate and plugin actions, so an absent Id is null
        /// rather than Guid.Empty.
        /// </summary>
        public Guid? Id { get; set; }
        public string? Name { get; set; }
        public NpProxyAction Action { get; set; }
    }

    public class QueryProxyActionReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class QueryProxyConnections : IRmQuery<QueryProxyConnectionsReply>
    {
        [JsonConstructor]
        public QueryProxyConnections(Guid proxyId)
        {
            ProxyId = proxyId;
        }

        public Guid ProxyId { get; set; }
    }

    public class QueryProxyConnectionsReply : IRmQueryReply
    {
        public List<NpConnectionGridItem> Collection { get; set; } = new();
    }

    public class QueryCloseConnections : IRmQuery<QueryCloseConnectionsReply>
    {
        /// <summary>
        /// All three selectors are optional; nothing here requires one of them or stops several
        /// being set at once.
        /// </summary>
        public Guid? ConnectionId { get; set; }
        public Guid? ProxyId { get; set; }
        public string? ProxyName { get; set; }
    }

    public class QueryCloseConnectionsReply : IRmQueryReply
    {
        public int Closed { get; set; }
    }

    public class QueryUserList : IRmQuery<QueryUserListReply>
    {
    }

    public class QueryUserListReply : IRmQueryReply
    {
        public List<NpUser> Collection { get; set; } = new();
    }

    public class QueryUserAction : IRmQuery<QueryUserActionReply>
    {
        public NpUserAction Action { get; set; }
        public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an action can leave the password unset; UserName is the only string here
        /// that defaults to empty.
        /// </summary>
        public string? PasswordHash { get; set; }
        public string? Description { get; set; }
    }

    public class QueryUserActionReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class QueryPluginList : IRmQuery<QueryPluginListReply>
    {
    }

    public class QueryPluginListReply : IRmQueryReply
    {
        public List<NpPluginGridItem> Collection { get; set; } = new();
    }

    public class QueryUpsertPlugin : IRmQuery<QueryUpsertPluginReply>
    {
        public NpPluginConfiguration Plugin { get; set; } = new();
        public bool MatchByName { get; set; }
    }

    public class QueryUpsertPluginReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? LoadError { get; set; }
    }

    public class QueryPluginAction : IRmQuery<QueryPluginActionReply>
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public NpPluginAction Action { get; set; }
    }

    public class QueryPluginActionReply : IRmQueryReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class QuerySetPluginProxies : IRmQuery<QuerySetPluginProxiesReply>
    {
        public Guid PluginId { get; set; }
        /// <summary>
        /// The list does not keep out duplicate Ids.
        /// </summary>
        public List<Guid> ProxyIds { get; set; } = new();
    }

    public class QuerySetPluginProxiesReply : IRmQueryReply
    {
        public List<string> Problems { get; set; } = new();
        public string? Message { get; set; }
    }

    /// <summary>
    /// A file or folder on the service's machine.
    /// </summary>
    public class NpBrowseEntry
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }
}
