/*
 * Connects to the server named in the connection info and, once connected, sends a login request
 * with the user name and a SHA-256 hash of the password, returning the connected packeteer, or
 * null if the connection fails.
 */
using NetProxy.Library.Payloads;
using Newtonsoft.Json;
using NetProxy.Library.Crypto;
using NetProxy.Client.Classes;
using NetProxy.Hub;

namespace NetProxy.Client.Classes
{
    public static class LoginPacketeerFactory
    {
        public static Packeteer GetNewPacketeer(ConnectionInfo connectionInfo)
        {
            var packeteer = new Packeteer();
            if (packeteer.Connect(connectionInfo.ServerName, connectionInfo.Port))
            {
                UserLogin userLogin = new UserLogin
                {
                    UserName = connectionInfo.UserName,
                    PasswordHash = Hashing.Sha256(connectionInfo.Password)
                };
                
                // The method does not read a reply itself, so the caller receives the login result
                // over the returned packeteer.
                packeteer.SendAll("GUIRequestLogin", JsonConvert.SerializeObject(userLogin,Formatting.None));
                return packeteer;
            }

            // Callers must check for null.
            return null;
        }
    }
}
