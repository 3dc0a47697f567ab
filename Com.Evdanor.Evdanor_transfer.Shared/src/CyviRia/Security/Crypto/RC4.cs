using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace CyviRia.Security.Crypto
{
    /// <summary>
    /// RC4 stream cipher, used by NTLM to send the exported session key
    /// </summary>
    public static class RC4
    {
        /// <summary>
        /// Encrypts data with a fresh RC4 key stream (decryption is the same operation)
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] data)
        {
            var engine = new RC4Engine();
            engine.Init(true, new KeyParameter(key));
            var output = new byte[data.Length];
            engine.ProcessBytes(data, 0, data.Length, output, 0);
            return output;
        }
    }
}
