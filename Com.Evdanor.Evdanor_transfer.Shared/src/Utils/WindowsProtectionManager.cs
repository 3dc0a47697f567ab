using System;
using System.Security.Cryptography;
using System.Text;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// DPAPI wrappers. With CurrentUser scope, data decrypts only for the same Windows user. With
    /// LocalMachine scope, it decrypts for any process on the machine.
    /// </summary>
    public static class WindowsProtectionManager
    {
        #region Static public methods
        /// <summary>
        /// Ecrypt content
        /// </summary>
        /// <param name="data">content to encrypt</param>
        /// <param name="scope">Type of encryption scope (User or machine)</param>
        /// <returns></returns>
        public static byte[] Protect(this byte[] data, DataProtectionScope scope=DataProtectionScope.CurrentUser)
        {
            // The same entropy bytes must be passed to Unprotect, or decryption fails.
            return ProtectedData.Protect(data, SAdditionalEntropy, scope);
        }
        /// <summary>
        /// Decrypt content
        /// </summary>
        /// <param name="data">content to decrypt</param>
        /// <param name="scope">Type of encryption scope (User or machine)</param>
        /// <returns></returns>
        public static byte[] Unprotect(this byte[] data, DataProtectionScope scope=DataProtectionScope.CurrentUser)
        {
            return ProtectedData.Unprotect(data, SAdditionalEntropy, scope);
        }

        /// <summary>
        /// Ecrypt a string
        /// </summary>
        /// <param name="data">Content to encrypt</param>
        /// <param name="scope">Type of encryption scope (User or machine)</param>
        /// <returns></returns>
        public static string Protect(this string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            // Encodes the text as UTF-8 and returns Base64, so the result can be stored as text.
            // Unprotect reverses both steps.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(data), SAdditionalEntropy, scope));
        }

        /// <summary>
        /// Decrypt a string
        /// </summary>
        /// <param name="data">Content to decrypt</param>
        /// <param name="scope">Type of encryption scope (User or machine)</param>
        /// <returns></returns>
        public static string Unprotect(this string data, DataProtectionScope scope=DataProtectionScope.CurrentUser)
        {
            // Throws FormatException on invalid Base64 and CryptographicException on a wrong
            // scope, another user, or altered data.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), SAdditionalEntropy, scope));
        }
        #endregion

        #region Fields
        private static readonly byte[] SAdditionalEntropy = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        #endregion
    }
}
