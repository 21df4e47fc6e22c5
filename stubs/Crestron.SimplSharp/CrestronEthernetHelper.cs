// Stand-in for the control system's Ethernet helper (SimplSharp SDK): the MAC address is read
// from this machine's own network adapter.
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// The MAC of the adapter-th adapter that has one, as hex pairs joined by ':', or empty.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, int adapter)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress().GetAddressBytes())
                .Where(x => x.Length > 0 && x.Any(b => b != 0))
                .Skip(adapter)
                .FirstOrDefault();
            return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
