using NetProxy.ClientApi;
using NetProxy.Library.Utilities;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;

namespace NetProxy.Client.Classes
{
    internal static class MessageClientFactory
    {
        /// <summary>
        /// A connected, encrypted and logged-in client, or null with the reason.
        /// </summary>
        public static RmClient? Create(ConnectionInfo connectionInfo, out string? errorMessage)
        {
            try
            {
                errorMessage = null;
                return NpServiceClient.ConnectRaw(connectionInfo.ServerName, connectionInfo.Port, connectionInfo.UserName,
                    NpUtility.Sha256(connectionInfo.Password), StaticLocalizer.Localize("The user name or password is not correct."));
            }
            catch (Exception ex)
            {
                errorMessage = ex.GetBaseException().Message;
                return null;
            }
        }
    }
}
