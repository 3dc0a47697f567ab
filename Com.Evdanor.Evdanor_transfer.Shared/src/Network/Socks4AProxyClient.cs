using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// SOCKS4A client: like SOCKS4, but a destination host name is sent to the proxy, which
    /// resolves it. DSTIP is then 0.0.0.1 and the name follows the user id, ended by NUL. An IPv4
    /// address is sent as in SOCKS4.
    /// </summary>
    public class Socks4AProxyClient : Socks4ProxyClient
    {
        /// <summary>
        /// Gets the proxy type.
        /// </summary>
        public override ProxyType Type { get { return ProxyType.Socks4A; } }

        /// <summary>
        /// Creates a SOCKS4A client with an empty user id.
        /// </summary>
        /// <param name="proxyHost">Host name or IP address of the proxy server.</param>
        /// <param name="proxyPort">Port number of the proxy server.</param>
        public Socks4AProxyClient(string proxyHost, int proxyPort) : base(proxyHost, proxyPort)
        {
        }

        /// <summary>
        /// Creates a SOCKS4A client.
        /// </summary>
        /// <param name="proxyHost">Host name or IP address of the proxy server.</param>
        /// <param name="proxyPort">Port number of the proxy server.</param>
        /// <param name="proxyUserName">User id sent to the proxy.</param>
        public Socks4AProxyClient(string proxyHost, int proxyPort, string proxyUserName) : base(proxyHost, proxyPort, proxyUserName)
        {
        }

        protected override byte[] GetDestAddressBytes(string destHost)
        {
            return IsIpv4(destHost) ? base.GetDestAddressBytes(destHost) : new byte[] { 0, 0, 0, 1 };
        }

        protected override byte[] GetRequestTail(string destHost)
        {
            if (IsIpv4(destHost))
                return new byte[0];
            byte[] name = Encoding.ASCII.GetBytes(destHost);
            byte[] tail = new byte[name.Length + 1];
            name.CopyTo(tail, 0);
            return tail;
        }

        private static bool IsIpv4(string host)
        {
            IPAddress ipAddr;
            return IPAddress.TryParse(host, out ipAddr) && ipAddr.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
