using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;
using CyviRia.Security.Crypto;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Abstract class containing everything needed for handling NTLM messages and handshaking
    /// </summary>
    public abstract class NtlmMessages
    {
        /// <summary>
        /// Default flags given by the client at first request
        /// cf. https://msdn.microsoft.com/en-us/library/cc236650.aspx
        /// </summary>
        public const uint NTLM_TYPE1_FLAGS = (uint)(NTLM_FLAGS.NTLM_Negotiate56 | NTLM_FLAGS.NTLM_Negotiate128 | NTLM_FLAGS.NTLM_NegotiateVersion | NTLM_FLAGS.NTLM_NegotiateAlwaysSign |
                                             NTLM_FLAGS.NTLM_NegotiateSeal | NTLM_FLAGS.NTLM_NegotiateSign | NTLM_FLAGS.NTLM_RequestTarget |
                                             NTLM_FLAGS.NTLM_NegotiateOEM | NTLM_FLAGS.NTLM_NegotiateUnicode);

        /// <summary>
        /// Manage the NTLM compatibility level when the user asks us to be _more_ secure
        /// Some compatibility levels (numbered in opposite order), are more secure :
        /// cf. https://msdn.microsoft.com/en-us/library/windows/desktop/aa378749(v=vs.85).aspx
        /// </summary>
        /// <param name="compatibility">Compatibility level required</param>
        /// <param name="currentFlags">Computed flags to be expanded</param>
        /// <returns></returns>
        public static uint AddInitialFlags(int compatibility, uint currentFlags)
        {
            // Levels 2 through 5 add the same flags; only 0 and 1 also request LM_KEY. Values
            // outside 0 to 5 throw.
            switch (compatibility)
            {
                case 0:
                case 1:
                    return currentFlags | (uint) (NTLM_FLAGS.NTLM_NegotiateExtendedSecurity | NTLM_FLAGS.NTLM_NegotiateLanManagerKey | NTLM_FLAGS.NTLM_NegotiateNTLM);
                case 2:
                    return currentFlags | (uint) (NTLM_FLAGS.NTLM_NegotiateExtendedSecurity | NTLM_FLAGS.NTLM_NegotiateNTLM);
                case 3:
                case 4:
                case 5: // Called as is
                    return currentFlags | (uint) (NTLM_FLAGS.NTLM_NegotiateExtendedSecurity | NTLM_FLAGS.NTLM_NegotiateNTLM);
                default:
                    throw new NotSupportedException("Compatibility invalid !");
            }
        }

        /// <summary>
        /// Contains protocol string
        /// </summary>
        protected static readonly byte[] Protocol = Encoding.ASCII.GetBytes("NTLMSSP\0");

        /// <summary>
        /// Windows version number advertised to the server
        /// </summary>
        public byte[] VersionNumber = HashTool.FromHexa("06 01 B1 1D 00 00 00 0F");

        /// <summary>
        /// Raw message sent over the wire
        /// </summary>
        public byte[] Raw;

        /// <summary>
        /// Flags negociated between the server and the client
        /// </summary>
        public uint Flags;

        /// <summary>
        /// First message sent to the server to authenticate onto it
        /// </summary>
        public class NegotiateMessage : NtlmMessages
        {
            /// <summary>
            /// The header size added to every NTLM Type 1 messages
            /// cf. https://msdn.microsoft.com/en-us/library/cc236642.aspx
            /// </summary>
            private const uint HeaderSize = 40;

            /// <summary>
            /// Domain name
            /// </summary>
            private readonly string _domain;

            /// <summary>
            /// Workstation name
            /// </summary>
            private readonly string _workstation;

            public NegotiateMessage(uint flags = NTLM_TYPE1_FLAGS, string domain = "", string workstation = "")
            {
                // ToUpper throws on null, so callers must pass an empty string rather than null.
                _domain = domain.ToUpper();
                _workstation = workstation.ToUpper();

                Flags = flags;
                // OEM_DOMAIN_SUPPLIED is set only when a domain is carried.
                if (String.IsNullOrEmpty(domain))
                {
                    Flags &= ~(uint)NTLM_FLAGS.NTLM_NegotiateOemDomainSupplied;
                }
                else
                {
                    Flags |= (uint)NTLM_FLAGS.NTLM_NegotiateOemDomainSupplied;
                }

                if (!String.IsNullOrEmpty(workstation))
                {
                    Flags |= (uint)NTLM_FLAGS.NTLM_NegotiateOemWorkstationSupplied;
                }

            }

            public byte[] GetData()
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        bw.Write(NtlmMessages.Protocol);
                        bw.Write((uint)NTLM_MESSAGE_TYPE.NEGOTIATE);

                        // Each field descriptor is length, max length (same value) and offset:
                        // 2+2+4 bytes.
                        bw.Write(Flags);
                        // We fake the DNS and Netbios name to an empty one. Since the server may have those filled and check our identity.
                        bw.Write((ushort)this._domain.Length);
                        bw.Write((ushort)this._domain.Length);
                        // The domain data starts right after the 40-byte header: 8 signature + 4
                        // type + 4 flags + 8 + 8 descriptors + 8 version.
                        bw.Write(HeaderSize); // offset
                        bw.Write((ushort)this._workstation.Length);
                        bw.Write((ushort)this._workstation.Length);
                        // The workstation follows the domain; for example a 6-character domain
                        // puts it at offset 46.
                        bw.Write(HeaderSize + (uint)this._domain.Length); // offset


                        if ((Flags & (uint)NTLM_FLAGS.NTLM_NegotiateVersion) != 0)
                        {
                            bw.Write(VersionNumber);
                        }
                        else
                        {
                            bw.Write((ulong)0);
                        }

                        // Guards the layout: the offsets above assume the payload starts exactly
                        // at HeaderSize.
                        long tellDataStart = bw.Seek(0, SeekOrigin.Current);
                        if (tellDataStart != HeaderSize)
                        {
                            throw new System.Exception(String.Format("NTLM : invalid first request header size : {0} instead of {1}", tellDataStart, HeaderSize));
                        }

                        // Lengths above count characters but the payload is ASCII, so the two
                        // match only for ASCII names; other characters become '?'.
                        bw.Write(Encoding.ASCII.GetBytes(this._domain));
                        bw.Write(Encoding.ASCII.GetBytes(this._workstation));
                    }

                    ms.Flush();
                    Raw = ms.ToArray();
                    return Raw;
                }
            }

        }

        /// <summary>
        /// Second message received from the server when handshaking
        /// </summary>
        public class ChallengeMessage : NtlmMessages
        {
            /// <summary>
            /// Windows target name (Domain)
            /// </summary>
            public string TargetName;

            /// <summary>
            /// Challenge given by the server
            /// </summary>
            public byte[] ServerChallenge;

            /// <summary>
            /// Client challenge shipped in third message
            /// </summary>
            public byte[] ClientChallenge;

            /// <summary>
            /// Important Params to use during response computing
            /// </summary>
            public Cache<UInt16, byte[]> AvMap;

            public ChallengeMessage(byte[] recieved)
            {
                Raw = recieved;

                // A fresh random 8-byte client challenge is made per parsed challenge and reused
                // by AuthenticateMessage.
                ClientChallenge = new byte[8];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(ClientChallenge);
                }

                // Parse throws on a wrong message type, so the constructor fails for anything but
                // a challenge message.
                Parse();
            }

            /// <summary>
            /// Parses received message and fills the provident structure
            /// </summary>
            public void Parse()
            {
                Encoding encoding = Encoding.ASCII;
                using (MemoryStream ms = new MemoryStream(Raw))
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // The signature is skipped, not checked.
                    br.ReadBytes(8); // Signature

                    uint msgtype = br.ReadUInt32();
                    if (msgtype != (uint)NTLM_MESSAGE_TYPE.CHALLENGE)
                    {
                        throw new System.Exception(String.Format("NTLM : unsupported message type when parsing for message-type 2 : {0}", msgtype));
                    }

                    ushort len = br.ReadUInt16();
                    // Max length is read and ignored; only len is used.
                    br.ReadUInt16();
                    uint offset = br.ReadUInt32(); // This is where we will read for extracting the target name
                    Flags = br.ReadUInt32(); // NTLM Flags

                    if ((Flags & (uint)NTLM_FLAGS.NTLM_NegotiateUnicode) != 0)
                    {
                        // Usually the target name is Unicode, but sometimes it can be ASCII (when no character bigger than 0xFF)
                        encoding = Encoding.Unicode;
                    }

                    if ((Flags & (uint)NTLM_FLAGS.NTLM_RequestTarget) != 0)
                    {
                        // Target name bytes are read by offset from the raw buffer, not from the
                        // stream position, so the reader stays at the fixed header fields.
                        TargetName = encoding.GetString(Raw.Skip((int)offset).Take(len).ToArray());
                        LoggerManager.Log.Info("Negotiated domain to be : " + TargetName);
                    }

                    // The stream is now at offset 24, where the 8-byte server challenge sits.
                    ServerChallenge = br.ReadBytes(8);

                    br.ReadBytes(8); // Reserved (0)

                    len = br.ReadUInt16();
                    br.ReadUInt16();
                    offset = br.ReadUInt32();

                    // Without TARGET_INFO, AvMap stays null; AddMic handles that through the
                    // null-conditional.
                    if ((Flags & (uint)NTLM_FLAGS.NTLM_NegotiateTargetInfo) != 0) // Get the AvMap
                    {
                        var donnees = Raw.Skip((int)offset).Take(len).ToArray();
                        AvMap = TargetInfo.UnPack(donnees);
                    }
                }
            }
        }

        /// <summary>
        /// After getting the first challenge, this object store everything that is needed to finish the handshake.
        /// On getting this third NTLM message, the server try to allow the client to get access to its resource : 
        /// cf. https://msdn.microsoft.com/en-us/library/cc236644
        /// </summary>
        public class AuthenticateMessage : NtlmMessages
        {
            /// <summary>
            /// 72 = 8 signature + 4 type + 6 descriptors of 8 + 4 flags + 8 version; 88 adds the
            /// 16-byte MIC.
            /// </summary>
            private const int EXPECTED_HEADER_LENGTH = 72;
            private const int EXPECTED_HEADER_LENGTH_WITH_MIC = 88;

            /// <summary>
            /// Reference to the challenge handled (mostly containing the AvMap used for computing the NtChallengeResponse)
            /// </summary>
            private readonly ChallengeMessage _challengeMessage;

            private readonly string _userName;
            private readonly string _password;
            private readonly string _domainName;
            private readonly string _workstation;
            private readonly Int32 _ntlmCompatibility;

            /// <summary>
            /// Nonce client
            /// </summary>
            public byte[] ClientChallenge;

            /// <summary>
            /// Session key, computed from hashed password and the AvMap
            /// </summary>
            public byte[] RandomExportSessionKey;

            /// <summary>
            /// Encrypted Session key (in some cases used during the handshaking)
            /// </summary>
            public byte[] EncryptedRandomSessionKey = new byte[0];

            /// <summary>
            /// One time exported Session key
            /// </summary>
            public byte[] ExportedSessionKey;

            /// <summary>
            /// Check NTLM_NEGOTIATE_VERSION
            /// </summary>
            public byte[] mic;

            private byte[] workstationBytes;
            private byte[] domainNameBytes;
            private byte[] usernameBytes;

            private byte[] lmChallengeResponse;
            private byte[] ntChallengeResponse;

            public AuthenticateMessage(string userName, string password, string domainName, string workstation, ChallengeMessage challengeMessage, int ntlmCompatibility)
            {
                // Starts from the server's flags rather than the client's first-message flags.
                Flags = challengeMessage.Flags;

                // AuthenticateMessage
                _userName = userName;
                _password = password;
                _domainName = domainName;

                if (String.IsNullOrEmpty(_domainName) && !String.IsNullOrEmpty(challengeMessage.TargetName))
                {
                    // With no domain supplied but a server target name present, REQUEST_TARGET is
                    // cleared.
                    Flags &= ~(uint)NTLM_FLAGS.NTLM_RequestTarget;
                }

                _workstation = workstation; // Let's hope this is not used anywhere (make sense to not be the correct workstation anyway to hide our identity)
                _challengeMessage = challengeMessage;
                _ntlmCompatibility = ntlmCompatibility;

                ClientChallenge = challengeMessage.ClientChallenge;

                RandomExportSessionKey = new byte[16];
                // This random value will only be used if NTLM_NEGOTIATE_KEY_EXCH is setup in client flags
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(RandomExportSessionKey);
                }

                // Precompute needs every field above already set, so it must run last.
                Precompute();
            }

            /// <summary>
            /// Computes the MIC key that can be added to the AuthenticationMessage.
            /// This allow to ensure the points exchanged are not compromised.
            /// </summary>
            /// <param name="negotiateMessage">Ref to the negotiate message sent</param>
            public void AddMic(NegotiateMessage negotiateMessage)
            {
                // A MIC is added only when the AvMap MsvAvFlags value has the MIC_PROVIDED bit,
                // whatever other bits it has.
                var flagbytes = _challengeMessage.AvMap?.Get(TargetInfo.MSV_AV_FLAGS);
                if (flagbytes == null || (BitConverter.ToUInt32(flagbytes, 0) & TargetInfo.MIC_PROVIDED) == 0)
                {
                    return;
                }

                // The MIC field is zeroed first so GetData builds the 88-byte header layout; the
                // HMAC covers that zero-filled form.
                mic = NTLM_BASE.ZeroedBytes(16);

                // This call overwrites Raw, so a later GetData must be called to emit the message
                // with the real MIC.
                var authenticateMessagebytes = GetData();

                // The MIC covers all three messages in order: negotiate, challenge, then this
                // authenticate message.
                var data = negotiateMessage.Raw.Concat(_challengeMessage.Raw).Concat(authenticateMessagebytes).ToArray();
                var HMAC = new HMACMD5(ExportedSessionKey);
                mic = HMAC.ComputeHash(data);
            }

            /// <summary>
            /// Computes everything I am expected to send back as an Authenticate message in reply to Challenge message
            /// </summary>
            public void Precompute()
            {
                // Encoding used for message
                bool unicode = (Flags & (uint)NTLM_FLAGS.NTLM_NegotiateUnicode) != 0;
                bool keyExch = (Flags & (uint)NTLM_FLAGS.NTLM_NegotiateKeyExchange) != 0;
                string extEncoding = "OEM";
                if (unicode)
                {
                    extEncoding = "Unicode";
                    // Unicode and OEM are exclusive in the outgoing flags.
                    Flags &= ~(uint)NTLM_FLAGS.NTLM_NegotiateOEM;
                }

                // Encoding fields
                if (!unicode)
                {
                    workstationBytes = Encoding.ASCII.GetBytes(_workstation);
                    domainNameBytes = Encoding.ASCII.GetBytes(_domainName);
                    usernameBytes = Encoding.ASCII.GetBytes(_userName);
                }
                else
                {
                    workstationBytes = Encoding.Unicode.GetBytes(_workstation);
                    domainNameBytes = Encoding.Unicode.GetBytes(_domainName);
                    usernameBytes = Encoding.Unicode.GetBytes(_userName);
                }

                LoggerManager.Log.Info("Authenticating as : " + _userName + "@" + _domainName + "[" + _workstation + "] (encoding : " + extEncoding + ")");
                LoggerManager.Log.Info("Some flags :\n\t" + string.Join("\n\t", NTLM_BASE.GetFlags(Flags)));

                // Computing responses
                ComputeResponse computer = new ComputeResponse(_userName, _password, _domainName, _challengeMessage, _ntlmCompatibility);

                lmChallengeResponse = computer.LmChallenge();

                // NtChallenge takes the LM response, so the LM response must be computed first.
                var ntRes = computer.NtChallenge(lmChallengeResponse);
                ntChallengeResponse = ntRes.Item1;
                byte[] sessionBaseKey = ntRes.Item2;

                // Replaces the challenge's AvMap with the one the computation returns, which
                // AddMic then reads.
                _challengeMessage.AvMap = ntRes.Item3; // Update the AvMap using the challenge

                if (keyExch)
                {
                    // With KEY_EXCH the random key becomes the exported key and is sent
                    // RC4-encrypted under the session base key.
                    ExportedSessionKey = RandomExportSessionKey;

                    EncryptedRandomSessionKey = RC4.Encrypt(sessionBaseKey, ExportedSessionKey);
                }
                else
                {
                    // cf. https://msdn.microsoft.com/en-us/library/aa378749(v=vs.85).aspx
                    // The client should use the SessionBaseKey as the (outbound) ClientSigningKey and ClientSealingKey values for computing the MIC, 
                    // EncryptedRandomSessionKey, and the message integrity and confidentiality keys.
                    ExportedSessionKey = sessionBaseKey;
                }
            }

            /// <summary>
            /// Builds a NTLM Type 3 Message (authentication) with the data computed in the constructor
            /// </summary>
            /// <returns>Result message in byte representation</returns>
            public byte[] GetData()
            {
                // http://davenport.sourceforge.net/ntlm.html#ntlmVersion2
                int expectedHeaderLength = EXPECTED_HEADER_LENGTH;
                // MIC presence shifts every payload offset by 16 bytes.
                if (mic != null)
                {
                    expectedHeaderLength = EXPECTED_HEADER_LENGTH_WITH_MIC; // Add the size of the mic in the header !
                }

                int domainOffset = expectedHeaderLength;
                int userOffset = domainOffset + domainNameBytes.Length;
                int workstationOffset = userOffset + usernameBytes.Length;
                int lmChallengeResponseOffset = workstationOffset + workstationBytes.Length;
                int ntChallengeResponseOffset = lmChallengeResponseOffset + lmChallengeResponse.Length;
                // Payload order is domain, user, workstation, LM, NT, session key; the writes
                // below must keep this order.
                int sessionKeyOffset = ntChallengeResponseOffset + ntChallengeResponse.Length;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        bw.Write(Protocol); // (8 bytes)
                        bw.Write((int)NTLM_MESSAGE_TYPE.AUTHENTICATE); // Message Type (4 bytes)

                        // Lengths are written as ushort, so any field over 65535 bytes would wrap.
                        bw.Write((ushort)lmChallengeResponse.Length);
                        bw.Write((ushort)lmChallengeResponse.Length);
                        bw.Write((uint)lmChallengeResponseOffset);

                        bw.Write((ushort)ntChallengeResponse.Length);
                        bw.Write((ushort)ntChallengeResponse.Length);
                        bw.Write((uint)ntChallengeResponseOffset);

                        bw.Write((ushort)domainNameBytes.Length);
                        bw.Write((ushort)domainNameBytes.Length);
                        bw.Write((uint)domainOffset);

                        bw.Write((ushort)usernameBytes.Length);
                        bw.Write((ushort)usernameBytes.Length);
                        bw.Write((uint)userOffset);

                        bw.Write((ushort)workstationBytes.Length);
                        bw.Write((ushort)workstationBytes.Length);
                        bw.Write((uint)workstationOffset);

                        bw.Write((ushort)EncryptedRandomSessionKey.Length);
                        bw.Write((ushort)EncryptedRandomSessionKey.Length);
                        bw.Write((uint)sessionKeyOffset);

                        bw.Write(Flags);

                        if ((Flags & (uint)NTLM_FLAGS.NTLM_NegotiateVersion) != 0)
                        {
                            bw.Write(VersionNumber);
                        }
                        else
                        {
                            bw.Write((ulong)0);
                        }

                        if (mic != null)
                        {
                            bw.Write(mic);
                        }

                        // Checks that the header written matches the length the offsets were
                        // computed from.
                        long tellDataStart = bw.Seek(0, SeekOrigin.Current);
                        if (tellDataStart != expectedHeaderLength)
                        {
                            throw new System.Exception(String.Format("NTLM : invalid first request header size : {0} instead of {1}", tellDataStart, expectedHeaderLength));
                        }

                        bw.Write(domainNameBytes);
                        bw.Write(usernameBytes);
                        bw.Write(workstationBytes);
                        bw.Write(lmChallengeResponse);
                        bw.Write(ntChallengeResponse);
                        bw.Write(EncryptedRandomSessionKey);
                    }

                    ms.Flush();
                    Raw = ms.ToArray();

                    return Raw;
                }
            }
        }
    }
}
