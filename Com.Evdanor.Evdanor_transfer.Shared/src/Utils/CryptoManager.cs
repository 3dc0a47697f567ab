using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// RSA key pair of the control API (service and interface), PEM helpers, certificate requests
    /// and validation of server certificates.
    /// </summary>
    public static class CryptoManager
    {
        /// <summary>
        /// File beside the program holding the control API key pair as PEM, protected with DPAPI
        /// for the local machine, so that a client process of another user can read it.
        /// </summary>
        private const string KeyFileName = "evdanor-transfer_com.key";
        private const int KeySize = 2048;

        /// <summary>
        /// The pair made by GenerateKeys in this process; other processes read the file at each use,
        /// so they follow a service that restarted with new keys.
        /// </summary>
        private static AsymmetricCipherKeyPair _keys;

        /// <summary>
        /// Whether certificates of HttpsEvdanor servers are checked (otherwise they are accepted).
        /// </summary>
        public static bool AcceptEvdanorCertificateCheck { get; set; } = true;

        /// <summary>
        /// Whether a chain whose only faults are an unknown or offline revocation status is accepted.
        /// </summary>
        public static bool AcceptOutdatedCrl { get; set; } = false;

        private static string KeyFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, KeyFileName); }
        }

        private static AsymmetricCipherKeyPair Keys
        {
            get
            {
                if (_keys != null)
                    return _keys;
                string pem = WindowsProtectionManager.Unprotect(File.ReadAllText(KeyFile), DataProtectionScope.LocalMachine);
                return (AsymmetricCipherKeyPair)new PemReader(new StringReader(pem)).ReadObject();
            }
        }

        /// <summary>
        /// Makes a new key pair for the control API and saves it beside the program.
        /// </summary>
        public static void GenerateKeys()
        {
            AsymmetricCipherKeyPair keys = GetKeyPairWithDotNet(KeySize);
            File.WriteAllText(KeyFile, WindowsProtectionManager.Protect(keys.Private.ToPem(), DataProtectionScope.LocalMachine));
            _keys = keys;
        }

        /// <summary>
        /// Encrypts data of any length with the control API's public key (RSA OAEP, block by block).
        /// </summary>
        public static byte[] EncryptWithPublic(byte[] data)
        {
            return ProcessBlocks(true, Keys.Public, data);
        }

        /// <summary>
        /// Decrypts what EncryptWithPublic produced, with the control API's private key.
        /// </summary>
        public static byte[] DecryptWithPrivate(byte[] data)
        {
            return ProcessBlocks(false, Keys.Private, data);
        }

        private static byte[] ProcessBlocks(bool encrypt, AsymmetricKeyParameter key, byte[] data)
        {
            var cipher = new OaepEncoding(new RsaEngine());
            cipher.Init(encrypt, key);
            // Encryption takes at most GetInputBlockSize bytes per block and gives a whole key
            // length; decryption takes back one key length per block.
            int blockSize = cipher.GetInputBlockSize();
            using (var output = new MemoryStream())
            {
                for (int offset = 0; offset < data.Length; offset += blockSize)
                {
                    byte[] block = cipher.ProcessBlock(data, offset, Math.Min(blockSize, data.Length - offset));
                    output.Write(block, 0, block.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// RSA key pair made by .NET's provider, converted for BouncyCastle.
        /// </summary>
        public static AsymmetricCipherKeyPair GetKeyPairWithDotNet(int bits)
        {
            using (var rsa = new RSACryptoServiceProvider(bits))
            {
                rsa.PersistKeyInCsp = false;
                return DotNetUtilities.GetRsaKeyPair(rsa);
            }
        }

        /// <summary>
        /// PEM PKCS#10 request whose subject names the user (CN) and the product (OU). Without keys,
        /// a new pair is made for it.
        /// </summary>
        public static string GeneratePkcs10CertificationRequestUserAndProduct(string user, string productId, AsymmetricKeyParameter pubKey, AsymmetricKeyParameter priKey)
        {
            if (pubKey == null || priKey == null)
            {
                AsymmetricCipherKeyPair pair = GetKeyPairWithDotNet(KeySize);
                pubKey = pair.Public;
                priKey = pair.Private;
            }
            var subject = new X509Name(new List<DerObjectIdentifier> { X509Name.CN, X509Name.OU }, new List<string> { user, productId });
            var request = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", priKey), subject, pubKey, new DerSet());
            return WritePem(request);
        }

        /// <summary>
        /// Https (and any other protocol): the chain must be valid, or only lack its revocation status
        /// while AcceptOutdatedCrl. HttpsUnsecure: any certificate. HttpsEvdanor: as Https while
        /// AcceptEvdanorCertificateCheck, any certificate otherwise.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors, IServerConfiguration conf)
        {
            if (conf.Protocol == ProtocolType.HttpsUnsecure)
                return true;
            if (conf.Protocol == ProtocolType.HttpsEvdanor && !AcceptEvdanorCertificateCheck)
                return true;
            if (errors == SslPolicyErrors.None)
                return true;

            const X509ChainStatusFlags revocation = X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
            if (AcceptOutdatedCrl && errors == SslPolicyErrors.RemoteCertificateChainErrors && chain != null
                && chain.ChainStatus.Length > 0 && chain.ChainStatus.All(status => (status.Status & ~revocation) == X509ChainStatusFlags.NoError))
                return true;

            LoggerManager.Log.Warning("Certificate of " + conf.UrlHost + " refused : " + errors + " "
                + string.Join(", ", (chain?.ChainStatus ?? new X509ChainStatus[0]).Select(status => status.Status)));
            return false;
        }

        #region PEM

        public static string ToPem(this AsymmetricKeyParameter key)
        {
            return WritePem(key);
        }

        /// <summary>
        /// Reads a PEM key; for a private key PEM (which holds the pair) the private key is returned.
        /// </summary>
        public static AsymmetricKeyParameter FromPem(this string pem)
        {
            object read = new PemReader(new StringReader(pem)).ReadObject();
            return read as AsymmetricKeyParameter ?? ((AsymmetricCipherKeyPair)read).Private;
        }

        /// <summary>
        /// DER content of the first PEM object (e.g. a certificate).
        /// </summary>
        public static byte[] PemToBytes(this string pem)
        {
            return new PemReader(new StringReader(pem)).ReadPemObject().Content;
        }

        private static string WritePem(object obj)
        {
            using (var writer = new StringWriter())
            {
                var pemWriter = new PemWriter(writer);
                pemWriter.WriteObject(obj);
                pemWriter.Writer.Flush();
                return writer.ToString();
            }
        }

        #endregion
    }
}
