namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Indicates the kind of traffic of a connection and of the endpoint.
    /// </para>
    /// </summary>
    public enum NpTrafficKind
    {
        /// <summary>
        /// <para>
        /// The traffic carries the TCP protocol in a proprietary protocol or where not possible to detect.
        /// </para>
        /// </summary>
        Tcp,

        /// <summary>
        /// <para>
        /// The traffic carries the HTTP protocol without security (which may mean no extra encryption beyond to what the
        /// TCP protocol already provides, or no security guarantees at all or minimal guarantees).
        /// </para>
        /// </summary>
        Http,

        /// <summary>
        /// <para>
        /// The traffic was secured using TLS (or SSL).
        /// </para>
        /// </summary>
        Https,

        /// <summary>
        /// <para>
        /// The traffic carries the UDP protocol in any (WITH OR WITHOUT ENCRYPTION)
        /// </para>
        /// </summary>
        Udp,
    }
}
