using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Check if a file match a wildcard
    /// </summary>
    public static class WildcardFiles
    {
        #region Private methods
        /// <summary>
        /// Build the charactaire map.
        /// Refer to :
        /// http://msdn.microsoft.com/en-us/library/bb397518(v=vs.110).aspx
        /// d.c.n.e.utils.StringUtils.wildcardToRegEx(pattern)
        /// http://web.mit.edu/gnu/doc/html/rgexp_2.html
        /// </summary>
        private static void BuildMap()
        {
            // Rules are applied in insertion order, each as a plain string replace over the whole
            // pattern. Escaped or bracket-closing stars are first swapped to "ÿ" markers, so the
            // bare "*" rule does not turn them into ".*", then restored. This means a literal
            // "ÿ{n}" sequence in a pattern is altered.
            _convertMap = new Dictionary<string, string>();
            // Must come before "?" and "*" produce dots, or those dots would be escaped too.
            _convertMap.Add(".", @"\.");
            _convertMap.Add("?", ".");
            _convertMap.Add(")*", "ÿ{3}");
            _convertMap.Add("]*", "ÿ{2}");
            _convertMap.Add(@"\*", "ÿ{1}");
            _convertMap.Add("*", ".*");
            _convertMap.Add("ÿ{1}", @"\*");
            _convertMap.Add("ÿ{2}", "]*");
            _convertMap.Add("ÿ{3}", ")*");
            _convertMap.Add("[!", "[^");
            _convertMap.Add("@", "+");
        }

        /// <summary>
        /// Convert a "wildcard" string into a regular expression understandable string
        /// </summary>
        /// <param name="pattern">The string to convert</param>
        /// <returns>The pattern as a regular expression pattern</returns>
        private static string GetFileWildcard(string pattern)
        {
            foreach (var keyVal in _convertMap)
                pattern = pattern.Replace(keyVal.Key, keyVal.Value);
            // Anchored at both ends, so the whole string must match. The group keeps "|"
            // alternatives inside the anchors.
            return ("^(" + pattern + ")$");
        }

        #endregion

        #region Public static methods
        /// <summary>
        /// Compare a wildcard string with a normal string
        /// </summary>
        /// <param name="pattern">The string pattern (can be wildcard)</param>
        /// <param name="compare">The normal string</param>
        /// <returns>True if the string is equal to the pattern, false otherwise</returns>
        public static bool CheckWildcard(string pattern, string compare)
        {
            // Without wildcard characters, the comparison is exact and case sensitive.
            if (!ContainWildcard(pattern))
                return compare.Equals(pattern);
            // The map is built lazily without a lock. Two threads calling this at once could both
            // build it.
            if (_convertMap == null)
                BuildMap();
            return Regex.IsMatch(compare, GetFileWildcard(pattern));
        }

        public static bool ContainWildcard(string str)
        {
            // "|" and "^" also count, so they switch matching to regex mode.
            return (str.Contains("*") | str.Contains("?") | str.Contains("|") | str.Contains("^"));
        }
        #endregion

        #region Fileds
        private static Dictionary<string, string> _convertMap;
        #endregion
    }
}
