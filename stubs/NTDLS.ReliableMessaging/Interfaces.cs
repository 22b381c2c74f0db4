// Stand-in for the maker's NTDLS.ReliableMessaging library (not served by any registry): the message
// interfaces, the connection context and the configuration that the service and the clients use.
namespace NTDLS.ReliableMessaging
{
    /// <summary>A message that the other side does not answer.</summary>
    public interface IRmNotification
    {
    }

    /// <summary>The answer to an <see cref="IRmQuery{TReply}"/>.</summary>
    public interface IRmQueryReply
    {
    }

    /// <summary>A message answered with a <typeparamref name="TReply"/>.</summary>
    public interface IRmQuery<TReply> where TReply : IRmQueryReply
    {
    }

    /// <summary>Applied to every frame, both ways.</summary>
    public interface IRmCryptographyProvider
    {
        byte[] Encrypt(RmContext context, byte[] payload);
        byte[] Decrypt(RmContext context, byte[] encryptedPayload);
    }

    public class RmConfiguration
    {
        /// <summary>Any object the handlers reach through <see cref="RmContext.Parameter"/>.</summary>
        public object? Parameter { get; set; }

        /// <summary>Listen on IPv6 as well as IPv4.</summary>
        public bool ListenOnIPv6 { get; set; }
    }

    /// <summary>One connection, as handlers and cryptography providers see it.</summary>
    public class RmContext
    {
        internal RmContext(Guid connectionId, object? parameter)
        {
            ConnectionId = connectionId;
            Parameter = parameter;
        }

        public Guid ConnectionId { get; }

        /// <summary>The <see cref="RmConfiguration.Parameter"/> of the server.</summary>
        public object? Parameter { get; }
    }
}
