using System;

namespace NetProxy.PluginApi;

/// <summary>A configured proxy, as exposed to plugins.</summary>
public sealed record NpProxyInfo(Guid Id, string Name, int ListenPort, NpTrafficKind Traffic);

/// <summary>A configured endpoint, as exposed to plugins.</summary>
public sealed record NpEndpointInfo(Guid Id, string Address, int Port, bool UsesTls);

/// <summary>How a connection ended.</summary>
public sealed record NpDisconnectInfo(NpDisconnectReason Reason, TimeSpan Duration, long BytesFromClient, long BytesFromEndpoint);

/// <summary>A failed outbound attempt.</summary>
public sealed record NpEndpointFailure(NpEndpointInfo Endpoint, string Error);

/// <summary>An error reported to plugins.</summary>
public sealed record NpPluginError(string Message, Exception? Exception, NpProxyInfo? Proxy, INpConnection? Connection);
