/*
 * Checks CryptoManager's server-certificate rule for each protocol, its tolerance of an unknown
 * revocation status, and CryptoEvdanorSignature's rejection of files without a valid signature.
 * Each test saves the static CryptoManager switch it changes and restores it in a finally block,
 * because the switch is process-wide. The generated CA is also removed from the current user's
 * root store. Certificates are built with BouncyCastle and converted to X509Certificate2 through
 * their DER encoding, so that .NET's X509Chain can build and judge them.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using CyviRia.Security.Crypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Server certificates by protocol, and the signature check of downloaded installers.
    /// </summary>
    [Collection("ProgramFolder")]
    public class CertificateValidationTests
    {
        /// <summary>
        /// Calls ValidateServerCertificate the way the TLS callback would, with a configuration
        /// that has only a protocol and a host. Sender and certificate are null, so the cases below
        /// vary only the protocol, the chain and the policy errors.
        /// </summary>
        private static bool Validate(ProtocolType protocol, X509Chain chain, SslPolicyErrors errors)
        {
            var conf = new SimpleServerConfiguration { Protocol = protocol, UrlHost = "localhost" };
            return CryptoManager.ValidateServerCertificate(null, null, chain, errors, conf);
        }

        /// <summary>
        /// A CA and a leaf whose CRL can not be fetched; with the CA trusted for the current user,
        /// Mono's chain reports only RevocationStatusUnknown.
        /// </summary>
        private static (X509Certificate2 ca, X509Certificate2 leaf) MakeCaAndLeaf()
        {
            AsymmetricCipherKeyPair caKeys = CryptoManager.GetKeyPairWithDotNet(1024);
            // The GUID makes each call's CA name distinct, so the store's add and remove below
            // affect only this run's certificate.
            var caName = new X509Name("CN=Evdanor Transfer test CA " + Guid.NewGuid());
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(caName);
            generator.SetSubjectDN(caName);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(caKeys.Public);
            // The critical BasicConstraints(true) marks the certificate as a CA, which lets the
            // chain accept it as the leaf's issuer.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            var ca = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKeys.Private));

            generator = new X509V3CertificateGenerator();
            // The leaf names the CA as issuer and is signed with the CA's private key. The leaf's
            // own key pair is discarded, because only its public key goes into the certificate.
            generator.SetSerialNumber(BigInteger.Two);
            generator.SetIssuerDN(caName);
            generator.SetSubjectDN(new X509Name("CN=localhost"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(CryptoManager.GetKeyPairWithDotNet(1024).Public);
            // The distribution point gives the chain a revocation source to try, so online
            // checking ends in an unknown status rather than a revoked one.
            var crl = new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, "http://127.0.0.1:9/ca.crl")));
            generator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(crl, null, null) }));
            var leaf = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKeys.Private));

            // Only the DER encoding crosses to .NET, so neither certificate carries a private key,
            // and the chain does not need one.
            return (new X509Certificate2(ca.GetEncoded()), new X509Certificate2(leaf.GetEncoded()));
        }

        private static X509Chain BuildChain(X509Certificate2 ca, X509Certificate2 leaf)
        {
            var chain = new X509Chain();
            // Online mode makes the chain try the CRL. ExtraStore lets it find the CA as issuer
            // without trusting it, so until the CA is in the root store the chain also ends at an
            // untrusted root.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.ExtraStore.Add(ca);
            chain.Build(leaf);
            return chain;
        }

        [Fact]
        public void EachProtocolAppliesItsOwnRule()
        {
            bool evdanorCheck = CryptoManager.AcceptEvdanorCertificateCheck;
            try
            {
                // For Https only SslPolicyErrors.None passes; a name mismatch or a missing
                // certificate fails. HttpsUnsecure accepts chain and name errors together.
                Assert.True(Validate(ProtocolType.Https, null, SslPolicyErrors.None));
                Assert.False(Validate(ProtocolType.Https, null, SslPolicyErrors.RemoteCertificateNameMismatch));
                Assert.False(Validate(ProtocolType.Https, null, SslPolicyErrors.RemoteCertificateNotAvailable));
                Assert.True(Validate(ProtocolType.HttpsUnsecure, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));

                // For HttpsEvdanor, chain errors fail while AcceptEvdanorCertificateCheck is true
                // and are accepted once it is false.
                CryptoManager.AcceptEvdanorCertificateCheck = true;
                Assert.True(Validate(ProtocolType.HttpsEvdanor, null, SslPolicyErrors.None));
                Assert.False(Validate(ProtocolType.HttpsEvdanor, null, SslPolicyErrors.RemoteCertificateChainErrors));
                CryptoManager.AcceptEvdanorCertificateCheck = false;
                Assert.True(Validate(ProtocolType.HttpsEvdanor, null, SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                CryptoManager.AcceptEvdanorCertificateCheck = evdanorCheck;
            }
        }

        [Fact]
        public void AcceptOutdatedCrlToleratesAnUnknownRevocationOnly()
        {
            var (ca, leaf) = MakeCaAndLeaf();
            bool outdatedCrl = CryptoManager.AcceptOutdatedCrl;
            try
            {
                CryptoManager.AcceptOutdatedCrl = true;
                // Even with the switch on, this chain also has an untrusted root, so its errors
                // are more than an unknown revocation and validation fails.
                Assert.False(Validate(ProtocolType.Https, BuildChain(ca, leaf), SslPolicyErrors.RemoteCertificateChainErrors));

                // Trusting the CA for the current user leaves the unknown revocation as the
                // chain's only problem. The chain is rebuilt after the Add so that it sees the new
                // root.
                var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(ca);
                try
                {
                    X509Chain chain = BuildChain(ca, leaf);
                    Assert.True(Validate(ProtocolType.Https, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                    // A name mismatch on top of the tolerated chain error still fails. Turning the
                    // switch off makes the same chain fail again.
                    Assert.False(Validate(ProtocolType.Https, chain, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
                    CryptoManager.AcceptOutdatedCrl = false;
                    Assert.False(Validate(ProtocolType.Https, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                }
                finally
                {
                    // Removed in finally so that the user's root store does not keep this CA after
                    // the test.
                    store.Remove(ca);
                    store.Close();
                }
            }
            finally
            {
                CryptoManager.AcceptOutdatedCrl = outdatedCrl;
            }
        }

        [Fact]
        public void UnsignedFilesFailTheSignatureCheck()
        {
            // A random temporary name with an installer extension and plain text content. The
            // second file checked is the assembly holding CryptoManager, a real assembly file that
            // the check must also reject.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".msi");
            File.WriteAllText(file, "not an installer");
            try
            {
                Assert.False(CryptoEvdanorSignature.CheckFileSignature(file));
                Assert.False(CryptoEvdanorSignature.CheckFileSignature(typeof(CryptoManager).Assembly.Location));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
