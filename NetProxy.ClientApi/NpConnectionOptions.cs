using NetProxy.Library.Utilities;

namespace NetProxy.ClientApi
{
    /// <summary>
    /// The connection settings handed to <see cref="NpServiceClient.Connect"/> — either built in
    /// code, or bound from configuration by the host application, however it chooses to store them.
    /// </summary>
    public class NpConnectionOptions
    {
        /// <summary>
        /// The DNS name or IP address of the service.
        /// </summary>
        public string Server { get; set; } = "localhost";

        /// <summary>
        /// The TCP port the service is listening on.
        /// </summary>
        public int Port { get; set; } = 5854;

        /// <summary>
        /// The user name to log in with.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// The <b>SHA256 hash</b> of the password — never the password itself.
        /// </summary>
        public string PasswordHash { get; set; } = string.Empty;

        /// <summary>
        /// Hashes a password the way the service expects it sent, for creating a user or filling in
        /// <see cref="PasswordHash"/>; the service keeps it salted and stretched.
        /// </summary>
        public static string HashPassword(string password) => NpUtility.Sha256(password);
    }
}
