using System.Collections.Generic;
using System.Net;
using AlmeZo.MileTia.RestfulServiceUtility;
using Xunit;

namespace Backend.Tests.LogTagging
{
    /// <summary>
    /// The rules the tagging jobs rest on: the tagging-services text and the intranet split that
    /// decides which service looks an address up.
    /// </summary>
    public class TaggingRulesTests
    {
        /// <summary>
        /// This subclass only exposes the protected GetServiceSettings. The base argument and
        /// rating play no part in these tests.
        /// </summary>
        private class Manager : ServiceManager<DDILog>
        {
            public Manager() : base(1) { }
            public override void rating(List<DDILog> logs) { }
            public Dictionary<string, int[]> Settings(string text) { return GetServiceSettings(text); }
        }

        /// <summary>
        /// Each result is { cache size, TTL }. A service left out gets 1000 and 1440, except ers,
        /// whose TTL is 5. Names match in any case, the last t wins, and a c value too large for an
        /// int falls back to the default.
        /// </summary>
        [Theory]
        [InlineData("", "whois", 1000, 1440)]
        [InlineData("orange:c500t30,rdns:t60", "orange", 500, 30)]
        [InlineData("orange:c500t30,rdns:t60", "rdns", 1000, 60)]
        [InlineData("orange:c500t30,rdns:t60", "ers", 1000, 5)]
        [InlineData("WHOIS:c20:t7", "whois", 20, 7)]
        [InlineData("ers:t1t9", "ers", 1000, 9)]
        [InlineData("rdns:c99999999999", "rdns", 1000, 1440)]
        public void TaggingServicesTextSetsCacheSizeAndTtl(string text, string service, int cacheSize, int ttl)
        {
            int[] settings = new Manager().Settings(text)[service];

            Assert.Equal(new[] { cacheSize, ttl }, settings);
        }

        /// <summary>
        /// Private ranges, loopback, link-local and IPv6 unique-local addresses all count as
        /// intranet.
        /// </summary>
        [Theory]
        [InlineData("10.20.30.40", true)]
        [InlineData("172.16.0.1", true)]
        [InlineData("192.168.1.1", true)]
        [InlineData("127.0.0.1", true)]
        [InlineData("169.254.3.4", true)]
        [InlineData("198.51.100.7", false)]
        [InlineData("fd00::1", true)]
        public void IntranetAddressesAreTold(string address, bool intranet)
        {
            Assert.Equal(intranet, IPAddressMask.IsOnIntranet(IPAddress.Parse(address)));
        }
    }
}
