using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelraTro.Common
{
    public static class ClientHelper
    {
        /// <summary>
        /// This machine's first non-loopback IPv4 address, or an empty string when it has none.
        /// </summary>
        public static string GetLocalIP() => NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))?.ToString() ?? string.Empty;

        public static string GetHostName() => Dns.GetHostName();
    }
}
