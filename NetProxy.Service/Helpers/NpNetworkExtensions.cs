using NetProxy.Service.Proxy;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Service.Helpers
{
    internal static class NpNetworkExtensions
    {
        extension(NpNetwork)
        {
            /// <summary>
            /// The any-address endpoint of the socket's family, for receiving from whoever sends.
            /// </summary>
            public static EndPoint AnyEndPoint(Socket socket)
                => socket.AddressFamily == AddressFamily.InterNetworkV6 ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
        }
    }
}
