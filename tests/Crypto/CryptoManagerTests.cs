/*
 * Tests CryptoManager's key pair, which GenerateKeys writes as a file in the application folder.
 * Data is encrypted in one AppDomain and decrypted in another that starts with no key loaded, and
 * then in the other direction. The file also tests that an authentication challenge is tied to its
 * password and expires. It checks that keys survive conversion to PEM and back, and that a PKCS#10
 * request is signed and puts the given user and product in its subject.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The control API's key pair, kept beside the program, and the PEM and PKCS#10 helpers.
    /// </summary>
    [Collection("ProgramFolder")]
    public class CryptoManagerTests
    {
        /// <summary>
        /// Runs in another AppDomain, which has no key in memory and reads the key file as the
        /// interface's process does.
        /// </summary>
        public class SecondProcess : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the second AppDomain, so the key used here has to be read from the key
            /// file in that domain.
            /// </summary>
            public byte[] Decrypt(byte[] data)
            {
                return CryptoManager.DecryptWithPrivate(data);
            }

            public byte[] Encrypt(byte[] data)
            {
                return CryptoManager.EncryptWithPublic(data);
            }
        }

        private static T InSecondProcess<T>(Func<SecondProcess, T> action)
        {
            // The new domain copies the current setup, so its ApplicationBase, and with it the
            // folder that holds the key file, is the test's own.
            AppDomain domain = AppDomain.CreateDomain("second process", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // SecondProcess derives from MarshalByRefObject, so other is a proxy and each call
                // on it runs inside the new domain.
                var other = (SecondProcess)domain.CreateInstanceAndUnwrap(typeof(SecondProcess).Assembly.FullName, typeof(SecondProcess).FullName);
                return action(other);
            }
            finally
            {
                // Unloading throws away everything the domain loaded, so each call of
                // InSecondProcess starts with no key in memory.
                AppDomain.Unload(domain);
            }
        }

        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            secure.FromString(text);
            return secure;
        }

        [Fact]
        public void PayloadsOfSeveralKilobytesRoundTripThroughTheKeyFile()
        {
            CryptoManager.GenerateKeys();
            // Single fails if the folder holds no .key file or more than one, so GenerateKeys must
            // leave exactly one. The file must not contain a clear-text PEM private key.
            string keyFile = Directory.GetFiles(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "*.key").Single();
            Assert.DoesNotContain("PRIVATE KEY", File.ReadAllText(keyFile));

            // 6000 bytes is far more than one RSA block at any usual key size, so this tests how
            // the methods handle long payloads. The fixed seed 4 gives the same payload on every
            // run.
            var payload = new byte[6000];
            new Random(4).NextBytes(payload);

            byte[] encrypted = CryptoManager.EncryptWithPublic(payload);
            Assert.Equal(payload, InSecondProcess(other => other.Decrypt(encrypted)));

            byte[] fromOther = InSecondProcess(other => other.Encrypt(payload));
            Assert.Equal(payload, CryptoManager.DecryptWithPrivate(fromOther));
        }

        [Fact]
        public void ChallengeIsAcceptedOnlyWithItsPasswordAndWhileFresh()
        {
            CryptoManager.GenerateKeys();
            string challenge = AuthenticationChallenge.GenerateAuthenticationChallenge(Secure("network secret"));

            // Verification passes by returning without throwing; a different password must make it
            // throw.
            AuthenticationChallenge.VerifyAuthenticationChallenge(Secure("network secret"), challenge);
            Assert.Throws<Exception>(() => AuthenticationChallenge.VerifyAuthenticationChallenge(Secure("another one"), challenge));

            int validity = AuthenticationChallenge.challengeValidity;
            try
            {
                // The 600 ms sleep must outlast the shortened validity of 300, so the correct
                // password is refused once the challenge is stale. The original validity is
                // restored in finally.
                AuthenticationChallenge.challengeValidity = 300;
                System.Threading.Thread.Sleep(600);
                Assert.Throws<Exception>(() => AuthenticationChallenge.VerifyAuthenticationChallenge(Secure("network secret"), challenge));
            }
            finally
            {
                AuthenticationChallenge.challengeValidity = validity;
            }
        }

        [Fact]
        public void KeyPairSurvivesThePemRoundTrip()
        {
            var pair = CryptoManager.GetKeyPairWithDotNet(1024);

            // BouncyCastle key parameters compare their key values, so these checks show that
            // ToPem and FromPem lose nothing for either half of the pair.
            Assert.Equal(pair.Private, pair.Private.ToPem().FromPem());
            Assert.Equal(pair.Public, pair.Public.ToPem().FromPem());
        }

        [Fact]
        public void CertificationRequestIsSignedAndNamesUserAndProduct()
        {
            var pair = CryptoManager.GetKeyPairWithDotNet(1024);
            string pem = CryptoManager.GeneratePkcs10CertificationRequestUserAndProduct("jane@example.org", "product-42", pair.Public, pair.Private);

            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", pem);
            // PemToBytes removes the PEM armour so that the DER can be parsed. Verify checks the
            // request's signature against the public key the request carries.
            var request = new Pkcs10CertificationRequest(pem.PemToBytes());
            Assert.True(request.Verify());
            Assert.Equal(pair.Public, request.GetPublicKey());
            X509Name subject = request.GetCertificationRequestInfo().Subject;
            // The subject must hold exactly one CN, the user, and one OU, the product.
            Assert.Equal(new[] { "jane@example.org" }, subject.GetValueList(X509Name.CN).Cast<string>());
            Assert.Equal(new[] { "product-42" }, subject.GetValueList(X509Name.OU).Cast<string>());

            // With null keys the method still returns a request that verifies, so it produces a
            // key pair of its own.
            var withoutKeys = new Pkcs10CertificationRequest(CryptoManager.GeneratePkcs10CertificationRequestUserAndProduct("u", "p", null, null).PemToBytes());
            Assert.True(withoutKeys.Verify());
        }
    }
}
