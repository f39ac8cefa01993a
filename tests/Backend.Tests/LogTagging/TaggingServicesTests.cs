using System;
using System.Collections.Generic;
using System.Diagnostics;
using AlmeZo.MileTia.RestfulServiceUtility;
using Xunit;

namespace Backend.Tests.LogTagging
{
    /// <summary>
    /// The tagging jobs: a batch through each service manager, with whois and DNS from
    /// stubs/LookupStandIns and geography from the database.
    /// </summary>
    [Collection("LogTagging")]
    public class TaggingServicesTests
    {
        [Fact]
        public void DdiBatchIsTaggedWithWhoisReverseDnsAndCountry()
        {
            // Seeds the country rows that Destination is looked up from.
            DdmRows.Countries();
            List<DDILog> logs = new List<DDILog> {
                new DDILog { SID = 1, ECESeverityCode = 4, QueryInternalIP = "10.1.2.3", QueryExternalIP = "198.51.100.7", QueryURL = "http://www.example.com/a" },
                new DDILog { SID = 2, ECESeverityCode = 2, QueryInternalIP = "10.1.2.3", QueryExternalIP = "198.51.100.7", QueryURL = "http://www.example.com/b" },
                new DDILog { SID = 3, ECESeverityCode = 1, QueryInternalIP = "192.168.0.9", QueryExternalIP = "10.9.9.9", QueryURL = "http://198.51.100.7/" } };
            // Orange is on but has no certificate here, so every request fails to start: the
            // batch must still finish at once, with one failure per log (two logs share an IP).
            DDIServiceManager manager = new DDIServiceManager(true, "whois:c10t5,rdns", 1);
            manager.setConnectionString(TestDb.ConnectionString);
            Stopwatch watch = Stopwatch.StartNew();

            QueryResult result = manager.query(logs);

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the batch waited out its time limit");
            // 3 logs times 3 services (orange, whois, rdns) gives 9.
            Assert.Equal(9, result.ProcessedCount);
            Assert.Equal(3, result.ProcessedFail);
            Assert.Equal("Example Registrar, Inc.", logs[1].Registrar);
            Assert.Equal("Example Org", logs[0].Registrant);
            Assert.Equal(new DateTime(1995, 8, 14, 4, 0, 0), logs[0].CreatedDate);
            // There is no whois entry for the third log's host, and its external address is on the
            // intranet. It is left with a null Registrar and Destination and an empty ReverseDNS.
            Assert.Null(logs[2].Registrar);
            // The trailing dot of the PTR answer "web7.example.net." is dropped.
            Assert.Equal("web7.example.net", logs[0].ReverseDNS);
            Assert.Equal(string.Empty, logs[2].ReverseDNS);
            Assert.Equal("Netherlands", logs[1].Destination);
            Assert.Null(logs[2].Destination);
            // The overall score follows ECESeverityCode (4 for the first log).
            Assert.Equal(4, logs[0].OverallScore);
        }

        [Fact]
        public void MailBatchIsRatedByErsAndTaggedWithReverseDns()
        {
            DdmRows.Countries();
            List<DDEILog> logs = new List<DDEILog> {
                new DDEILog { SID = 1, Severity = 3, QueryExternalIP = "203.0.113.66" },
                new DDEILog { SID = 2, Severity = 1, QueryExternalIP = "203.0.113.25" },
                new DDEILog { SID = 3, Severity = 1, QueryExternalIP = "192.168.1.20" } };
            DDEIServiceManager manager = new DDEIServiceManager("ers,rdns", 1);
            manager.setConnectionString(TestDb.ConnectionString);

            QueryResult result = manager.query(logs);

            // 3 logs times 2 services (ers, rdns) gives 6. The intranet address counts as
            // processed without failing.
            Assert.Equal(6, result.ProcessedCount);
            Assert.Equal(0, result.ProcessedFail);
            Assert.Equal(new[] { 2, 1, 0 }, new[] { logs[0].IPRating, logs[1].IPRating, logs[2].IPRating });
            // Several PTR names are joined with a comma, in the order they were answered.
            Assert.Equal("mx25.example.net,mail.example.net", logs[1].ReverseDNS);
            Assert.Equal("Japan", logs[0].Destination);
            Assert.Equal(3, logs[0].OverallScore);
        }

        /// <summary>
        /// Counts the batch results reported back through ServiceResult.
        /// </summary>
        private class Batches : ServiceManager<DDEILog>
        {
            public Batches() : base(1) { }
            public override void rating(List<DDEILog> logs) { }
            public int Reported { get { return ServiceResult.Count; } }
        }

        /// <summary>The next batch is queried while the lookup of the first is still running.</summary>
        [Fact]
        public void ErsLookupStillRunningRatesItsOwnBatch()
        {
            ERSService<DDEILog> ers = new ERSService<DDEILog>(10, 5);
            Batches manager = new Batches();
            DDEILog first = new DDEILog { SID = 1, QueryExternalIP = "203.0.113.66" }, second = new DDEILog { SID = 2, QueryExternalIP = "203.0.113.25" };

            // The second query starts before the first answer arrives. Each callback carries its
            // own index (0, 1), so each answer must rate only its own batch.
            ers.query(new List<DDEILog> { first }, new ServiceCallback<DDEILog>(0, manager, ers));
            ers.query(new List<DDEILog> { second }, new ServiceCallback<DDEILog>(1, manager, ers));
            Stopwatch watch = Stopwatch.StartNew();
            while (manager.Reported < 2 && watch.Elapsed < TimeSpan.FromSeconds(10)) System.Threading.Thread.Sleep(50);

            Assert.Equal(new[] { 2, 1 }, new[] { first.IPRating, second.IPRating });
        }

        [Fact]
        public void UnlistedMailRelayCountsAsErsFailure()
        {
            List<DDEILog> logs = new List<DDEILog> { new DDEILog { SID = 1, QueryExternalIP = "203.0.113.1" } };

            QueryResult result = new DDEIServiceManager("ers", 1).query(logs);

            Assert.Equal(1, result.ProcessedFail);
            Assert.Equal(0, logs[0].IPRating);
        }

        [Fact]
        public void UrlBatchGetsWhoisOfTheUrlHost()
        {
            List<DDEIURLLog> logs = new List<DDEIURLLog> {
                new DDEIURLLog { SID = 1, RiskLevel = 3, URL = "http://www.example.com/pay", QueryURL = "http://www.example.com/pay" },
                new DDEIURLLog { SID = 2, RiskLevel = 1, URL = "http://unknown.example.net/", QueryURL = "http://unknown.example.net/" } };

            QueryResult result = new DDEIURLServiceManager("whois", 1).query(logs);

            Assert.Equal(2, result.ProcessedCount);
            Assert.Equal("Example Registrar, Inc.", logs[0].Registrar);
            Assert.Null(logs[1].Registrar);
            Assert.Equal(3, logs[0].OverallScore);
        }

        [Fact]
        public void FileBatchIsScoredByRiskLevel()
        {
            List<DDEIFileLog> logs = new List<DDEIFileLog> { new DDEIFileLog { SID = 1, RiskLevel = 3 }, new DDEIFileLog { SID = 2, RiskLevel = 0 } };

            // File logs use no lookup service. Only the score from RiskLevel is set.
            new DDEIFileServiceManager(1).query(logs);

            Assert.Equal(new[] { 3, 0 }, new[] { logs[0].OverallScore, logs[1].OverallScore });
        }
    }
}
