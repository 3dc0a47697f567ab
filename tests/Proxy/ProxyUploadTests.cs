using System;
using System.IO;
using System.Linq;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// An upload through each kind of proxy, with the uploader the factory gives, to the stand-in.
    /// </summary>
    public class ProxyUploadTests
    {
        /// <summary>
        /// Uploads a new file of its own name with the configuration and checks what the stand-in
        /// stored.
        /// </summary>
        internal static void UploadArrives(IServerConfiguration configuration)
        {
            string name = "proxy-" + Guid.NewGuid().ToString("N") + ".bin";
            string path = Path.Combine(Path.GetTempPath(), name);
            byte[] content = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, content);
            Factory();
            try
            {
                using (IUploader uploader = UploaderManager.Factory.MakeUploader(configuration))
                {
                    uploader.Upload(null, path, 1);
                }
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(Peers.Received, name)));
        }

        /// <summary>
        /// The uploader factory, as the service's TransferManager sets it.
        /// </summary>
        internal static void Factory()
        {
            UploaderManager.Factory = UploaderManager.Factory ?? new FactoryUploader();
        }

        /// <summary>
        /// A server reached through a proxy of its own on localhost.
        /// </summary>
        internal static SimpleServerConfiguration To(ProtocolType protocol, string host, int port, ProxyType type, int proxyPort, SecuredCredentials credentials = null)
        {
            var proxy = new ProxyManager("localhost", proxyPort, type);
            if (credentials != null)
                proxy.ProxyCredentials = credentials;
            return new SimpleServerConfiguration { Protocol = protocol, UrlHost = host, Port = port, Proxy = proxy };
        }

        /// <summary>
        /// squid asks for NTLM first.
        /// </summary>
        [Fact]
        public void HttpProxyWithNtlm()
        {
            UploadArrives(To(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp, ProxyType.Http, Peers.Squid,
                new SecuredCredentials("EVDANOR", Peers.ProxyUser, Peers.ProxyPassword)));
        }

        /// <summary>
        /// TLS to the proxy; to an HTTPS server, TLS again inside it.
        /// </summary>
        [Theory]
        [InlineData(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp)]
        [InlineData(ProtocolType.Https, "localhost", Peers.StandInHttps)]
        public void HttpsProxy(ProtocolType protocol, string host, int port)
        {
            UploadArrives(To(protocol, host, port, ProxyType.Https, Peers.StunnelHttpsProxy));
        }

        [Fact]
        public void RedirectProxy()
        {
            UploadArrives(To(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp, ProxyType.Redirect, Peers.SocatRedirect));
        }

        [Fact]
        public void Socks4Proxy()
        {
            UploadArrives(To(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp, ProxyType.Socks4, Peers.Dante));
        }

        /// <summary>
        /// The host name, not its address, goes to the proxy.
        /// </summary>
        [Fact]
        public void Socks4AProxy()
        {
            UploadArrives(To(ProtocolType.Http, "localhost", Peers.StandInHttp, ProxyType.Socks4A, Peers.SshSocks));
        }

        /// <summary>
        /// The proxy as the configuration file gives it (FilesUploader's "Proxy"), which every
        /// server without a proxy of its own goes through.
        /// </summary>
        [Fact]
        public void Socks5ProxyWithCredentialsFromTheConfigurationFile()
        {
            ProxyManager before = ProxyManager.SingleProxy;
            // Reading the configuration fills the shared proxy in place: this test gives it one of its own.
            ProxyManager.SingleProxy = new ProxyManager("127.0.0.1", 999, ProxyType.None);
            try
            {
                ConfigurationManager.Deserialize<FilesUploader>(@"{ ""Proxy"": { ""ProxyType"": ""socks5"",
                    ""ProxyAdress"": ""localhost"", ""ProxyPort"": " + Peers.Dante + @",
                    ""ProxyCredentials"": { ""User"": """ + Peers.ProxyUser + @""", ""Password"": ""${" + Peers.ProxyPassword + @"}"" } } }");

                UploadArrives(new SimpleServerConfiguration { Protocol = ProtocolType.Https, UrlHost = "localhost", Port = Peers.StandInHttps });
            }
            finally
            {
                ProxyManager.SingleProxy = before;
            }
        }
    }
}
