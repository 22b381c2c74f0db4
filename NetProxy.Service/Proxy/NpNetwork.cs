using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetProxy.Service.Proxy
{
    /// <summary>
    /// Addresses, listener sockets and outbound connections for all platforms and
    /// both address families
    /// </summary>
    internal static class NpNetwork
    {
        /// <summary>
        /// The host part of a host:port address, without any IPv6 brackets
        /// </summary>
        public static string NormalizeHost(string host)
            => NpUtility.NormalizeHost(host);

        /// <summary>
        /// Joins a host and port, bracketing IPv6 addresses so that the result parses
        /// back to the same host and port
        /// </summary>
        public static string FormatHostPort(string host, int port)
            => NpUtility.FormatHostPort(host, port);

        /// <summary>
        /// Removes the IPv6 mapping from IPv4 addresses which arrived on a dual-mode
        /// IPv6 socket (::ffff:1.2.3.4 becomes 1.2.3.4)
        /// </summary>
        public static IPAddress Unmap(IPAddress address)
        {
            // Without this, an IPv4 client on a dual-mode socket would be logged and matched as an
            // IPv6 address
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// Parses an IPv4 or an IPv6 literal
        /// </summary>
        public static IPAddress ParseAddress(string address)
        {
            // Brackets are removed first, so "[::1]" parses as well as "::1"
            if (!IPAddress.TryParse(NormalizeHost(address), out var value))
            {
                throw new FormatException($"'{address}' is not a valid IPv4 or IPv6 address.");
            }

            return value;
        }

        /// <summary>
        /// Creates the listener sockets for a proxy.  "All addresses" is a single
        /// wildcard socket - IPv4 only, IPv6 only, or dual-mode where the platform
        /// has IPv6; specific bindings each get their own socket
        /// </summary>
        public static List<TcpListener> CreateListeners(NpProxyConfiguration configuration)
        {
            var listeners = new List<TcpListener>();

            if (configuration.ListenOnAllAddresses)
            {
                switch (configuration.BindingProtocol)
                {
                    case BindingProtocol.IPv4:
                        listeners.Add(new TcpListener(IPAddress.Any, configuration.ListenPort));
                        break;

                    case BindingProtocol.IPv6:
                        if (!Socket.OSSupportsIPv6)
                        {
                            throw new NotSupportedException("The proxy listens on IPv6 but this machine does not have IPv6.");
                        }

                        var ipv6 = new TcpListener(IPAddress.IPv6Any, configuration.ListenPort);

                        //The protocol restriction must be real, a dual-mode socket would accept IPv4 too
                        ipv6.Server.DualMode = false;
                        listeners.Add(ipv6);
                        break;

                    default:
                        listeners.Add(CreateDualStackListener(configuration.ListenPort));
                        break;
                }
            }
            else
            {
                // Each specific binding gets its own listener on the same port; with none enabled
                // the list is empty
                foreach (var binding in configuration.Bindings.Where(o => o.Enabled))
                {
                    listeners.Add(new TcpListener(ParseAddress(binding.Address), configuration.ListenPort));
                }
            }

            return listeners;
        }

        /// <summary>
        /// Creates the UDP sockets for a proxy, the counterpart of the TCP listeners.
        /// "All addresses" is a single wildcard socket - IPv4 only, IPv6 only, or
        /// dual-mode where the platform has IPv6; specific bindings each get their
        /// own socket
        /// </summary>
        public static List<Socket> CreateUdpSockets(NpProxyConfiguration configuration)
        {
            var sockets = new List<Socket>();

            // If any later socket fails to bind, the ones already bound are disposed so the port
            // is not left held
            try
            {
                if (configuration.ListenOnAllAddresses)
                {
                    switch (configuration.BindingProtocol)
                    {
                        case BindingProtocol.IPv4:
                            sockets.Add(BindUdp(IPAddress.Any, configuration.ListenPort, dualMode: false));
                            break;

                        case BindingProtocol.IPv6:
                            if (!Socket.OSSupportsIPv6)
                            {
                                throw new NotSupportedException("The proxy listens on IPv6 but this machine does not have IPv6.");
                            }

                            //Dual-mode stays off, so that the protocol restriction holds
                            sockets.Add(BindUdp(IPAddress.IPv6Any, configuration.ListenPort, dualMode: false));
                            break;

                        default:
                            try
                            {
                                sockets.Add(Socket.OSSupportsIPv6
                                    ? BindUdp(IPAddress.IPv6Any, configuration.ListenPort, dualMode: true)
                                    : BindUdp(IPAddress.Any, configuration.ListenPort, dualMode: false));
                            }
                            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressFamilyNotSupported)
                            {
                                //IPv6 is reported but cannot be used - fall back to IPv4
                                sockets.Add(BindUdp(IPAddress.Any, configuration.ListenPort, dualMode: false));
                            }
                            break;
                    }
                }
                else
                {
                    foreach (var binding in configuration.Bindings.Where(o => o.Enabled))
                    {
                        sockets.Add(BindUdp(ParseAddress(binding.Address), configuration.ListenPort, dualMode: false));
                    }
                }

                return sockets;
            }
            catch
            {
                foreach (var created in sockets)
                {
                    created.Dispose();
                }

                throw;
            }
        }

        private static Socket BindUdp(IPAddress address, int port, bool dualMode)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // DualMode can only be set on an IPv6 socket, and must be set before Bind
                    socket.DualMode = dualMode;
                }

                //MTU-sized datagrams arrive faster than a busy proxy can read them for
                //longer than the default buffer holds
                try
                {
                    socket.ReceiveBufferSize = 4 * 1024 * 1024;
                }
                catch
                {
                    //Not every platform will grant this; reads make room for themselves anyway
                }

                // Done before Bind, so the socket never sees a connection-reset error from its
                // first datagram onward
                DisableUdpConnectionReset(socket);

                socket.Bind(new IPEndPoint(address, port));

                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Windows reports "port unreachable" ICMP datagrams back to the socket as a
        /// SocketException on the next read unless this is turned off
        /// </summary>
        public static void DisableUdpConnectionReset(Socket socket)
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    //SIO_UDP_CONNRESET
                    socket.IOControl(unchecked((int)0x9800000C), [0], null);
                }
                catch
                {
                    //Not all transports support this
                }
            }
        }

        /// <summary>
        /// Opens a UDP socket associated with an address.  Dual-mode is used where the
        /// platform has IPv6, otherwise an IPv4 socket
        /// </summary>
        public static async Task<Socket> ConnectUdpAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Linked to the caller's token, so either the caller's cancellation or the timeout
            // stops the lookup and connect
            timeoutSource.CancelAfter(timeout);

            var socket = Socket.OSSupportsIPv6
                ? new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true }
                : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                try
                {
                    socket.ReceiveBufferSize = 4 * 1024 * 1024;
                }
                catch
                {
                    //Not every platform will grant this
                }

                var address = NormalizeHost(host);

                IPAddress? selected;

                if (IPAddress.TryParse(address, out IPAddress? literal))
                {
                    selected = literal;
                }
                else
                {
                    var addresses = await Dns.GetHostAddressesAsync(address, timeoutSource.Token);

                    // IPv4 addresses are tried first; only one address is used, because a UDP
                    // connect gives no sign of whether the host is reachable
                    selected = addresses.OrderBy(o => o.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();

                    if (selected == null)
                    {
                        throw new SocketException((int)SocketError.HostNotFound);
                    }
                }

                // On a dual-mode socket an IPv4 address is sent to as an IPv4-mapped address, so
                // one socket serves both families
                await socket.ConnectAsync(selected, port, timeoutSource.Token);

                return socket;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                socket.Dispose();
                throw new TimeoutException($"Timed out after {timeout.TotalSeconds:n0}s looking up {FormatHostPort(host, port)}.");
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A TCP listener which accepts IPv4 and IPv6, falling back to IPv4 alone where
        /// the platform has no dual-mode support
        /// </summary>
        public static TcpListener CreateDualStackListener(int port)
        {
            if (Socket.OSSupportsIPv6)
            {
                // DualMode is set before the listener is started, which is required for it to take
                // effect
                return new TcpListener(IPAddress.IPv6Any, port) { Server = { DualMode = true } };
            }

            return new TcpListener(IPAddress.Any, port);
        }

        /// <summary>
        /// Connects to a host name or address, trying each resolved address in turn and
        /// giving up after the supplied timeout
        /// </summary>
        public static async Task<TcpClient> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            timeoutSource.CancelAfter(timeout);

            var client = new TcpClient();

            try
            {
                //TcpClient resolves host names itself and tries every address it gets back
                await client.ConnectAsync(NormalizeHost(host), port, timeoutSource.Token);

                // Proxied traffic is forwarded as it arrives, so Nagle batching would only add
                // delay
                client.NoDelay = true;

                return client;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                client.Dispose();
                throw new TimeoutException($"Timed out after {timeout.TotalSeconds:n0}s connecting to {FormatHostPort(host, port)}.");
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }
}
