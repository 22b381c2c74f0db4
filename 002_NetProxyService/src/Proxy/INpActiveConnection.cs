namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// Common surface of all forwarded connections (HTTP, stream, UDP) so that
    /// connection management can treat them uniformly.
    /// </summary>
    internal interface INpActiveConnection
    {
        /// <summary>
        /// Identity used to track and address the connection.
        /// </summary>
        System.Guid Id { get; }

        /// <summary>
        /// Completes when the connection's work ends, including after Abort.
        /// </summary>
        System.Threading.Tasks.Task Completion { get; }

        NetProxy.Library.Payloads.NpConnectionGridItem GetGridItem();

        void Abort();
    }
}
