using System;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Define all messages flags used in NTLM negociation
    /// </summary>
    public enum NTLM_FLAGS : uint
    {
        /// <summary>
        /// If set, requests Unicode character set encoding.
        /// </summary>
        NTLM_NegotiateUnicode = 0x00000001,

        /// <summary>
        /// If set, requests OEM character set encoding.
        /// </summary>
        NTLM_NegotiateOEM = 0x00000002,

        /// <summary>
        /// If set, a TargetName field of the CHALLENGE_MESSAGE MUST be supplied.
        /// </summary>
        NTLM_RequestTarget = 0x00000004,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED10 = 0x00000008,

        /// <summary>
        /// If set, requests session key negotiation for message signatures. If the client sends <see cref="NTLM_NegotiateSign"/> and
        /// NTLM_NegotiateKeyExchange flags, the client MUST also send <see cref="NTLM_NegotiateSign"/> flag. If the server sends
        /// <see cref="NTLM_NegotiateSign"/> to the client, <see cref="NTLM_NegotiateSign"/> flag MUST also be sent by the server.
        /// </summary>
        NTLM_NegotiateSign = 0x00000010,

        /// <summary>
        /// If set, requests session key negotiation for message confidentiality. If the client sends
        /// <see cref="NTLM_NegotiateSeal"/> or NTLMSSP_NEGOTIATE_LM_KEY flag to the server, the client MUST also send
        /// <see cref="NTLM_NegotiateSeal"/> to the server. If the server sends NTLMSSP_NEGOTIATE_SEAL or NTLMSSP_NEGOTIATE_LM_KEY
        /// to the client, the server MUST also send <see cref="NTLM_NegotiateSeal"/> in the CHALLENGE_MESSAGE. If the client sends
        /// NTLMSSP_NEGOTIATE_SEAL or NTLMSSP_NEGOTIATE_LM_KEY and does not receive <see cref="NTLM_NegotiateSeal"/>, the client MUST
        /// treat this as a protocol error and disconnect the session. <see cref="NTLM_NegotiateSeal"/> requires NTLMSSP_NEGOTIATE_56
        /// or <see cref="NTLM_NegotiateLanManagerKey"/> to accompany it.
        /// </summary>
        NTLM_NegotiateSeal = 0x00000020,

        /// <summary>
        /// If set, requests connectionless authentication. <see cref="NTLM_NegotiateDatagram"/> implies that the
        /// <see cref="NTLM_NegotiateKeyExchange"/> flag MUST always be set.
        /// </summary>
        NTLM_NegotiateDatagram = 0x00000040,

        /// <summary>
        /// If set, requests LAN Manager (LM) session key computation. <see cref="NTLM_NegotiateLanManagerKey"/> and <see cref="NTLM_NegotiateNTLM"/>
        /// flags are mutually exclusive. If both <see cref="NTLM_NegotiateNTLM"/> and <see cref="NTLM_NegotiateLanManagerKey"/> are requested,
        /// <see cref="NTLM_NegotiateNTLM"/> is used for authentication, and <see cref="NTLM_NegotiateLanManagerKey"/> is used to compute
        /// the session key if set in the CHALLENGE_MESSAGE. <see cref="NTLM_NegotiateLanManagerKey"/> is not used for anonymous connections.
        ///  If <see cref="NTLM_NegotiateDatagram"/> is set, <see cref="NTLM_NegotiateLanManagerKey"/> MUST be ignored.
        /// </summary>
        NTLM_NegotiateLanManagerKey = 0x000000080,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED9 = 0x000000100,

        /// <summary>
        /// If set, requests usage of the NTLM v1 session security protocol.
        /// </summary>
        NTLM_NegotiateNTLM = 0x00000200,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED8 = 0x00000400,

        /// <summary>
        /// If the client opts for an anonymous or <see cref="NTLM_NegotiateDatagram"/> authentication, the client will send the
        /// <see cref="NTLM_Anonymous"/> flag. A server receiving an <see cref="NTLM_Anonymous"/> MUST set this flag in the
        /// CHALLENGE_MESSAGE.
        /// </summary>
        NTLM_Anonymous = 0x000000800,

        /// <summary>
        /// If set, the domain name is provided.
        /// </summary>
        NTLM_NegotiateOemDomainSupplied = 0x000001000,

        /// <summary>
        /// If set the workstation name is provided.
        /// </summary>
        NTLM_NegotiateOemWorkstationSupplied = 0x0000002000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED7 = 0x0000004000,

        /// <summary>
        /// If set, requests the presence of a signature block on all messages.
        /// <see cref="NTLM_NegotiateAlwaysSign"/> MUST be set in the NEGOTIATE_MESSAGE to the server and the CHALLENGE_MESSAGE
        /// to the client.
        /// </summary>
        NTLM_NegotiateAlwaysSign = 0x00000008000,

        /// <summary>
        /// If set, TargetName MUST be a domain name. The data corresponding to this flag is
        /// provided by the server in TargetName.
        /// </summary>
        NTLM_TargetTypeDomain = 0x000010000,

        /// <summary>
        /// If set, TargetName MUST be a server name. The data corresponding to this flag is
        /// provided by the server in TargetName.
        /// <see cref="NTLM_TargetTypeDomain"/> and <see cref="NTLM_TargetTypeServer"/> are mutually exclusive;
        /// however, exactly one of them MUST be set.
        /// </summary>
        NTLM_TargetTypeServer = 0x000020000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED6 = 0x000040000,

        /// <summary>
        /// If set, requests an extended NTLMSSP. When set, LM and NT responses are replaced by
        /// a NTLMv2 response.
        /// </summary>
        NTLM_NegotiateExtendedSecurity = 0x000080000,

        /// <summary>
        /// Requests the NTLMSSP identify level. Server applications will not be able to impersonate
        /// the client using the resulting security context.
        /// </summary>
        NTLM_NegotiateIdentify = 0X000100000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED5 = 0x000200000,

        /// <summary>
        /// Requests the usage of a LM session key.
        /// </summary>
        NTLM_RequestNonNTSessionKey = 0x000400000,

        /// <summary>
        /// If set, requests an initial default TargetInfo payload but MUST be set by both the
        /// client and the server in the AUTHENTICATE_MESSAGE and CHALLENGE_MESSAGE messages.
        /// </summary>
        NTLM_NegotiateTargetInfo = 0x000800000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED4 = 0x001000000,

        /// <summary>
        /// If set, requests the protocol version number. MUST be set in the NEGOTIATE_MESSAGE and CHALLENGE_MESSAGE messages.
        /// The Version field MUST be populated and is used to populate the corresponding NTLMSSPCODE Version field. The version
        /// number is used for debug purposes only and does not affect how the protocol operates.
        /// </summary>
        NTLM_NegotiateVersion = 0x002000000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED3 = 0x004000000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED2 = 0x008000000,

        /// <summary>
        /// Reserved - MUST be zero.
        /// </summary>
        NTLM_RESERVED1 = 0x010000000,

        /// <summary>
        /// If set, requests 128-bit session key negotiation.
        /// </summary>
        NTLM_Negotiate128 = 0x020000000,

        /// <summary>
        /// If set, requests an explicit key exchange. This capability could be used for example, to set
        /// the SIGN and SEAL key derivations in the message signature and message confidentiality capabilities.
        /// This capability SHOULD always be set by the server to enable use of message confidentiality and
        /// message integrity features.
        /// </summary>
        NTLM_NegotiateKeyExchange = 0x040000000,

        /// <summary>
        /// If set, requests 56-bit encryption. <see cref="NTLM_NegotiateSeal"/> must also be set.
        /// </summary>
        NTLM_Negotiate56 = 0x080000000,
    }
}
