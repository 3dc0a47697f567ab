using System.Collections.Generic;
using System.Linq;

namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// Common helper methods for NTLM implementations
    /// </summary>
    public static class NTLM_BASE
    {
        public static IEnumerable<string> GetFlags(uint value)
        {
            foreach (var item in System.Enum.GetValues(typeof(NTLM_FLAGS)))
            {
                if (((uint)item & value) != 0)
                {
                    yield return item.ToString();
                }
            }
        }

        public static byte[] ZeroedBytes(int size)
        {
            return Enumerable.Repeat((byte)0, size).ToArray();
        }

        /// <summary>
        /// Allows us to fill a zeroed array with an incomplete one, (when NTLMv2 response is too small when implicit session computation is required)
        /// </summary>
        /// <param name="from">reference array to copy</param>
        /// <param name="size">size requested</param>
        /// <returns>filled array</returns>
        public static byte[] CreateFilledBytes(byte[] from, int size)
        {
            // Returns the same array when the size already matches, not a copy.
            if (from.Length == size)
            {
                return from;
            }
            else if(from.Length >= size)
            {
                // Longer input is truncated to the size.
                return from.Take(size).ToArray();
            }
            // Shorter input is padded with trailing zeros, for example 10 bytes to size 16 gives 6
            // zero bytes.
            byte[] toReturn = ZeroedBytes(size);
            from.CopyTo(toReturn, 0);
            return toReturn;
        }
    }
}
