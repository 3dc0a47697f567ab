using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Renci.SshNet;
using Renci.SshNet.Security;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The stand-in's product, onboarded as the service does it (SsoAuthentificator, the user's
    /// browser on the confirmation URL, a key pair and its request) and registered for a server.
    /// </summary>
    public class StandInProduct
    {
        public SsoJson Info;
        public string Certificate;
        public AsymmetricCipherKeyPair Keys;

        /// <summary>
        /// The query goes to the confirmation page: "?days=10" asks for a certificate of 10 days.
        /// </summary>
        public static StandInProduct Onboard(string query = "")
        {
            var sso = new SsoAuthentificator("localhost");
            Confirm(sso.FirstRequest() + query);
            BrainTask task = BrainTask.Root.AddBrainTask("Onboarding test");
            var product = new StandInProduct { Keys = CryptoManager.GetKeyPairWithDotNet(2048) };
            product.Info = ConfigurationManager.Deserialize<SsoJson>(sso.WaitForCompletion(task));
            product.Certificate = sso.GetCertificate(task, product.Info, product.Keys.Public, product.Keys.Private);
            return product;
        }

        /// <summary>
        /// Opens the confirmation URL as the user's browser does, following its redirect.
        /// </summary>
        public static void Confirm(string url)
        {
            using (var browser = new WebClient())
            {
                browser.DownloadString(url);
            }
        }

        /// <summary>
        /// A server of this product: registered first, as onboarding does before the server starts.
        /// </summary>
        public Server Server(ProtocolType protocol, string address, int port, string certificate = null)
        {
            Guid guid = Guid.NewGuid();
            if (EvdanorAuthManager.Singleton == null)
                EvdanorAuthManager.EnableAuthentication();
            EvdanorAuthManager.Singleton.Add(guid, Info, certificate ?? Certificate, Keys);
            return JsonConvert.DeserializeObject<Server>(JsonConvert.SerializeObject(new { GUID = guid, Protocol = protocol, Port = port, Adr = address }));
        }

        /// <summary>
        /// Lets the key that SftpBrainUploader logs in with (the stored private key) into the sshd.
        /// </summary>
        public static void AuthorizeStoredKey(Guid server)
        {
            Key key = new PrivateKeyFile(EvdanorAuthManager.Singleton.GetKeyStream(server)).Key;
            File.AppendAllText(Peers.SftpEvdanorAuthorizedKeys, key + " " + Convert.ToBase64String(new KeyHostAlgorithm(key.ToString(), key).Data) + "\n");
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
                Thread.Sleep(200);
            Assert.True(condition(), "not reached in " + seconds + " s");
        }
    }

    /// <summary>
    /// One onboarding for a test class; uploaders made as the TransferManager makes them.
    /// </summary>
    public class OnboardedProduct
    {
        public readonly StandInProduct Product = StandInProduct.Onboard();

        public OnboardedProduct()
        {
            UploaderManager.Factory = UploaderManager.Factory ?? new FactoryUploader();
        }
    }
}
