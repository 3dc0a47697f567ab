using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// SOCKS4 client that sends a CONNECT request over a TCP connection already opened to the
    /// proxy. SOCKS4 carries only an IPv4 destination, so a host name is resolved here.
    /// </summary>
    public class Socks4ProxyClient : IConnectableProxy, IProxyClient
    {
        private string _proxyHost;
        private int _proxyPort;
        private string _proxyUserId;

        protected const byte Socks4VersionNumber = 4;
        protected const byte Socks4CmdConnect = 0x01;

        private const byte Socks4CmdReplyRequestGranted = 90;
        private const byte Socks4CmdReplyRequestRejectedOrFailed = 91;
        private const byte Socks4CmdReplyRequestRejectedCannotConnectToIdentd = 92;
        private const byte Socks4CmdReplyRequestRejectedDifferentIdentd = 93;

        /// <summary>
        /// Gets the proxy type.
        /// </summary>
        public virtual ProxyType Type { get { return ProxyType.Socks4; } }

        /// <summary>
        /// Creates a SOCKS4 client with an empty user id.
        /// </summary>
        /// <param name="proxyHost">Host name or IP address of the proxy server.</param>
        /// <param name="proxyPort">Port number of the proxy server.</param>
        public Socks4ProxyClient(string proxyHost, int proxyPort) : this(proxyHost, proxyPort, "")
        {
        }

        /// <summary>
        /// Creates a client that sends a user id (SOCKS4A's factory passes the proxy user name).
        /// </summary>
        /// <param name="proxyHost">Host name or IP address of the proxy server.</param>
        /// <param name="proxyPort">Port number of the proxy server.</param>
        /// <param name="proxyUserId">User id sent to the proxy; null is sent as an empty one.</param>
        protected Socks4ProxyClient(string proxyHost, int proxyPort, string proxyUserId)
        {
            if (string.IsNullOrEmpty(proxyHost))
            {
                throw new ArgumentNullException("proxyHost");
            }

            if (proxyPort <= 0 || proxyPort > 65535)
            {
                throw new ArgumentOutOfRangeException("proxyPort", "port must be greater than zero and less than 65535");
            }

            this._proxyHost = proxyHost;
            this._proxyPort = proxyPort;
            this._proxyUserId = proxyUserId ?? "";
        }

        #region "Public Methods"

        /// <summary>
        /// Gets or set the host name or IP address of the SOCKS4 proxy server.
        /// </summary>
        public string ProxyHost
        {
            get { return _proxyHost; }
            set { _proxyHost = value; }
        }

        /// <summary>
        /// Gets or sets the port number of the SOCKS4 proxy server.
        /// </summary>
        public int ProxyPort
        {
            get { return _proxyPort; }
            set { _proxyPort = value; }
        }

        public ThrottledTcpClient CreateConnection(IServerConfiguration configuration)
        {
            return ProxyConnector.GetClient(this, configuration);
        }

        /// <summary>
        /// Asks the proxy to connect to the destination.
        /// </summary>
        /// <param name="client">The TCP client object connected to the proxy server.</param>
        /// <param name="destHost">The destination to have the proxy server connect to.</param>
        /// <param name="destPort">The destination port to have the proxy server connect to.</param>
        public void SendConnectionCmd(ThrottledTcpClient client, string destHost, int destPort)
        {
            Stream ns = client.GetStream();

            // Request layout is VN, CD, DSTPORT (2 bytes, big-endian), DSTIP (4 bytes), USERID,
            // NUL, then whatever GetRequestTail adds (SOCKS4A's host name).
            byte[] userId = Encoding.ASCII.GetBytes(_proxyUserId);
            byte[] destIp = GetDestAddressBytes(destHost);
            byte[] tail = GetRequestTail(destHost);

            byte[] request = new byte[8 + userId.Length + 1 + tail.Length];
            request[0] = Socks4VersionNumber;
            request[1] = Socks4CmdConnect;
            request[2] = Convert.ToByte(destPort / 256);
            request[3] = Convert.ToByte(destPort % 256);
            destIp.CopyTo(request, 4);
            userId.CopyTo(request, 8);
            request[8 + userId.Length] = 0x00;
            tail.CopyTo(request, 8 + userId.Length + 1);

            ns.Write(request, 0, request.Length);

            // The reply is always 8 bytes: VN (0), CD, then a port and an address to ignore.
            byte[] response = new byte[8];
            int read = 0;
            while (read < response.Length)
            {
                int count = ns.Read(response, read, response.Length - read);
                if (count <= 0)
                {
                    client.Close();
                    throw new ProxyException("The proxy server closed the connection before answering the SOCKS4 request.");
                }
                read += count;
            }

            if (response[1] != Socks4CmdReplyRequestGranted)
            {
                client.Close();
                HandleProxyCommandError(response[1], destHost, destPort);
            }
        }
        #endregion
        #region "Protected Methods"

        /// <summary>
        /// DSTIP: the IPv4 address of the destination, resolved here when it is a host name.
        /// </summary>
        protected virtual byte[] GetDestAddressBytes(string destHost)
        {
            IPAddress ipAddr;
            if (IPAddress.TryParse(destHost, out ipAddr))
            {
                if (ipAddr.AddressFamily != AddressFamily.InterNetwork)
                    throw new ProxyException("The host address " + destHost + " is not an IPv4 address, which SOCKS4 requires.");
                return ipAddr.GetAddressBytes();
            }

            ipAddr = Dns.GetHostAddresses(destHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipAddr == null)
                throw new ProxyException("The host " + destHost + " has no IPv4 address, which SOCKS4 requires.");
            return ipAddr.GetAddressBytes();
        }

        /// <summary>
        /// Bytes sent after the user id's NUL: none for SOCKS4.
        /// </summary>
        protected virtual byte[] GetRequestTail(string destHost)
        {
            return new byte[0];
        }

        #endregion
        #region "Private Methods"

        /// <summary>
        /// This method always throws ProxyException.
        /// </summary>
        private void HandleProxyCommandError(byte replyCode, string destinationHost, int destinationPort)
        {
            string proxyErrorText;
            switch (replyCode)
            {
                case Socks4CmdReplyRequestRejectedOrFailed:
                    proxyErrorText = "connection request was rejected or failed";
                    break;
                case Socks4CmdReplyRequestRejectedCannotConnectToIdentd:
                    proxyErrorText = "connection request was rejected because SOCKS destination cannot connect to identd on the client";
                    break;
                case Socks4CmdReplyRequestRejectedDifferentIdentd:
                    proxyErrorText = "connection request rejected because the client program and identd report different user-ids";
                    break;
                default:
                    proxyErrorText = string.Format("proxy client received an unknown reply with the code value '{0}' from the proxy destination", replyCode);
                    break;
            }
            throw new ProxyException(string.Format("proxy error: {0} for destination host {1} port number {2}.", proxyErrorText, destinationHost, destinationPort));
        }

        #endregion
    }
}
