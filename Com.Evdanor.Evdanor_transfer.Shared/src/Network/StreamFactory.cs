/*
 * Opens a connection for a server configuration and returns a stream over it. Https and
 * HttpsUnsecure get a TLS stream. HttpsEvdanor gets a mutually authenticated TLS stream that
 * presents the product's client key and certificate. Any other protocol gets the plain TCP stream.
 * In every TLS case the server certificate goes through CryptoManager.ValidateServerCertificate
 * with the configuration, and handshake failures are rethrown with context and the original as
 * inner exception.
 */
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Tool to get a Stream (Network or File) from a server configuration
    /// </summary>
    public class StreamFactory : IStreamFactory
    {
        public Stream GetStream(IServerConfiguration configuration, int connectionTimeout)
        {
            ThrottledTcpClient tcpClient = configuration.GetTcpClient(connectionTimeout);
            SslStream stream;
            switch (configuration.Protocol)
            {
                case ProtocolType.Https:
                case ProtocolType.HttpsUnsecure:
                    stream = tcpClient.GetSslStream(
                        (sender, certificate, chain, sslPolicyErrors) => CryptoManager.ValidateServerCertificate(sender, certificate, chain, sslPolicyErrors, configuration));

                    try
                    {
                        // The host taken from UrlHost is the name checked against the server
                        // certificate, null means no client certificate, and the final true turns
                        // on certificate revocation checking.
                        stream.AuthenticateAsClient(HttpTools.GetHost(configuration.UrlHost), null, TlsVersionSelector.AllowedTls, true);
                    }
                    catch (System.Exception e)
                    {
                        throw new System.Exception("Failed setting up a secure HTTPS connections, see inner exception for more details\r\n", e);
                    }

                    return stream;
                case ProtocolType.HttpsEvdanor:

                    X509Certificate2 certif;
                    X509Certificate2Collection certs;
                    try
                    {
                        stream = tcpClient.GetSslStream(
                        (sender, certificate, chain, sslPolicyErrors) => CryptoManager.ValidateServerCertificate(sender, certificate, chain, sslPolicyErrors, configuration));

                        // The pair goes through PKCS#12: under Mono, CopyWithPrivateKey drops a key
                        // whose D, DP, DQ or InverseQ has a leading zero byte (a few keys in a hundred).
                        var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                        // Key and certificate are looked up by the configuration's Guid; if either
                        // is missing or unreadable, the catch below turns it into the "not set
                        // yet" error.
                        store.SetKeyEntry("", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(EvdanorAuthManager.Singleton.GetKey(configuration.Guid).Private),
                            new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(CryptoManager.PemToBytes(EvdanorAuthManager.Singleton.GetCert(configuration.Guid)))) });
                        using (var pfx = new MemoryStream())
                        {
                            store.Save(pfx, new char[0], new Org.BouncyCastle.Security.SecureRandom());
                            // Loading the saved PKCS#12 bytes gives an X509Certificate2 that
                            // carries the private key for the handshake.
                            certif = new X509Certificate2(pfx.ToArray(), "");
                        }
                    }
                    catch (System.Exception e)
                    {
                        throw new System.Exception("Certificate for the inputed server is not set yet ! You may need to wait a bit more ...\r\n", e);
                    }
                    // A missing private key is only logged here; the handshake still runs, and the
                    // mutual-authentication check below is what rejects it.
                    if (!certif.HasPrivateKey)
                    {
                        Logging.LoggerManager.Log.Info("No private key in certificate");
                    }
                    certs = new X509Certificate2Collection(new[] { certif });

                    try
                    {
                        Logging.LoggerManager.Log.Write(Logging.LoggerLevel.MegaTrace, "[TLS] : Authenticating as client to : " + HttpTools.GetHost(configuration.UrlHost));
                        // Differs from the plain Https case in presenting the client certificate
                        // and in using the Evdanor TLS version set.
                        stream.AuthenticateAsClient(HttpTools.GetHost(configuration.UrlHost), certs, TlsVersionSelector.AllowedEvdanorTls, true);
                    }
                    catch (System.Exception e)
                    {
                        throw new System.Exception("Failed setting up a secure HTTPS connections, see inner exception for more details\r\n", e);
                    }
                    // A handshake can succeed without the server taking the client certificate;
                    // this check turns that case into a failure.
                    if (!stream.IsMutuallyAuthenticated)
                    {
                        throw new System.Exception("Failed to get both client and server to authenticate !");
                    }
                    return stream;
                default: //Other stream types currently unhandled
                    // No TLS: the raw TCP stream is returned as it is.
                    return tcpClient.GetStream();
            }
        }
    }
}
