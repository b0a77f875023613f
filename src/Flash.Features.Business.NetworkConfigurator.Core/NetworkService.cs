/*
 * Builds a LanInfo from the host name and the first network interface that is up and not loopback.
 * From that interface it takes the first IPv4 address and the MAC address.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Flash.DataModel.Service;
using Flash.Features.Business.NetworkConfigurator.Abstractions;

namespace Flash.Features.Business.NetworkConfigurator.Core
{
    /// <summary>
    /// Reads the host's network: its first interface that is up and is not the loopback (none: no address).
    /// </summary>
    public sealed class NetworkService : INetworkService
    {
        public LanInfo GetLanInfo()
        {
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            // Only IPv4 addresses count. An interface with none leaves IpAddress null while the
            // MAC address is still filled.
            var address = networkInterface?.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

            // With no matching interface, only HostName is set and both addresses stay null.
            return new LanInfo
            {
                HostName = Dns.GetHostName(),
                IpAddress = address?.ToString(),
                MacAddress = networkInterface?.GetPhysicalAddress().ToString()
            };
        }
    }
}
