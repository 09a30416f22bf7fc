using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PROXY.Service
{
    /// <summary>
    /// Caches the IPv4 addresses of the local interfaces and creates one netman UdpClient for each.
    /// </summary>
    public class NetworkInformation
    {
        /// <summary>
        /// The UDP port on which netman receives requests
        /// </summary>
        public const int NetmanPort = 23232;

        private readonly ILogger<NetworkInformation> m_Logger;
        private List<(IPAddress Address, bool IsLoopback)> m_CachedAddresses = new List<(IPAddress, bool)>();

        public NetworkInformation(ILogger<NetworkInformation> logger)
        {
            m_Logger = logger;
        }

        /// <summary>
        /// True when the last GetUdpClients call found the netman port held by another program
        /// </summary>
        public bool LocalNetmanRunning { get; private set; }

        /// <summary>
        /// Caches the IPv4 unicast addresses of the interfaces that are up; loopback counts as up,
        /// since Linux reports its status as Unknown.
        /// </summary>
        public void UpdateCachedInterfaces()
        {
            m_CachedAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => (a.Address, i.NetworkInterfaceType == NetworkInterfaceType.Loopback)))
                .ToList();
            m_Logger.LogDebug($"NetworkInformation.UpdateCachedInterfaces: {string.Join(", ", m_CachedAddresses)}");
        }

        /// <summary>
        /// Returns one client per cached address, bound to the netman port; broadcast is enabled
        /// except on loopback. A failed bind is logged and skipped.
        /// </summary>
        public IEnumerable<UdpClient> GetUdpClients()
        {
            LocalNetmanRunning = false;
            var clients = new List<UdpClient>();
            foreach (var (address, isLoopback) in m_CachedAddresses)
            {
                try
                {
                    clients.Add(new UdpClient(new IPEndPoint(address, NetmanPort)) { EnableBroadcast = !isLoopback });
                }
                catch (SocketException ex)
                {
                    LocalNetmanRunning |= ex.SocketErrorCode == SocketError.AddressAlreadyInUse;
                    m_Logger.LogError($"NetworkInformation.GetUdpClients: cannot bind {address}:{NetmanPort}: {ex.Message}");
                }
            }

            return clients;
        }
    }
}
