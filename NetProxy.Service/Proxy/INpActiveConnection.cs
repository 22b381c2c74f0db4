using NetProxy.Library.Payloads;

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
        Guid Id { get; }

        /// <summary>
        /// Completes when the connection's work ends, including after Abort.
        /// </summary>
        Task Completion { get; }

        NpConnectionGridItem GetGridItem();

        void Abort();
    }
}
