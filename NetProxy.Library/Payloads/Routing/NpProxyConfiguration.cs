using Newtonsoft.Json;

namespace NetProxy.Library.Payloads.Routing
{
    public class NpProxyConfiguration
    {
        /// <summary>
        /// A configuration deserialized without an Id gets a fresh random one, so it does not match
        /// an existing proxy by Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public TrafficType TrafficType { get; set; } = TrafficType.Http;
        public int ListenPort { get; set; }
        public bool ListenOnAllAddresses { get; set; } = true;
        public BindingProtocol BindingProtocol { get; set; } = BindingProtocol.Both;
        public List<NpBinding> Bindings { get; set; } = new();
        public NpEndpoints Endpoints { get; set; } = new();
        public List<NpHostName> HostNames { get; set; } = new();
        /// <summary>The name of the certificate HTTPS is terminated with.</summary>
        public string? TlsCertificate { get; set; }
        public ForwardedHeadersMode ForwardedHeaders { get; set; } = ForwardedHeadersMode.None;
        public NpHttpHeaderRules HttpHeaderRules { get; set; } = new();
        public bool AllowHttp2 { get; set; }
        public bool AutoStart { get; set; } = true;
        public bool UseStickySessions { get; set; }
        public int AcceptBacklogSize { get; set; } = 128;
        /// <summary>
        /// With these defaults a PumpBuffer doubles 16384 → 32768 → … → 1048576, reaching
        /// MaxBufferSize after six growths.
        /// </summary>
        public int InitialBufferSize { get; set; } = 16 * 1024;
        public int MaxBufferSize { get; set; } = 1024 * 1024;
        /// <summary>0 turns the idle timeout off.</summary>
        public int IdleTimeoutSeconds { get; set; } = 300;
        /// <summary>0 is no limit.</summary>
        public int MaxConnections { get; set; }
        /// <summary>0 is no limit.</summary>
        public int MaxConnectionsPerClient { get; set; }
        /// <summary>0 is no limit.</summary>
        public int MaxDatagramsPerSecondPerClient { get; set; }
        /// <summary>Seconds a sticky session is kept.</summary>
        public int StickySessionCacheExpiration { get; set; } = 3600;
        public List<Guid> PluginIds { get; set; } = new();

        /// <summary>
        /// A JSON round trip gives a deep copy that keeps the same Id. Replace makes the
        /// deserializer build each list and object afresh instead of adding to the ones the
        /// initializers create, so a default that held items could not end up doubled.
        /// </summary>
        public NpProxyConfiguration Clone()
            => JsonConvert.DeserializeObject<NpProxyConfiguration>(JsonConvert.SerializeObject(this),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

        /// <summary>
        /// Takes the Id of each endpoint of the existing configuration with the same address and port, so that an
        /// endpoint keeps its Id (and its statistics) across an edit.
        /// </summary>
        public void AdoptEndpointIds(NpProxyConfiguration existing)
        {
            // A working copy, so each existing endpoint gives its Id away once. With existing A
            // and B both at host:80 and three edited endpoints at host:80, the first two take A's
            // and B's Ids and the third keeps its own.
            var available = existing.Endpoints.Collection.ToList();
            foreach (var endpoint in Endpoints.Collection)
            {
                // Only port and address count, the address compared as text ignoring case; Enabled
                // and TrafficType may differ.
                var match = available.FirstOrDefault(o => o.Port == endpoint.Port
                    && string.Equals(o.Address, endpoint.Address, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    endpoint.Id = match.Id;
                    available.Remove(match);
                }
            }
        }
    }

    public class NpEndpoints
    {
        public ConnectionPattern ConnectionPattern { get; set; } = ConnectionPattern.FailOver;
        public List<NpEndpoint> Collection { get; set; } = new();
    }

    public class NpEndpoint
    {
        /// <summary>
        /// Each new endpoint gets a fresh Id; AdoptEndpointIds replaces it when an existing
        /// endpoint has the same address and port.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Enabled { get; set; } = true;
        public string Address { get; set; } = string.Empty;
        public int Port { get; set; }
        /// <summary>Https: the endpoint is reached over TLS.</summary>
        public TrafficType TrafficType { get; set; } = TrafficType.Tcp;
        public bool TlsValidateSSLCertificate { get; set; } = true;
    }

    public class NpBinding
    {
        public bool Enabled { get; set; } = true;
        public string Address { get; set; } = string.Empty;
    }

    public class NpHostName
    {
        public bool Enabled { get; set; } = true;
        public string Host { get; set; } = string.Empty;
        /// <summary>The name of the certificate for this host, when it is not the proxy's.</summary>
        public string? TlsCertificate { get; set; }
    }

    public class NpHttpHeaderRules
    {
        public List<NpHttpHeaderRule> Collection { get; set; } = new();
    }

    public class NpHttpHeaderRule
    {
        public bool Enabled { get; set; } = true;
        public HttpHeaderType HeaderType { get; set; } = HttpHeaderType.Request;
        /// <summary>Empty or * for every verb; otherwise the rule applies to requests with this verb only.</summary>
        public string? Verb { get; set; }
        public HttpHeaderAction Action { get; set; } = HttpHeaderAction.Upsert;
        public string Name { get; set; } = string.Empty;
        public string? Value { get; set; }
    }

    public class NpCertificateConfiguration
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>The PFX file.</summary>
        public string Path { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    public class NpCertificateGridItem : NpCertificateConfiguration
    {
        public string? Error { get; set; }
        public List<string> UsedBy { get; set; } = new();
        public bool IsLoaded { get; set; }
        public string? Subject { get; set; }
        public string? Thumbprint { get; set; }
        public DateTime? NotAfterUtc { get; set; }
        public int? DaysLeft { get; set; }
    }

    public class NpPluginConfiguration
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string AssemblyPath { get; set; } = string.Empty;
        /// <summary>Empty for the first plugin class in the assembly.</summary>
        public string TypeName { get; set; } = string.Empty;
        public Dictionary<string, string> Settings { get; set; } = new();
        /// <summary>
        /// 5000 milliseconds is five seconds.
        /// </summary>
        public int TimeoutMilliseconds { get; set; } = 5000;
    }

    public class NpPluginGridItem : NpPluginConfiguration
    {
        public bool IsLoaded { get; set; }
        public string? LoadError { get; set; }
        public string PluginName { get; set; } = string.Empty;
        public string? PluginVersion { get; set; }
        public string? PluginDescription { get; set; }
        public string? PluginAuthor { get; set; }
    }
}
