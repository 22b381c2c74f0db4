namespace NetProxy.Service.Proxy;

/// <summary>
/// The endpoint a client ended up on and where that endpoint was, so that the next connection can keep to it.
/// </summary>
public class NpStickySession(Guid endpointId, string address, int port)
{
    /// <summary>
    /// The endpoint the client is held to.
    /// </summary>
    public Guid EndpointId { get; set; } = endpointId;

    /// <summary>
    /// Where that endpoint was when this was recorded.
    /// </summary>
    public string Address { get; set; } = address;
    /// <summary>
    /// The port of that endpoint when this was recorded.
    /// </summary>
    public int Port { get; set; } = port;
}
