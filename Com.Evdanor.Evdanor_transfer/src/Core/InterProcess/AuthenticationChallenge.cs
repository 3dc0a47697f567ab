/*
 * Builds and checks a time-limited password challenge between processes. The generator packs the
 * current time as 8 bytes, followed by the UTF-8 bytes of the protected password text, encrypts
 * the whole with the public key and Base64-encodes it. The verifier reverses these steps with the
 * private key and throws on a stale time or a mismatching password, so both sides must keep the
 * same byte layout and protection scope.
 */
namespace Com.Evdanor.Evdanor_transfer.Core.InterProcess
{
    using System;
    using System.Linq;
    using System.Security;
    using System.Text;

    using Com.Evdanor.Evdanor_transfer.Utils;

    public class AuthenticationChallenge
    {
        /// <summary>
        /// Lifetime of a challenge in milliseconds: one made at time t passes only while t + 5000
        /// ms is not earlier than the verifier's current time.
        /// </summary>
        public static int challengeValidity = 5000;

        public static void VerifyAuthenticationChallenge(SecureString networkPassord, string clientChallenge)
        {
            try
            {
                var bytes = CryptoManager.DecryptWithPrivate(Convert.FromBase64String(clientChallenge));
                // The first 8 bytes hold the DateTime.ToBinary value written by
                // GenerateAuthenticationChallenge.
                if (DateTime.FromBinary(BitConverter.ToInt64(bytes, 0))
                    .AddMilliseconds(challengeValidity) < DateTime.Now)
                {
                    throw new Exception(
                        "[VerifyAuthenticationChallenge] Client authentication failed to validate the date challenge !");
                }
                else
                {
                    using (var b = new SecureString())
                    {
                        // Everything after the 8-byte time prefix is the protected password text.
                        var bytesPassword = bytes.Skip(8)
                            .ToArray();
                        b.FromString(
                            WindowsProtectionManager.Unprotect(Encoding.UTF8.GetString(bytesPassword),
                                System.Security.Cryptography.DataProtectionScope.LocalMachine));

                        if (!networkPassord.IsEqualTo(b))
                            throw new Exception(
                                "[VerifyAuthenticationChallenge] Client authentication failed to validate the password challenge !");
                    }
                }
            }
            finally
            {
                // Runs whether verification succeeds or throws.
                GC.Collect();
            }
        }

        public static string GenerateAuthenticationChallenge(SecureString networkPassord)
        {
            try
            {
                var date = DateTime.Now;
                var bytesDate = BitConverter.GetBytes(date.ToBinary());

                var bytesPassword = Encoding.UTF8.GetBytes(WindowsProtectionManager
                    .Protect(networkPassord.ToUnsecureString(), System.Security.Cryptography.DataProtectionScope.LocalMachine));

                var total = bytesDate.Concat(bytesPassword)
                    .ToArray();
                return Convert.ToBase64String(CryptoManager.EncryptWithPublic(total));
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
