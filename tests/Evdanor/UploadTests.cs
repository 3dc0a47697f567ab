using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The stand-in's product uploads with its certificate (HttpsEvdanor) and with its key (SftpEvdanor).
    /// </summary>
    public class UploadTests : IClassFixture<OnboardedProduct>
    {
        private readonly StandInProduct _product;

        public UploadTests(OnboardedProduct onboarded)
        {
            _product = onboarded.Product;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each call yields a new file name.
        /// The content includes the full path, so no two files share content.
        /// </summary>
        private static string NewFile(string prefix)
        {
            string file = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ".mac");
            File.WriteAllText(file, "evdanor upload " + file);
            return file;
        }

        private static void Upload(Server server, string file)
        {
            // The using block disposes the uploader once the upload returns or throws. Each upload
            // runs under a new child of the root task.
            using (IUploader uploader = UploaderManager.Factory.MakeUploader(server))
            {
                uploader.Upload(BrainTask.Root.AddBrainTask("Upload test"), file, 1);
            }
        }

        [Fact]
        public void HttpsEvdanorUploadsWithTheProductCertificateAfterA503()
        {
            Server server = _product.Server(ProtocolType.HttpsEvdanor, "localhost", Peers.StandInMutualTls);
            string file = NewFile("busy-");
            Upload(server, file);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Peers.Received, Path.GetFileName(file))));
        }

        [Fact]
        public void ACertificateOfAnotherCaIsRefused()
        {
            // Issuer and subject are the same name, so the certificate is self-signed with the
            // product's private key and carries the product's public key. The CN holds the user
            // and the OU holds the product id.
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=" + _product.Info.User + ", OU=" + _product.Info.ProductId);
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Valid from a day ago to 300 days ahead, so the failure cannot come from the
            // certificate's validity dates.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(300));
            generator.SetPublicKey(_product.Keys.Public);
            var pem = new StringWriter();
            new PemWriter(pem).WriteObject(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _product.Keys.Private)));
            // The PEM text is passed as the server's certificate in place of the one the product
            // was given.
            Server server = _product.Server(ProtocolType.HttpsEvdanor, "localhost", Peers.StandInMutualTls, pem.ToString());

            string file = NewFile("refused-");
            // The exception's message must mention "secure HTTPS", and no file may reach the
            // received folder.
            Assert.Contains("secure HTTPS", Assert.ThrowsAny<Exception>(() => Upload(server, file)).Message);
            Assert.False(File.Exists(Path.Combine(Peers.Received, Path.GetFileName(file))));
        }

        [Fact]
        public void SftpEvdanorLogsInAsTheProductWithItsKeyIntoUpload()
        {
            Server server = _product.Server(ProtocolType.SftpEvdanor, "127.0.0.1", Peers.SftpEvdanor);
            StandInProduct.AuthorizeStoredKey(server.Guid);
            string file = NewFile("sftp-");
            Upload(server, file);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Peers.SftpEvdanorRoot, "upload", Path.GetFileName(file))));
            // After the login, the auth manager holds a key fingerprint for this server's GUID.
            Assert.NotNull(EvdanorAuthManager.Singleton.GetKeyFingerprint(server.Guid));
        }
    }
}
