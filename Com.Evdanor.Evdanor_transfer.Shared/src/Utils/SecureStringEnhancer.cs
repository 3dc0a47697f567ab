using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Extends SecureString, will help convert string/SecureString.
    /// </summary>
    public static class SecureStringEnhancer
    {
        /// <summary>
        /// Set SecureString value from string
        /// </summary>
        /// <param name="self"></param>
        /// <param name="value">String value to convert</param>
        public static void FromString(this SecureString self, string value)
        {
            // A null value leaves the current content unchanged instead of clearing it.
            if (value == null)
                return;
            self.Clear();
            foreach (var c in value)
            {
                self.AppendChar(c);
            }
        }

        /// <summary>
        /// Convert SecureString to string
        /// </summary>
        /// <param name="source">SecureString password to convert</param>
        /// <returns>String value of SecureString value</returns>
        public static string ToUnsecureString(this SecureString source)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The plain copy lives in unmanaged memory only briefly. The returned managed
                // string cannot be wiped.
                ptr = Marshal.SecureStringToGlobalAllocUnicode(source);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it. Also runs if conversion failed with
                // a zero pointer.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// Compare SecureString
        /// Comparing the binary representation of the string with a byte by byte comparison
        /// https://stackoverflow.com/questions/8998055/how-to-compare-two-secure-strings-c-sharp-4-0?noredirect=1&lq=1
        /// </summary>
        /// <param name="ss1">Password</param>
        /// <param name="ss2">Password to compare</param>
        /// <returns>True If strings are equals, false otherwise</returns>
        public static bool IsEqualTo(this SecureString ss1, SecureString ss2)
        {
            IntPtr bstr1 = IntPtr.Zero;
            IntPtr bstr2 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                bstr2 = Marshal.SecureStringToBSTR(ss2);
                // A BSTR stores its byte length in the four bytes just before the character data.
                // This compares byte counts, two per UTF-16 char.
                int length1 = Marshal.ReadInt32(bstr1, -4);
                int length2 = Marshal.ReadInt32(bstr2, -4);
                if (length1 == length2)
                {
                    // Stops at the first differing byte, so timing depends on where the strings
                    // differ.
                    for (int x = 0; x < length1; ++x)
                    {
                        byte b1 = Marshal.ReadByte(bstr1, x);
                        byte b2 = Marshal.ReadByte(bstr2, x);
                        if (b1 != b2) return false;
                    }
                }
                else return false;
                return true;
            }
            finally
            {
                if (bstr2 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr2);
                if (bstr1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr1);
            }
        }

        /// <summary>
        /// Is Secure String empty ?
        /// Comparing the binary representation of the string with a byte by byte comparison
        /// https://stackoverflow.com/questions/8998055/how-to-compare-two-secure-strings-c-sharp-4-0?noredirect=1&lq=1
        /// </summary>
        /// <param name="ss1"></param>
        /// <returns>True if string is empty</returns>
        public static bool IsEmpty(this SecureString ss1)
        {
            IntPtr bstr1 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                // Reads the BSTR length prefix; zero bytes means no characters.
                int length1 = Marshal.ReadInt32(bstr1, -4);
                return length1 == 0;
            }
            finally
            {
                if (bstr1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr1);
            }
        }
    }
}
