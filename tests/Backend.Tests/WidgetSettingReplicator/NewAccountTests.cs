using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>J3: new accounts of the plan made as copies of the source (role, product-tree permissions).</summary>
    public class NewAccountTests
    {
        [Fact]
        public void NewUsersCreation_MakesLocalAccountWithSourceRoleAndPermissions()
        {
            // Each site has its own root folder and name suffix, so accounts made here cannot
            // clash with other tests in the shared SQL Server database.
            ReplicatorSite site = new ReplicatorSite();
            string src = site.Name("src"), newUser = site.Name("new");
            string role = TestDb.Account(site.Name("R"), 2);
            string srcGuid = TestDb.Account(src, 1);
            TestDb.InRole(srcGuid, role);
            // The two permissions have different levels (3 and 1), so the ordered check at the end
            // shows that each level was copied, not only the count.
            TestDb.Execute("INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission) VALUES (@G, 'AAAAAAAA-0000-0000-0000-000000000001', 3), (@G, 'AAAAAAAA-0000-0000-0000-000000000002', 1)", "@G", srcGuid);
            site.CreateWidgetDb(site.BackupDb);
            // The source needs a row in the widget backup database, otherwise InitSettings aborts
            // (see the not-in-widget-db case in PlanTests).
            ReplicatorSite.Sqlite(site.BackupDb, "INSERT INTO users (email) VALUES (@Email)", "@Email", src);
            site.WritePlan("[Group1]\nSourceUserName=" + src + "\nNewUserNames=" + newUser + "\nNewUserPassword=Pw_1\n");

            string output;
            // The steps run in this order in one process, so the plan is read by InitSettings
            // before NewUsersCreation uses it.
            int exit = site.Run(out output, "GetDataSourceInfo", "InitSettings", "NewUsersCreation");

            Assert.True(exit == 0, output);
            DataTable account = TestDb.Table("SELECT Guid, Type, Password FROM tb_Account WHERE [ID] = @ID", "@ID", newUser);
            Assert.Equal(1, account.Rows.Count);
            // Type 1 is what TestDb.Account is given for users here, and 2 for roles.
            Assert.Equal(1, account.Rows[0]["Type"]);
            using (MD5 md5 = MD5.Create())
            {
                // The stored password is the lower-case hex MD5 of the ASCII plan password: 32
                // characters with no dashes.
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes("Pw_1"))).Replace("-", "").ToLower(), account.Rows[0]["Password"]);
            }
            string guid = (string)account.Rows[0]["Guid"];
            Assert.Equal(site.Name("R"), TestDb.Scalar("SELECT RoleName FROM v_UsersInRoles WHERE UserGuid = @G", "@G", guid));
            DataTable permissions = TestDb.Table("SELECT ResourceGuid, Permission FROM tb_AccountResourceRelation WHERE AccountGuid = @G ORDER BY ResourceGuid", "@G", guid);
            Assert.Equal(2, permissions.Rows.Count);
            Assert.Equal(3, permissions.Rows[0]["Permission"]);
            Assert.Equal(1, permissions.Rows[1]["Permission"]);
        }
    }
}
