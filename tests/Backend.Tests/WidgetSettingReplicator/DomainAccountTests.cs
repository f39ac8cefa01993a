using System.Data;
using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>
    /// J3 for domain accounts: DOMAIN\sam new users resolved through the directory stand-in
    /// (NameTranslate and the program's own search on LDAP://domain) and made as console accounts.
    /// </summary>
    public class DomainAccountTests
    {
        /// <summary>
        /// The source user is in role R with permission 3 on one resource, and appears as a row in
        /// the backup widget database.
        /// </summary>
        static ReplicatorSite Site()
        {
            ReplicatorSite site = new ReplicatorSite();
            string src = TestDb.Account(site.Name("src"), 1);
            TestDb.InRole(src, TestDb.Account(site.Name("R"), 2));
            TestDb.Execute("INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission) VALUES (@G, @R, @P)",
                "@G", src, "@R", "AAAAAAAA-0000-0000-0000-000000000001", "@P", 3);
            site.CreateWidgetDb(site.BackupDb);
            ReplicatorSite.Sqlite(site.BackupDb, "INSERT INTO users (email) VALUES (@Email)", "@Email", site.Name("src"));
            return site;
        }

        static string Plan(ReplicatorSite site, string newUsers)
        {
            // One group that copies from the source user to the new users only. Target roles,
            // users and password stay empty.
            return "[Group1]\nSourceUserName=" + site.Name("src") + "\nTargetRoleNames=\nTargetUsers=\nNewUserNames=" + newUsers + "\nNewUserPassword=\n";
        }

        [Fact]
        public void NewUsersCreation_MakesDomainUserAndGroupWithTheirDirectoryNameGuidAndDN()
        {
            ReplicatorSite site = Site();
            // These IDs carry no suffix, so rows left by an earlier run are removed first.
            TestDb.Execute("DELETE FROM tb_Account WHERE [ID] IN (@U, @G)", "@U", "CORP\\bjones", "@G", "CORP\\SalesTeam");
            // The DNS domain name and a space after the comma are both accepted. The account is
            // stored under the NetBIOS domain CORP.
            site.WritePlan(Plan(site, "corp.example\\bjones, CORP\\SalesTeam"));

            string output;
            int exit = site.Run(out output, "GetDataSourceInfo", "InitSettings", "NewUsersCreation");

            Assert.True(exit == 0, output);
            DataTable accounts = TestDb.Table("SELECT [ID], DomainName, ADObjectGuid, ADBaseDN, Password FROM tb_Account WHERE [ID] IN (@U, @G) ORDER BY [ID]",
                "@U", "CORP\\bjones", "@G", "CORP\\SalesTeam");
            Assert.Equal(2, accounts.Rows.Count);
            // Domain accounts get no password (NULL). The directory GUID is stored as 32 hex
            // digits.
            Assert.Equal(new object[] { "CORP\\bjones", "CORP", "10c8704211cfa13e9524bed33ae146cf", "CN=Bob Jones,OU=EMEA,OU=Sales,DC=corp,DC=example", System.DBNull.Value }, accounts.Rows[0].ItemArray);
            Assert.Equal(new object[] { "CORP\\SalesTeam", "CORP", "3609e45d4f3963a30f88e627db68ce1c", "CN=Sales Team,OU=Sales,DC=corp,DC=example", System.DBNull.Value }, accounts.Rows[1].ItemArray);
            // A new user is put in the source user's role R.
            Assert.Equal(site.Name("R"), TestDb.Scalar("SELECT RoleName FROM v_UsersInRoles WHERE UserName = @U", "@U", "CORP\\bjones"));
        }

        [Theory]
        [InlineData("CORP\\nobody", "Unable to locate CORP\\nobody Active Directory account")]
        [InlineData("NOWHERE\\bjones", "Unable to locate NOWHERE Active Directory domain")]
        public void InitSettings_AbortsOnAnUnknownDomainAccount(string newUser, string message)
        {
            ReplicatorSite site = Site();
            site.WritePlan(Plan(site, newUser));

            string output;
            int exit = site.Run(out output, "GetDataSourceInfo", "InitSettings");

            Assert.True(exit == 255, output);
            Assert.Contains(message, output);
        }
    }
}
