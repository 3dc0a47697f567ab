/*
 * Reuses the HTTP proxy client's behaviour but wraps the TCP connection to the proxy in TLS.
 * GetStream opens the SSL stream, authenticates it against ProxyHost, and records it on the TCP
 * client as its proxy stream.
 */
#region

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;

#endregion

namespace Com.Evdanor.Evdanor_transfer.Network
{
    public class HttpsProxyClient : HttpProxyClient
    {
        public HttpsProxyClient(string proxyHost, int proxyPort, string proxyUsername, string proxyPassword) : base(
            proxyHost,
            proxyPort,
            proxyUsername,
            proxyPassword)
        {
        }

        public HttpsProxyClient(string proxyHost, int proxyPort) : base(proxyHost, proxyPort)
        {
        }

        public override ProxyType Type => ProxyType.Https;

        [SuppressMessage("ReSharper", "RedundantAssignment")]
        protected override Stream GetStream()
        {
            var stream = new SslStream(_tcpClient.GetStream());
            // The handshake runs before the stream is stored, so the TCP client never keeps a
            // stream whose handshake threw.
            stream.AuthenticateAsClient(ProxyHost);
            _tcpClient.ProxyStream = stream;
            return stream;
        }
    }
}
