using NetProxy.PluginApi;

namespace NetProxy.Service.Plugins;

/// <summary>
/// The loaded plugins for one proxy.
///
/// This type is the dispatch layer: it decides whether a notification or a question is needed at
/// all (<see cref="HasDataHooks"/> is false when no plugin subscribed to the data hooks, so the
/// per-data-chunk path costs nothing) and runs the rest in the configured order.
/// </summary>
internal sealed class NpPluginSet

{
    /// <summary>
    /// Shared instance for proxies with no plugins; every hook on it loops over nothing and every
    /// question answers Allow.
    /// </summary>
    public static readonly NpPluginSet Empty = new(Array.Empty<NpLoadedPlugin>());

    private readonly NpLoadedPlugin[] _plugins;

    public NpPluginSet(IEnumerable<NpLoadedPlugin> plugins)
    {
        // Copied to an array once, so the hook flags computed below and later iteration see the
        // same fixed list and order.
        _plugins = plugins.ToArray();
        // Computed once at construction; a plugin set is never changed afterwards, so these flags
        // stay valid for its lifetime.
        HasDataHooks = _plugins.Any(o => o.Handles(nameof(NpPlugin.OnDataReceivedAsync)) || o.Handles(nameof(NpPlugin.OnDataSendingAsync)));
        HasDataSentHook = _plugins.Any(o => o.Handles(nameof(NpPlugin.OnDataSentAsync)));
    }

    /// <summary>True when no plugin is loaded on this proxy - every caller fast-paths on this.</summary>
    public bool IsEmpty => _plugins.Length == 0;

    /// <summary>True when any loaded plugin subscribed to the bulk data-relay hooks.</summary>
    public bool HasDataHooks { get; }

    /// <summary>True when any loaded plugin subscribed to the post-send data hook.</summary>
    public bool HasDataSentHook { get; }

    public IReadOnlyList<NpLoadedPlugin> Plugins => _plugins;

    // Notifications: every subscribed plugin sees the event.

    private async ValueTask NotifyAsync(string hook, Func<NpPlugin, CancellationToken, ValueTask> call)
    {
        // Plugins run one after another in configured order, each awaited before the next starts.
        foreach (var plugin in _plugins)
        {
            if (plugin.Handles(hook))
            {
                await plugin.RunAsync(hook, call);
            }
        }
    }

    // Questions: the first plugin in order that denies decides.

    private async ValueTask<NpVerdict> AskAsync(string hook, Func<NpPlugin, CancellationToken, ValueTask<NpVerdict>> call)
    {
        foreach (var plugin in _plugins)
        {
            if (!plugin.Handles(hook))
            {
                continue;
            }

            // When asked is false the plugin's answer is ignored and the next plugin is consulted.
            var (asked, verdict) = await plugin.RunAsync(hook, call);
            if (asked && !verdict.Allowed)
            {
                // The first denial ends the loop, so later plugins are never asked; the reason is
                // prefixed with the plugin name, and a null reason becomes "not allowed".
                return NpVerdict.Deny($"Plugin '{plugin.Configuration.Name}': {verdict.Reason ?? "not allowed"}");
            }
        }

        // Also the answer when no plugin handles the hook.
        return NpVerdict.Allow;
    }

    /// <summary>
    /// Targets a single plugin rather than the whole set, so each plugin's tick is run on its own.
    /// </summary>
    public async ValueTask TickAsync(NpLoadedPlugin plugin)
        => await plugin.RunAsync(nameof(NpPlugin.OnTickAsync), (p, ct) => p.OnTickAsync(ct));

    public ValueTask ManagementLoginAsync(NpLoginInfo login) => NotifyAsync(nameof(NpPlugin.OnManagementLoginAsync), (o, ct) => o.OnManagementLoginAsync(login, ct));
    public ValueTask ErrorAsync(NpPluginError error) => NotifyAsync(nameof(NpPlugin.OnErrorAsync), (o, ct) => o.OnErrorAsync(error, ct));
    public ValueTask<NpVerdict> ProxyStartingAsync(NpProxyInfo proxy) => AskAsync(nameof(NpPlugin.OnProxyStartingAsync), (o, ct) => o.OnProxyStartingAsync(proxy, ct));
    public ValueTask ProxyStartedAsync(NpProxyInfo proxy, IReadOnlyList<string> listeningOn) => NotifyAsync(nameof(NpPlugin.OnProxyStartedAsync), (o, ct) => o.OnProxyStartedAsync(proxy, listeningOn, ct));
    public ValueTask ProxyStartFailedAsync(NpProxyInfo proxy, string error) => NotifyAsync(nameof(NpPlugin.OnProxyStartFailedAsync), (o, ct) => o.OnProxyStartFailedAsync(proxy, error, ct));
    public ValueTask ProxyStoppingAsync(NpProxyInfo proxy) => NotifyAsync(nameof(NpPlugin.OnProxyStoppingAsync), (o, ct) => o.OnProxyStoppingAsync(proxy, ct));
    public ValueTask ProxyStoppedAsync(NpProxyInfo proxy) => NotifyAsync(nameof(NpPlugin.OnProxyStoppedAsync), (o, ct) => o.OnProxyStoppedAsync(proxy, ct));

    public ValueTask ProxyConfigurationChangedAsync(NpProxyInfo proxy, NpChangeKind change) =>
        NotifyAsync(nameof(NpPlugin.OnProxyConfigurationChangedAsync), (o, ct) => o.OnProxyConfigurationChangedAsync(proxy, change, ct));

    public ValueTask ConnectionRefusedAsync(NpProxyInfo proxy, string clientAddress, string reason) =>
        NotifyAsync(nameof(NpPlugin.OnConnectionRefusedAsync), (o, ct) => o.OnConnectionRefusedAsync(proxy, clientAddress, reason, ct));

    public ValueTask ClientTlsEstablishedAsync(INpConnection connection) =>
        NotifyAsync(nameof(NpPlugin.OnClientTlsEstablishedAsync), (o, ct) => o.OnClientTlsEstablishedAsync(connection, ct));

    public ValueTask<NpVerdict> ConnectingAsync(INpConnection connection) =>
        AskAsync(nameof(NpPlugin.OnConnectingAsync), (o, ct) => o.OnConnectingAsync(connection, ct));

    /// <summary>
    /// Each subscribed plugin receives the same order object in turn, so a later plugin sees, and
    /// may change, what an earlier one did to it.
    /// </summary>
    public async ValueTask EndpointsOrderingAsync(NpEndpointOrderEventArgs order)
    {
        foreach (var plugin in _plugins)
        {
            if (plugin.Handles(nameof(NpPlugin.OnEndpointsOrderingAsync)))
            {
                await plugin.RunAsync(nameof(NpPlugin.OnEndpointsOrderingAsync), (o, ct) => o.OnEndpointsOrderingAsync(order, ct));
            }
        }
    }

    public ValueTask<NpVerdict> EndpointConnectingAsync(INpConnection connection, NpEndpointInfo endpoint) =>
        AskAsync(nameof(NpPlugin.OnEndpointConnectingAsync), (o, ct) => o.OnEndpointConnectingAsync(connection, endpoint, ct));

    public ValueTask EndpointConnectedAsync(INpConnection connection, NpEndpointInfo endpoint) =>
        NotifyAsync(nameof(NpPlugin.OnEndpointConnectedAsync), (o, ct) => o.OnEndpointConnectedAsync(connection, endpoint, ct));

    public ValueTask EndpointConnectFailedAsync(INpConnection connection, NpEndpointInfo endpoint, string error) =>
        NotifyAsync(nameof(NpPlugin.OnEndpointConnectFailedAsync), (o, ct) => o.OnEndpointConnectFailedAsync(connection, endpoint, error, ct));

    public async ValueTask EndpointsUnavailableAsync(NpUnavailableEventArgs unavailable)
    {
        foreach (var plugin in _plugins)
        {
            if (!plugin.Handles(nameof(NpPlugin.OnEndpointsUnavailableAsync)))
            {
                continue;
            }

            // The shared event object carries any response back from the plugin.
            await plugin.RunAsync(nameof(NpPlugin.OnEndpointsUnavailableAsync), (o, ct) => o.OnEndpointsUnavailableAsync(unavailable, ct));
            if (unavailable.Response != null)
            {
                return; // A plugin supplied a response - that stops the chain
            }
        }
    }

    public ValueTask ConnectedAsync(INpConnection connection) => NotifyAsync(nameof(NpPlugin.OnConnectedAsync), (o, ct) => o.OnConnectedAsync(connection, ct));
    public ValueTask IdleTimeoutAsync(INpConnection connection) => NotifyAsync(nameof(NpPlugin.OnIdleTimeoutAsync), (o, ct) => o.OnIdleTimeoutAsync(connection, ct));

    public ValueTask DisconnectingAsync(INpConnection connection, NpDisconnectReason reason) =>
        NotifyAsync(nameof(NpPlugin.OnDisconnectingAsync), (o, ct) => o.OnDisconnectingAsync(connection, reason, ct));

    public ValueTask DisconnectedAsync(INpConnection connection, NpDisconnectInfo info) =>
        NotifyAsync(nameof(NpPlugin.OnDisconnectedAsync), (o, ct) => o.OnDisconnectedAsync(connection, info, ct));

    /// <summary>
    /// Runs the bulk data hook through every subscribed plugin in turn. A plugin may rewrite
    /// or drop the data; the chain stops as soon as the data is dropped, so later plugins
    /// never see traffic an earlier one rejected.
    /// </summary>
    public async ValueTask DataReceivedAsync(NpDataEventArgs data)
    {
        foreach (var plugin in _plugins)
        {
            if (!plugin.Handles(nameof(NpPlugin.OnDataReceivedAsync)))
            {
                continue;
            }

            // Plugins share one event object, so each sees the data as rewritten by the plugins
            // before it.
            await plugin.RunAsync(nameof(NpPlugin.OnDataReceivedAsync), (o, ct) => o.OnDataReceivedAsync(data, ct));
            if (data.IsDropped)
            {
                return;
            }
        }
    }

    public async ValueTask DataSendingAsync(NpDataEventArgs data)
    {
        foreach (var plugin in _plugins)
        {
            if (!plugin.Handles(nameof(NpPlugin.OnDataSendingAsync)))
            {
                continue;
            }

            await plugin.RunAsync(nameof(NpPlugin.OnDataSendingAsync), (o, ct) => o.OnDataSendingAsync(data, ct));
            if (data.IsDropped)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Unlike the data hooks this is a plain notification: every subscribed plugin sees it and none
    /// can drop anything.
    /// </summary>
    public ValueTask DataSentAsync(INpConnection connection, NpDataDirection direction, int byteCount) =>
        NotifyAsync(nameof(NpPlugin.OnDataSentAsync), (o, ct) => o.OnDataSentAsync(connection, direction, byteCount, ct));
}
