using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NetProxy.Library;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.ReliableMessages;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using NetProxy.Service.Plugins;
using NetProxy.Service.Proxy;
using NTDLS.Persistence;
using NTDLS.ReliableMessaging;
using NTDLS.SecureKeyExchange;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace NetProxy.Service
{
    public class NpServiceManager
    {
        private RmServer? _messageServer;

        private readonly object _proxiesLock = new();
        private readonly NpProxyCollection _proxies = new();

        public NpConfiguration Configuration { get; private set; } = new() { ManagementPort = 5854 };

        /// <summary>
        /// The lock shared by the management messages that work on every proxy and on the configuration at once: changing them
        /// reloads the certificates and the plugins, which in turn reads the proxies, so the reloads and the settings have to go
        /// in turn, without anything running in between.
        /// </summary>
        private readonly object _managementLock = new();

        public DateTime StartedUtc { get; } = DateTime.UtcNow;

        /// <param name="protectSecrets">Whether the password hashes and certificate passwords go out protected, as the
        /// configuration files keep them, for a copy that is written to this machine's disk.</param>
        public string ExportConfiguration(bool protectSecrets = false)
        {
            var backup = new NpConfigurationBackup { ServiceVersion = typeof(NpServiceManager).Assembly.GetName().Version?.ToString(3) ?? string.Empty };

            lock (Configuration)
            {
                backup.ManagementPort = Configuration.ManagementPort;
                // The settings are copied through a JSON round trip, so the backup does not share
                // the live settings object, and a change made after the export does not show up in
                // it.
                backup.Settings = JsonConvert.DeserializeObject<NpServiceSettings>(JsonConvert.SerializeObject(Configuration.Settings)) ?? new NpServiceSettings();
                // The users are copied field by field while the configuration is locked. The
                // hashes go out as they are held in memory unless protectSecrets asks for the
                // protected form that SaveConfiguration writes to disk.
                backup.Users = Configuration.Users.Collection.Select(o => new NpUser
                {
                    Id = o.Id,
                    UserName = o.UserName,
                    PasswordHash = protectSecrets ? SecretProtector.Protect(o.PasswordHash) ?? string.Empty : o.PasswordHash,
                    Description = o.Description
                }).ToList();
            }

            // Certificates and plugins come from their own collections, not from the
            // configuration, so they are read outside the configuration lock.
            backup.Certificates = Singletons.Certificates.GetGridItems().Select(o => new NpCertificateConfiguration
            {
                Id = o.Id,
                Name = o.Name,
                Description = o.Description,
                Path = o.Path,
                Password = protectSecrets ? SecretProtector.Protect(o.Password) ?? string.Empty : o.Password
            }).ToList();

            backup.Plugins = Singletons.Plugins.GetGridItems().Select(o => new NpPluginConfiguration
            {
                Id = o.Id,
                Name = o.Name,
                Description = o.Description,
                Enabled = o.Enabled,
                AssemblyPath = o.AssemblyPath,
                TypeName = o.TypeName,
                Settings = new Dictionary<string, string>(o.Settings),
                TimeoutMilliseconds = o.TimeoutMilliseconds
            }).ToList();

            // The proxies are sorted by name so that two exports of the same configuration come
            // out in the same order and can be compared.
            backup.Proxies = GetProxies().Select(o => o.Configuration.Clone()).OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            return JsonConvert.SerializeObject(backup, _backupFormat);
        }

        /// <summary>
        /// Enums are written as names, and null members are left out, so the backup stays readable
        /// and importable when an optional field is missing.
        /// </summary>
        private static readonly JsonSerializerSettings _backupFormat = new()
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Reads a backup and checks it: a file that does not even read back is reported as such, and one that reads back is
        /// checked field by field, which also makes sure that the proxies only refer to plugins that the configuration brings.
        /// </summary>
        private static NpConfigurationBackup? ReadBackup(string? document, List<string> problems)
        {
            NpConfigurationBackup? backup;

            try
            {
                // An empty or whitespace document is not handed to the deserializer. It becomes
                // null and is reported below as an empty file.
                backup = string.IsNullOrWhiteSpace(document) ? null : JsonConvert.DeserializeObject<NpConfigurationBackup>(document);
            }
            catch (Exception ex)
            {
                problems.Add("The file is not a NetProxy configuration: " + ex.GetBaseException().Message);
                return null;
            }

            if (backup is null)
            {
                problems.Add("The file is empty.");
                return null;
            }

            // Only format 1 is read. Anything else stops here, before any field is checked,
            // because the fields of another format may mean something else.
            if (backup.FormatVersion != 1)
            {
                problems.Add($"The file is of format {backup.FormatVersion}, which this version does not read.");
                return null;
            }

            // These checks do not return. Every problem is collected, so a single import attempt
            // lists all of them at once.
            if (backup.Users.Count == 0 || backup.Users.Any(o => string.IsNullOrWhiteSpace(o.UserName)))
            {
                problems.Add("The configuration needs at least one user, and every user needs a name: without one nobody could log in.");
            }

            // Names are compared trimmed and without regard to case, so "Admin" and " admin" count
            // as the same user. A missing name was reported above.
            if (backup.Users.GroupBy(o => o.UserName?.Trim(), StringComparer.CurrentCultureIgnoreCase).Any(o => o.Count() > 1))
            {
                problems.Add("A user is listed more than once.");
            }

            if (backup.ManagementPort is < 1 or > 65535)
            {
                problems.Add("The management port must be between 1 and 65535.");
            }

            foreach (var certificate in backup.Certificates.Where(o => string.IsNullOrWhiteSpace(o.Name) || string.IsNullOrWhiteSpace(o.Path)))
            {
                problems.Add($"Certificate '{certificate.Name}': it needs a name and a PFX file.");
            }

            foreach (var duplicate in backup.Certificates.GroupBy(o => o.Name?.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(o => o.Count() > 1))
            {
                problems.Add($"There is more than one certificate named '{duplicate.Key}'.");
            }

            foreach (var plugin in backup.Plugins.Where(o => string.IsNullOrWhiteSpace(o.Name) || string.IsNullOrWhiteSpace(o.AssemblyPath)))
            {
                problems.Add($"Plugin '{plugin.Name}': it needs a name and an assembly.");
            }

            foreach (var duplicate in backup.Plugins.GroupBy(o => o.Name?.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(o => o.Count() > 1))
            {
                problems.Add($"There is more than one plugin named '{duplicate.Key}'.");
            }

            // The names are trimmed here because the proxy validator matches a proxy's certificate
            // against these names.
            var certificateNames = backup.Certificates.Select(o => o.Name?.Trim() ?? string.Empty).ToList();
            var pluginIds = backup.Plugins.Select(o => o.Id).ToHashSet();
            foreach (var proxy in backup.Proxies)
            {
                //  A plugin the configuration does not bring is dropped: the proxy simply loses the plugin.
                proxy.PluginIds.RemoveAll(o => !pluginIds.Contains(o));

                problems.AddRange(NpProxyValidator.Validate(proxy, backup.Proxies, certificateNames));
            }

            // The copy kept before an import has its secrets protected: they are read back as the
            // configuration files are, and plain ones are taken as they are.
            foreach (var user in backup.Users)
            {
                user.PasswordHash = SecretProtector.Unprotect(user.PasswordHash, $"the password of user '{user.UserName}'", out _) ?? string.Empty;
            }

            foreach (var certificate in backup.Certificates)
            {
                certificate.Password = SecretProtector.Unprotect(certificate.Password, $"the password of certificate '{certificate.Name}'", out _) ?? string.Empty;
            }

            return backup;
        }

        public QueryImportConfigurationReply ImportConfiguration(string? document, bool dryRun)
        {
            var reply = new QueryImportConfigurationReply();

            var backup = ReadBackup(document, reply.Problems);
            // Any problem at all stops the import before anything running is touched. The
            // configuration stays exactly as it was.
            if (backup is null || reply.Problems.Count > 0)
            {
                return reply;
            }

            // The counts are filled in only for a document that passed every check, so a dry run
            // reports what an import would bring.
            reply.Proxies = backup.Proxies.Count;
            reply.Certificates = backup.Certificates.Count;
            reply.Plugins = backup.Plugins.Count;
            reply.Users = backup.Users.Count;

            if (dryRun)
            {
                reply.Success = true;
                return reply;
            }

            // The management lock keeps every other management change out while the proxies,
            // certificates, plugins and users are swapped. A half-imported state is never visible
            // to them.
            lock (_managementLock)
            {
                //  The current configuration is kept next to it, so that an import that needs undoing can be undone.
                reply.PreviousConfigurationFile = KeepCurrentConfiguration();

                //  The current proxies go first: a proxy of the new configuration may have the id of one of the current ones.
                foreach (var proxy in GetProxies())
                {
                    // The order is stop, remove, then notify the plugins. Removing the proxy
                    // captures its statistics, and the plugins hear about the deletion before they
                    // are replaced below.
                    proxy.Stop();
                    RemoveProxy(proxy);

                    proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, NpChangeKind.Deleted).AsTask().GetAwaiter().GetResult();
                }

                // The certificates are replaced before any new proxy is built, because a new proxy
                // resolves its certificate from this collection.
                Singletons.Certificates.ReplaceAll(backup.Certificates);
                // The plugins are replaced only after every current proxy has told them it was
                // deleted.
                Singletons.Plugins.ReplaceAllAsync(backup.Plugins).GetAwaiter().GetResult();

                var settings = backup.Settings;
                // The values from the file are kept in range. For example, a size of 0 MB becomes
                // 1, and 20000 becomes 10240. A retained count of -5 becomes 0.
                settings.LogFileMaxSizeMB = Math.Clamp(settings.LogFileMaxSizeMB, 1, 10240);
                settings.LogFileRetainedCount = Math.Clamp(settings.LogFileRetainedCount, 0, 1000);
                settings.LogPath = (settings.LogPath ?? string.Empty).Trim();

                // Users and port are set under the configuration lock. They are not saved here,
                // because ApplySettings saves them on the next line.
                lock (Configuration)
                {
                    Configuration.Users = new NpUsers { Collection = backup.Users };
                    Configuration.ManagementPort = backup.ManagementPort;
                }

                ApplySettings(settings); //  Saves the whole configuration, with the users and the port.

                // Only the proxies created here are started below. None of the old ones remain by
                // this point.
                var created = new List<NpProxy>();
                foreach (var configuration in backup.Proxies)
                {
                    var proxy = new NpProxy(configuration);
                    AddProxy(proxy);
                    created.Add(proxy);

                    // Each plugin is told about a proxy only after that proxy is in the
                    // collection, so a plugin that looks the proxy up can find it.
                    proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, NpChangeKind.Added).AsTask().GetAwaiter().GetResult();
                }

                // This is a second save, because the one inside ApplySettings ran before the new
                // proxies were added.
                SaveConfiguration();

                // Proxies are started only after everything is saved. A proxy that fails to start
                // is reported, but the import still counts as a success.
                foreach (var proxy in created.Where(o => o.Configuration.AutoStart))
                {
                    if (proxy.Start(out string? reason) == false)
                    {
                        reply.Problems.Add($"Proxy '{proxy.Configuration.Name}' could not be started: {reason}");
                    }
                }

                reply.Success = true;
                return reply;
            }
        }

        /// <summary>
        /// Keeps a copy of the configuration that is about to be replaced, so that an import that goes wrong can be undone.
        /// </summary>
        private string? KeepCurrentConfiguration()
        {
            try
            {
                // The backups go under the common application data folder on Windows and under
                // /usr/share elsewhere.
                var directory = Path.Combine(OperatingSystem.IsWindows()
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : "/usr/share", Singletons.ConfigurationName, "Backups");

                Directory.CreateDirectory(directory);

                // The timestamp goes down to the millisecond, so two imports within the same
                // second do not overwrite each other's backup.
                string path = Path.Combine(directory, $"before-import-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                // This is called before anything is replaced, so the file holds the configuration
                // that the import is about to discard.
                File.WriteAllText(path, ExportConfiguration(protectSecrets: true));
                return path;
            }
            catch (Exception ex)
            {
                // If the backup cannot be written, the import is not stopped. The reply simply
                // carries no backup file path.
                Singletons.Logging.Write("The configuration could not be kept before the import", ex);
                return null;
            }
        }

        private readonly ConcurrentDictionary<Guid, ConnectionCryptography> _connectionCryptography = new();

        /// <summary>
        /// The management protection a connection has: its cipher, and whether the following messages are crypted with it.
        /// </summary>
        private sealed class ConnectionCryptography
        {
            public ConnectionCryptography(ManagementCryptographyProvider provider)
            {
                Provider = provider;
            }

            public ManagementCryptographyProvider Provider { get; }

            /// <summary>
            /// This flag is volatile because it is set by the thread handling the key exchange and
            /// read by the threads handling later messages.
            /// </summary>
            public volatile bool IsApplied;
        }

        public void InitializeCryptography(Guid connectionId, byte[] sharedSecret)
        {
            //  The actual initialization is deferred until the crypto is applied.
            _connectionCryptography[connectionId] = new ConnectionCryptography(new ManagementCryptographyProvider(sharedSecret));
        }

        public void ApplyCryptography(Guid connectionId)
        {
            if (_connectionCryptography.TryGetValue(connectionId, out var cryptography) == false)
            {
                // Applying the cipher before the key exchange is an error. This is never treated
                // as a silent no-op.
                throw new Exception("The key exchange has not been done.");
            }

            cryptography.IsApplied = true;
        }

        public bool IsEncrypted(Guid connectionId)
        {
            return _connectionCryptography.TryGetValue(connectionId, out var cryptography) && cryptography.IsApplied;
        }

        /// <summary>
        /// The cipher of a client, once the exchange is done.
        /// </summary>
        public bool TryGetAppliedCryptography(Guid connectionId, out ManagementCryptographyProvider provider)
        {
            if (_connectionCryptography.TryGetValue(connectionId, out var cryptography) && cryptography.IsApplied)
            {
                provider = cryptography.Provider;
                return true;
            }

            // The out value is meaningful only when the method returns true.
            provider = null!;
            return false;
        }

        private readonly ConcurrentDictionary<Guid, bool> _authenticatedConnections = new();

        public void RemoveAuthenticated(Guid connectionId)
        {
            _authenticatedConnections.TryRemove(connectionId, out _);
            // Logging out also forgets the cipher, so a connection has to exchange keys again
            // before it can be encrypted.
            _connectionCryptography.TryRemove(connectionId, out _);
        }

        public void AddAuthenticated(Guid connectionId)
        {
            _authenticatedConnections[connectionId] = true;
        }

        public bool IsAuthenticated(Guid connectionId)
        {
            return _authenticatedConnections.ContainsKey(connectionId);
        }

        public void Notify(Guid connectionId, IRmNotification notification)
        {
            _messageServer?.Notify(connectionId, notification);
        }

        public NpProxy? GetProxyById(Guid proxyId)
        {
            lock (_proxiesLock)
            {
                return _proxies.FirstOrDefault(o => o.Configuration.Id == proxyId);
            }
        }

        public void AddProxy(NpProxy proxy)
        {
            lock (_proxiesLock)
            {
                _proxies.Add(proxy);
            }
        }

        /// <summary>
        /// Gets a copy of the proxies. It is a copy so the caller can iterate and manipulate without locking.
        /// </summary>
        public List<NpProxy> GetProxies()
        {
            lock (_proxiesLock)
            {
                return _proxies.ToList();
            }
        }

        public void RemoveProxy(NpProxy proxy)
        {
            // The statistics are captured before the proxy leaves the collection, while it is
            // still complete.
            Singletons.Statistics.Capture(proxy); //  What it did in its life is not lost with it.

            lock (_proxiesLock)
            {
                _proxies.Remove(proxy);
            }
        }

        private void MessageServer_OnDisconnected(RmContext context)
        {
            RemoveAuthenticated(context.ConnectionId);

            // The count is taken after the removal, so it no longer includes the connection that
            // just closed.
            Singletons.Logging.Write(NpLogging.Severity.Trace, $"Management connection {context.ConnectionId} closed ({_authenticatedConnections.Count} logged in).");
        }

        public void ApplySettings(NpServiceSettings settings)
        {
            lock (Configuration)
            {
                Configuration.Settings = settings;
            }

            // Logging is reconfigured before the save, so a failure to save is written with the
            // new settings.
            Singletons.ConfigureLogging(settings);

            SaveConfiguration();
        }

        public void RemovePluginFromProxies(Guid pluginId)
        {
            bool changed = false;

            foreach (var proxy in GetProxies())
            {
                // Every proxy is checked. A single save covers all of them, and only if at least
                // one proxy changed.
                changed |= proxy.Configuration.PluginIds.RemoveAll(o => o == pluginId) > 0;
            }

            if (changed)
            {
                SaveConfiguration();
            }
        }

        public void RenameCertificateInProxies(string? oldName, string? newName)
        {
            bool changed = false;

            //   The comparison is on the trimmed name, because that is how a proxy names a certificate.
            foreach (var proxy in GetProxies())
            {
                var configuration = proxy.Configuration;

                // The old name is compared against the trimmed certificate name without regard to
                // case, both on the proxy itself and on each of its host names.
                if (string.Equals(configuration.TlsCertificate?.Trim(), oldName, StringComparison.OrdinalIgnoreCase))
                {
                    configuration.TlsCertificate = newName;
                    changed = true;
                }

                foreach (var hostName in configuration.HostNames.Where(o => string.Equals(o.TlsCertificate?.Trim(), oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    hostName.TlsCertificate = newName;
                    changed = true;
                }
            }

            if (changed)
            {
                SaveConfiguration();
            }
        }

        /// <summary>
        /// This is not rentrant, we are saving member variables as part of the configuration.
        /// </summary>
        private readonly object _saveLock = new();

        public void SaveConfiguration()
        {
            // The save lock keeps two saves from interleaving their two files. The configuration
            // lock is held only long enough to copy.
            lock (_saveLock)
            {
                try
                {
                    NpConfiguration configuration;

                    lock (Configuration)
                    {
                        // The configuration is copied, so the passwords are protected in the saved
                        // copy while the hashes in memory stay usable for login.
                        configuration = new()
                        {
                            ManagementPort = Configuration.ManagementPort,
                            Settings = Configuration.Settings
                        };

                        foreach (var user in Configuration.Users.Collection)
                        {
                            configuration.Users.Add(new()
                            {
                                Id = user.Id,
                                UserName = user.UserName,
                                PasswordHash = SecretProtector.Protect(user.PasswordHash) ?? string.Empty,
                                Description = user.Description
                            });
                        }
                    }

                    // The proxy configurations are cloned, so a proxy that changes during the
                    // write cannot leave a half-changed proxy in the file.
                    var proxies = GetProxies().Select(p => p.Configuration.Clone()).ToList();

                    // The configuration and the proxies are saved as two separate files under the
                    // same name, kept apart by their type.
                    CommonApplicationData.SaveToDisk(Singletons.ConfigurationName, configuration);
                    CommonApplicationData.SaveToDisk(Singletons.ConfigurationName, proxies);
                }
                catch (Exception ex)
                {
                    // A failed save is logged and not thrown. The running configuration stays as
                    // it is in memory.
                    Singletons.Logging.Write("Failed to save configuration", ex);
                }
            }
        }

        private static void ReadConfigurationFromDisk(out NpConfiguration configuration, out List<NpProxyConfiguration> proxies, out bool hasPlainTextSecrets)
        {
            // These are only the defaults used when no file exists: the management port 5854, and
            // one "administrator" user whose hash is that of the empty password.
            configuration = new NpConfiguration
            {
                ManagementPort = 5854
            };

            configuration.Users.Add(new()
            {
                UserName = "administrator",
                PasswordHash = NpUtility.Sha256(string.Empty)
            });

            configuration = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, configuration);

            proxies = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, new List<NpProxyConfiguration>());

            hasPlainTextSecrets = false;
            foreach (var user in configuration.Users.Collection)
            {
                // Unprotect reports whether a secret was stored in clear text. A single such
                // secret is enough for LoadConfiguration to save the file again.
                user.PasswordHash = SecretProtector.Unprotect(user.PasswordHash, $"the password of user '{user.UserName}'", out bool migrated) ?? string.Empty;
                hasPlainTextSecrets |= migrated;

                // A hash kept as it was sent, by an older version, is salted and stretched, and
                // the file written again.
                if (user.PasswordHash.Length > 0 && PasswordStore.IsStretched(user.PasswordHash) == false)
                {
                    user.PasswordHash = PasswordStore.Stretch(user.PasswordHash);
                    hasPlainTextSecrets = true;
                }
            }
        }

        public void LoadConfiguration()
        {
            try
            {
                ReadConfigurationFromDisk(out var configuration, out var proxies, out bool hasPlainTextSecrets);

                lock (Configuration)
                {
                    Configuration = configuration;
                }

                // Logging is configured from the settings that were just loaded, before any proxy
                // is created.
                Singletons.ConfigureLogging(Configuration.Settings);

                lock (_proxiesLock)
                {
                    // The list is rebuilt from the file. Proxies are created here but not started;
                    // Start does that later.
                    _proxies.Clear();
                    foreach (var proxyConfiguration in proxies)
                    {
                        Singletons.Logging.Write(NpLogging.Severity.Trace, $"Loaded proxy '{proxyConfiguration.Name}'.");
                        _proxies.Add(new NpProxy(proxyConfiguration));
                    }
                }

                //  A configuration that used to keep the secrets in clear has had them sheltered, but as long as the file is
                //  not saved back they stay in clear in it. Do it here, so that the file does not carry them until somebody
                //  changes something.
                if (hasPlainTextSecrets)
                {
                    SaveConfiguration();
                }

                // The comparison ignores case, so a hash stored in upper-case hex still matches.
                var emptyPassword = NpUtility.Sha256(string.Empty);

                foreach (var user in Configuration.Users.Collection.Where(o => PasswordStore.Verify(o.PasswordHash, emptyPassword)))
                {
                    Singletons.Logging.Write(NpLogging.Severity.Warning, $"The management user '{user.UserName}' has an empty password. Set one in the NetProxy management console.");
                }
            }
            catch (Exception ex)
            {
                // A load that fails leaves the previous configuration and proxies in place, and
                // the service keeps running.
                Singletons.Logging.Write("Failed to load configuration", ex);
            }
        }

        /// <summary>
        /// Makes the server read the configuration files again, and apply what has changed.
        /// </summary>
        /// <remarks>
        /// The proxies are matched by their id, and then by their name. One that changed is stopped and created again, and
        /// started if it was running or is set to start; one that is gone is deleted, and one that was not there is created
        /// and started if it is set to be.
        /// </remarks>
        public ReloadResult ReloadConfiguration(bool dryRun)
        {
            //  Nobody gets in or out while the description of the new configuration is worked out and the proxies are being
            //  changed.
            lock (_managementLock)
            {
                var result = new ReloadResult();

                NpConfiguration configuration;
                List<NpProxyConfiguration> proxies;

                try
                {
                    // Whether secrets were stored in clear text is ignored here. The save at the
                    // end of a real reload writes them protected anyway.
                    ReadConfigurationFromDisk(out configuration, out proxies, out _);
                }
                catch (Exception ex)
                {
                    result.Problems.Add("The configuration files could not be read: " + ex.GetBaseException().Message);
                    return result;
                }

                var currentProxies = GetProxies();

                // A proxy file with no proxies, while some are running, is refused instead of
                // deleting every proxy.
                if (proxies.Count == 0 && currentProxies.Count > 0)
                {
                    result.Problems.Add("The proxy file has no proxies, which is probably a mistake (delete the proxies with the proxy delete command if you mean it).");
                }

                if (configuration.Users.Collection.Count == 0)
                {
                    result.Problems.Add("The configuration file has no users, which would lock everyone out.");
                }

                // These two checks stop the reload before any matching is worked out.
                if (result.Problems.Count > 0)
                {
                    return result;
                }

                var matches = new Dictionary<NpProxyConfiguration, NpProxy>();
                var taken = new HashSet<NpProxy>();

                //  A proxy is matched by its id first, and then, for the ones left, by its name, in which case it takes the id
                //  of the running one.
                foreach (var desired in proxies)
                {
                    // A current proxy that has already been taken is skipped, so two desired
                    // entries with the same id never claim the same running proxy.
                    var match = currentProxies.FirstOrDefault(o => o.Configuration.Id == desired.Id && taken.Contains(o) == false);
                    if (match is not null)
                    {
                        matches[desired] = match;
                        taken.Add(match);
                    }
                }

                // Matching by name only looks at the entries not matched by id. It also only
                // considers running proxies that were not already taken.
                foreach (var desired in proxies.Where(o => matches.ContainsKey(o) == false))
                {
                    var match = currentProxies.FirstOrDefault(o => taken.Contains(o) == false && o.Configuration.Name.Equals(desired.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (match is not null)
                    {
                        // A proxy matched by name keeps the running proxy's id, so plugins and
                        // statistics see it as the same proxy.
                        desired.Id = match.Configuration.Id;
                        matches[desired] = match;
                        taken.Add(match);
                    }
                }

                //  The endpoints keep their ids, wherever they are written.
                foreach (var (desired, current) in matches)
                {
                    // Endpoint ids are adopted before the comparison below, so ids that differ
                    // only in the file do not mark a proxy as changed.
                    desired.AdoptEndpointIds(current.Configuration);
                }

                // This is a dry run of the certificate reload (the true argument). It only reports
                // changes and problems; the real reload comes later.
                var certificateChanges = Singletons.Certificates.ReloadFromDisk(true, proxies);
                result.Problems.AddRange(certificateChanges.Problems);

                var certificateNames = Singletons.Certificates.ReadNamesFromDisk();
                foreach (var desired in proxies)
                {
                    // Every desired proxy is validated against the whole desired set and the
                    // certificate names on disk, not against the running proxies.
                    foreach (var problem in NpProxyValidator.Validate(desired, proxies, certificateNames))
                    {
                        result.Problems.Add(problem);
                    }
                }

                // The plugins are also checked in a dry run here. Any problem from certificates,
                // proxies or plugins stops the reload before anything changes.
                var pluginChanges = Singletons.Plugins.ReloadFromDiskAsync(true).GetAwaiter().GetResult();
                result.Problems.AddRange(pluginChanges.Problems);

                if (result.Problems.Count > 0)
                {
                    return result;
                }

                var removed = currentProxies.Where(o => taken.Contains(o) == false).ToList();
                // A proxy counts as changed when its JSON differs from the running one. Because
                // ids were adopted above, an unchanged proxy compares equal.
                var changed = proxies.Where(o => matches.ContainsKey(o) && JsonConvert.SerializeObject(matches[o].Configuration) != JsonConvert.SerializeObject(o)).ToList();
                var added = proxies.Where(o => matches.ContainsKey(o) == false).ToList();

                foreach (var proxy in removed)
                {
                    result.Changes.Add($"Proxy '{proxy.Configuration.Name}': removed.");
                }
                foreach (var proxy in changed)
                {
                    result.Changes.Add($"Proxy '{proxy.Name}': changed.");
                }
                foreach (var proxy in added)
                {
                    result.Changes.Add($"Proxy '{proxy.Name}': added.");
                }
                bool usersChanged, settingsChanged;
                lock (Configuration)
                {
                    usersChanged = JsonConvert.SerializeObject(configuration.Users) != JsonConvert.SerializeObject(Configuration.Users);
                    settingsChanged = JsonConvert.SerializeObject(configuration.Settings) != JsonConvert.SerializeObject(Configuration.Settings);

                    if (configuration.ManagementPort != Configuration.ManagementPort)
                    {
                        // The port is only reported as a change here. The message server keeps
                        // listening on the old port until the service restarts.
                        result.Changes.Add($"Management port: {configuration.ManagementPort} (applies when the service restarts).");
                    }
                }
                if (usersChanged)
                {
                    result.Changes.Add("Users: changed.");
                }
                if (settingsChanged)
                {
                    result.Changes.Add("Settings: changed.");
                }
                result.Changes.AddRange(certificateChanges.Changes);
                result.Changes.AddRange(pluginChanges.Changes);

                // Success is set before the changes are applied, so the problems added below
                // (proxies that fail to start) do not mark the reload as failed.
                result.Success = true;

                if (dryRun)
                {
                    return result;
                }

                //  The certificates are reloaded first, because the proxies built below resolve their certificates from the
                //  collection.
                Singletons.Certificates.ReloadFromDisk(false, proxies);

                //  A changed proxy remembers whether it was running, so that the new one is started again even without
                //  AutoStart.
                var recreated = new List<(NpProxyConfiguration Configuration, bool WasRunning)>();

                foreach (var proxy in removed)
                {
                    proxy.Stop();
                    RemoveProxy(proxy);

                    proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, NpChangeKind.Deleted).AsTask().GetAwaiter().GetResult();
                }

                foreach (var desired in changed)
                {
                    var proxy = matches[desired];

                    // Whether the proxy was running is read before it is stopped, so a running
                    // proxy comes back even when AutoStart is off.
                    bool wasRunning = proxy.IsRunning;
                    proxy.Stop();
                    RemoveProxy(proxy);

                    // Changed and added proxies are built in one pass below, after every removed
                    // or changed proxy is out of the collection.
                    recreated.Add((desired, wasRunning));
                }

                foreach (var desired in added)
                {
                    recreated.Add((desired, false));
                }

                foreach (var (desired, wasRunning) in recreated)
                {
                    var proxy = new NpProxy(desired);
                    AddProxy(proxy);

                    // A proxy whose id matches a running one is reported to the plugins as
                    // Changed; any other as Added. A changed proxy is not separately reported as
                    // Deleted.
                    proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, matches.Values.Any(o => o.Configuration.Id == desired.Id) ? NpChangeKind.Changed : NpChangeKind.Added).AsTask().GetAwaiter().GetResult();

                    // An added proxy is started only when AutoStart is set.
                    if (wasRunning || desired.AutoStart)
                    {
                        if (proxy.Start(out string? reason) == false)
                        {
                            result.Problems.Add($"Proxy '{desired.Name}' could not be started: {reason}");
                        }
                    }
                }

                if (usersChanged)
                {
                    lock (Configuration)
                    {
                        Configuration.Users = configuration.Users;
                    }
                }

                if (configuration.ManagementPort != Configuration.ManagementPort)
                {
                    lock (Configuration)
                    {
                        Configuration.ManagementPort = configuration.ManagementPort;
                    }
                }

                if (settingsChanged)
                {
                    ApplySettings(configuration.Settings);
                }

                // The plugins are reloaded only after the proxies, and this time for real (the
                // false argument).
                Singletons.Plugins.ReloadFromDiskAsync(false).GetAwaiter().GetResult();

                // The reload saves the configuration back, so that the adopted ids and the
                // protected secrets are in the files.
                SaveConfiguration();

                Singletons.Logging.Write(NpLogging.Severity.Debug, "The configuration was reloaded: " + (result.Changes.Count == 0 ? "no changes" : string.Join(" ", result.Changes)));

                return result;
            }
        }

        public sealed class ReloadResult
        {
            public bool Success { get; set; }
            public List<string> Changes { get; } = new();
            public List<string> Problems { get; } = new();
        }

        public void Start()
        {
            try
            {
                Singletons.Statistics.Load();

                LoadConfiguration();

                // Statistics start only after the configuration is loaded, so the first collection
                // already sees the proxies.
                Singletons.Statistics.Start(() => GetProxies());

                // The manager itself is passed as the parameter, so the message handlers can reach
                // it.
                RmConfiguration rmConfiguration = new()
                {
                    Parameter = this,
                    ListenOnIPv6 = Configuration.Settings.ManagementListenOnIPv6
                };

                RmServer messageServer = new(rmConfiguration);
                // The cryptography provider is set before the handlers are added and before the
                // server starts, so no message is handled without it.
                messageServer.SetCryptographyProvider(new ServiceCryptographyProvider(this));
                messageServer.AddHandler(new NpServiceManagerNotificationHandlers());
                messageServer.AddHandler(new NpServiceManagerQueryHandlers());

                messageServer.OnDisconnected += MessageServer_OnDisconnected;

                _messageServer = messageServer;

                Singletons.Logging.Write(NpLogging.Severity.Debug, $"Starting the management interface on port {Configuration.ManagementPort}" +
                    $"{(Configuration.Settings.ManagementListenOnIPv6 ? " (IPv4 and IPv6)." : " (IPv4).")}");

                messageServer.Start(Configuration.ManagementPort);

                // The reload signal is registered only after the management interface is up.
                RegisterReloadSignal();

                // The certificate collection reads and renames the proxies' certificates through
                // these callbacks, so they must be set before it starts.
                Singletons.Certificates.Proxies = () => GetProxies().Select(o => o.Configuration);
                Singletons.Certificates.Renamed = RenameCertificateInProxies;
                Singletons.Certificates.Start();

                Singletons.Plugins.StartAsync().GetAwaiter().GetResult();

                Singletons.Logging.Write(NpLogging.Severity.Debug, "Starting the proxies.");
                // The proxies are started last, after the certificates and plugins they depend on
                // are running.
                _proxies.Start();
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write("Failed to start the service", ex);
            }
        }

        public void Stop()
        {
            try
            {
                // Management stops first, so no command can change the proxies while they are
                // being stopped.
                _messageServer?.Stop();

                _proxies.Stop();

                Singletons.Statistics.Dispose();

                // The configuration is saved after the proxies stop and before the plugins and
                // certificates are released.
                SaveConfiguration();

                Singletons.Plugins.StopAsync().GetAwaiter().GetResult();

                Singletons.Certificates.Dispose();
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write("Failed to stop the service", ex);
            }
        }

        /// <summary>
        /// Keeps the registration of the reload signal alive.
        /// </summary>
        private PosixSignalRegistration? _hangUpRegistration;

        /// <summary>
        /// Makes the service reload its configuration on SIGHUP. Windows has no such signal: someone has to ask for it.
        /// </summary>
        private void RegisterReloadSignal()
        {
            if (OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                _hangUpRegistration = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
                {
                    // Cancelling keeps the default action of SIGHUP from ending the process.
                    context.Cancel = true; //  We do not want to be killed for asking to be reloaded.

                    // The reload runs on another thread, so the signal handler returns at once.
                    // The reload waits for the management lock like any other change.
                    Task.Run(() =>
                    {
                        Singletons.Logging.Write(NpLogging.Severity.Debug, "Reloading the configuration (SIGHUP).");

                        var result = ReloadConfiguration(false);
                        foreach (var problem in result.Problems)
                        {
                            Singletons.Logging.Write(NpLogging.Severity.Warning, "Reload: " + problem);
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning, "The reload signal (SIGHUP) could not be set up: " + ex.Message);
            }
        }

        public NpProxy? FindProxy(Guid? id, string? name)
        {
            var proxies = GetProxies();

            // An empty Guid counts as no id, and the search falls back to the name.
            if (id is not null && id != Guid.Empty)
            {
                var byId = proxies.FirstOrDefault(o => o.Configuration.Id == id);
                if (byId is not null)
                {
                    return byId;
                }
            }

            if (string.IsNullOrWhiteSpace(name) == false)
            {
                // The name is trimmed and compared without regard to case. If there are several
                // matches, the first one is returned.
                return proxies.FirstOrDefault(o => o.Configuration.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Looks the proxy the configuration is about up: by its id, or by its name when the caller does not know the id.
        /// </summary>
        private NpProxy? ResolveExisting(NpProxyConfiguration configuration, bool matchByName)
        {
            var existing = matchByName ? FindProxy(null, configuration.Name) : GetProxyById(configuration.Id);

            if (existing is not null)
            {
                // The proxy takes on the id and the endpoint ids of the one it replaces, so it is
                // treated as the same proxy.
                configuration.Id = existing.Configuration.Id;
                configuration.AdoptEndpointIds(existing.Configuration);
            }
            else if (matchByName && GetProxyById(configuration.Id) is not null)
            {
                //  The name is free, but the id is taken by another proxy: the proxy is new.
                configuration.Id = Guid.NewGuid();
            }

            return existing;
        }

        /// <summary>
        /// Checks a proxy the way the service does when it is set up, without changing anything: a management console that
        /// checks while its user is editing must not disagree with the service about the result.
        /// </summary>
        public List<string> ValidateProxy(NpProxyConfiguration configuration, bool matchByName)
        {
            lock (_managementLock)
            {
                ResolveExisting(configuration, matchByName);

                // The validation runs against the running proxies, which still include the
                // existing one. This gives the same result as UpsertProxy.
                return NpProxyValidator.Validate(configuration, GetProxies().Select(o => o.Configuration));
            }
        }

        /// <summary>
        /// Creates, or changes, a proxy.
        /// </summary>
        /// <param name="action">What was done: 'created' or 'updated'.</param>
        /// <returns>Why it was not done, or null.</returns>
        public string? UpsertProxy(NpProxyConfiguration configuration, bool matchByName, out string action, out string? startError, bool? start = null)
        {
            //  One at a time: two creations with the same name could otherwise both find the name free, and the proxies of two
            //  of them would carry it with nothing to tell them apart afterwards.
            lock (_managementLock)
            {
                startError = null;
                action = string.Empty;

                var existing = ResolveExisting(configuration, matchByName);

                // The validation runs before anything is stopped, so a rejected change leaves the
                // running proxy untouched.
                var problems = NpProxyValidator.Validate(configuration, GetProxies().Select(o => o.Configuration));
                if (problems.Count > 0)
                {
                    return string.Join(" ", problems);
                }

                if (existing is not null)
                {
                    // An existing proxy is replaced by a new one built from the configuration: it
                    // is stopped and removed, and its statistics are captured.
                    existing.Stop();
                    RemoveProxy(existing);
                }

                var proxy = new NpProxy(configuration);
                AddProxy(proxy);

                // The save comes before the plugins are notified and before the start, so the
                // stored configuration already holds the proxy if a start fails.
                SaveConfiguration();

                action = existing is null ? "created" : "updated";

                Singletons.Logging.Write(NpLogging.Severity.Debug, $"Proxy '{configuration.Name}' was {action}.");

                proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, existing is null ? NpChangeKind.Added : NpChangeKind.Changed).AsTask().GetAwaiter().GetResult();

                //  'start', when it is given, says whether to start the proxy; otherwise AutoStart does.
                if ((start ?? configuration.AutoStart) && proxy.Start(out string? reason) == false)
                {
                    startError = reason;
                }

                return null;
            }
        }

        /// <summary>
        /// Makes the plugin used by exactly the given proxies, and by no other.
        /// </summary>
        /// <returns>How many proxies changed.</returns>
        public int SetPluginProxies(Guid pluginId, IReadOnlyCollection<Guid> proxyIds, List<string> problems)
        {
            lock (_managementLock)
            {
                // Ids listed twice count once.
                var wanted = proxyIds.ToHashSet();
                int changed = 0;

                foreach (var proxy in GetProxies())
                {
                    var is_ = proxy.Configuration.PluginIds.Contains(pluginId);
                    var should = wanted.Contains(proxy.Configuration.Id);

                    // Proxies already in the wanted state are skipped, so they are not restarted.
                    if (is_ == should)
                    {
                        continue;
                    }

                    // A clone is changed, so the running configuration stays as it was if the
                    // upsert is refused.
                    var updated = proxy.Configuration.Clone();

                    if (is_)
                    {
                        updated.PluginIds.RemoveAll(o => o == pluginId);
                    }
                    else
                    {
                        updated.PluginIds.Add(pluginId);
                    }

                    //  It is stopped and started again, so that the plugin finds it set up from the beginning.
                    var problem = UpsertProxy(updated, false, out _, out var startError, proxy.IsRunning);

                    if (problem is not null)
                    {
                        problems.Add($"{updated.Name}: {problem}");
                    }
                    else
                    {
                        changed++;

                        if (startError is not null)
                        {
                            problems.Add($"{updated.Name}: {startError}");
                        }
                    }
                }

                return changed;
            }
        }

        /// <summary>
        /// Puts the statistics of a proxy back to zero, as though it had just been created.
        /// </summary>
        public void ClearStatistics(NpProxy proxy)
        {
            proxy.Statistics.Reset();

            // Each endpoint's statistics are reset as well as the proxy's own totals.
            foreach (var endpoint in proxy.EndpointStatistics.Values)
            {
                endpoint.Reset();
            }

            //  Saved at once, so that the cleared statistics are what is kept.
            Singletons.Statistics.Capture(proxy);
            // The statistics are saved now, so a restart before the next periodic save does not
            // bring the old numbers back.
            Singletons.Statistics.Save();

            Singletons.Logging.Write(NpLogging.Severity.Debug, $"The statistics of proxy '{proxy.Configuration.Name}' were cleared.");
        }

        /// <returns>Why it was not done, or null.</returns>
        public string? ApplyProxyAction(Guid? id, string? name, NpProxyAction action)
        {
            //  One at a time with everything that changes the set of proxies or what they are running with: whoever asks to
            //  start a proxy and whoever deletes it must not work on it together.
            lock (_managementLock)
            {
                var proxy = FindProxy(id, name);
                if (proxy is null)
                {
                    // The message shows the name when one was given, and the id otherwise.
                    return $"There is no proxy '{name ?? id?.ToString()}'.";
                }

                switch (action)
                {
                    case NpProxyAction.Start:
                    {
                        return proxy.Start(out string? reason) ? null : reason;
                    }
                    case NpProxyAction.Stop:
                    {
                        proxy.Stop();
                        return null;
                    }
                    case NpProxyAction.Restart:
                    {
                        proxy.Stop();
                        return proxy.Start(out string? reason) ? null : reason;
                    }
                    case NpProxyAction.ClearStatistics:
                    {
                        ClearStatistics(proxy);
                        return null;
                    }
                    // Any action that is not listed above deletes the proxy. The plugins are told
                    // about it only after the save.
                    default:
                    {
                        proxy.Stop();
                        RemoveProxy(proxy);
                        SaveConfiguration();

                        Singletons.Logging.Write(NpLogging.Severity.Debug, $"Proxy '{proxy.Configuration.Name}' was deleted.");

                        proxy.Plugins.ProxyConfigurationChangedAsync(proxy.Info, NpChangeKind.Deleted).AsTask().GetAwaiter().GetResult();
                        return null;
                    }
                }
            }
        }

        /// <returns>Why it was not done, or null.</returns>
        public string? ApplyUserAction(NpUserAction action, string userName, string? passwordHash, string? description)
        {
            // Names are trimmed before the search, and the search ignores case, so " Admin " finds
            // "admin".
            userName = userName.Trim();
            if (userName.Length == 0)
            {
                return "The user needs a name.";
            }

            lock (Configuration)
            {
                var users = Configuration.Users.Collection;
                var user = users.FirstOrDefault(o => o.UserName.Equals(userName, StringComparison.CurrentCultureIgnoreCase));

                switch (action)
                {
                    case NpUserAction.Create:
                    {
                        if (user is not null)
                        {
                            return $"There is already a user '{userName}'.";
                        }
                        if (string.IsNullOrEmpty(passwordHash))
                        {
                            return "A new user needs a password.";
                        }
                        // The hash the caller sent is kept salted and stretched.
                        users.Add(new() { Id = Guid.NewGuid().ToString(), UserName = userName, PasswordHash = PasswordStore.Stretch(passwordHash), Description = description });
                        break;
                    }
                    case NpUserAction.SetPassword:
                    {
                        if (user is null)
                        {
                            return $"There is no user '{userName}'.";
                        }
                        if (string.IsNullOrEmpty(passwordHash))
                        {
                            return "The password is required.";
                        }
                        user.PasswordHash = PasswordStore.Stretch(passwordHash);
                        break;
                    }
                    default:
                    {
                        if (user is null)
                        {
                            return $"There is no user '{userName}'.";
                        }
                        // The last user cannot be removed, because that would leave nobody able to
                        // log in.
                        if (users.Count <= 1)
                        {
                            return "The last user cannot be removed: that would lock everyone out.";
                        }
                        users.Remove(user);
                        break;
                    }
                }
            }

            // The save runs after the configuration lock is released. SaveConfiguration takes that
            // lock again itself.
            SaveConfiguration();

            Singletons.Logging.Write(NpLogging.Severity.Debug, $"User '{userName}': {action}.");
            return null;
        }

        /// <summary>
        /// Closes one connection, or everything that a proxy has open.
        /// </summary>
        public int CloseConnections(Guid? connectionId, Guid? proxyId, string? proxyName)
        {
            int closed = 0;

            // With a connection id, every proxy is searched. The id from that search takes
            // priority over the proxy arguments.
            if (connectionId is not null)
            {
                foreach (var proxy in GetProxies())
                {
                    if (proxy.ActiveConnections.TryGetValue(connectionId.Value, out var connection))
                    {
                        connection.Abort();
                        closed++;
                    }
                }
                return closed;
            }

            var target = FindProxy(proxyId, proxyName);
            if (target is not null)
            {
                // The connections are copied first, so aborting a connection does not change the
                // collection being walked.
                foreach (var connection in target.ActiveConnections.Values.ToList())
                {
                    connection.Abort();
                    closed++;
                }
            }

            return closed;
        }

        /// <summary>
        /// The last lines of the service's log file.
        /// </summary>
        public List<string> TailLog(int lines, out string? message)
        {
            message = null;
            // The count is kept in range. For example, 0 becomes 1, and 10000 becomes 5000.
            lines = Math.Clamp(lines, 1, 5000);

            string path;
            lock (Configuration)
            {
                path = Configuration.Settings.LogPath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                message = "The service does not log to a file.";
                return new();
            }

            //  The service may have written it relative to its own directory.
            path = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);

            try
            {
                // The file is shared for writing and deletion, so it can be read while the logger
                // writes to it or rotates it.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

                //  Only up to 4MiB from the end, so that the last lines are found without reading the whole of a log that has
                //  grown for days.
                const long maximumBytes = 4 * 1024 * 1024;
                if (stream.Length > maximumBytes)
                {
                    // After the seek, the first line may start in the middle, and only the last
                    // few lines are kept anyway.
                    stream.Seek(-maximumBytes, SeekOrigin.End);
                }

                using var reader = new StreamReader(stream);

                // Both \n and \r\n endings are handled, and empty lines do not count toward the
                // number asked for.
                var all = reader.ReadToEnd().Split('\n').Select(o => o.TrimEnd('\r')).Where(o => o.Length > 0).ToList();

                // For example, with 10 lines read and 3 asked for, 7 are skipped. With fewer lines
                // read than asked for, all of them are returned.
                return all.Skip(Math.Max(0, all.Count - lines)).ToList();
            }
            catch (Exception ex)
            {
                message = $"The log file '{path}' could not be read: {ex.GetBaseException().Message}";
                return new();
            }
        }
    }
}
