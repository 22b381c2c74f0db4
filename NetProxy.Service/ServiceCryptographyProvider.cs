/*
 * Passes each reliable-messaging payload through whatever cryptography the service manager has
 * applied to that connection, looked up by connection id, so encryption can differ per connection.
 */
using NetProxy.Library;
using NTDLS.ReliableMessaging;

namespace NetProxy.Service
{
    internal class ServiceCryptographyProvider(NpServiceManager serviceManager) : IRmCryptographyProvider
    {
        private readonly NpServiceManager _serviceManager = serviceManager;

        public byte[] Decrypt(RmContext context, byte[] encryptedPayload)
        {
            if (_serviceManager.TryGetAppliedCryptography(context.ConnectionId, out var cryptographyProvider) == false)
            {
                // With no cryptography applied to this connection, the payload is returned
                // unchanged.
                return encryptedPayload;
            }

            return cryptographyProvider.Decrypt(context, encryptedPayload);
        }

        public byte[] Encrypt(RmContext context, byte[] payload)
        {
            if (_serviceManager.TryGetAppliedCryptography(context.ConnectionId, out var cryptographyProvider) == false)
            {
                return payload;
            }

            return cryptographyProvider.Encrypt(context, payload);
        }
    }
}
