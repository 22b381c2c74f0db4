/*
 * Applies the service settings that a management client sends, using the service manager carried
 * in the messaging context.
 */
using NetProxy.Library.Payloads.ReliableMessages.Notifications;
using NTDLS.ReliableMessaging;

namespace NetProxy.Service
{
    /// <summary>
    /// Takes the management notifications, from logged-in connections only.
    /// </summary>
    public class NpServiceManagerNotificationHandlers
    {
        public void OnNotificationPersistServiceSettings(RmContext context, NotificationPersistServiceSettings notification)
        {
            // A context with no manager, or a connection that has not logged in, drops the
            // notification silently, with no error or reply.
            if (context.Parameter is NpServiceManager manager && manager.IsAuthenticated(context.ConnectionId))
            {
                manager.ApplySettings(notification.Settings);
            }
        }
    }
}
