using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.sCloudProcessor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.sCloudProcessor
{
    /// <summary>The rules the jobs rest on: the snapshot diff, routing by Target, the DDES size cap.</summary>
    [Collection("sCloudProcessor")]
    public class SCloudRuleTests
    {
        private readonly SCloudFixture f_;

        public SCloudRuleTests(SCloudFixture fixture)
        {
            f_ = fixture;
            // xUnit builds a new instance for every test, so each test starts from a reset
            // fixture.
            f_.Reset();
        }

        private CALLEDORJobEngine Engine()
        {
            // A new engine on every call, so jobs scheduled in one test never reach another.
            return new CALLEDORJobEngine(null, f_.Pool, typeof(TaskMonitor).Assembly, log4net.LogManager.GetLogger("test"));
        }

        /// <summary>The engine's jobs by ID, taken as its loop takes them when due (three days on) and given back.</summary>
        private static Dictionary<string, CALLEDORJob> Jobs(CALLEDORJobEngine engine)
        {
            // Three days ahead covers the longest cycle here, the two-day repeat of ScheduleID 3.
            // Handing the jobs back lets a later call take them again.
            List<CALLEDORJob> due = engine.JobInfo.TakeDueJobs(DateTime.Now.AddDays(3));
            due.ForEach(engine.JobInfo.Finished);
            // ToDictionary throws on a repeated ID, so the engine must hold each job ID once.
            return due.ToDictionary(j => j.ID);
        }

        [Fact]
        public void ScheduleSnapshotDiffAddsChangesAndRemovesJobs()
        {
            // Tasks 1 and 2 keep AddTask's default frequency, which must come out as the
            // 600-second repeat asserted below.
            SCloudJobTests.AddTask(1, "a", "PolicyCheck", "");
            SCloudJobTests.AddTask(2, "b", "PolicyCheck", "");
            SCloudJobTests.AddTask(3, "c", "PolicyCheck", "");
            // Type 1 with range 2 and time 03:00 must become a two-day repeat whose next run falls
            // at 03:00.
            TestDb.Execute("UPDATE tb_ScheduleTask SET FrequencyType = 1, FrequencyRange = 2, SpecificTime = '03:00' WHERE ScheduleID = 3");
            CALLEDORJobEngine engine = Engine();
            ScheduleTaskMonitor monitor = new ScheduleTaskMonitor(f_.Pool, engine);

            monitor.UpdateScheduleTask();
            Dictionary<string, CALLEDORJob> jobs = Jobs(engine);
            Assert.Equal(TimeSpan.FromSeconds(600), jobs["ScheduleTask+1"].Repeat);
            Assert.True(jobs.ContainsKey("ScheduleTask+2"));
            Assert.Equal(TimeSpan.FromDays(2), jobs["ScheduleTask+3"].Repeat);
            Assert.Equal(new TimeSpan(3, 0, 0), jobs["ScheduleTask+3"].NextRun.TimeOfDay);

            // An edit other than time, cycle or SpecificTime is not a change; a cycle edit is.
            TestDb.Execute("UPDATE tb_ScheduleTask SET FrequencyRange = 30 WHERE ScheduleID = 1");
            // Task 2 is disabled and stamped a minute in the future, so the second pass must drop
            // its job.
            TestDb.Execute("UPDATE tb_ScheduleTask SET Enable = 0, LastUpdateUTCTime = @Now WHERE ScheduleID = 2", "@Now", DateTime.UtcNow.AddMinutes(1));
            TestDb.Execute("DELETE FROM tb_ScheduleTask WHERE ScheduleID = 3");
            // A task added between passes must gain a job on the next pass.
            SCloudJobTests.AddTask(4, "d", "PolicyCheck", "");
            monitor.UpdateScheduleTask();

            jobs = Jobs(engine);
            // The range of task 1's type is read in seconds: 30 becomes a 30-second repeat, while
            // type 1 read 2 as two days.
            Assert.Equal(TimeSpan.FromSeconds(30), jobs["ScheduleTask+1"].Repeat);
            Assert.False(jobs.ContainsKey("ScheduleTask+2"));
            Assert.False(jobs.ContainsKey("ScheduleTask+3"));
            Assert.True(jobs.ContainsKey("ScheduleTask+4"));
        }

        [Fact]
        public void PolicySnapshotDiffFollowsActivationAndCycle()
        {
            SCloudJobTests.AddPolicy("P1", 1, "AM", 1, "{}", "{}");
            SCloudJobTests.AddPolicy("P2", 1, "AM", 2, "{}", "{}");
            CALLEDORJobEngine engine = Engine();
            TaskMonitor monitor = new TaskMonitor(f_.Pool, engine, TimeSpan.FromSeconds(1));

            // The first sync creates a job per policy, keyed by PolicyID. P1 must repeat every 60
            // minutes.
            monitor.SyncTask();
            Assert.Equal(TimeSpan.FromMinutes(60), Jobs(engine)["P1"].Repeat);

            TestDb.Execute("UPDATE tb_Policy SET RepeatCycleInMins = 15 WHERE PolicyID = 'P1'");
            // Deactivating a policy counts as a change that removes its job. Changing
            // RepeatCycleInMins updates the repeat, here to 15 minutes.
            TestDb.Execute("UPDATE tb_Policy SET IsActivated = 0 WHERE PolicyID = 'P2'");
            monitor.SyncTask();
            Dictionary<string, CALLEDORJob> jobs = Jobs(engine);
            Assert.Equal(TimeSpan.FromMinutes(15), jobs["P1"].Repeat);
            Assert.False(jobs.ContainsKey("P2"));

            TestDb.Execute("DELETE FROM tb_Policy WHERE PolicyID = 'P1'");
            monitor.SyncTask();
            Assert.False(Jobs(engine).ContainsKey("P1"));
        }

        [Fact]
        public void UnknownTargetsGoToTheProxyAndGoneServersUseUpTheirRetries()
        {
            // Two Target values that no handler is named for, a word and a number.
            // CommandHandlerTask must return false for both.
            DataTable row = TestDb.Table("SELECT 'NoSuchCommand' AS Target UNION ALL SELECT '999'");
            Assert.False(AlmeZo.CALLEDOR.sCloudProcessor.CommandTask.CommandTask.CommandHandlerTask(row.Rows[0], TestDb.ConnectionString, "1"));
            Assert.False(AlmeZo.CALLEDOR.sCloudProcessor.CommandTask.CommandTask.CommandHandlerTask(row.Rows[1], TestDb.ConnectionString, "1"));

            SCloudJobTests.AddTask(1, "gone", "ServerProxySetting", "ServerGUID=SRV-GONE");
            // Each Run against the missing server uses one retry, and a task with none left is
            // deleted: 2, then 1, then the row is gone.
            TestDb.Execute("UPDATE tb_ScheduleTask SET RetryTimes = 2");
            new ScheduleJobIssuer().Run(f_.Pool, "1", "1");
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT RetryTimes FROM tb_ScheduleTask WHERE ScheduleID = 1")));
            new ScheduleJobIssuer().Run(f_.Pool, "1", "1");
            Assert.Null(TestDb.Scalar("SELECT ScheduleID FROM tb_ScheduleTask WHERE ScheduleID = 1"));
            // No request ever reaches the fixture, whatever the Target.
            Assert.Empty(f_.Requests());
        }

        [Fact]
        public void DisabledAndRunningTasksAreNotDispatched()
        {
            // Enable 0 is off and 4 counts as running. Neither may be dispatched, and the runs
            // must leave both values as they were.
            SCloudJobTests.AddTask(1, "off", "COMMAND_INTERNAL_KEEPALIVE", "", 0);
            SCloudJobTests.AddTask(2, "busy", "COMMAND_INTERNAL_KEEPALIVE", "", 4);

            new ScheduleJobIssuer().Run(f_.Pool, "1", "0");
            new ScheduleJobIssuer().Run(f_.Pool, "2", "4");

            Assert.Empty(f_.Requests());
            Assert.Equal(new[] { 0, 4 }, TestDb.Table("SELECT Enable FROM tb_ScheduleTask ORDER BY ScheduleID").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
        }

        [Fact]
        public void RetroScanRequestStopsAtTheSizeCapAndDeletesItsOwnBatch()
        {
            // Cap 64 characters: two 30-character criteria fit, the third does not.
            foreach (char c in "abc")
                TestDb.Execute("INSERT INTO tb_Inventory_DDES_TaskQueue (BatchID, ScanCriteria, CriteriaType, ThreatContent_MD5) VALUES (1, @C, 1, 'm')", "@C", new string(c, 30));
            // A second batch, which must stay queued while batch 1 is sent.
            TestDb.Execute("INSERT INTO tb_Inventory_DDES_TaskQueue (BatchID, ScanCriteria, CriteriaType, ThreatContent_MD5) VALUES (2, 'later', 1, 'n')");
            SCloudJobTests.AddTask(1, "RetroScan", "COMMAND_RETRO_SCAN", "");

            new ScheduleJobIssuer().Run(f_.Pool, "1", "1");

            JObject scan = JObject.Parse((string)TestDb.Scalar("SELECT Parameters_JSON FROM tb_DDES_ScanTask"));
            Assert.Equal(new[] { new string('a', 30), new string('b', 30) }, scan["retroTaskCriteria"][0]["values"].Select(v => (string)v));
            // The third criterion of batch 1 was not sent, yet its row is gone: the whole batch is
            // deleted, not only the criteria that fit (30 + 30 = 60 fits the cap of 64, 90 would
            // not).
            Assert.Equal(new[] { 2 }, TestDb.Table("SELECT BatchID FROM tb_Inventory_DDES_TaskQueue").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
        }
    }
}
