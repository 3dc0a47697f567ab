using System;
using System.Linq;
using System.Security.Cryptography;
using CyviRia.Http.Auth.NTLM;
using CyviRia.Security.Crypto;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// MS-NLMP 4.2 test vectors: user "User", domain "Domain", password "Password", server challenge
    /// 0123456789abcdef, client challenge aa * 8, random session key 55 * 16
    /// </summary>
    public class NtlmTests
    {
        // 4.2.3.3 challenge message (NTLMv1 with extended session security, no key exchange)
        private const string ChallengeV1 = "4e544c4d53535000 02000000 0c000c00 38000000 33820a82 0123456789abcdef 0000000000000000 0000000000000000 06007017 0000000f 530065007200760065007200";

        // 4.2.4.3 challenge message (NTLMv2, AvPairs Domain and Server)
        private const string ChallengeV2 = "4e544c4d53535000 02000000 0c000c00 38000000 33828ae2 0123456789abcdef 0000000000000000 24002400 44000000 06007017 0000000f 530065007200760065007200"
            + " 02000c0044006f006d00610069006e00 01000c00530065007200760065007200 00000000";

        private const string ServerChallenge = "0123456789abcdef";
        private const string ClientChallenge = "aaaaaaaaaaaaaaaa";

        private static byte[] Hex(string hexa)
        {
            return HashTool.FromHexa(hexa);
        }

        private static NtlmMessages.ChallengeMessage Challenge(byte[] message)
        {
            return new NtlmMessages.ChallengeMessage(message) { ClientChallenge = Hex(ClientChallenge) };
        }

        /// <summary>
        /// Payload of a field of the AUTHENTICATE message, from its length and offset at descriptor
        /// </summary>
        private static byte[] Field(byte[] message, int descriptor)
        {
            return message.Skip((int)BitConverter.ToUInt32(message, descriptor + 4)).Take(BitConverter.ToUInt16(message, descriptor)).ToArray();
        }

        [Fact]
        public void NtlmV1MessageMatchesTheVectors()
        {
            // 4.2.2: the same challenge without extended session security, with key exchange (flags e2028233)
            byte[] challengeBytes = Hex(ChallengeV1);
            Array.Copy(Hex("338202e2"), 0, challengeBytes, 20, 4);
            var authenticate = new NtlmMessages.AuthenticateMessage("User", "Password", "Domain", "COMPUTER", Challenge(challengeBytes), 1)
            {
                RandomExportSessionKey = Hex("55555555555555555555555555555555")
            };
            authenticate.Precompute();
            byte[] message = authenticate.GetData();

            Assert.Equal(Hex("98def7b87f88aa5dafe2df779688a172def11c7d5ccdef13"), Field(message, 12));
            Assert.Equal(Hex("67c43011f30298a2ad35ece64f16331c44bdbed927841f94"), Field(message, 20));
            Assert.Equal(Hex("518822b1b3f350c8958682ecbb3e3cb7"), Field(message, 52));

            // Level 2 sends the NTLMv1 response in place of the LM response.
            var ntlmOnly = new NtlmMessages.AuthenticateMessage("User", "Password", "Domain", "COMPUTER", Challenge(challengeBytes), 2).GetData();
            Assert.Equal(Field(ntlmOnly, 20), Field(ntlmOnly, 12));
        }

        [Fact]
        public void Ntlm2SessionResponseMatchesTheVectors()
        {
            var authenticate = new NtlmMessages.AuthenticateMessage("User", "Password", "Domain", "COMPUTER", Challenge(Hex(ChallengeV1)), 1);
            byte[] message = authenticate.GetData();

            Assert.Equal(Hex(ClientChallenge + "00000000000000000000000000000000"), Field(message, 12));
            Assert.Equal(Hex("7537f803ae367128ca458204bde7caf81e97ed2683267232"), Field(message, 20));
            // Without key exchange the exported key is the key exchange key.
            Assert.Equal(Hex("eb93429a8bd952f8b89c55b87f475edc"), authenticate.ExportedSessionKey);
        }

        [Fact]
        public void NtlmV2ResponsesMatchTheVectors()
        {
            var computer = new ComputeResponse("User", "Password", "Domain", Challenge(Hex(ChallengeV2)), 3);
            byte[] lm = computer.LmChallenge();
            var nt = computer.NtChallenge(lm);

            Assert.Equal(Hex("86c35097ac9cec102554764a57cccc19" + ClientChallenge), lm);

            // The vector's temp has a zero time; the client puts its own time at bytes 8 to 15.
            byte[] specTemp = Hex("0101000000000000 0000000000000000" + ClientChallenge + "00000000 02000c0044006f006d00610069006e00 01000c00530065007200760065007200 00000000 00000000");
            byte[] proof = nt.Item1.Take(16).ToArray();
            byte[] temp = nt.Item1.Skip(16).ToArray();
            Assert.Equal(specTemp.Take(8), temp.Take(8));
            Assert.Equal(specTemp.Skip(16), temp.Skip(16));

            // NTOWFv2 of the vectors (4.2.4.1.1) gives the vector's NTProofStr and session base key
            // from the vector's temp, and this response's from its own.
            var hmac = new HMACMD5(Hex("0c868a403bfd7a93a3001ef22ef02e3f"));
            Assert.Equal(Hex("68cd0ab851e51c96aabc927bebef6a1c"), hmac.ComputeHash(Hex(ServerChallenge).Concat(specTemp).ToArray()));
            Assert.Equal(Hex("8de40ccadbc14a82f15cb0ad0de95ca3"), hmac.ComputeHash(Hex("68cd0ab851e51c96aabc927bebef6a1c")));
            Assert.Equal(hmac.ComputeHash(Hex(ServerChallenge).Concat(temp).ToArray()), proof);
            Assert.Equal(hmac.ComputeHash(proof), nt.Item2);

            // 4.2.4.2.3: the random session key encrypted with the session base key
            Assert.Equal(Hex("c5dad2544fc9799094ce1ce90bc9d03e"), RC4.Encrypt(Hex("8de40ccadbc14a82f15cb0ad0de95ca3"), Hex("55555555555555555555555555555555")));
        }

        [Fact]
        public void ServerTimestampGivesNoLmResponseAndAMic()
        {
            // ChallengeV2 with a MsvAvTimestamp pair (zero) before the end of its AvPairs
            byte[] challengeBytes = Hex(ChallengeV2.Substring(0, ChallengeV2.Length - 8) + "07000800 0000000000000000 00000000");
            challengeBytes[40] = challengeBytes[42] = 0x30;
            var negotiate = new NtlmMessages.NegotiateMessage(NtlmMessages.AddInitialFlags(3, NtlmMessages.NTLM_TYPE1_FLAGS));
            negotiate.GetData();

            var authenticate = new NtlmMessages.AuthenticateMessage("User", "Password", "Domain", "COMPUTER", Challenge(challengeBytes), 3);
            authenticate.AddMic(negotiate);
            byte[] message = authenticate.GetData();

            Assert.Equal(new byte[24], Field(message, 12));
            byte[] temp = Field(message, 20).Skip(16).ToArray();
            Assert.Equal(new byte[8], temp.Skip(8).Take(8));
            Assert.Equal(16, authenticate.mic.Length);
            // The MIC field sits before the payload, which then starts at 88.
            Assert.Equal(88u, BitConverter.ToUInt32(message, 32));

            // A server MsvAvFlags pair (account constrained) gives flags 3: the MIC is added too.
            byte[] constrained = Hex(ChallengeV2.Substring(0, ChallengeV2.Length - 8) + "07000800 0000000000000000 06000400 01000000 00000000");
            constrained[40] = constrained[42] = 0x38;
            var withFlags = new NtlmMessages.AuthenticateMessage("User", "Password", "Domain", "COMPUTER", Challenge(constrained), 3);
            withFlags.AddMic(negotiate);
            Assert.Equal(16, withFlags.mic?.Length);
        }

        [Fact]
        public void LmKeySealKeyIsReducedEvenWith128()
        {
            // MS-NLMP 3.4.5.3 SEALKEY without extended session security: 56 bits, else 40 bits.
            byte[] key = Hex("55555555555555555555555555555555");
            uint lmKey = (uint)(NTLM_FLAGS.NTLM_NegotiateLanManagerKey | NTLM_FLAGS.NTLM_Negotiate128);
            Assert.Equal(Hex("55555555555555a0"), ComputeKeys.GetSealKey(lmKey | (uint)NTLM_FLAGS.NTLM_Negotiate56, key, ComputeKeys.CLIENT_SEALING));
            Assert.Equal(Hex("5555555555e538b0"), ComputeKeys.GetSealKey(lmKey, key, ComputeKeys.CLIENT_SEALING));
        }
    }
}
