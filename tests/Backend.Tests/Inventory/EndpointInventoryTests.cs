using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using EndpointServerStandIn;
using Xunit;

namespace Backend.Tests.Inventory
{
    /// <summary>003 OSCEServerWrapper against the endpoint-server stand-in (ports from ENDPOINTSERVER_PORT, default 25500).</summary>
    public class EndpointInventoryTests
    {
        /// <summary>
        /// Each Start takes the next port above this value, so every server this class starts gets
        /// its own port.
        /// </summary>
        static int s_port = int.Parse(Environment.GetEnvironmentVariable("ENDPOINTSERVER_PORT") ?? "25500") + 10;

        /// <summary>
        /// Runs once, before any test in this class opens a connection.
        /// </summary>
        static EndpointInventoryTests()
        {
            // The wrapper leaves its answers open; a web application has ASP.NET's raised connection limit.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        /// <summary>
        /// With a null version, serves inventory.xml as it is. Otherwise serves a temporary copy
        /// with the exact text Version="11.0.6054" replaced, and the copy is unchanged if that text
        /// is absent.
        /// </summary>
        static EndpointServer Start(string version)
        {
            string inventory = Path.Combine(TestDb.RepoRoot, "stubs", "EndpointServer", "inventory.xml");
            if (version != null)
            {
                string copy = Path.GetTempFileName();
                File.WriteAllText(copy, File.ReadAllText(inventory).Replace("Version=\"11.0.6054\"", "Version=\"" + version + "\""));
                inventory = copy;
            }
            // Interlocked keeps the ports distinct even if two servers start at once.
            EndpointServer server = new EndpointServer(System.Threading.Interlocked.Increment(ref s_port), inventory);
            server.Start();
            return server;
        }

        static OSCEServerWrapper Wrapper(EndpointServer server, string password)
        {
            return new OSCEServerWrapper("root", password, false, "127.0.0.1", server.Port);
        }

        [Fact]
        public void LogsOnReadsDomainsAndClientsAndWritesTheInventory()
        {
            EndpointServer server = Start(null);
            // A random setting ID keeps rows written by earlier runs out of the query below.
            int settingID = new Random().Next(1000, 1000000);
            try
            {
                OSCEServerWrapper osce = Wrapper(server, "Endpoint#2026");
                Assert.True(osce.Login(true));
                osce.GetDomain();
                // DomainEntities is filled by GetDomain, so clients can only be read after it.
                foreach (string domain in osce.DomainEntities) osce.GetClients(domain);
                using (IAutoConn conn = new TmConnectionPool(5, 1, 1, TestDb.WebApp).GetConnection())
                    OSCEServerDataWrapper.UpdateDatabase(conn, settingID, osce);
            }
            finally
            {
                // The server is stopped before the database check, which reads only rows already
                // written.
                server.Stop();
            }

            DataTable rows = TestDb.Table("SELECT GUID, PATTERN, VDI FROM tb_ADComputerOfOSCE WHERE SETTINGID = @id ORDER BY GUID", "@id", settingID);
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(new object[] { "a0000001-0000-4000-8000-000000000001", "17.101.00", 0 }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { "a0000002-0000-4000-8000-000000000002", "1.903.00", 1 }, rows.Rows[1].ItemArray);
        }

        /// <summary>
        /// Versions compare part by part as numbers: 10.10 is accepted although, as text, it sorts
        /// before 10.5.
        /// </summary>
        [Theory]
        [InlineData("9.0.1000", false)]
        [InlineData("10.4.2000", false)]
        [InlineData("10.5.1000", true)]
        [InlineData("10.10.1000", true)]
        public void ServersOlderThan10Point5AreRefused(string version, bool accepted)
        {
            EndpointServer server = Start(version);
            try
            {
                Assert.Equal(accepted, Wrapper(server, "Endpoint#2026").Login(true));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AWrongPasswordDoesNotLogOn()
        {
            EndpointServer server = Start(null);
            try
            {
                OSCEServerWrapper osce = Wrapper(server, "wrong");
                // The result of Login is not checked; LoggedIn alone decides this test.
                osce.Login(false);
                Assert.False(osce.LoggedIn);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Builds one tab-separated line of 73 fields, all empty except those set here. Index 72,
        /// the last field, holds the AD GUID.
        /// </summary>
        static string ClientLine(string adGuid, string type, string scanType, string flags, string patternTime)
        {
            string[] f = new string[73];
            for (int i = 0; i < f.Length; i++) f[i] = "";
            f[0] = "client"; f[11] = "conventional"; f[12] = "12.0"; f[13] = "11.0"; f[19] = flags; f[21] = type;
            f[36] = patternTime; f[60] = "cloud"; f[61] = scanType; f[72] = adGuid;
            return string.Join("\t", f);
        }

        [Fact]
        public void ClientRecordsTakeThePatternOfTheScanTypeAndTheLatestDuplicate()
        {
            OSCEServerWrapper osce = new OSCEServerWrapper("root", "x", false, "127.0.0.1", 1);

            // A line of type 2 returns its first field and adds no record; type 1 lines return an
            // empty string.
            Assert.Equal("client", osce.ParseClient(ClientLine("", "2", "0", "0", "0")));
            Assert.Equal("", osce.ParseClient(ClientLine("g1", "1", "0", "0", "100")));
            Assert.Equal("", osce.ParseClient(ClientLine("g2", "1", "1", "524288", "100")));
            // The second g2 line has an older pattern time (50 against 100), so g2 keeps the cloud
            // pattern and VDI 1 of the first g2 line.
            osce.ParseClient(ClientLine("g2", "1", "0", "0", "50"));
            // A type 1 line without a GUID adds no record, so the count stays at 2.
            osce.ParseClient(ClientLine("", "1", "0", "0", "100"));

            Dictionary<string, object> g1 = osce.ClientRecords["g1"], g2 = osce.ClientRecords["g2"];
            Assert.Equal(2, osce.ClientRecords.Count);
            Assert.Equal("conventional", g1[OSCEComputerDBField.FIELD_PATTERN]);
            Assert.Equal("cloud", g2[OSCEComputerDBField.FIELD_PATTERN]);
            Assert.Equal(1, g2[OSCEComputerDBField.FIELD_VDI]);
            Assert.Equal(0, g1[OSCEComputerDBField.FIELD_VDI]);
        }
    }
}
