using System.Net;
using System.Net.Sockets;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Tells intranet addresses from outside ones: the private ranges of RFC 1918, loopback and
    /// link-local (and their IPv6 counterparts fc00::/7, fe80::/10, ::1).
    /// </summary>
    public static class IPAddressMask
    {
        public static bool IsOnIntranet(IPAddress address)
        {
            if (address == null)
                return false;
            if (IPAddress.IsLoopback(address))
                return true;
            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return (b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
            }
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
    }
}
