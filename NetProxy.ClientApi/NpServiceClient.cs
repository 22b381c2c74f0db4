using NetProxy.Library;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.ReliableMessages.Notifications;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using Newtonsoft.Json;
using NTDLS.ReliableMessaging;
using NTDLS.SecureKeyExchange;

namespace NetProxy.ClientApi
{
    /// <summary>
    /// A logged-in connection to a NetProxy.Service: its status, logs, configurations, proxies,
    /// plugins, certificates, users and live statistics.
    /// <para>
    /// Build one from an <see cref="NpConnectionOptions"/> with <see cref="Connect(NpConnectionOptions)"/>.
    /// </para>
    /// </summary>
    public sealed class NpServiceClient : IDisposable
    {
        // Applying a secret with this value keeps what is already stored instead of blanking it.
        public const string SecretMask = "********";

        private readonly RmClient _client;

        // Negotiates a shared key, switches the connection to encryption with it, then sends login.
        public static RmClient ConnectRaw(string server, int port, string userName, string passwordHash, string? badLoginMessage = null)
        {
            var client = new RmClient();

            try
            {
                client.Connect(server, port);

                var keyExchange = new CompoundNegotiator();

                var keyExchangeToken = keyExchange.GenerateNegotiationToken(32);
                var keyExchangeResult = client.Query(new QueryRequestKeyExchange(keyExchangeToken));
                keyExchange.ApplyNegotiationResponseToken(keyExchangeResult.NegotiationToken);

                var cryptographyProvider = new ManagementCryptographyProvider(keyExchange.SharedSecret);

                client.Query(new QueryApplyCryptography(), () =>
                {
                    client.SetCryptographyProvider(cryptographyProvider);
                });

                var loginQueryResult = client.Query(new QueryLogin(userName, passwordHash));
                if (loginQueryResult.Result == false)
                {
                    throw new Exception(!string.IsNullOrEmpty(loginQueryResult.Message)
                        ? loginQueryResult.Message
                        : badLoginMessage ?? "The user name or password is not correct.");
                }

                return client;
            }
            catch
            {
                try { client.Disconnect(); } catch { }
                throw;
            }
        }

        // Wraps an already connected and logged-in client.
        private NpServiceClient(RmClient client)
        {
            _client = client;
        }

        public RmClient Raw => _client;

        public void Dispose()
        {
            try { _client.Disconnect(); } catch { }
        }

        /// <summary>
        /// Connects to a service and logs in, using the typed options. Throws if the host is
        /// unreachable or the user name and password hash are wrong.
        /// </summary>
        public static NpServiceClient Connect(NpConnectionOptions options)
            => new(ConnectRaw(options.Server, options.Port, options.UserName, options.PasswordHash));

        #region Service.

        public QueryServiceInfoReply GetInfo() =>
            _client.Query(new QueryServiceInfo());

        public QueryReloadConfigurationReply Reload(bool dryRun = false) =>
            _client.Query(new QueryReloadConfiguration { DryRun = dryRun });

        public List<string> GetLog(int lines, out string? message)
        {
            var reply = _client.Query(new QueryLogTail { Lines = lines });
            message = reply.Message;
            return reply.Lines;
        }

        #endregion

        #region Configuration.

        // The service's whole configuration as a JSON document.
        public string ExportConfiguration()
        {
            var reply = _client.Query(new QueryExportConfiguration());
            if (string.IsNullOrEmpty(reply.Document))
            {
                throw new InvalidOperationException(reply.Message ?? "The service did not return its configuration.");
            }
            return reply.Document;
        }

        // Sends a JSON configuration document to the service; with dryRun it is only validated.
        public QueryImportConfigurationReply ImportConfiguration(string document, bool dryRun = false) =>
            _client.Query(new QueryImportConfiguration { Document = document, DryRun = dryRun });

        #endregion

        #region Certificates.

        /// <summary>
        /// The certificates the service holds for TLS.
        /// </summary>
        public List<NpCertificateGridItem> GetCertificates()
            => _client.Query(new QueryCertificateList()).Collection;

        /// <summary>
        /// Adds or updates one certificate, matched by name.
        /// <para>
        /// A <see cref="NpCertificateConfiguration.Password"/> of <see cref="SecretMask"/> on an
        /// existing certificate keeps the password already stored.
        /// </para>
        /// </summary>
        public QueryUpsertCertificateReply ApplyCertificate(NpCertificateConfiguration certificate)
        {
            if (certificate.Password == SecretMask) //Keep the password already stored, if we can find it.
            {
                certificate.Password = GetCertificates()
                    .FirstOrDefault(o => o.Name.Equals(certificate.Name?.Trim(), StringComparison.CurrentCultureIgnoreCase))?.Password ?? string.Empty;
            }

            return _client.Query(new QueryUpsertCertificate
            {
                Certificate = certificate,
                MatchByName = true
            });
        }

        public string? DeleteCertificate(string name)
        {
            var reply = _client.Query(new QueryCertificateAction
            {
                Name = name,
                Action = NpCertificateAction.Delete
            });

            if (reply.Success == false)
            {
                return reply.Message ?? "The service did not do it.";
            }

            return null;
        }

        #endregion

        #region Browse.

        /// <summary>
        /// Lists a folder on the service's machine.
        /// </summary>
        public QueryBrowseReply Browse(string path, bool foldersOnly = false, params string[] extensions) =>
            _client.Query(new QueryBrowse { Path = path, FoldersOnly = foldersOnly, Extensions = extensions.ToList() });

        #endregion

        #region Settings.

        public NpServiceSettings GetSettings() =>
            _client.Query(new QueryServiceSettings()).Settings;

        // Fire-and-forget — the service writes the change and answers in its own time, so read the
        // settings afterwards to see that it took effect.
        public NpServiceSettings SetSettings(NpServiceSettings settings)
        {
            _client.Notify(new NotificationPersistServiceSettings(settings));
            Thread.Sleep(400); //Send-and-forget — allow a moment for it to be applied before reading back.
            return GetSettings();
        }

        #endregion

        #region Proxies.

        public List<NpProxyGridItem> ListProxies() =>
            _client.Query(new QueryProxyConfigurationList()).Collection;

        public Dictionary<Guid, NpProxyGridStats> GetStatistics() =>
            _client.Query(new QueryProxyStatistics()).Collection.ToDictionary(o => o.Id);

        public NpProxyConfiguration? GetProxy(string name)
        {
            var item = ListProxies().FirstOrDefault(o => o.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (item != null)
            {
                return _client.Query(new QueryProxyConfiguration(item.Id)).ProxyConfiguration;
            }
            return null;
        }

        // Fetches every proxy's full configuration — one round trip per proxy.
        public List<NpProxyConfiguration> GetAllProxies() =>
            ListProxies().Select(o => _client.Query(new QueryProxyConfiguration(o.Id)).ProxyConfiguration).ToList();

        // Validates and then creates or updates, matched by name. Validate first, then send.
        public NpApplyResult ApplyProxy(NpProxyConfiguration configuration, bool dryRun = false)
        {
            var result = new NpApplyResult();

            var existing = string.IsNullOrWhiteSpace(configuration.Name) ? null : GetProxy(configuration.Name);
            if (existing != null)
            {
                configuration.AdoptEndpointIds(existing);
            }

            var validation = _client.Query(new QueryValidateProxy { Proxy = configuration, MatchByName = true });
            result.Problems = validation.Problems;
            if (validation.Message != null)
            {
                result.Problems.Add(validation.Message);
            }

            if (existing != null && AreSame(existing, configuration) && result.Problems.Count == 0)
            {
                result.Action = "unchanged";
                result.Success = true;
                return result;
            }

            if (dryRun || result.Problems.Count > 0)
            {
                result.Action = existing == null ? "create" : "update";
                result.Success = result.Problems.Count == 0;
                return result;
            }

            var upsert = _client.Query(new QueryUpsertProxy { Proxy = configuration, MatchByName = true });
            result.Success = upsert.Success;
            result.Action = upsert.Action;
            result.StartError = upsert.StartError;
            if (upsert.Message != null)
            {
                result.Problems.Add(upsert.Message);
            }

            return result;
        }

        /// <summary>
        /// A copy of a certificate with its secret written as <see cref="SecretMask"/> — a password.
        /// </summary>
        public static NpCertificateConfiguration MaskSecrets(NpCertificateConfiguration certificate) =>
            new()
            {
                Id = certificate.Id,
                Name = certificate.Name,
                Description = certificate.Description,
                Path = certificate.Path,
                Password = certificate.Password.Length > 0 ? SecretMask : string.Empty
            };

        // Ids differ for a proxy created fresh (random) and one adopted from an existing name — ignore
        // them, and normalise host names — or dry-run and import will disagree about what is unchanged.
        private static bool AreSame(NpProxyConfiguration a, NpProxyConfiguration b)
        {
            var x = a.Clone();
            var y = b.Clone();
            x.Id = y.Id = Guid.Empty;

            foreach (var hostName in x.HostNames.Concat(y.HostNames))
            {
                hostName.Host = NpHostMatcher.Normalize(hostName.Host) ?? string.Empty;
            }

            return JsonConvert.SerializeObject(x) == JsonConvert.SerializeObject(y);
        }

        public string? ProxyAction(string name, NpProxyAction action)
        {
            var reply = _client.Query(new QueryProxyAction { Name = name, Action = action });
            if (reply.Success == false)
            {
                return reply.Message ?? "The service did not do it.";
            }
            return null;
        }

        public List<NpConnectionGridItem> GetConnections(Guid proxyId) =>
            _client.Query(new QueryProxyConnections(proxyId)).Collection;

        public int CloseConnections(Guid? connectionId, string? proxyName) =>
            _client.Query(new QueryCloseConnections { ConnectionId = connectionId, ProxyName = proxyName }).Closed;

        #endregion

        #region Users.

        public List<NpUser> ListUsers() =>
            _client.Query(new QueryUserList()).Collection;

        public string? AddUser(string userName, string password, string description = "")
            => UserAction(NpUserAction.Create, userName, password, description);

        public string? RemoveUser(string userName)
            => UserAction(NpUserAction.Remove, userName, string.Empty, string.Empty);

        public string? SetPassword(string userName, string password)
            => UserAction(NpUserAction.SetPassword, userName, password, string.Empty);

        private string? UserAction(NpUserAction action, string userName, string password, string description)
        {
            var reply = _client.Query(new QueryUserAction
            {
                Action = action,
                UserName = userName,
                PasswordHash = password.Length == 0 && action == NpUserAction.Remove ? string.Empty : NpUtility.Sha256(password),
                Description = description
            });

            if (reply.Success == false)
            {
                return reply.Message ?? "The service did not do it.";
            }

            return null;
        }

        #endregion

        #region Plugins.

        public List<NpPluginGridItem> ListPlugins() =>
            _client.Query(new QueryPluginList()).Collection;

        public QueryUpsertPluginReply ApplyPlugin(NpPluginConfiguration plugin) =>
            _client.Query(new QueryUpsertPlugin { Plugin = plugin, MatchByName = true });

        public string? PluginAction(string name, NpPluginAction action)
        {
            var reply = _client.Query(new QueryPluginAction { Name = name, Action = action });
            if (reply.Success == false)
            {
                return reply.Message ?? "The service did not do it.";
            }
            return null;
        }
        #endregion

        // Everything in one document, for backup.
        public NpExport Export() =>
            new()
            {
                Proxies = GetAllProxies(),
                Certificates = GetCertificates().Select(o => new NpCertificateConfiguration
                {
                    Id = o.Id,
                    Name = o.Name,
                    Description = o.Description,
                    Path = o.Path,
                    Password = o.Password
                }).ToList(),
                Plugins = ListPlugins().Select(o => new NpPluginConfiguration
                {
                    Id = o.Id,
                    Name = o.Name,
                    Description = o.Description,
                    Enabled = o.Enabled,
                    AssemblyPath = o.AssemblyPath,
                    TypeName = o.TypeName,
                    Settings = o.Settings,
                    TimeoutMilliseconds = o.TimeoutMilliseconds
                }).ToList(),
                Settings = GetSettings()
            };
    }
}
