using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Allows us to handle AvPair as given by a Windows server.
    /// This structure is used to manage an NTLM client which handshake with a Native Windows domain controller
    /// </summary>
    public static class TargetInfo
    {
        /// <summary>
        /// AvPairs contained in TargetInfo info
        ///  - https://msdn.microsoft.com/en-us/library/cc236646.aspx
        ///  - http://davenport.sourceforge.net/ntlm.html#ntlmVersion2
        ///  - http://curl.haxx.se/rfc/ntlm.html#ntlmVersion2Response
        /// </summary>
        public const ushort MSV_AV_EOL = 0x00;                      // End of List (last AvPairs)
        public const ushort MSV_AV_NB_COMPUTER_NAME = 0x01;         // Computer (or server) name
        public const ushort MSV_AV_NB_DOMAIN_NAME = 0x02;           // Domain name
        public const ushort MSV_AV_DNS_COMPUTER_NAME = 0x03;        // Fully qualified domain name of the computer
        public const ushort MSV_AV_DNS_DOMAIN_NAME = 0x04;          // Fully qualified domain name of the domain. A DNS implementation can be defined parsing this until e.g. example.com
        public const ushort MSV_AV_DNS_TREE_NAME = 0x05;            // Fully qualified domain name of the forest (has the same value typically than DNS domain name)
        public const ushort MSV_AV_FLAGS = 0x06;                    // Flags regarding how server behaves according to client and supported options
        public const ushort MSV_AV_TIMESTAMP = 0x07;                // Server local time to prevent replay attacks. This has to be used in NTLM v2, if not, this may not be done to avoid replay attacks
        public const ushort MSV_AV_SINGLE_HOST = 0x08;              // Customized client challenge used from MIC (Message Integrity Checking)
        public const ushort MSV_AV_TARGET_NAME = 0x09;              // Service principal name of the server requested to authenticate
        public const ushort MSV_AV_CHANNEL_BINDINGS = 0x0a;         // Some representation of a channel binding as defined in IETF RFC 2743 we will not internet protect against this

        // Flags when using MSV_AV_FLAGS
        public const uint AUTHENTICATION_CONSTRAINED = 0x01;        // NTLM cannot forward while windows Kerberos does
        public const uint MIC_PROVIDED = 0x02;                      // Needs to compute MIC (Message Integrity Check)
        public const uint UNTRUSTED_SPN_SOURCE = 0x04;              // A client can lead a MITM attack over NTLM if they can specify a target SPN
        // (in a type 3 or in the HTTP header), that will pass mutual authentication with a rogue server.


        /// <summary>
        /// AvMap is serialized as AvPairs in a memory buffer
        /// cf. https://msdn.microsoft.com/en-us/library/cc236646.aspx
        /// </summary>
        /// <param name="value">Dictionary of AvPairs (Avid, Buffer) where Buffer is the serialized object representation</param>
        /// <returns>Byte representation of value</returns>
        public static byte[] Pack(Cache<UInt16, byte[]> value)
        {
            if (value == null)
            {
                return new byte[0];
            }

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                foreach (var kvp in value.GetPairs())
                {
                    // An EOL entry in the map is skipped so the terminator is written only once,
                    // at the end.
                    if (kvp.Key != TargetInfo.MSV_AV_EOL)
                    {
                        bw.Write(kvp.Key);
                        bw.Write((UInt16)kvp.Value.Length);
                        bw.Write(kvp.Value);
                    }
                }
                // The terminator is an EOL id followed by a zero length, 4 bytes in all.
                bw.Write((ushort)0);
                bw.Write((ushort)0);

                ms.Flush();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserialized AvPairs in the structure AvMap
        /// </summary>
        /// <param name="value">What have been obtained from server</param>
        /// <returns>value deserialized</returns>
        public static Cache<UInt16, byte[]> UnPack(byte[] value)
        {
            // Duplicate ids overwrite earlier values, so the last pair wins.
            Cache<ushort, byte[]> toReturn = new Cache<ushort, byte[]>(null);
            using (MemoryStream ms = new MemoryStream(value))
            using (BinaryReader br = new BinaryReader(ms))
            {
                ushort id = br.ReadUInt16();
                // Reading stops at the first EOL id; data with no EOL throws EndOfStreamException
                // at the end of the buffer.
                while (id != TargetInfo.MSV_AV_EOL)
                {
                    ushort size = br.ReadUInt16();
                    // ReadBytes may return fewer than size bytes if the buffer is truncated.
                    byte[] buffer = br.ReadBytes(size);
                    toReturn.Set(id, buffer, false);

                    id = br.ReadUInt16();
                }
            }
            return toReturn;
        }
    }
}
