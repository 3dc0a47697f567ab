/*
 * Table-driven checks of both wildcard matchers. Patterns must match whole names, '|' separates
 * alternatives, '?' is exactly one character and "[!a]" rejects that first character. Matching is
 * case-sensitive.
 */
using Com.Evdanor.Evdanor_transfer.Utils;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class WildcardTests
    {
        [Theory]
        [InlineData("*.txt", "report.txt", true)]
        [InlineData("*.txt", "report.txt.bak", false)]
        [InlineData("data?.csv", "data1.csv", true)]
        [InlineData("data?.csv", "data12.csv", false)]
        [InlineData("*.dac|*.cfg", "run.cfg", true)]
        [InlineData("[!a]*", "abc", false)]
        [InlineData("[!a]*", "bcd", true)]
        [InlineData("exact.TXT", "exact.txt", false)]
        public void CheckWildcard(string pattern, string name, bool match)
        {
            // "report.txt.bak" failing "*.txt" shows that the match must cover the whole name, not
            // just a prefix.
            Assert.Equal(match, WildcardFiles.CheckWildcard(pattern, name));
        }

        [Theory]
        [InlineData("*.example.com|localhost", "www.example.com", true)]
        [InlineData("*.example.com|localhost", "www.example.com.au", false)]
        [InlineData("*.example.com|localhost", "notlocalhost", false)]
        public void ShExpAnchorsEveryAlternative(string pattern, string name, bool match)
        {
            // Each alternative must match end to end, so a trailing ".au" and a leading "not" both
            // fail.
            Assert.Equal(match, WildcardShExp.CheckWildcard(pattern, name));
        }
    }
}
