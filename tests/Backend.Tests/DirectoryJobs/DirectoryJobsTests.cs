using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using Xunit;

namespace Backend.Tests.DirectoryJobs
{
    /// <summary>
    /// 003's Active Directory jobs against the directory stand-in that scripts/test.sh starts
    /// (scripts/start-directory.sh, the seed in stubs/Directory; port from DIRECTORY_PORT, default 3899).
    /// </summary>
    public class DirectoryJobsTests
    {
        /// <summary>
        /// Environment variables override the defaults, and must match what the directory server
        /// was started with.
        /// </summary>
        static readonly string Server = "127.0.0.1:" + (Environment.GetEnvironmentVariable("DIRECTORY_PORT") ?? "3899");
        static readonly string Password = Environment.GetEnvironmentVariable("DIRECTORY_ADMIN_PASSWORD") ?? "Adm1n_2026";
        const string User = "CORP\\Administrator";

        static string Path(string dn) { return "LDAP://" + Server + "/" + dn; }

        [Fact]
        public void IsAuthenticated_BindsWithTheRightPasswordAndThrowsOnAWrongOne()
        {
            Assert.True(ADServerWrapper.IsAuthenticated(Path("DC=corp,DC=example"), "CN=Administrator,CN=Users,DC=corp,DC=example", Password));
            Assert.True(ADServerWrapper.IsAuthenticated(Path("DC=sales,DC=corp,DC=example"), "SALES\\cwhite", Environment.GetEnvironmentVariable("DIRECTORY_USER_PASSWORD") ?? "Us3r_2026"));

            // A wrong password throws instead of returning false. unchecked is needed because the
            // HRESULT is above int.MaxValue.
            DirectoryServicesCOMException e = Assert.Throws<DirectoryServicesCOMException>(() => ADServerWrapper.IsAuthenticated(Path("DC=corp,DC=example"), User, "wrong"));
            Assert.Equal(unchecked((int)0x8007052E), e.ErrorCode);
        }

        [Fact]
        public void EnumerateOUAndMachineByADPath_ReadsTheTreeFromADomainAndFromAnOu_IntoTheDatabase()
        {
            ADServerWrapper domain = new ADServerWrapper(Path("DC=corp,DC=example"), User, Password);
            // index is advanced by ref during enumeration and reset to 0 before each run, so tree
            // indexes start at 0.
            int index = 0;
            domain.EnumerateOUAndMachineByADPath(ref index);
            Assert.Equal(15, domain.OuComputerList.Count);
            Assert.Equal(9, domain.OuTree.Count);
            // The domain root record is the only one whose parent is the empty guid.
            Assert.Contains(domain.OuComputerList.Values, r => r.name == "corp.example" && r.parentGuid == Guid.Empty.ToString());
            Assert.Contains(domain.OuComputerList.Values, r => r.name == "Builtin" && r.dn == "CN=Builtin,DC=corp,DC=example");

            ADServerWrapper ou = new ADServerWrapper(Path("OU=Sales,DC=corp,DC=example"), User, Password);
            index = 0;
            ou.EnumerateOUAndMachineByADPath(ref index);
            Dictionary<string, ADOuComputerRecord> records = ou.OuComputerList;
            ADOuComputerRecord sales = records.Values.Single(r => r.name == "Sales");
            ADOuComputerRecord emea = records.Values.Single(r => r.name == "EMEA");
            Assert.Equal(new[] { "WS-EMEA01", "WS-EMEA02" }, records.Values.Where(r => r.parentGuid == emea.guid).Select(r => r.name).OrderBy(n => n));
            Assert.Equal("CORP", records.Values.Single(r => r.name == "WS-SALES01" && r.parentGuid == sales.guid).domainName);
            // Nested-set numbering: Sales spans 0 to 3 and encloses EMEA at 1 to 2.
            Assert.Equal(new[] { 0, 3 }, new[] { ou.OuTree[sales.guid].leftIndex, ou.OuTree[sales.guid].rightIndex });
            Assert.Equal(new[] { 1, 2 }, new[] { ou.OuTree[emea.guid].leftIndex, ou.OuTree[emea.guid].rightIndex });

            // The _1 tables are emptied so the count of 5 covers only this write.
            TestDb.Execute("DELETE FROM tb_AD_OuComputerRelation_1");
            TestDb.Execute("DELETE FROM tb_AD_OuTree_1");
            using (IAutoConn conn = new TmConnectionPool(5, 1, 1, TestDb.WebApp).GetConnection())
                ADServerDataWrapper.UpdateDatabases(conn, 1, "1", records, ou.OuTree);
            DataTable rows = TestDb.Table("SELECT Name, Type, DN, DomainName FROM tb_AD_OuComputerRelation_1 ORDER BY Type, Name");
            Assert.Equal(5, rows.Rows.Count);
            // Missing values are stored as the text "NULL": OUs have no DomainName and computers
            // no DN. Rows sort by Type, so OUs (1) come before computers (2).
            Assert.Equal(new object[] { "EMEA", 1, "OU=EMEA,OU=Sales,DC=corp,DC=example", "NULL" }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { "WS-EMEA01", 2, "NULL", "CORP" }, rows.Rows[2].ItemArray);
            Assert.Equal(3, TestDb.Scalar("SELECT RightIndex FROM tb_AD_OuTree_1 WHERE Guid = @G", "@G", sales.guid));
        }

        [Fact]
        public void QueryADUserObj_PagesThroughADomainOrTheGlobalCatalog_AndNetBiosNamesComeFromThePartitions()
        {
            ADServerWrapper domain = new ADServerWrapper(Path("DC=corp,DC=example"), User, Password);
            // A page size of 2 is below the 3 matching users, so paging must run.
            SearchResultCollection users = domain.QueryADUserObj("(&(objectClass=user)(!(objectClass=computer)))", new[] { "sAMAccountName" }, 2);
            Assert.Equal(new[] { "Administrator", "asmith", "bjones" }, users.Cast<SearchResult>().Select(r => (string)r.Properties["sAMAccountName"][0]).OrderBy(n => n));
            // A malformed filter returns null instead of throwing.
            Assert.Null(domain.QueryADUserObj("(objectClass=user", new[] { "sAMAccountName" }, 2));

            // Through the global catalog the search reaches computers in every domain, 10 in all.
            ADServerWrapper gc = new ADServerWrapper(Path("DC=corp,DC=example"), User, Password, ADServiceConnectType.AD_CONNECT_TYPE_FORCE_GC);
            SearchResultCollection computers = gc.QueryADUserObj("(objectClass=computer)", new[] { "cn" }, 3);
            Assert.Equal(10, computers.Count);
            Assert.Contains(computers.Cast<SearchResult>(), r => (string)r.Properties["cn"][0] == "SL-NORTH01");

            Assert.True(domain.CollectDomainName2NetBiosName());
            Assert.Equal(new Dictionary<string, string> { { "corp.example", "CORP" }, { "sales.corp.example", "SALES" } }, domain.DomainNetBIOSNameMap);
        }

        [Fact]
        public void GetAllServersInForest_GivesEachDomainAndTrustedDomain_OrTheConfiguredPathForAnUnknownDomain()
        {
            Func<string, List<Dictionary<string, string>>> servers = path => new ADForestAdapter(new Dictionary<string, string>
                { { "SERVERURL", path }, { "USERNAME", "administrator@corp.example" }, { "PASSWORD", Password } }).GetAllServersInForest();

            List<Dictionary<string, string>> forest = servers("sales.corp.example");
            // Forest order: the root, then the child, then the trusted domain. The credentials are
            // copied into each entry.
            Assert.Equal(new[] { "corp.example", "sales.corp.example", "partner.example" }, forest.Select(r => r["SERVERURL"]));
            Assert.Equal("administrator@corp.example", forest[2]["USERNAME"]);

            // For an unknown domain only the configured path comes back.
            Assert.Equal(new[] { "nowhere.example" }, servers("nowhere.example").Select(r => r["SERVERURL"]));
        }
    }
}
