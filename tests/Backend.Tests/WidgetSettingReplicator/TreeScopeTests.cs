using System.Data;
using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>J5: the source's widget scope read from its widget data and written to SQL Server for each target.</summary>
    public class TreeScopeTests
    {
        const string Node1 = "5D1E4F1A-2B3C-4D5E-8F90-A1B2C3D4E5F6";
        const string Node2 = "0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9";

        [Fact]
        public void ReplicateToUsers_ThenUpdateTbSelectedTreeNodes_WritesSourceScopeForTarget()
        {
            ReplicatorSite site = new ReplicatorSite();
            string src = site.Name("src"), tgt = site.Name("tgt");
            string role = TestDb.Account(site.Name("R"), 2);
            TestDb.InRole(TestDb.Account(src, 1), role);
            string tgtGuid = TestDb.Account(tgt, 1);
            TestDb.InRole(tgtGuid, role);
            TestDb.Execute("INSERT INTO tb_SelectedTreeNodes (STN_ReferenceKey, STN_AccountGuid, STN_SelectedNodes) VALUES (@Key, '', ''), (@Key2, '', '')", "@Key", src + "!!w1", "@Key2", src + "!!w2");
            site.CreateWidgetDb(site.BackupDb);
            // The widget data as the widget framework stores it: a quoted JSON text whose scope holds
            // escaped node ids (written here with ' for " and ~ for \).
            string data = ("'{~'lang~':~'en~',~'scope~':{~'scopes~':~'[~~~'" + Node1 + "~~~',~~~'" + Node2 + "~~~']~'}}'").Replace("~", "\\").Replace("'", "\"");
            // A second widget whose data holds no scope keeps an empty one.
            string noScope = "\"{\\\"lang\\\":\\\"en\\\"}\"";
            ReplicatorSite.Sqlite(site.BackupDb,
                "INSERT INTO users (id, email) VALUES (@SrcId, @Src), (@TgtId, @Tgt);" +
                "INSERT INTO userdata (uid, wid, modname, data) VALUES (@SrcId, @Wid, @Mod, @Data), (@SrcId, 'w2', @Mod, @NoScope);",
                "@SrcId", 1, "@Src", src, "@TgtId", 2, "@Tgt", tgt, "@Wid", "w1", "@Mod", "summary", "@Data", data, "@NoScope", noScope);

            string output;
            int exit = site.Run(out output, "GetDataSourceInfo", "GetUserAccountDict", "GetSqliteUserAccountDict", "ReplicateToUsers|" + src + "|" + tgt, "UpdateTbSelectedTreeNodes");

            Assert.True(exit == 0, output);
            DataTable rows = TestDb.Table("SELECT STN_AccountGuid, STN_SelectedNodes FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = @Key", "@Key", tgt + "!!w1");
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal(tgtGuid, rows.Rows[0]["STN_AccountGuid"]);
            Assert.Equal(Node1 + "," + Node2, rows.Rows[0]["STN_SelectedNodes"]);
            Assert.Equal("", TestDb.Scalar("SELECT STN_SelectedNodes FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = @Key", "@Key", tgt + "!!w2"));
            Assert.Equal(new[] { "w1", "w2" }, ReplicatorSite.Sqlite(site.BackupDb, "SELECT wid FROM userdata WHERE uid = (SELECT id FROM users WHERE email = @Tgt) ORDER BY wid", "@Tgt", tgt));
        }
    }
}
