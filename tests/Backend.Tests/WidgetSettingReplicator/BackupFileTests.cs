using System.IO;
using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>J6: the edited backup copy swapped in as the live widget database, and the swap undone by the backup file.</summary>
    public class BackupFileTests
    {
        /// <summary>
        /// Live and backup copies each hold one user row, so a swap can be told from its email.
        /// </summary>
        static ReplicatorSite Site(string live, string backup)
        {
            ReplicatorSite site = new ReplicatorSite();
            site.CreateWidgetDb(site.LiveDb);
            ReplicatorSite.Sqlite(site.LiveDb, "INSERT INTO users (email) VALUES (@Email)", "@Email", live);
            site.CreateWidgetDb(site.BackupDb);
            ReplicatorSite.Sqlite(site.BackupDb, "INSERT INTO users (email) VALUES (@Email)", "@Email", backup);
            return site;
        }

        [Fact]
        public void CommitChange_MakesEditedCopyLiveAndKeepsPreviousLiveAsBackup()
        {
            ReplicatorSite site = Site("before", "edited");

            string output;
            // Steps run in the order given, and GetDataSourceInfo comes first.
            int exit = site.Run(out output, "GetDataSourceInfo", "CommitChange");

            Assert.True(exit == 0, output);
            Assert.Equal(new[] { "edited" }, ReplicatorSite.Sqlite(site.LiveDb, "SELECT email FROM users;"));
            Assert.Equal(new[] { "before" }, ReplicatorSite.Sqlite(site.BackupDb, "SELECT email FROM users;"));
        }

        [Fact]
        public void RollbackByBackUpFile_RestoresPreviousLiveDatabaseRestartsWebServiceAndEnds()
        {
            ReplicatorSite site = Site("edited", "before");
            // The web service starts out Stopped, so the restart can be seen afterwards.
            File.WriteAllText(site.W3svcState, "Stopped");

            string output;
            int exit = site.Run(out output, "GetDataSourceInfo", "WidgetSelectedTreeNodes.RollbackByBackUpFile");

            // The rollback ends the program with 255, even when it succeeds.
            Assert.True(exit == 255, output);
            Assert.Equal(new[] { "before" }, ReplicatorSite.Sqlite(site.LiveDb, "SELECT email FROM users;"));
            // The rollback uses up the backup file and removes temp.db.
            Assert.False(File.Exists(site.BackupDb));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(site.LiveDb), "temp.db")));
            Assert.Equal("Running", File.ReadAllText(site.W3svcState).Trim());
        }
    }
}
