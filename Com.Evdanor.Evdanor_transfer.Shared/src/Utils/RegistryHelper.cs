using Microsoft.Win32;
using System;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Contains register utility
    /// </summary>
    public static class RegistryHelper
    {
        #region Public Static method
        /// <summary>
        /// Get the register of a "local machine" key, with the register's path.
        /// </summary>
        /// <param name="keyPath">The register's path you want to get</param>
        /// <returns></returns>
        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // Opens HKLM in the view matching the OS bitness rather than the process bitness, so a
            // 32-bit process on 64-bit Windows still reads the 64-bit keys.
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                 Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            if (!string.IsNullOrEmpty(keyPath))
            {
                // Returns null when the subkey does not exist.
                return localKey.OpenSubKey(keyPath);
            }
            return localKey;
        }

        /// <summary>
        /// Get the maximum cache delay between DirectoryCacheLifetime and FileInfoCacheLifetime
        /// </summary>
        /// <returns>The maximum value from DirectoryCacheLifetime and FileInfoCacheLifetime register's value</returns>
        public static int GetMaxCacheDelay()
        {
            // Values are in seconds. A missing value defaults to 10, so the result is at least 10
            // unless the registry holds smaller values. The cast throws if a value is not a DWORD.
            var d = (int)(GetRegistryKey(_register).GetValue("DirectoryCacheLifetime", 10));
            var f = (int)(GetRegistryKey(_register).GetValue("FileInfoCacheLifetime", 10));
            return Math.Max(d, f);
        }
        #endregion

        #region Static Fields
        private static readonly string _register = @"SYSTEM\CurrentControlSet\services\LanmanWorkstation\Parameters";
        #endregion
    }
}
