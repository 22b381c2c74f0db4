namespace NetProxy.Library
{
    /// <summary>
    /// What a proxy (or an endpoint) carries. An endpoint of type Https is reached over TLS.
    /// </summary>
    public enum TrafficType
    {
        Tcp,
        Http,
        Https,
        Udp
    }

    public enum ForwardedHeadersMode
    {
        /// <summary>No X-Forwarded-For or X-Forwarded-Proto is added.</summary>
        None,
        /// <summary>The client's address is added to the end of the chain the client sent.</summary>
        Append,
        /// <summary>Whatever the client sent is replaced.</summary>
        Replace
    }

    public enum ConnectionDirection
    {
        ClientToEndpoint,
        EndpointToClient
    }

    public enum HttpHeaderType
    {
        None,
        Request,
        Response,
        Both
    }

    public enum HttpHeaderAction
    {
        /// <summary>Sets the header, adding it when it is missing.</summary>
        Upsert,
        /// <summary>Adds the header only when it is missing.</summary>
        Add,
        /// <summary>Changes the header only when it is present.</summary>
        Modify,
        Remove
    }

    public enum BindingProtocol
    {
        /// <summary>IPv4 and IPv6.</summary>
        Both,
        IPv4,
        IPv6
    }

    public enum ConnectionPattern
    {
        /// <summary>The endpoints in their order, the next one only when one fails.</summary>
        FailOver,
        RoundRobin,
        LessConnections
    }
}
