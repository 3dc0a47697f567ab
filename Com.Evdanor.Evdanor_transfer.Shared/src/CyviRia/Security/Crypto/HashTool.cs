using System;
using System.IO;
using System.Security.Cryptography;

namespace CyviRia.Security.Crypto
{
    /// <summary>
    /// Hexadecimal conversions and file checksum
    /// </summary>
    public static class HashTool
    {
        /// <summary>
        /// Reads hexadecimal text such as "06 01 B1 1D"; whitespace is ignored
        /// </summary>
        public static byte[] FromHexa(string hexa)
        {
            string digits = string.Concat(hexa.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            var output = new byte[digits.Length / 2];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = Convert.ToByte(digits.Substring(2 * i, 2), 16);
            }
            return output;
        }

        /// <summary>
        /// Upper-case hexadecimal text, with no separator
        /// </summary>
        public static string ToHexa(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] SHA256CheckSum(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(filePath))
            {
                return sha.ComputeHash(file);
            }
        }
    }
}
