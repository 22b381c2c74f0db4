namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Indicates the direction of a transfer between a client and the proxy or the proxy and the endpoint.
    /// </para>
    /// </summary>
    public enum NpDataDirection
    {
        /// <summary>
        /// <para>
        /// The data were sent by the client and will be received by the endpoint.
        /// </para>
        /// </summary>
        ClientToEndpoint = 0,

        /// <summary>
        /// <para>
        /// The data were sent by the endpoint and will be received by the client.
        /// </para>
        /// </summary>
        EndpointToClient = 1,
    }
}
