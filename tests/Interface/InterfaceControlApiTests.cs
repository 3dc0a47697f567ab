/*
 * Calls the interface's control API client, BT_Communication, against the running service. Each
 * call uses a server configuration deserialized from JSON with a new GUID and the process-wide
 * proxy, and the tests read the status and body that come back. One test points the service's
 * static settings at a port of its own to catch and decrypt the body sent. It then writes back the
 * fixture's port, even when an assertion fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Interface;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The interface's control API client against the running service, which finds its port in
    /// the configuration.json that the fixture wrote, and the stand-in's servers.
    /// </summary>
    [Collection("Service")]
    public class InterfaceControlApiTests
    {
        private static ServerConfigurationCommunication Configuration(string protocol, string address, int port)
        {
            // The doubled braces in the interpolated string produce literal JSON braces around the
            // GUID, protocol, port and address.
            var server = JsonConvert.DeserializeObject<Server>($"{{\"GUID\":\"{Guid.NewGuid()}\",\"Protocol\":\"{protocol}\",\"Port\":{port},\"Adr\":\"{address}\"}}");
            return new ServerConfigurationCommunication(server, ProxyManager.SingleProxy);
        }

        /// <summary>
        /// Asks the system for a free port and stops listening on it at once, so nothing listens
        /// there right afterwards.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TestConfigurationIs200OnlyWhenTheServerTakesTheTestUpload()
        {
            string received = Path.Combine(Peers.Received, "uploadtest.trash");
            // The test upload file is deleted first, so its presence afterwards proves that this
            // call wrote it.
            File.Delete(received);
            Assert.Equal(200, BT_Communication.TestConfiguration(Configuration("http", "127.0.0.1", Peers.StandInHttp)).GetStatus());
            Assert.True(File.Exists(received));

            // Nothing listens on the closed port, so the call reports 500 with a description of
            // the failure in the body.
            HttpReader refused = BT_Communication.TestConfiguration(Configuration("http", "127.0.0.1", ClosedPort()));
            Assert.Equal(500, refused.GetStatus());
            Assert.NotEmpty(refused.GetBodyStr());
        }

        /// <summary>
        /// The service runs as another user than the interface, so the server's password goes in
        /// the encrypted body as plain ${...}, not protected for the interface's user; the proxy
        /// chosen for the test goes with it. The body is caught on a port of the test's own, set for
        /// the call in configuration.json.
        /// </summary>
        [Fact]
        public void TheBodySentCarriesThePasswordAsPlainTextAndTheChosenProxy()
        {
            string settingsFile = Path.Combine(ServiceFixture.Folder, TransferManager.DefaultStaticJsonFile);
            int port = ClosedPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The static settings now name the test's port, so the request that TestConfiguration
            // makes goes to this listener.
            new ServiceSettings { port = port }.SaveTo(settingsFile);
            try
            {
                ServerConfigurationCommunication configuration = Configuration("sftp", "127.0.0.1", Peers.Sftp);
                configuration.Server.Credentials = new SecuredCredentials("", Peers.SftpUser, Peers.SftpPassword);
                configuration.Proxy = new ProxyManager("localhost", Peers.SocatRedirect, ProxyType.Redirect);
                // TestConfiguration runs on its own task because it blocks until a reply comes
                // back. GetContext blocks until the request arrives.
                Task<HttpReader> sent = Task.Run(() => BT_Communication.TestConfiguration(configuration));
                HttpListenerContext context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // The response is closed with an empty body before the sending task is awaited.
                context.Response.Close();
                sent.Wait();

                // The body is encrypted for the private key, so it is decrypted before the JSON is
                // searched.
                string json = Encoding.UTF8.GetString(CryptoManager.DecryptWithPrivate(body.ToArray()));
                Assert.Contains("\"${" + Peers.SftpPassword + "}\"", json);
                // The proxy chosen for this configuration travels in the body's Proxy object, and
                // its port is checked here.
                Assert.Equal(Peers.SocatRedirect, (int)JObject.Parse(json)["Proxy"]["ProxyPort"]);
            }
            finally
            {
                new ServiceSettings { port = ServiceFixture.Port }.SaveTo(settingsFile);
                listener.Stop();
            }
        }

        [Fact]
        public void GetCertificateAnswersTheConfirmationUrlOrTheFailure()
        {
            HttpReader started = BT_Communication.GetCertificate(Configuration("httpsEvdanor", "localhost", Peers.StandInMutualTls));
            Assert.Equal(200, started.GetStatus());
            Assert.StartsWith("https://localhost/", started.GetBodyStr());

            // The .invalid top-level domain is reserved and never resolves, so the certificate
            // request fails. The service then answers 500 with a body naming SsoAuthentificator.
            HttpReader failed = BT_Communication.GetCertificate(Configuration("httpsEvdanor", "sso.invalid", 443));
            Assert.Equal(500, failed.GetStatus());
            Assert.Contains("SsoAuthentificator", failed.GetBodyStr());
        }
    }
}
