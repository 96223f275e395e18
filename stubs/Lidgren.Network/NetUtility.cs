// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
    /// <summary>
    /// Address helpers.
    /// </summary>
    public static class NetUtility
    {
        /// <summary>The end point of an IPv4 address or host name.</summary>
        public static IPEndPoint Resolve(string ipOrHost, int port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ipOrHost, out address))
                address = Dns.GetHostAddresses(ipOrHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            return new IPEndPoint(address, port);
        }
    }
}
