using System;
using System.IO;
using System.Threading.Tasks;

using System.Net.Security;
using System.Net.Sockets;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    public class ThrottledTcpClient : TcpClient
    {
        public IServerConfiguration Configuration { get; set; }
        private int timeOut = DefaultTimeOutValue;

        internal const int DEFAULT_CONNECTION_TIMEOUT = 10*1000;
        public static int DefaultTimeOutValue = 10*1000; // 10 Seconds
        private SslStream _internalSslStream;
        private NetworkStream _internalNetStream;
        private bool _isConnected;

        private ThrottledTcpClient(IServerConfiguration configuration = null,
            AddressFamily family = AddressFamily.InterNetwork) :
            base(family)
        {
 #if ! PORTABLE
            if (family == AddressFamily.InterNetworkV6)
                Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
         #endif
            if (configuration != null)
            {
                Configuration = configuration;
                if (configuration.TimeOut != 0)
                    timeOut = configuration.TimeOut;
            }
        }
        
        public static ThrottledTcpClient GetTcpClient(IServerConfiguration configuration = null)
        {
            try
            {
                return new ThrottledTcpClient(configuration, AddressFamily.InterNetwork);
            }
            catch (Exception)
            {
                return new ThrottledTcpClient(configuration, AddressFamily.InterNetwork);
            }
        }

        /// <summary>
        /// Connects to the given host and port, or to the configured server when no host is given,
        /// and fails if the connection is not completed within the timeout.
        /// </summary>
        public void Connect(string host = null, int port = -1, int timeout = DEFAULT_CONNECTION_TIMEOUT)
        {
            string srvHost = host;

            if (_isConnected)
                return;

            Task t;
            if (string.IsNullOrEmpty(host))
            {
                srvHost = Configuration.UrlHost;
                port = Configuration.Port;
                var ip = Configuration.GetIp();
                host = ip.ToString();
                t = ConnectAsync(ip, port);
            }
            else
            {
                t = ConnectAsync(host,port);
            }

            t.Wait(timeout);
            if (!t.IsCompleted)
                throw new TimeoutException($"Could not connect to {srvHost} ({host}:{port}) in the given delay !");
            _isConnected = true;
        }

        /// <summary>
        /// TLS to an HTTPS proxy, set by HttpsProxyClient: the streams handed out after it go through it.
        /// </summary>
        internal Stream ProxyStream { get; set; }

        public new Stream GetStream()
        {
            if (ProxyStream != null)
                return ProxyStream;
            if (_internalNetStream == null)
            {
                Connect();
                _internalNetStream = new ThrottledStream(Client, Configuration);
            }
            _internalNetStream.ReadTimeout = timeOut;
            _internalNetStream.WriteTimeout = timeOut;
            return _internalNetStream;
        }

        public SslStream GetSslStream(RemoteCertificateValidationCallback callback = null)
        {
            if (_internalSslStream == null)
            {
                Connect();
                if(callback != null)
                    _internalSslStream = new ThrottledSslStream(ProxyStream ?? base.GetStream(), Configuration, callback);
                else
                    _internalSslStream = new ThrottledSslStream(ProxyStream ?? base.GetStream(), Configuration);
            }
            _internalSslStream.ReadTimeout = timeOut;
            _internalSslStream.WriteTimeout = timeOut;
            return _internalSslStream;
        }

        public void Send(byte[] packet, int offset, int length)
        {
            GetStream().Write(packet, offset, length);
        }
    }
}
