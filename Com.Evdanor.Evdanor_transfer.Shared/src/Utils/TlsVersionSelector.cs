using System.Net;
using System.Security.Authentication;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// TLS versions used by the program's connections.
    /// </summary>
    public static class TlsVersionSelector
    {
        /// <summary>
        /// TLS versions accepted for Https servers.
        /// </summary>
        public static SslProtocols AllowedTls
        {
            get { return SslProtocols.Tls12 | SslProtocols.Tls11; }
        }

        /// <summary>
        /// TLS versions accepted for Evdanor's servers (mutual TLS).
        /// </summary>
        public static SslProtocols AllowedEvdanorTls
        {
            get { return SslProtocols.Tls12; }
        }

        /// <summary>
        /// Lets .NET's own web clients use TLS 1.2 and 1.1.
        /// </summary>
        public static void SetUpTls()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        }
    }
}
