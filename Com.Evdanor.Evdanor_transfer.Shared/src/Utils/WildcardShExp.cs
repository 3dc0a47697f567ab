using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Compare a string with a wildcard
    /// </summary>
    public static class WildcardShExp
    {
        #region static method

        /// <summary>
        /// Build a map of character
        /// </summary>
        private static void BuildMap()
        {
            _convertMap = new Dictionary<string, string>();
            // Escaped "\?" is parked as "ÿ" so the next rule keeps it literal. Any "ÿ" already in
            // the pattern is also turned into "\?".
            _convertMap.Add(@"\?", "ÿ");
            _convertMap.Add("?", ".");
            _convertMap.Add("ÿ", @"\?");
            _convertMap.Add(")*", "ÿ{3}");
            _convertMap.Add("]*", "ÿ{2}");
            _convertMap.Add(@"\*", "ÿ{1}");
            _convertMap.Add("*", ".*");
            _convertMap.Add("ÿ{1}", @"\*");
            _convertMap.Add("ÿ{2}", "]*");
            _convertMap.Add("ÿ{3}", ")*");
            // Both word-boundary markers map to \b.
            _convertMap.Add("<", @"\b");
            _convertMap.Add(">", @"\b");
            _convertMap.Add("[!", "[^");
            _convertMap.Add("@", "+");
        }


        /// <summary>
        /// Convert a "wildcard" string into a regular expression understandable string
        /// </summary>
        /// <param name="pattern">The string to convert</param>
        /// <returns>The pattern as a regular expression pattern</returns>
        private static string GetWildcard(string pattern)
        {                
            foreach (var keyVal in _convertMap)
                pattern = pattern.Replace(keyVal.Key, keyVal.Value);
            // As in WildcardFiles, the group makes the anchors hold for every "|" alternative.
            return ("^(" + pattern + ")$");
        }

        #endregion

        #region public static method

        /// <summary>
        /// Compare a wildcard string with a normal string
        /// </summary>
        /// <param name="pattern">The string pattern (can be wildcard)</param>
        /// <param name="compare">The normal string</param>
        /// <returns>True if the string is equal to the pattern, false otherwise</returns>
        public static bool CheckWildcard(string pattern, string compare)
        {
            if (!ContainWildcardChar(pattern))
                return compare.Equals(pattern);
            if (_convertMap == null)
                BuildMap();
            return Regex.IsMatch(compare, GetWildcard(pattern));
        }

        /// <summary>
        /// Check if a string is a wildcard string
        /// </summary>
        /// <param name="str">String to test</param>
        /// <returns>True if "str" is a wildcard, false otherwise</returns>
        public static bool ContainWildcardChar(string str)
        {
            // "." and "(" also count, so a plain file name like "a.txt" is matched as a regex,
            // with "." matching any character.
            return (str.Contains("*") | str.Contains("?") | str.Contains("|") | str.Contains("[") | str.Contains("(") | str.Contains("^") | str.Contains("."));
        }
        #endregion

        #region Fields
        private static Dictionary<string, string> _convertMap;
        #endregion
    }
}
