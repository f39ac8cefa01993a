using System.Collections.Generic;
using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>J4: the widget settings of the source copied onto a target in the widget database (the backup copy).</summary>
    public class WidgetCopyTests
    {
        [Fact]
        public void Replication_CopiesUserRowWidgetsAndListsOfSourceOntoTarget()
        {
            ReplicatorSite site = new ReplicatorSite();
            string db = site.BackupDb;
            site.CreateWidgetDb(db);
            // The target row has no cdata, udata or pdata, and it has its own widget and server
            // but no proxy. Matching values afterwards can therefore only have come from the
            // source.
            ReplicatorSite.Sqlite(db,
                "INSERT INTO users (id, email, pass, data, cdata, udata, pdata, lang, theme) VALUES (1, 'src', 'p', 'layout-src', 'c', 'u', 'pd', 'de', 'dark');" +
                "INSERT INTO users (id, email, pass, data, lang, theme) VALUES (2, 'tgt', 'q', 'layout-old', 'en', 'light');" +
                "INSERT INTO userdata (uid, wid, modname, data, pid, widget_key, param) VALUES (1, 'w1', 'm1', 'd1', 1, 'k1', ''), (1, 'w2', 'm2', 'd2', 1, 'k2', ''), (2, 'wOld', 'm', 'd', 1, 'k', '');" +
                "INSERT INTO serverlist (owner, deleted, lastcheck, name, hostinfo, guid) VALUES (1, 0, 5, 'srv-src', 'h1', 'g1'), (2, 0, 5, 'srv-old', 'h0', 'g0');" +
                "INSERT INTO proxylist (owner, deleted, lastcheck, name, hostinfo) VALUES (1, 0, 5, 'proxy-src', 'p1');");

            string output;
            // Replication takes the source and a bracketed target list. It runs with no other
            // steps and no SQL Server rows.
            Assert.Equal(0, site.Run(out output, "Replication|src|[tgt]"));

            List<string> target = ReplicatorSite.Sqlite(db, "SELECT id, pass, data, cdata, udata, pdata, lang, theme FROM users WHERE email = 'tgt'");
            Assert.Single(target);
            // The target's id is read back rather than assumed to stay 2.
            string id = target[0].Split('|')[0];
            // The password, layout, language and theme all come from the source.
            Assert.Equal(id + "|p|layout-src|c|u|pd|de|dark", target[0]);
            Assert.Equal(new[] { "w1|m1|d1", "w2|m2|d2" }, ReplicatorSite.Sqlite(db, "SELECT wid, modname, data FROM userdata WHERE uid = @Id ORDER BY wid", "@Id", id));
            Assert.Equal(new[] { "srv-src|g1" }, ReplicatorSite.Sqlite(db, "SELECT name, guid FROM serverlist WHERE owner = @Id", "@Id", id));
            Assert.Equal(new[] { "proxy-src" }, ReplicatorSite.Sqlite(db, "SELECT name FROM proxylist WHERE owner = @Id", "@Id", id));
            // The old target's widgets are gone; the source keeps its own.
            Assert.Empty(ReplicatorSite.Sqlite(db, "SELECT wid FROM userdata WHERE wid = 'wOld'"));
            Assert.Equal(2, ReplicatorSite.Sqlite(db, "SELECT wid FROM userdata WHERE uid = 1").Count);
        }
    }
}
