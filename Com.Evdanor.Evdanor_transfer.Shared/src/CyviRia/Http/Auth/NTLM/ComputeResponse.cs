using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Utils;
using CyviRia.Security.Crypto;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Computes the challenge responses of an <see cref="NtlmMessages.AuthenticateMessage"/> (MS-NLMP 3.3).
    /// The compatibility level chooses them: 0 and 1 send LM and NTLMv1, 2 sends NTLMv1 only, 3 to 5
    /// send NTLMv2. With NTLMv1, extended session security from the server gives the NTLM2 session response.
    /// </summary>
    public class ComputeResponse
    {
        private static readonly byte[] LmMagic = Encoding.ASCII.GetBytes("KGS!@#$%");

        private readonly string _userName;
        private readonly string _password;
        private readonly string _domainName;
        private readonly NtlmMessages.ChallengeMessage _challenge;
        private readonly int _ntlmCompatibility;

        public ComputeResponse(string userName, string password, string domainName, NtlmMessages.ChallengeMessage challenge, int ntlmCompatibility)
        {
            _userName = userName;
            _password = password;
            _domainName = domainName;
            _challenge = challenge;
            _ntlmCompatibility = ntlmCompatibility;
        }

        private bool IsNtlmV2 => _ntlmCompatibility >= 3;

        private bool IsExtendedSecurity => (_challenge.Flags & (uint)NTLM_FLAGS.NTLM_NegotiateExtendedSecurity) != 0;

        /// <summary>
        /// LmChallengeResponse: LMv2, the NTLM2 session response's client challenge, the NTLMv1 response
        /// (level 2) or LMv1
        /// </summary>
        public byte[] LmChallenge()
        {
            if (IsNtlmV2)
            {
                // With a server timestamp the client sends no LMv2 response (MS-NLMP 3.1.5.1.2).
                if (ServerTimestamp() != null)
                {
                    return NTLM_BASE.ZeroedBytes(24);
                }
                var hmac = new HMACMD5(NtowfV2());
                return hmac.ComputeHash(_challenge.ServerChallenge.Concat(_challenge.ClientChallenge).ToArray()).Concat(_challenge.ClientChallenge).ToArray();
            }
            if (IsExtendedSecurity)
            {
                return _challenge.ClientChallenge.Concat(NTLM_BASE.ZeroedBytes(16)).ToArray();
            }
            if (_ntlmCompatibility == 2)
            {
                return NtlmV1Response();
            }
            return DESL(LmowfV1(), _challenge.ServerChallenge);
        }

        /// <summary>
        /// NtChallengeResponse, the key exchange key (the session base key for NTLMv2) and the AvPairs
        /// sent back, which announce a MIC when the server gave a timestamp
        /// </summary>
        /// <param name="lmChallengeResponse">Result of <see cref="LmChallenge"/>, used by the NTLMv1 key exchange</param>
        public Tuple<byte[], byte[], Cache<ushort, byte[]>> NtChallenge(byte[] lmChallengeResponse)
        {
            if (!IsNtlmV2)
            {
                byte[] sessionBaseKey = Hash.MD4(NtowfV1());
                byte[] keyExchangeKey = ComputeKeys.ExchangeKeyNtlmV1(_challenge.Flags, sessionBaseKey, _challenge.ServerChallenge, lmChallengeResponse, LmowfV1());
                return Tuple.Create(NtlmV1Response(), keyExchangeKey, _challenge.AvMap);
            }

            var avMap = new Cache<ushort, byte[]>();
            if (_challenge.AvMap != null)
            {
                foreach (var pair in _challenge.AvMap.GetPairs())
                {
                    avMap.Set(pair.Key, pair.Value);
                }
            }
            byte[] time = ServerTimestamp();
            if (time != null)
            {
                byte[] flags = avMap.Get(TargetInfo.MSV_AV_FLAGS);
                uint value = (flags == null ? 0 : BitConverter.ToUInt32(flags, 0)) | TargetInfo.MIC_PROVIDED;
                avMap.Set(TargetInfo.MSV_AV_FLAGS, BitConverter.GetBytes(value), true);
            }
            else
            {
                time = BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc());
            }

            // temp = RespType, HiRespType, Z(6), Time, ClientChallenge, Z(4), AvPairs, Z(4)
            byte[] temp = new byte[] { 1, 1 }.Concat(NTLM_BASE.ZeroedBytes(6)).Concat(time).Concat(_challenge.ClientChallenge)
                .Concat(NTLM_BASE.ZeroedBytes(4)).Concat(TargetInfo.Pack(avMap)).Concat(NTLM_BASE.ZeroedBytes(4)).ToArray();
            var hmac = new HMACMD5(NtowfV2());
            byte[] ntProofStr = hmac.ComputeHash(_challenge.ServerChallenge.Concat(temp).ToArray());
            byte[] sessionKey = hmac.ComputeHash(ntProofStr);
            return Tuple.Create(ntProofStr.Concat(temp).ToArray(), ComputeKeys.ExchangeKeyNtlmV2(sessionKey), avMap);
        }

        private byte[] ServerTimestamp()
        {
            return _challenge.AvMap?.Get(TargetInfo.MSV_AV_TIMESTAMP);
        }

        /// <summary>
        /// NTLMv1 response, or the NTLM2 session response under extended session security
        /// </summary>
        private byte[] NtlmV1Response()
        {
            if (IsExtendedSecurity)
            {
                byte[] sessionHash = Hash.MD5(_challenge.ServerChallenge.Concat(_challenge.ClientChallenge).ToArray());
                return DESL(NtowfV1(), sessionHash.Take(8).ToArray());
            }
            return DESL(NtowfV1(), _challenge.ServerChallenge);
        }

        private byte[] NtowfV1()
        {
            return Hash.MD4(Encoding.Unicode.GetBytes(_password));
        }

        private byte[] NtowfV2()
        {
            var hmac = new HMACMD5(NtowfV1());
            return hmac.ComputeHash(Encoding.Unicode.GetBytes(_userName.ToUpperInvariant() + _domainName));
        }

        /// <summary>
        /// LM hash: the upper-case password, cut or padded to 14 bytes, keys DES over "KGS!@#$%"
        /// </summary>
        private byte[] LmowfV1()
        {
            byte[] password = NTLM_BASE.CreateFilledBytes(Encoding.ASCII.GetBytes(_password.ToUpperInvariant()), 14);
            return Hash.DES(password.Take(7).ToArray(), LmMagic).Concat(Hash.DES(password.Skip(7).ToArray(), LmMagic)).ToArray();
        }

        /// <summary>
        /// DESL (MS-NLMP 6): the 16-byte key split into three DES keys, the last one padded with zeros
        /// </summary>
        private static byte[] DESL(byte[] key, byte[] data)
        {
            byte[] third = NTLM_BASE.CreateFilledBytes(key.Skip(14).ToArray(), 7);
            return Hash.DES(key.Take(7).ToArray(), data)
                .Concat(Hash.DES(key.Skip(7).Take(7).ToArray(), data))
                .Concat(Hash.DES(third, data)).ToArray();
        }
    }
}
