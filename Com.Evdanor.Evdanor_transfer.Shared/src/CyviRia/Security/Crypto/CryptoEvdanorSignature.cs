/*
 * Asks Windows to verify a file's Authenticode signature through WinVerifyTrust, with no UI and
 * under the generic verification action, then reads the signer's certificate from the file and
 * checks its name. Any failure on the way, whether a nonzero trust result, an unsigned file or an
 * exception, is logged as a warning and gives false. The native call needs an unmanaged copy of
 * the file info, which VerifyTrust builds and frees around the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace CyviRia.Security.Crypto
{
    /// <summary>
    /// Authenticode check of the files Evdanor publishes (installers).
    /// </summary>
    public static class CryptoEvdanorSignature
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the signer's simple name, so a signer named
        /// "Evdanor Ltd" passes as well.
        /// </summary>
        private const string SignerName = "Evdanor";

        /// <summary>
        /// True only when Windows trusts the file's Authenticode signature and its signer names
        /// Evdanor. Unsigned files, and any file where Windows' check can not run, are refused.
        /// </summary>
        public static bool CheckFileSignature(string filePath)
        {
            try
            {
                // A nonzero value is the Windows error code, logged as eight hex digits.
                int trust = VerifyTrust(filePath);
                if (trust != 0)
                {
                    LoggerManager.Log.Warning(string.Format("Signature of '{0}' is not trusted (0x{1:X8})", filePath, trust));
                    return false;
                }

                // Throws when the file carries no signature; the catch below turns that into
                // false.
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                if (signer.GetNameInfo(X509NameType.SimpleName, false).IndexOf(SignerName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    LoggerManager.Log.Warning("Signer of '" + filePath + "' is not " + SignerName + " : " + signer.Subject);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.Log.Warning(new Exception("Signature of '" + filePath + "' could not be checked", e));
                return false;
            }
        }

        #region WinVerifyTrust

        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// These values mirror the WinTrust constants: no UI, no revocation choice, file subject,
        /// no state kept between calls, and revocation checks on the chain except its root.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;
        private const uint WtdRevocationCheckChainExcludeRoot = 0x80;

        /// <summary>
        /// Field order and Unicode strings must match the native WINTRUST_FILE_INFO, and cbStruct
        /// tells the API which layout it is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout matches the native WINTRUST_DATA; pFile fills its union, chosen by
        /// dwUnionChoice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// ExactSpelling is needed because the function has no A or W variant.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionId, [In] ref WinTrustData pWvtData);

        /// <summary>
        /// WinVerifyTrust's answer for the file: 0 when its signature is valid and trusted.
        /// </summary>
        private static int VerifyTrust(string filePath)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = filePath
            };
            // WinTrustData holds only a pointer to the file info, so it is copied into unmanaged
            // memory that stays valid during the call.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // False because the buffer is new and holds no earlier structure to free.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = pFile,
                    dwStateAction = WtdStateActionIgnore,
                    dwProvFlags = WtdRevocationCheckChainExcludeRoot
                };
                Guid action = WintrustActionGenericVerifyV2;
                // Minus one is INVALID_HANDLE_VALUE, which tells Windows not to interact with the
                // user.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            finally
            {
                // Frees the native path string that StructureToPtr allocated; it must run before
                // the buffer holding its pointer is released.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        #endregion
    }
}
