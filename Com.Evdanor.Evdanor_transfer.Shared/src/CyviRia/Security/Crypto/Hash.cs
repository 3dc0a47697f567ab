using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace CyviRia.Security.Crypto
{
    /// <summary>
    /// Hash and block functions used by NTLM
    /// </summary>
    public static class Hash
    {
        /// <summary>
        /// DES-ECB encryption of one 8-byte block with a 7-byte key, spread over 8 bytes with odd parity
        /// </summary>
        /// <param name="key7">56-bit key (7 bytes)</param>
        /// <param name="data8">Block to encrypt (8 bytes)</param>
        /// <returns>Encrypted block (8 bytes)</returns>
        public static byte[] DES(byte[] key7, byte[] data8)
        {
            // BouncyCastle does not refuse weak keys, which the LM hash of a short password gives.
            var engine = new DesEngine();
            engine.Init(true, new KeyParameter(ExpandKey(key7)));
            var output = new byte[8];
            engine.ProcessBlock(data8, 0, output, 0);
            return output;
        }

        public static byte[] MD4(byte[] data)
        {
            var digest = new MD4Digest();
            digest.BlockUpdate(data, 0, data.Length);
            var output = new byte[digest.GetDigestSize()];
            digest.DoFinal(output, 0);
            return output;
        }

        public static byte[] MD5(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// Each output byte takes the next 7 key bits, its lowest bit being the odd parity bit
        /// </summary>
        private static byte[] ExpandKey(byte[] key7)
        {
            var key = new byte[8];
            key[0] = key7[0];
            key[1] = (byte)((key7[0] << 7) | (key7[1] >> 1));
            key[2] = (byte)((key7[1] << 6) | (key7[2] >> 2));
            key[3] = (byte)((key7[2] << 5) | (key7[3] >> 3));
            key[4] = (byte)((key7[3] << 4) | (key7[4] >> 4));
            key[5] = (byte)((key7[4] << 3) | (key7[5] >> 5));
            key[6] = (byte)((key7[5] << 2) | (key7[6] >> 6));
            key[7] = (byte)(key7[6] << 1);
            for (int i = 0; i < 8; i++)
            {
                int bits = 0;
                for (int b = 1; b < 8; b++)
                {
                    bits += (key[i] >> b) & 1;
                }
                key[i] = (byte)((key[i] & 0xfe) | (bits % 2 == 0 ? 1 : 0));
            }
            return key;
        }
    }
}
