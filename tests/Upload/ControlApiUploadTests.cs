/*
 * Drives uploads through the running service's control API, shared through the "Service"
 * collection fixture. Each test builds a Transfer for its folders and server entry. The first test
 * takes the service's configuration from /configuration, swaps in the Transfer's Uploader and
 * Downloader, and posts it back. It then follows a dropped file to the receiver and through /files
 * and /servers. It restores the original configuration in a finally block so later tests see it.
 * Other tests check server status on a manager that has not been started, and check /testServer
 * with good and bad credentials.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static Com.Evdanor.Evdanor_transfer.Tests.ServiceFixture;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Uploads through the service's control API: a posted configuration, what /files and /servers
    /// report of it, and /testServer.
    /// </summary>
    [Collection("Service")]
    public class ControlApiUploadTests
    {
        private static JToken Get(string path)
        {
            return JToken.Parse(Call(HttpType.Get, path, password: TransferManager.DefaultPassword).GetBodyStr());
        }

        [Fact]
        public void APostedConfigurationSendsItsFilesAndReportsThem()
        {
            // As the interface does: the running configuration, with a watched folder and a server.
            string before = WindowsProtectionManager.Unprotect(Call(HttpType.Get, "/configuration", password: TransferManager.DefaultPassword).GetBodyStr(), DataProtectionScope.LocalMachine);
            // The Transfer is only used here for its folders and configuration entries; it is
            // never started, because the service runs them.
            using (var transfer = new Transfer(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp))
            {
                try
                {
                    JObject configuration = JObject.Parse(before);
                    // Only Uploader and Downloader are replaced; every other setting the service
                    // returned is posted back unchanged.
                    configuration["Uploader"] = transfer.Uploader;
                    configuration["Downloader"] = transfer.Downloader;
                    Assert.Equal(200, Call(HttpType.Post, "/configuration", configuration.ToString(), TransferManager.DefaultPassword).GetStatus());
                    string name = "service-" + Guid.NewGuid().ToString("N");
                    transfer.Drop(name + ".txt", "through the service", Transfer.Written);
                    // The host name adds the source's write stamp, so "service-<guid>.txt" arrives
                    // as "service-<guid>_<Stamp>.txt".
                    name += "_" + Transfer.Stamp + ".txt";

                    Transfer.WaitFor(() => File.Exists(Path.Combine(Peers.Received, name)));
                    // Reaching the receiver comes first, so /files only needs a short 5-second
                    // wait to report the state as "sent".
                    Transfer.WaitFor(() => Get("/files").Any(f => (string)f["Name"] == name && (string)f["State"] == "sent"), 5);
                    JToken server = Get("/servers").Single();
                    Assert.Equal("127.0.0.1:" + Peers.StandInHttp + " (Http)", (string)server["ServerName"]);
                    Assert.Empty(server["AwaitingList"]);
                }
                finally
                {
                    // Posting the saved text back in the finally block restores the service even
                    // when an assertion fails.
                    Call(HttpType.Post, "/configuration", before, TransferManager.DefaultPassword);
                }
            }
        }

        /// <summary>
        /// As while a posted configuration replaces the running one: its servers have not started yet.
        /// </summary>
        [Fact]
        public void ServersAreReportedBeforeTheyStart()
        {
            using (var transfer = new Transfer(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp))
            {
                // The manager is deserialized but never started, which is the state the summary
                // describes.
                var manager = ConfigurationManager.Deserialize<TransferManager>(transfer.Config.ToString());
                Assert.Empty(CommunicationClass.GetServerStatus(manager).Single().AwaitingList);
            }
        }

        [Fact]
        public void TestServerUploadsATestFileWithTheGivenCredentials()
        {
            using (var transfer = new Transfer(ProtocolType.Sftp, "127.0.0.1", Peers.Sftp))
            {
                string test = Path.Combine(Peers.SftpReceived, "uploadtest.trash");
                // The file is removed first, so its presence afterwards can only come from this
                // call.
                File.Delete(test);
                Assert.Equal(200, Call(HttpType.Post, "/testServer", new JObject { ["Server"] = transfer.Server }.ToString(), TransferManager.DefaultPassword).GetStatus());
                Assert.True(File.Exists(test));

                // The only change from the first call is the password, so the 500 comes from the
                // failed login.
                transfer.Server["Credentials"]["Password"] = "${wrong}";
                Assert.Equal(500, Call(HttpType.Post, "/testServer", new JObject { ["Server"] = transfer.Server }.ToString(), TransferManager.DefaultPassword).GetStatus());
            }
        }
    }
}
