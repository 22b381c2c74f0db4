using System;
using System.Collections.Generic;

namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Corresponds to a connection between a client and the proxy and the proxy and an internal endpoint.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A connection starts when the proxy receives a matching connection from a client (see
    /// <see cref="NpPlugin.OnConnectingAsync"/>) and ends when communication ends or times out or when anything
    /// other happens, which terminates the relay prematurely and is signaled to the plugin using <see cref="NpPlugin.OnDisconnectedAsync"/>.
    /// </para>
    /// <para>
    /// A <see cref="INpConnection"/> contains all information about the relay, hence it may be grabbed in a plugin's method and
    /// used later.
    /// </para>
    /// </remarks>
    public interface INpConnection
    {
        /// <summary>
        /// <para>
        /// A globally unique ID assigned to this connection.
        /// </para>
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// <para>
        /// The proxy, which binds the connection.
        /// </para>
        /// </summary>
        NpProxyInfo Proxy { get; }

        /// <summary>
        /// <para>
        /// The time the connection was initiated by a client.
        /// </para>
        /// </summary>
        DateTime StartedUtc { get; }

        /// <summary>
        /// <para>
        /// The IP address of the client, which established the connection to the proxy.
        /// </para>
        /// </summary>
        string ClientAddress { get; }

        /// <summary>
        /// <para>
        /// The port number of the client, which established the connection to the proxy.
        /// </para>
        /// </summary>
        int ClientPort { get; }

        /// <summary>
        /// <para>
        /// The IP address of the proxy, which accepted the connection.
        /// </para>
        /// </summary>
        string ListenAddress { get; }

        /// <summary>
        /// <para>
        /// The port number of the proxy, which accepted the connection.
        /// </para>
        /// </summary>
        int ListenPort { get; }

        /// <summary>
        /// <para>
        /// The host name of the proxy.
        /// </para>
        /// </summary>
        string? HostName { get; }

        /// <summary>
        /// <para>
        /// A string describing the security protocol used by the client.
        /// </para>
        /// </summary>
        string? ClientTls { get; }

        /// <summary>
        /// <para>
        /// A string describing the security protocol used by the endpoint.
        /// </para>
        /// </summary>
        string? EndpointTls { get; }

        /// <summary>
        /// <para>
        /// Indicates, whether the communication to the endpoint is performed using HTTP/2.
        /// </para>
        /// </summary>
        bool IsHttp2 { get; }

        /// <summary>
        /// <para>
        /// The endpoint, which is being used.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Available after the connection to an endpoint has actually been established,
        /// thus not for an earlier invocation of <see cref="NpPlugin.OnEndpointsOrderingAsync"/>.
        /// </para>
        /// </remarks>
        NpEndpointInfo? Endpoint { get; }

        /// <summary>
        /// <para>
        /// The amount of data, which the client has sent to the proxy, until now.
        /// </para>
        /// </summary>
        long BytesFromClient { get; }

        /// <summary>
        /// <para>
        /// The amount of data, which the endpoint has sent to the proxy, until now.
        /// </para>
        /// </summary>
        long BytesFromEndpoint { get; }

        /// <summary>
        /// <para>
        /// A dictionary, that allows the plugins to share values aside the <see cref="INpConnection"/> instance, which is created for
        /// each incoming connection, and that how connections may be grouped.
        /// </para>
        /// </summary>
        IDictionary<string, object?> State { get; }

        /// <summary>
        /// <para>
        /// Closes a connection between client and endpoint.
        /// </para>
        /// </summary>
        /// <param name="reason">
        /// <para>
        /// The reason for the connection being closed.
        /// </para>
        /// </param>
        void Close(string reason);
    }
}
