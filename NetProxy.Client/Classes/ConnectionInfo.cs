namespace NetProxy.Client.Classes
{
    /// <summary>
    /// Where the service is and who logs in to it; each screen opens its own connection with it.
    /// </summary>
    public class ConnectionInfo
    {
        public string ServerName { get; set; } = "localhost";
        public int Port { get; set; } = 5854;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
