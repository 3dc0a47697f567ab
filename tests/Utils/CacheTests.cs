/*
 * Exercises the generic Cache with xUnit facts: a plain Set keeps the first value, reaching the
 * max runs the flush callback or empties the cache, reads taken before a change stay valid, and a
 * saved file reloads while a file that cannot be parsed is renamed aside. Each fact builds its own
 * cache, and the file-backed ones use a random temp path that they delete afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Com.Evdanor.Evdanor_transfer.Utils;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class CacheTests
    {
        [Fact]
        public void SetKeepsTheFirstValueUnlessForced()
        {
            var cache = new Cache<string, int>();
            cache.Set("a", 1);
            cache.Set("a", 2);
            Assert.Equal(1, cache.Get("a"));
            cache.Set("a", 3, true);
            Assert.Equal(3, cache.Get("a"));
        }

        [Fact]
        public void ReachingTheLimitRunsTheFlushOrClears()
        {
            int flushed = 0;
            var withFlush = new Cache<int, int>(max: 2, flushFunc: () => flushed++);
            withFlush.Set(1, 1);
            withFlush.Set(2, 2);
            Assert.Equal(0, flushed);
            // With max 2, the first two Sets leave flushed at 0, and this third Set is the one
            // expected to run the flush once.
            withFlush.Set(3, 3);
            Assert.Equal(1, flushed);

            var cleared = new Cache<int, int>(max: 2);
            cleared.Set(1, 1);
            cleared.Set(2, 2);
            cleared.Set(3, 3);
            // With no flush callback, reaching the limit is expected to empty the cache, so only
            // the third value is left.
            Assert.Equal(new[] { 3 }, cleared.Get().ToArray());

            // A cache built with a file clears the dictionary it loaded.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var loaded = new Cache<int, int>(file, max: 2);
            loaded.Set(1, 1);
            loaded.Set(2, 2);
            loaded.Set(3, 3);
            Assert.Equal(new[] { 3 }, loaded.Get().ToArray());
            File.Delete(file);
        }

        [Fact]
        public void PairsAndValuesAreTakenWhenAsked()
        {
            var cache = new Cache<string, int>();
            cache.Set("a", 1);
            cache.Set("b", 2);
            IEnumerable<int> byKeys = cache.Get(new[] { "a", "b" });
            // Removing keys while walking GetPairs expects the pairs to be a copy, and byKeys is
            // only read after both removals, so it must hold the values taken when Get was called.
            foreach (var pair in cache.GetPairs())
                cache.Remove(pair.Key);
            Assert.Equal(new[] { 1, 2 }, byKeys.ToArray());

            cache.Set("c", 3);
            // Adding entries while walking Get expects a copy of the values, so only "d3" is added
            // and Count ends at 2.
            foreach (var value in cache.Get())
                cache.Set("d" + value, value);
            Assert.Equal(2, cache.Count());
        }

        [Fact]
        public void SavedCacheLoadsBackAndACorruptFileIsSetAside()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var cache = new Cache<string, string>(file);
            cache.Set("k", "v");
            cache.Save();
            Assert.Equal("v", new Cache<string, string>(file).Get("k"));

            File.WriteAllText(file, "not json");
            var fresh = new Cache<string, string>(file);
            Assert.False(fresh.IsInCache("k"));
            // A file that does not parse is expected to be renamed with a "_corrupted" suffix, and
            // the cache starts empty.
            Assert.True(File.Exists(file + "_corrupted"));
            File.Delete(file);
            File.Delete(file + "_corrupted");
        }
    }
}
