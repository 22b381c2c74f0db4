using Newtonsoft.Json;
using NTDLS.ReliableMessaging;

namespace NetProxy.Library.Payloads.ReliableMessages.Notifications
{
    /// <summary>
    /// Applies and saves the service's settings.
    /// </summary>
    public class NotificationPersistServiceSettings : IRmNotification
    {
        /// <summary>
        /// No parameterless constructor exists, so the deserializer has to build the object through
        /// this one and pass Settings in.
        /// </summary>
        [JsonConstructor]
        public NotificationPersistServiceSettings(NpServiceSettings settings)
        {
            Settings = settings;
        }

        public NpServiceSettings Settings { get; set; }
    }
}
