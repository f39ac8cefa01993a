using Xunit;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>J2: the plan (WidgetAccountReplicationSettings.ini) read through the INI stand-in and checked against the accounts.</summary>
    public class PlanTests
    {
        /// <summary>Source in role Ra, target user in Rb, a member of role Rt, the source's widget row.</summary>
        static ReplicatorSite Site()
        {
            ReplicatorSite site = new ReplicatorSite();
            // Every role and account name carries the site suffix, so the plan text below must be
            // built through site.Name too.
            string ra = TestDb.Account(site.Name("Ra"), 2), rb = TestDb.Account(site.Name("Rb"), 2), rt = TestDb.Account(site.Name("Rt"), 2);
            TestDb.InRole(TestDb.Account(site.Name("src"), 1), ra);
            TestDb.InRole(TestDb.Account(site.Name("tgt"), 1), rb);
            TestDb.InRole(TestDb.Account(site.Name("mem"), 1), rt);
            site.CreateWidgetDb(site.BackupDb);
            // Only the source is in the widget database; the default case deletes this row to
            // break that one rule.
            ReplicatorSite.Sqlite(site.BackupDb, "INSERT INTO users (email) VALUES (@Email)", "@Email", site.Name("src"));
            return site;
        }

        static string Plan(ReplicatorSite site, string targetRoles, string targetUsers, string newUsers, string password)
        {
            return "[Group1]\nSourceUserName=" + site.Name("src") + "\nTargetRoleNames=" + targetRoles + "\nTargetUsers=" + targetUsers +
                   "\nNewUserNames=" + newUsers + "\nNewUserPassword=" + password + "\n";
        }

        [Fact]
        public void InitSettings_ReadsEachSectionAsGroupAndCollectsNewUsers()
        {
            ReplicatorSite site = Site();
            // New user names are separated by a comma and a space; the dump below shows them
            // trimmed, joined by ';' and keyed by the source name.
            site.WritePlan(Plan(site, site.Name("Rt"), site.Name("tgt"), site.Name("new1") + ", " + site.Name("new2"), "Pw_1"));

            string output;
            // A "dump|field" step prints that field. The asserts match the printed text exactly,
            // so any change to the dump format breaks them.
            int exit = site.Run(out output, "GetDataSourceInfo", "InitSettings", "dump|m_lstGroups", "dump|m_dict_NewUsers");

            Assert.True(exit == 0, output);
            Assert.Contains("m_lstGroups=[(m_strGroupName=Group1,m_strSourceUserName=" + site.Name("src") + ",m_strTargetUsers=" + site.Name("tgt") +
                            ",m_strTargetRoleNames=" + site.Name("Rt") + ",m_strNewUserNames=" + site.Name("new1") + ", " + site.Name("new2") +
                            ",m_strNewUserPassword=Pw_1)]", output);
            Assert.Contains("m_dict_NewUsers={" + site.Name("src") + ":[" + site.Name("new1") + ";" + site.Name("new2") + "]}", output);
        }

        [Theory]
        [InlineData("self-target", "The source user account exists in the target user account list")]
        [InlineData("source-role", "The source account is the same role as the TargetRoleNames field")]
        [InlineData("no-targets", "No TargetUsers, TargetRoleNames, or NewUserNames specified in the group Group1")]
        [InlineData("no-password", "No NewUserPassword specified in the group Group1")]
        [InlineData("bad-name", "name is invalid")]
        [InlineData("existing-new-user", "already exists in Control Manager")]
        [InlineData("not-in-widget-db", "Source account does not exist in SQLite database")]
        public void InitSettings_AbortsOnBrokenRule(string rule, string message)
        {
            ReplicatorSite site = Site();
            string plan;
            switch (rule)
            {
                // Each case breaks exactly one rule. Here the source itself is listed among the
                // target users.
                case "self-target": plan = Plan(site, "", site.Name("tgt") + "," + site.Name("src"), "", ""); break;
                case "source-role": plan = Plan(site, site.Name("Ra"), "", "", ""); break;
                case "no-targets": plan = Plan(site, "", "", "", ""); break;
                case "no-password": plan = Plan(site, "", "", site.Name("new1"), ""); break;
                // The space and the '!' make this name invalid; a password is given so that the
                // missing-password rule does not fire first.
                case "bad-name": plan = Plan(site, "", "", "bad name!", "Pw_1"); break;
                // tgt already exists as an account, so it cannot be created as a new user.
                case "existing-new-user": plan = Plan(site, "", "", site.Name("tgt"), "Pw_1"); break;
                default:
                    ReplicatorSite.Sqlite(site.BackupDb, "DELETE FROM users;");
                    // A valid target is given, so the missing widget row is the only broken rule.
                    plan = Plan(site, "", site.Name("tgt"), "", "");
                    break;
            }
            site.WritePlan(plan);

            string output;
            int exit = site.Run(out output, "GetDataSourceInfo", "InitSettings");

            // 255 is the abort exit code. RUNNER-END is missing because the process ended inside
            // InitSettings instead of after all the steps.
            Assert.True(exit == 255, output);
            Assert.Contains(message, output);
            Assert.DoesNotContain("RUNNER-END", output);
        }
    }
}
