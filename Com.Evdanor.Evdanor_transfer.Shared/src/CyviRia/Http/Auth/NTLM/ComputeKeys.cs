using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyviRia.Security.Crypto;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Various ways of deriving keys from information exchanged in a <see cref="NtlmMessages.AuthenticateMessage"/>
    /// </summary>
    public static class ComputeKeys
    {
        /// <summary>
        /// Each magic constant keeps its trailing NUL, so the key derivations hash it too; dropping
        /// it would yield keys the server does not compute.
        /// </summary>
        public static readonly byte[] CLIENT_SIGNING = Encoding.ASCII.GetBytes("session key to client-to-server signing key magic constant\0");
        public static readonly byte[] SERVER_SIGNING = Encoding.ASCII.GetBytes("session key to server-to-client signing key magic constant\0");
        public static readonly byte[] CLIENT_SEALING = Encoding.ASCII.GetBytes("session key to client-to-server sealing key magic constant\0");
        public static readonly byte[] SERVER_SEALING = Encoding.ASCII.GetBytes("session key to server-to-client sealing key magic constant\0");

        /// <summary>
        /// Computes key exchange for implicit signature and sealing when using NTLMv1
        /// </summary>
        /// <param name="negotiateFlags">Flags negotiated between server and client</param>
        /// <param name="sessionBasedKey">NTLMv1 session base key (16 bytes)</param>
        /// <param name="serverChallenge">Challenge sent by server</param>
        /// <param name="lmResponse">Encoded LM response sent by client</param>
        /// <param name="lmHash">LAN Manager password</param>
        /// <returns>Exchange key</returns>
        public static byte[] ExchangeKeyNtlmV1(uint negotiateFlags, byte[] sessionBasedKey, byte[] serverChallenge, byte[] lmResponse, byte[] lmHash)
        {
            // Flag order decides the result: extended session security wins over LM_KEY, which
            // wins over NTLM_KEY, even when several are set.
            if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_NegotiateExtendedSecurity) != 0) // Check for extended session security
            {
                /* Algorithm :
                 * HMAC_MD5(session base key, concatenate(server challenge, first 8 bytes of LM response)) 
                 */
                var hmac = new HMACMD5(sessionBasedKey);

                // The HMAC input is 8 challenge bytes plus at most 8 LM response bytes, so 16
                // bytes when both are full length; the result is always 16 bytes.
                return hmac.ComputeHash(serverChallenge.Concat(lmResponse.Take(8)).ToArray());
            }
            else if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_NegotiateLanManagerKey) != 0) // Check for LM session key negotiation
            {
                /* Algorithm : 
                 * concatenate(
                 *      DES(LM password first 7 bytes, first 8 bytes of LM response),
                 *      DES(LM password last byte + BDBDBDBDBDBD, first 8 bytes of LM response))
                 */

                var key = Hash.DES(lmHash.Take(7).ToArray(), lmResponse.Take(8).ToArray());

                // Takes lmHash[7], so lmHash needs at least 8 bytes; the six 0xBD bytes fill the
                // second 7-byte DES key.
                var key2 = Hash.DES(new byte[] { lmHash[7], 0xbd, 0xbd, 0xbd, 0xbd, 0xbd, 0xbd }, lmResponse.Take(8).ToArray());

                // Two 8-byte DES outputs give a 16-byte exchange key.
                return key.Concat(key2).ToArray();
            }
            else if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_RequestNonNTSessionKey) != 0) // Check for NTLM session key negotiation
            {
                /* Algorithm :
                 * concatenate(
                 *      LM password first 8 bytes,
                 *      8 zero bytes)
                 */
                return lmHash.Take(8).Concat(NTLM_BASE.ZeroedBytes(8)).ToArray();
            }
            else // no key exchange algorithm
            {
                // With none of the three flags set, the session base key is used unchanged.
                return sessionBasedKey;
            }
        }

        /// <summary>
        /// Computes key exchange for implicit signature and sealing when using NTLMv2
        /// </summary>
        /// <param name="sessionBasedKey">NTLMv2 session base key (16 bytes)</param>
        /// <returns>Exchange key</returns>
        /// Currently, we don't handle key exchange scheme, so this function is pretty useless
        public static byte[] ExchangeKeyNtlmV2(byte[] sessionBasedKey)
        {
            // Returns the same array instance, so changes to the result also change the caller's
            // key.
            return sessionBasedKey;
        }

        /// <summary>
        /// Gets sign key to sign the NTLM message
        /// </summary>
        /// <param name="exportedSessionKey">Key computed from session base key and exchanged in authentication message</param>
        /// <param name="magic">Magic constant</param>
        /// <returns>Key used to sign</returns>
        public static byte[] GetSignKey(byte[] exportedSessionKey, byte[] magic)
        {
            /* Algorithm :
             * MD5(concatenate(exported session key, magic)) 
             */
            return Hash.MD5(exportedSessionKey.Concat(magic).ToArray());
        }

        /// <summary>
        /// Gets seal key to seal the NTLM message
        /// </summary>
        /// <param name="negotiateFlags">Flags negotiated between server and client</param>
        /// <param name="exportedSessionKey">Key computed from session base key and exchanged in authentication message</param>
        /// <param name="magic">Magic constant</param>
        /// <returns>Key used to seal</returns>
        public static byte[] GetSealKey(uint negotiateFlags, byte[] exportedSessionKey, byte[] magic)
        {
            // Same precedence as ExchangeKeyNtlmV1: extended session security is checked before
            // LM_KEY.
            if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_NegotiateExtendedSecurity) != 0)
            {
                return GetSealKeyNtlm2(negotiateFlags, exportedSessionKey, magic);
            }
            else if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_NegotiateLanManagerKey) != 0)
            {
                return GetSealKeyNtlm1(negotiateFlags, exportedSessionKey);
            }
            else
            {
                // With neither flag set, the exported key is the seal key as is, with no magic
                // constant mixed in.
                return exportedSessionKey;
            }
        }

        /// <summary>
        /// Generates key so it matches the seal key when using NTLMv1
        /// </summary>
        /// <param name="negotiateFlags">Flags negotiated between server and client</param>
        /// <param name="exportedSessionKey">Key computed from session base key and exchanged in authentication message</param>
        /// <returns></returns>
        private static byte[] GetSealKeyNtlm1(uint negotiateFlags, byte[] exportedSessionKey)
        {
            // The LM key is never used in full: 128 does not count here, only 56 or else 40 bits.
            if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_Negotiate56) != 0)
            {
                // 56-bit: 7 key bytes plus 0xA0 gives an 8-byte key.
                return exportedSessionKey.Take(7).Concat(new byte[] { 0xa0 }).ToArray();
            }
            else
            {
                // 40-bit fallback: 5 key bytes plus three fixed bytes gives 8 bytes.
                return exportedSessionKey.Take(5).Concat(new byte[] { 0xe5, 0x38, 0xb0 }).ToArray();
            }
        }

        /// <summary>
        /// Returns the seal key when using NTLMv2
        /// </summary>
        /// <param name="negotiateFlags">Flags negotiated between server and client</param>
        /// <param name="exportedSessionKey">Key computed from session base key and exchanged in authentication message</param>
        /// <param name="magic">Magic constant</param>
        /// <returns>Key used to seal</returns>
        private static byte[] GetSealKeyNtlm2(uint negotiateFlags, byte[] exportedSessionKey, byte[] magic)
        {
            byte[] seal;

            // Key truncation: 16 bytes for 128-bit, 7 for 56-bit, else 5; MD5 then always gives 16
            // bytes.
            if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_Negotiate128) != 0)
            {
                seal = exportedSessionKey;
            }
            else if ((negotiateFlags & (uint)NTLM_FLAGS.NTLM_Negotiate56) != 0)
            {
                seal = exportedSessionKey.Take(7).ToArray();
            }
            else
            {
                seal = exportedSessionKey.Take(5).ToArray();
            }

            // The magic constant selects the direction, client-to-server or server-to-client.
            return Hash.MD5(seal.Concat(magic).ToArray());
        }
    }
}
