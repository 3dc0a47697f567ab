/*
 * Drives onboarding through the running service's HTTP control API. A POST to /evdanorAuth starts
 * onboarding and returns the confirmation URL, opening that URL confirms it, and the test then
 * polls GET /evdanorServerData until the server's status changes. Other tests read the stored
 * EvdanorData.json for the certificate and keys, stop the SSO task to see the status fall back,
 * and stop an SsoAuthentificator poll directly. The last test adds an entry straight into
 * EvdanorAuthManager to check how server data is reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Service;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;
using static Com.Evdanor.Evdanor_transfer.Tests.ServiceFixture;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Onboarding through the service's control API with the stand-in's sign-in service.
    /// </summary>
    [Collection("Service")]
    public class OnboardingTests
    {
        private static string StartOnboarding(Guid server)
        {
            // Only GUID, Protocol, Port and Adr are given. The body of the 200 reply is the
            // confirmation URL that the user must open.
            string configuration = JsonConvert.SerializeObject(new { Server = new { GUID = server, Protocol = ProtocolType.HttpsEvdanor, Port = Peers.StandInMutualTls, Adr = "localhost" } });
            HttpResponse answer = Call(HttpType.Post, "/evdanorAuth", configuration, TransferManager.DefaultPassword);
            Assert.Equal(200, answer.GetStatus());
            return answer.GetBodyStr();
        }

        private static ServerData Data(Guid server)
        {
            // Sends the server's GUID as the request body and reads the reply as ServerData.
            return ConfigurationManager.Deserialize<ServerData>(Call(HttpType.Get, "/evdanorServerData", server.ToString(), TransferManager.DefaultPassword, false).GetBodyStr());
        }

        [Fact]
        public void OnceTheUserConfirmsTheServiceStoresKeysCertificateAndProduct()
        {
            Guid server = Guid.NewGuid();
            string confirmation = StartOnboarding(server);
            Assert.StartsWith("https://localhost/", confirmation);
            // Before confirmation the status is WaitingForSsoOnboarding. After it, the test polls
            // until Configured, within WaitFor's default 30 s.
            Assert.Equal(BrainAuthStatus.WaitingForSsoOnboarding, Data(server).ServerAuthStatus);

            StandInProduct.Confirm(confirmation);
            StandInProduct.WaitFor(() => Data(server).ServerAuthStatus == BrainAuthStatus.Configured);
            Assert.Equal("tampix@acme-transfer", Data(server).TampixAndProductName);

            // Reads the saved configuration directly. The certificate must come from the test CA
            // and carry the product id as OU. Its modulus must equal the stored public key's,
            // which ties the stored key pair to the certificate.
            var stored = (JObject)ConfigurationManager.LoadFrom<JObject>(Path.Combine(Folder, "EvdanorData.json"), true)[server.ToString()];
            Assert.Equal(Peers.StandInProductId, (string)stored["CertificateInformation"]["productId"]);
            var certificate = new X509Certificate2(((string)stored["Cert"]).PemToBytes());
            Assert.Equal("CN=Evdanor stand-in CA", certificate.Issuer);
            Assert.Contains("OU=" + Peers.StandInProductId, certificate.Subject);
            var publicKey = (RsaKeyParameters)((string)stored["Pub_Key"]).FromPem();
            Assert.Equal(publicKey.Modulus.ToByteArrayUnsigned(), certificate.GetRSAPublicKey().ExportParameters(false).Modulus);
        }

        [Fact]
        public void AnOnboardingStoppedWhileWaitingFallsBackToNotConfigured()
        {
            Guid server = Guid.NewGuid();
            StartOnboarding(server);
            Assert.Equal(BrainAuthStatus.WaitingForSsoOnboarding, Data(server).ServerAuthStatus);

            // Stops the most recently added SSO csr manager task among the communication task's
            // children. Stopping it leaves the onboarding unconfirmed, and the status must return
            // to NotConfigured within 10 s.
            BT_Communication.ComTask.GetChilds().Select(child => child.GetValue()).Last(task => task.Name == "SSO csr manager").Stop();
            StandInProduct.WaitFor(() => Data(server).ServerAuthStatus == BrainAuthStatus.NotConfigured, 10);
        }

        [Fact]
        public void APollStoppedAfterAnUnconfirmedReplyFails()
        {
            // FirstRequest starts a sign-in that nothing confirms. WaitForCompletion must throw
            // once the timer stops the task after 4000 ms, and the timer is disposed after the
            // assertion.
            var sso = new SsoAuthentificator("localhost");
            sso.FirstRequest();
            BrainTask task = BrainTask.Root.AddBrainTask("Stopped onboarding test");
            // The first poll goes out after 2.5 s and is answered 202; the stop comes in the next wait.
            using (new Timer(state => task.Stop(), null, 4000, Timeout.Infinite))
                Assert.Throws<Exception>(() => sso.WaitForCompletion(task));
        }

        [Fact]
        public void ServerDataIsTheUserBeforeItsAtAndTheProductName()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 512));
            Guid configured = Guid.NewGuid();
            // The entry is added with an empty certificate string; only its reported status and
            // name are read below.
            EvdanorAuthManager.Singleton.Add(configured, new SsoJson { User = "bob@corp.example", ProductName = "lab" }, "", generator.GenerateKeyPair());
            try
            {
                // A known GUID reports Configured, with the user's part before the at sign joined
                // to the product name by an at sign. An unknown GUID reports NotConfigured and an
                // empty name.
                ServerData data = BT_Communication.GetEvdanorServerData(configured.ToString());
                Assert.Equal(BrainAuthStatus.Configured, data.ServerAuthStatus);
                Assert.Equal("bob@lab", data.TampixAndProductName);
                ServerData unknown = BT_Communication.GetEvdanorServerData(Guid.NewGuid().ToString());
                Assert.Equal(BrainAuthStatus.NotConfigured, unknown.ServerAuthStatus);
                Assert.Equal("", unknown.TampixAndProductName);
            }
            finally
            {
                // Deleted in finally, because the singleton is shared by the whole test run.
                EvdanorAuthManager.Singleton.Delete(configured);
            }
        }
    }
}
