using System;
using AlmeZo.MileTia.RestfulServiceUtility;
using Xunit;

namespace Backend.Tests.LogTagging
{
    public class MemoryCacheTests
    {
        [Fact]
        public void OldestEntryIsEvictedWhenFull()
        {
            // Capacity 2: the third Set evicts "a", the first key added.
            MemoryCache cache = new MemoryCache("t", 2);
            cache.Set("a", 1);
            cache.Set("b", 2);
            cache.Set("c", 3);
            Assert.Null(cache.Get("a"));
            Assert.Equal(3, cache.Get("c"));
        }
    }
}
