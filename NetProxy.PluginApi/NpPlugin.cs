/*
 * Defines the abstract base that every plugin derives from. It holds a host reference that is set
 * through Attach, an optional tick interval, and virtual async hooks for the service, proxy,
 * connection and data stages. Every hook has a default body that finishes at once, so a plugin
 * that overrides nothing does nothing. The three hooks that return an NpVerdict default to
 * NpVerdict.Allow, so a plugin can only refuse an operation by overriding one of them. Host stays
 * null until Attach runs, so code in a hook must handle a null Host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace NetProxy.PluginApi;

/// <summary>
/// Base class for NetProxy plugins. Every hook has a no-op default, so a plugin overrides
/// only what it needs.
/// </summary>
public abstract class NpPlugin
{
	/// <summary>
	/// The setter is private, so Attach is the only way to assign Host; calling Attach again
	/// replaces the host stored earlier.
	/// </summary>
	protected INpPluginHost? Host { get; private set; }

	/// <summary>
	/// EditorBrowsableState.Never hides Attach from code completion in other projects, but it stays
	/// public so the host can still call it.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void Attach(INpPluginHost host)
	{
		Host = host;
	}

	// ---------------------------------------------------------------- hooks (no-ops)

	/// <summary>
	/// Optional: the interval at which the plugin wants <see cref="OnTickAsync"/> called.
	/// Return null (the default) for no periodic callback.
	/// </summary>
	public virtual TimeSpan? TickInterval => null;

	// host / service lifecycle
	public virtual ValueTask OnServiceStartingAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnServiceStoppingAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// The default body does no work, and TickInterval defaults to null, so a plugin overrides both
	/// of them together.
	/// </summary>
	public virtual ValueTask OnTickAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

	public virtual ValueTask OnManagementLoginAsync(NpLoginInfo login, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// NpPluginError can carry a null Exception, Proxy or Connection, so an override must check
	/// each one before using it.
	/// </summary>
	public virtual ValueTask OnErrorAsync(NpPluginError error, CancellationToken cancellationToken) => ValueTask.CompletedTask;

	// proxy lifecycle
	public virtual ValueTask<NpVerdict> OnProxyStartingAsync(NpProxyInfo proxy, CancellationToken cancellationToken) => ValueTask.FromResult(NpVerdict.Allow);
	/// <summary>
	/// listeningOn comes as an IReadOnlyList, so the plugin can read the addresses but cannot add
	/// or remove any.
	/// </summary>
	public virtual ValueTask OnProxyStartedAsync(NpProxyInfo proxy, IReadOnlyList<string> listeningOn, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnProxyStartFailedAsync(NpProxyInfo proxy, string error, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnProxyStoppingAsync(NpProxyInfo proxy, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnProxyStoppedAsync(NpProxyInfo proxy, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnProxyConfigurationChangedAsync(NpProxyInfo proxy, NpChangeKind change, CancellationToken cancellationToken) => ValueTask.CompletedTask;

	// connection lifecycle
	public virtual ValueTask OnConnectionRefusedAsync(NpProxyInfo proxy, string clientAddress, string reason, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnClientTlsEstablishedAsync(INpConnection connection, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// This is checked once for each connection, while OnEndpointConnectingAsync below can still
	/// refuse each endpoint on its own.
	/// </summary>
	public virtual ValueTask<NpVerdict> OnConnectingAsync(INpConnection connection, CancellationToken cancellationToken) => ValueTask.FromResult(NpVerdict.Allow);
	public virtual ValueTask OnEndpointsOrderingAsync(NpEndpointOrderEventArgs order, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask<NpVerdict> OnEndpointConnectingAsync(INpConnection connection, NpEndpointInfo endpoint, CancellationToken cancellationToken) => ValueTask.FromResult(NpVerdict.Allow);
	public virtual ValueTask OnEndpointConnectedAsync(INpConnection connection, NpEndpointInfo endpoint, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnEndpointConnectFailedAsync(INpConnection connection, NpEndpointInfo endpoint, string error, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnEndpointsUnavailableAsync(NpUnavailableEventArgs unavailable, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnConnectedAsync(INpConnection connection, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnIdleTimeoutAsync(INpConnection connection, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	public virtual ValueTask OnDisconnectingAsync(INpConnection connection, NpDisconnectReason reason, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// NpDisconnectInfo gives the reason, the duration and the byte count in each direction.
	/// </summary>
	public virtual ValueTask OnDisconnectedAsync(INpConnection connection, NpDisconnectInfo info, CancellationToken cancellationToken) => ValueTask.CompletedTask;

	// data
	public virtual ValueTask OnDataReceivedAsync(NpDataEventArgs data, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// This takes the same NpDataEventArgs type as OnDataReceivedAsync, so one handler can serve
	/// both hooks.
	/// </summary>
	public virtual ValueTask OnDataSendingAsync(NpDataEventArgs data, CancellationToken cancellationToken) => ValueTask.CompletedTask;
	/// <summary>
	/// Only the direction and the byte count arrive here, not the data itself.
	/// </summary>
	public virtual ValueTask OnDataSentAsync(INpConnection connection, NpDataDirection direction, int byteCount, CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
