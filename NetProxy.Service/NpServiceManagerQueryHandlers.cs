/*
 * Answers management queries that arrive through NTDLS.ReliableMessaging. For each query, the
 * context's Parameter carries the service manager and ConnectionId names the client connection. A
 * client first exchanges keys, then switches on the encryption, then logs in. The login handler
 * refuses to check credentials on an unencrypted connection. Every other handler goes through
 * LoggedIn, which throws unless the manager has marked that connection authenticated. The handlers
 * then pass the work to the manager or to the certificate and plugin singletons and wrap the
 * outcome in a reply; in most of them, a null error string means Success.
 */
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using NTDLS.ReliableMessaging;
using NTDLS.SecureKeyExchange;

namespace NetProxy.Service
{
    /// <summary>
    /// Answers the management queries. Only the key exchange, switching on the encryption and the login are answered
    /// before a connection has logged in.
    /// </summary>
    public class NpServiceManagerQueryHandlers
    {
        /// <summary>
        /// Throws when the context's Parameter is not an NpServiceManager, so no handler runs
        /// without one.
        /// </summary>
        private static NpServiceManager Manager(RmContext context)
            => context.Parameter as NpServiceManager ?? throw new InvalidOperationException("The management interface has no service.");

        /// <summary>
        /// The service manager, once the connection has logged in.
        /// </summary>
        private static NpServiceManager LoggedIn(RmContext context)
        {
            var manager = Manager(context);
            // The manager keeps authentication per ConnectionId, so each connection must log in
            // for itself. The throw stops the calling handler before it touches anything.
            if (manager.IsAuthenticated(context.ConnectionId) == false)
            {
                throw new UnauthorizedAccessException("Log in first.");
            }
            return manager;
        }

        #region Key exchange and login.

        public QueryRequestKeyExchangeReply OnQueryRequestKeyExchange(RmContext context, QueryRequestKeyExchange query)
        {
            // The negotiator's SharedSecret is read only after the client's token has been applied
            // to it.
            var negotiator = new CompoundNegotiator();
            var reply = new QueryRequestKeyExchangeReply { NegotiationToken = negotiator.ApplyNegotiationToken(query.NegotiationToken) };
            // The secret is stored against this connection, but it is not yet used;
            // OnQueryApplyCryptography switches it on later.
            Manager(context).InitializeCryptography(context.ConnectionId, negotiator.SharedSecret);
            return reply;
        }

        public QueryApplyCryptographyReply OnQueryApplyCryptography(RmContext context, QueryApplyCryptography query)
        {
            // Switches this connection to the secret stored by the key exchange. The login handler
            // checks IsEncrypted before it looks at any credentials.
            Manager(context).ApplyCryptography(context.ConnectionId);
            return new QueryApplyCryptographyReply();
        }

        public QueryLoginReply OnQueryLogin(RmContext context, QueryLogin query)
        {
            var manager = Manager(context);
            // Refusing logins on an unencrypted connection keeps the user name and password hash
            // off the wire in the clear. The reply gives the reason instead of throwing.
            if (manager.IsEncrypted(context.ConnectionId) == false)
            {
                return new QueryLoginReply { Result = false, Message = "The connection must be encrypted before logging in." };
            }

            // A null name becomes empty. The stored names are trimmed as well, and case is ignored
            // under the current culture, so " Admin " matches a stored "admin".
            var userName = (query.UserName ?? string.Empty).Trim();
            bool succeeded;
            // The user collection is read under the Configuration lock, which the settings and
            // user-list handlers here also take.
            lock (manager.Configuration)
            {
                // Succeeds if any user both matches the name and verifies. PasswordStore.Verify
                // accepts both stretched values and older plain hashes, so a user stored in either
                // form can log in.
                succeeded = manager.Configuration.Users.Collection.Any(o =>
                    o.UserName.Trim().Equals(userName, StringComparison.CurrentCultureIgnoreCase)
                    && PasswordStore.Verify(o.PasswordHash, query.PasswordHash));
            }

            if (succeeded)
            {
                // Only a success marks the connection. A failed attempt removes nothing, so it
                // does not undo an earlier successful login on the same connection.
                manager.AddAuthenticated(context.ConnectionId);
            }

            // Both outcomes are logged, failures as warnings. The log line holds the trimmed user
            // name but never the hash.
            Singletons.Logging.Write(succeeded ? NpLogging.Severity.Info : NpLogging.Severity.Warning,
                $"Management login of '{userName}' {(succeeded ? "succeeded" : "failed")}.");
            // Plugins hear of every attempt, successful or not. The synchronous handler blocks on
            // the plugin call until it completes.
            Singletons.Plugins.ForService().ManagementLoginAsync(new NpLoginInfo(userName, succeeded)).AsTask().GetAwaiter().GetResult();

            // One message covers both an unknown user and a wrong password, so a reply does not
            // reveal which user names exist.
            return new QueryLoginReply { Result = succeeded, Message = succeeded ? null : "The user name or password is not correct." };
        }

        #endregion

        #region Service.

        public QueryServiceInfoReply OnQueryServiceInfo(RmContext context, QueryServiceInfo query)
        {
            var manager = LoggedIn(context);
            // ToString(3) gives major.minor.build, for example "2.1.0" from 2.1.0.0. An assembly
            // with no version gives an empty string. The three counts are taken at the moment of
            // the query.
            return new QueryServiceInfoReply
            {
                ServiceVersion = typeof(NpServiceManager).Assembly.GetName().Version?.ToString(3) ?? string.Empty,
                MachineName = Environment.MachineName,
                StartedUtc = manager.StartedUtc,
                Proxies = manager.GetProxies().Count,
                Plugins = Singletons.Plugins.GetGridItems().Count,
                Certificates = Singletons.Certificates.GetGridItems().Count
            };
        }

        public QueryReloadConfigurationReply OnQueryReloadConfiguration(RmContext context, QueryReloadConfiguration query)
        {
            // DryRun is passed to the manager unchanged. The reply copies the Success, Changes and
            // Problems of the manager's result.
            var result = LoggedIn(context).ReloadConfiguration(query.DryRun);
            return new QueryReloadConfigurationReply { Success = result.Success, Changes = result.Changes, Problems = result.Problems };
        }

        public QueryLogTailReply OnQueryLogTail(RmContext context, QueryLogTail query)
        {
            var lines = LoggedIn(context).TailLog(query.Lines, out var message);
            return new QueryLogTailReply { Lines = lines, Message = message };
        }

        public QueryExportConfigurationReply OnQueryExportConfiguration(RmContext context, QueryExportConfiguration query)
            => new() { Document = LoggedIn(context).ExportConfiguration() };

        public QueryImportConfigurationReply OnQueryImportConfiguration(RmContext context, QueryImportConfiguration query)
            => LoggedIn(context).ImportConfiguration(query.Document, query.DryRun);

        public QueryServiceSettingsReply OnQueryServiceSettings(RmContext context, QueryServiceSettings query)
        {
            var manager = LoggedIn(context);
            // Settings is read under the same Configuration lock that guards the users.
            lock (manager.Configuration)
            {
                return new QueryServiceSettingsReply { Settings = manager.Configuration.Settings };
            }
        }

        public QueryBrowseReply OnQueryBrowse(RmContext context, QueryBrowse query)
        {
            LoggedIn(context);
            // The service's own base directory is passed to NpFileBrowser as the root to browse
            // from.
            return NpFileBrowser.Browse(query, AppContext.BaseDirectory);
        }

        #endregion

        #region Certificates.

        public QueryCertificateListReply OnQueryCertificateList(RmContext context, QueryCertificateList query)
        {
            LoggedIn(context);
            return new QueryCertificateListReply { Collection = Singletons.Certificates.GetGridItems() };
        }

        public QueryUpsertCertificateReply OnQueryUpsertCertificate(RmContext context, QueryUpsertCertificate query)
        {
            LoggedIn(context);
            var certificate = query.Certificate;
            // With MatchByName, a stored certificate whose name equals the trimmed incoming name
            // (case ignored) lends its Id. The upsert then targets that certificate instead of
            // adding a second one. With no match, the Id that was sent is kept. This changes the
            // certificate object in the query itself.
            if (query.MatchByName)
            {
                var existing = Singletons.Certificates.GetGridItems()
                    .FirstOrDefault(o => o.Name.Equals(certificate.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    certificate.Id = existing.Id;
                }
            }

            var error = Singletons.Certificates.Upsert(certificate, out var loadError, out _);
            // Success depends only on error. The loadError is sent back alongside it whatever
            // Success is.
            return new QueryUpsertCertificateReply { Success = error == null, Message = error, LoadError = loadError };
        }

        public QueryCertificateActionReply OnQueryCertificateAction(RmContext context, QueryCertificateAction query)
        {
            LoggedIn(context);
            var id = query.Id;
            // An empty Id with a name falls back to a lookup by trimmed name, case ignored. With
            // no match the Id stays Guid.Empty, which is still passed to Delete.
            if (id == Guid.Empty && string.IsNullOrWhiteSpace(query.Name) == false)
            {
                id = Singletons.Certificates.GetGridItems()
                    .FirstOrDefault(o => o.Name.Equals(query.Name!.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.Empty;
            }

            var problem = Singletons.Certificates.Delete(id, out var found);
            // A problem reported by Delete takes precedence; the not-found message is used only
            // when Delete gives none. That message shows query.Name, or the Id when no name was
            // sent.
            if (!found)
            {
                problem ??= $"There is no certificate '{query.Name ?? query.Id.ToString()}'.";
            }
            return new QueryCertificateActionReply { Success = problem == null, Message = problem };
        }

        #endregion

        #region Proxies.

        public QueryProxyConfigurationListReply OnQueryProxyConfigurationList(RmContext context, QueryProxyConfigurationList query)
            => new()
            {
                Collection = LoggedIn(context).GetProxies().Select(o => new NpProxyGridItem
                {
                    Id = o.Configuration.Id,
                    Name = o.Configuration.Name,
                    TrafficType = o.Configuration.TrafficType,
                    ListenPort = o.Configuration.ListenPort,
                    PluginIds = o.Configuration.PluginIds.ToList()
                }).ToList()
            };

        public QueryProxyStatisticsReply OnQueryProxyStatistics(RmContext context, QueryProxyStatistics query)
            => new()
            {
                Collection = LoggedIn(context).GetProxies().Select(o => new NpProxyGridStats
                {
                    Id = o.Configuration.Id,
                    BytesRead = o.Statistics.BytesRead,
                    BytesWritten = o.Statistics.BytesWritten,
                    TotalConnections = o.Statistics.TotalConnections,
                    CurrentConnections = o.Statistics.CurrentConnections
                }).ToList()
            };

        public QueryProxyConfigurationReply OnQueryProxyConfiguration(RmContext context, QueryProxyConfiguration query)
            => new() { ProxyConfiguration = LoggedIn(context).GetProxyById(query.Id)?.Configuration.Clone() };

        public QueryValidateProxyReply OnQueryValidateProxy(RmContext context, QueryValidateProxy query)
            => new() { Problems = LoggedIn(context).ValidateProxy(query.Proxy, query.MatchByName) };

        public QueryUpsertProxyReply OnQueryUpsertProxy(RmContext context, QueryUpsertProxy query)
        {
            var error = LoggedIn(context).UpsertProxy(query.Proxy, query.MatchByName, out var action, out var startError);
            // Success depends only on error. Action and StartError are sent back alongside it
            // whatever Success is.
            return new QueryUpsertProxyReply { Success = error == null, Message = error, Action = action, StartError = startError };
        }

        public QueryProxyActionReply OnQueryProxyAction(RmContext context, QueryProxyAction query)
        {
            var error = LoggedIn(context).ApplyProxyAction(query.Id, query.Name, query.Action);
            return new QueryProxyActionReply { Success = error == null, Message = error };
        }

        public QueryProxyConnectionsReply OnQueryProxyConnections(RmContext context, QueryProxyConnections query)
            => new()
            {
                Collection = LoggedIn(context).GetProxyById(query.ProxyId)?.ActiveConnections.Values.Select(o => o.GetGridItem()).ToList() ?? new()
            };

        public QueryCloseConnectionsReply OnQueryCloseConnections(RmContext context, QueryCloseConnections query)
            => new() { Closed = LoggedIn(context).CloseConnections(query.ConnectionId, query.ProxyId, query.ProxyName) };

        #endregion

        #region Users.

        public QueryUserListReply OnQueryUserList(RmContext context, QueryUserList query)
        {
            var manager = LoggedIn(context);
            // ToList takes a copy of the user list while the lock is held, so the reply's list
            // does not change during a concurrent edit.
            lock (manager.Configuration)
            {
                return new QueryUserListReply { Collection = manager.Configuration.Users.Collection.ToList() };
            }
        }

        public QueryUserActionReply OnQueryUserAction(RmContext context, QueryUserAction query)
        {
            var error = LoggedIn(context).ApplyUserAction(query.Action, query.UserName, query.PasswordHash, query.Description);
            return new QueryUserActionReply { Success = error == null, Message = error };
        }

        #endregion

        #region Plugins.

        public QueryPluginListReply OnQueryPluginList(RmContext context, QueryPluginList query)
        {
            LoggedIn(context);
            return new QueryPluginListReply { Collection = Singletons.Plugins.GetGridItems() };
        }

        public QueryUpsertPluginReply OnQueryUpsertPlugin(RmContext context, QueryUpsertPlugin query)
        {
            LoggedIn(context);
            var plugin = query.Plugin;
            // Uses the same name matching as certificates: a stored plugin with the same trimmed
            // name (case ignored) lends its Id to the incoming one.
            if (query.MatchByName)
            {
                var existing = Singletons.Plugins.GetGridItems()
                    .FirstOrDefault(o => o.Name.Equals(plugin.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    plugin.Id = existing.Id;
                }
            }

            // The upsert returns only an error string. The load error is therefore read back from
            // the grid items afterwards, by the plugin's possibly adopted Id.
            var error = Singletons.Plugins.UpsertAsync(plugin).GetAwaiter().GetResult();
            var loadError = Singletons.Plugins.GetGridItems().FirstOrDefault(o => o.Id == plugin.Id)?.LoadError;
            return new QueryUpsertPluginReply { Success = error == null, Message = error, LoadError = loadError };
        }

        public QueryPluginActionReply OnQueryPluginAction(RmContext context, QueryPluginAction query)
        {
            var manager = LoggedIn(context);
            // A non-empty Id selects by Id alone. Otherwise the trimmed Name is compared without
            // case; a null Name matches nothing, because Equals with a null string is false.
            var plugin = Singletons.Plugins.GetGridItems().FirstOrDefault(o => query.Id != Guid.Empty
                ? o.Id == query.Id
                : o.Name.Equals(query.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (plugin == null)
            {
                return new QueryPluginActionReply { Message = $"There is no plugin '{query.Name ?? query.Id.ToString()}'." };
            }

            switch (query.Action)
            {
                case NpPluginAction.Delete:
                    // The plugin is deleted first, and then the manager is asked to remove its Id
                    // from the proxies.
                    Singletons.Plugins.DeleteAsync(plugin.Id).GetAwaiter().GetResult();
                    manager.RemovePluginFromProxies(plugin.Id);
                    break;
                case NpPluginAction.MoveUp:
                    // -1 and +1 move the plugin one place earlier or later in the plugin order.
                    Singletons.Plugins.MoveAsync(plugin.Id, -1).GetAwaiter().GetResult();
                    break;
                case NpPluginAction.MoveDown:
                    Singletons.Plugins.MoveAsync(plugin.Id, 1).GetAwaiter().GetResult();
                    break;
                case NpPluginAction.Reload:
                    // A failed reload returns the plugin's recorded load error, or a generic
                    // message when none is recorded.
                    if (Singletons.Plugins.ReloadAsync(plugin.Id).GetAwaiter().GetResult() == false)
                    {
                        var loadError = Singletons.Plugins.GetGridItems().FirstOrDefault(o => o.Id == plugin.Id)?.LoadError;
                        return new QueryPluginActionReply { Message = loadError ?? "The plugin could not be loaded." };
                    }
                    break;
            }
            // Any action not handled above, and every handled action that did not return early,
            // ends as a success.
            return new QueryPluginActionReply { Success = true };
        }

        public QuerySetPluginProxiesReply OnQuerySetPluginProxies(RmContext context, QuerySetPluginProxies query)
        {
            // The manager appends its problems to this list, and the reply carries the list back
            // to the client.
            var problems = new List<string>();
            LoggedIn(context).SetPluginProxies(query.PluginId, query.ProxyIds, problems);
            return new QuerySetPluginProxiesReply { Problems = problems };
        }

        #endregion
    }
}
