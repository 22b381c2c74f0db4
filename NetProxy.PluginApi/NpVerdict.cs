namespace NetProxy.PluginApi;

/// <summary>
/// The result of a veto-capable hook. Return this from hooks such as
/// <see cref="NpPlugin.OnProxyStartingAsync"/>, <see cref="NpPlugin.OnConnectingAsync"/>
/// or <see cref="NpPlugin.OnEndpointConnectingAsync"/>.
/// </summary>
/// <param name="Allowed">Whether to allow the operation to proceed.</param>
/// <param name="Reason">Human-readable reason.</param>
public readonly record struct NpVerdict(bool Allowed, string? Reason = null)
{
	/// <summary>Permit the operation.</summary>
	public static NpVerdict Allow => new(true);

	/// <summary>Refuse the operation with the given reason.</summary>
	public static NpVerdict Deny(string reason) => new(false, reason);
}
