namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Indicates, why a connection between a client and the proxy or the proxy and the endpoint was closed.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// The disconnect reason may be weaker specified, when the peer sent an orderly close indication (FIN), for example in case of an
    /// <see cref="Aborted"/> client, because the <see cref="Completed"/> type is used to signal the receive EOF condition.
    /// </para>
    /// </remarks>
    public enum NpDisconnectReason
    {
        /// <summary>
        /// <para>
        /// The communication between the client and the endpoint was complete.
        /// The connection was closed normally or by mutual agreement of the two parties.
        /// </para>
        /// </summary>
        Completed = 0,

        /// <summary>
        /// <para>
        /// The connection timed out, because the party did not send any data for a prolonged amount of time.
        /// </para>
        /// </summary>
        IdleTimeout = 1,

        /// <summary>
        /// <para>
        /// The client closed the connection with no notice or without indication, that all data have been received by the client.
        /// Typically, a client would attempt a negotiation before aborting the connection.
        /// </para>
        /// </summary>
        Aborted = 2,

        /// <summary>
        /// <para>
        /// The connection or sending ended without response from the endpoint.
        /// Typically, this happens when the client is not allowed by <see cref="NpPlugin.OnConnectingAsync"/>.
        /// </para>
        /// </summary>
        Denied = 3,

        /// <summary>
        /// <para>
        /// The connection was closed because the endpoint was unavailable.
        /// Typically handled as a possible simulation in <see cref="NpPlugin.OnEndpointsUnavailableAsync"/>.
        /// </para>
        /// </summary>
        EndpointUnavailable = 4,

        /// <summary>
        /// <para>
        /// A plugin closed the connection by calling the <see cref="NpDataEventArgs.CloseConnection"/> method.
        /// </para>
        /// </summary>
        ClosedByPlugin = 5,

        /// <summary>
        /// <para>
        /// A runtime error occured when communicating with the client or an endpoint.
        /// </para>
        /// </summary>
        Error = 6,
    }
}
