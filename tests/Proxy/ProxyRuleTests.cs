using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network;
using ProtocolType = Com.Evdanor.Evdanor_transfer.Network.ProtocolType;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The rules of the proxy connection: which client the credentials pick, which scheme answers
    /// a proxy's authentication request, and refusals.
    /// </summary>
    public class ProxyRuleTests
    {
        /// <summary>
        /// Opens a connection to the stand-in through the proxy and returns the messages of the
        /// failure and of its inner exceptions.
        /// </summary>
        private static string Refusal(ProxyType type, int proxyPort, SecuredCredentials credentials = null, int port = Peers.StandInHttp)
        {
            var configuration = ProxyUploadTests.To(ProtocolType.Http, "127.0.0.1", port, type, proxyPort, credentials);
            Exception failure = Record.Exception(() => configuration.GetTcpClient().Close());
            Assert.NotNull(failure);
            var messages = new StringBuilder();
            for (; failure != null; failure = failure.InnerException)
                messages.AppendLine(failure.Message);
            return messages.ToString();
        }

        /// <summary>
        /// Without credentials the factory gives the client that does not authenticate, which the
        /// proxies that the uploads pass with credentials refuse.
        /// </summary>
        [Theory]
        [InlineData(ProxyType.Socks5, Peers.Dante, "requires a username and password")]
        [InlineData(ProxyType.Http, Peers.Squid, "responded with a 407 code")]
        public void WithoutCredentialsNoAuthentication(ProxyType type, int proxyPort, string refusal)
        {
            Assert.Contains(refusal, Refusal(type, proxyPort));
        }

        /// <summary>
        /// squid asks for NTLM first: OverrideAuthToBasic answers with Basic, which squid checks
        /// against its password file (its NTLM helper takes any password).
        /// </summary>
        [Theory]
        [InlineData(Peers.ProxyPassword, true)]
        [InlineData("wrong", false)]
        public void OverrideAuthToBasicAnswersNtlmWithBasic(string password, bool accepted)
        {
            var credentials = new SecuredCredentials("", Peers.ProxyUser, password);
            HttpAuthManager.OverrideAuthToBasic = true;
            try
            {
                if (accepted)
                    ProxyUploadTests.To(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp, ProxyType.Http, Peers.Squid, credentials).GetTcpClient().Close();
                else
                    Assert.Contains("responded with a 407 code", Refusal(ProxyType.Http, Peers.Squid, credentials));
            }
            finally
            {
                HttpAuthManager.OverrideAuthToBasic = false;
            }
        }

        /// <summary>
        /// A proxy of its own that asks for Digest.
        /// </summary>
        [Fact]
        public void AnUnsupportedSchemeIsRefused()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task proxy = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n" +
                        "Proxy-Authenticate: Digest realm=\"evdanor\", nonce=\"1\"\r\nContent-Length: 0\r\n\r\n");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
                listener.Stop();
            });

            Assert.Contains("unsupported authentication method : DIGEST",
                Refusal(ProxyType.Http, port, new SecuredCredentials("", Peers.ProxyUser, Peers.ProxyPassword)));
            Assert.True(proxy.Wait(10000));
        }

        /// <summary>
        /// A SOCKS5 proxy of its own that asks for the login and answers only the one given. With
        /// inPieces each of its replies comes in two packets; once connected it sends "ready"
        /// through the tunnel.
        /// </summary>
        [Theory]
        [InlineData(Peers.ProxyUser, Peers.ProxyPassword, true)]
        [InlineData("usér", "pässwörd", false)]
        public void Socks5LoginAndRepliesAsTheProxySendsThem(string user, string password, bool inPieces)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task<string> proxy = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    client.NoDelay = true;
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    Func<int, byte[]> read = count =>
                    {
                        var bytes = new byte[count];
                        for (int done = 0; done < count;)
                        {
                            int n = stream.Read(bytes, done, count - done);
                            if (n == 0)
                                throw new EndOfStreamException();
                            done += n;
                        }
                        return bytes;
                    };
                    Action<byte[]> reply = bytes =>
                    {
                        int first = inPieces ? 1 : bytes.Length;
                        stream.Write(bytes, 0, first);
                        if (first < bytes.Length)
                        {
                            Thread.Sleep(300);
                            stream.Write(bytes, first, bytes.Length - first);
                        }
                    };

                    read(4);
                    reply(new byte[] { 5, 2 });
                    read(1);
                    string login = Encoding.UTF8.GetString(read(read(1)[0]));
                    login += "/" + Encoding.UTF8.GetString(read(read(1)[0]));
                    reply(new byte[] { 1, (byte)(login == user + "/" + password ? 0 : 1) });
                    read(10);
                    reply(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 80 });
                    stream.Write(Encoding.ASCII.GetBytes("ready"), 0, 5);
                    return login;
                }
            });

            var configuration = ProxyUploadTests.To(ProtocolType.Http, "127.0.0.1", 80, ProxyType.Socks5, port, new SecuredCredentials("", user, password));
            Exception failure = Record.Exception(() =>
            {
                using (ThrottledTcpClient client = configuration.GetTcpClient())
                {
                    var tunnelled = new byte[5];
                    for (int done = 0; done < 5;)
                        done += client.GetStream().Read(tunnelled, done, 5 - done);
                    Assert.Equal("ready", Encoding.ASCII.GetString(tunnelled));
                }
            });

            Assert.True(proxy.Wait(20000));
            Assert.Equal(user + "/" + password, proxy.Result);
            Assert.Null(failure);
        }

        /// <summary>
        /// tinyproxy opens tunnels to the stand-in's upload ports only.
        /// </summary>
        [Fact]
        public void AProxyRefusingTheConnect()
        {
            Assert.Contains("responded with a 403 code", Refusal(ProxyType.Http, Peers.TinyProxy, port: Peers.StandInMutualTls));
        }
    }
}
