/*
 * Tests the sCloudProcessor jobs against rows they insert into the database, sharing one
 * SCloudFixture through the "sCloudProcessor" collection. The fixture supplies the connection
 * pool, the data folder, a polling WaitFor, and records of the HTTP requests the jobs send (Posts,
 * Requests). Some tests call a job method directly, such as ScheduleJobIssuer.Run or
 * MergeChildPolicy. Others queue work, start a CALLEDORJobEngine, poll the database until a result
 * appears, and stop the engine in a finally block. The first test instead starts the built
 * executable under mono and talks to it over IPC.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.sCloudProcessor;
using AlmeZo.CALLEDOR.Utilities.IPC;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.sCloudProcessor
{
    /// <summary>One test per job of sCloudProcessor, each on rows it puts in the stand-in database.</summary>
    [Collection("sCloudProcessor")]
    public class SCloudJobTests
    {
        private readonly SCloudFixture f_;

        public SCloudJobTests(SCloudFixture fixture)
        {
            f_ = fixture;
            // xUnit builds a new instance for each test, so the fixture is reset before every
            // test.
            f_.Reset();
        }

        private CALLEDORJobEngine Engine()
        {
            // Each call creates a separate engine that finds its jobs in the processor assembly,
            // the one holding TaskMonitor, and draws connections from the fixture's pool.
            return new CALLEDORJobEngine(null, f_.Pool, typeof(TaskMonitor).Assembly, log4net.LogManager.GetLogger("test"));
        }

        internal static void AddServer(string id, int type)
        {
            // PluginServiceID 'PLS-1' is the value that the deploy test later expects in the
            // posted form.
            TestDb.Execute("INSERT INTO tb_server_list (ServerID, ServerType, Host, UserID, Password, PluginServiceID) VALUES (@ID, @Type, '127.0.0.1', 'admin', 'pw', 'PLS-1')",
                "@ID", id, "@Type", type);
        }

        internal static void AddPolicy(string id, int kind, string type, int priority, string settings, string managed)
        {
            // Every policy gets ProductID 'PROD-A', is activated and repeats every 60 minutes;
            // only kind, type, priority and the two settings texts vary.
            TestDb.Execute("INSERT INTO tb_Policy (PolicyID, PolicyKind, ProductID, PolicyType, Settings, ManagedSettings, Priority, IsActivated, RepeatCycleInMins) " +
                "VALUES (@ID, @Kind, 'PROD-A', @Type, @Settings, @Managed, @Priority, 1, 60)",
                "@ID", id, "@Kind", kind, "@Type", type, "@Settings", settings, "@Managed", managed, "@Priority", priority);
        }

        internal static int AddTask(int scheduleID, string name, string target, string parameters, short enable = 1)
        {
            // Tasks use server type 'sCloud', frequency type 0 with range 600, and the current UTC
            // time as their last update.
            TestDb.Execute("INSERT INTO tb_ScheduleTask (ScheduleID, ScheduleName, ServerType, Target, Parameters, FrequencyType, FrequencyRange, Enable, LastUpdateUTCTime) " +
                "VALUES (@ScheduleID, @Name, 'sCloud', @Target, @Parameters, 0, 600, @Enable, @Now)",
                "@ScheduleID", scheduleID, "@Name", name, "@Target", target, "@Parameters", parameters, "@Enable", enable, "@Now", DateTime.UtcNow);
            // Returns the row's ID looked up by ScheduleID, so each test must give every task its
            // own ScheduleID; if one is reused, Scalar returns the ID of only one of the matching
            // rows.
            return Convert.ToInt32(TestDb.Scalar("SELECT ID FROM tb_ScheduleTask WHERE ScheduleID = @S", "@S", scheduleID));
        }

        [Fact]
        public void StartsToTheTaskLoopAnswersIpcAndStopsOnIpc()
        {
            // A folder unique to this run keeps the product home, the registry and the port file
            // apart from other runs.
            string dir = Path.Combine(f_.Dir, "run-" + Guid.NewGuid().ToString("N"));
            string home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(home, "WebUI", "WebApp"));
            File.Copy(Path.Combine(TestDb.RepoRoot, "011_AlmeZoCALLEDORsCloudProcessor", "SystemConfiguration.xml"), Path.Combine(home, "SystemConfiguration.xml"));
            File.WriteAllText(Path.Combine(home, "WebUI", "WebApp", "Web.Config"),
                "<configuration><connectionStrings><add name=\"db_CMConnectionString\" connectionString=\"" +
                new EncryptDecrypt().NewEncryptStr(TestDb.ConnectionString) + "\" /></connectionStrings></configuration>");
            // Mono's file-based registry keeps a key as folders holding values.xml;
            // MONO_REGISTRY_PATH below points the process here, so HomeDirectory resolves to the
            // home folder written above.
            string reg = Path.Combine(dir, "registry", "LocalMachine", "software", "almezo", "tvcs");
            Directory.CreateDirectory(reg);
            File.WriteAllText(Path.Combine(reg, "values.xml"), "<values><value name=\"HomeDirectory\" type=\"string\">" + home + "</value></values>");
            string exe = typeof(TaskMonitor).Assembly.Location;
            File.Copy(exe + ".config", Path.Combine(dir, "sCloudProcessor.NET.exe.config"));

            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = dir, UseShellExecute = false };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            // MONO_IOMAP=all lets Mono match Windows-style paths whose case or separators differ
            // from the files on disk.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                try
                {
                    string portFile = Path.Combine(dir, "sCloudProcessorPort.txt");
                    // The process writes its IPC port to this file; the test waits with a limit of
                    // 60 until the file holds text, then parses the text as the port.
                    Assert.True(SCloudFixture.WaitFor(() => File.Exists(portFile) && File.ReadAllText(portFile).Trim().Length > 0, 60), "no IPC port");
                    int port = int.Parse(File.ReadAllText(portFile).Trim());
                    IPCClient client = new IPCClient("127.0.0.1", "ID_SCLOUD_PROCESSOR_NET", port);

                    // The keep-alive tasks are created and the loop dispatches PolicyCheck to the controller.
                    Assert.True(SCloudFixture.WaitFor(() => f_.Posts("Target", "PolicyCheck").Count > 0, 60), "PolicyCheck not dispatched");
                    // Four keep-alive tasks have been created under the system Guid.
                    Assert.Equal(4L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_ScheduleTask WHERE ScheduleName = @G", "@G", SCloudFixture.SystemGuid)));

                    StreamBuffer get = new StreamBuffer();
                    get.AddInt16((short)IPCSvrInfoMessage.SVR_GET_REQUEST);
                    IPCBufferReader info = new IPCBufferReader(client.Send(get));
                    Assert.Equal((short)IPCSvrInfoMessage.SVR_GET_RESPONSE, info.PopInt16());
                    // The info response carries its message code followed by the server's process
                    // ID as a uint, which must equal the ID of the started process.
                    Assert.Equal((uint)p.Id, info.PopUInt32());

                    StreamBuffer stop = new StreamBuffer();
                    stop.AddInt16((short)IPCSvrInfoMessage.SVR_STOP_NOTIFY);
                    Assert.Equal((short)IPCSvrInfoMessage.SVR_STOP_COMPLETE, new IPCBufferReader(client.Send(stop)).PopInt16());
                    // Stopping takes two steps: the reply to SVR_STOP_NOTIFY must be
                    // SVR_STOP_COMPLETE, and the process must then exit within 60000 ms with code
                    // 0.
                    Assert.True(p.WaitForExit(60000), "did not stop");
                    Assert.Equal(0, p.ExitCode);
                }
                finally
                {
                    // Kills the process if an assertion failed before it exited, so it does not
                    // outlive the test.
                    if (!p.HasExited)
                        p.Kill();
                }
            }
        }

        [Fact]
        public void PolicyDeploySendsTheTaskAndRecordsTheAnswer()
        {
            AddServer("SRV-1", 0);
            AddPolicy("POL-1", 1, "AM", 1, "{\"scan\":\"on\"}", "{}");
            // Targets SRV-1 with TargetClients '*'.
            TestDb.Execute("INSERT INTO tb_PolicyTarget (PolicyID, ServerID, TargetClients) VALUES ('POL-1', 'SRV-1', '*')");
            CALLEDORJobEngine engine = Engine();
            TaskMonitor monitor = new TaskMonitor(f_.Pool, engine, TimeSpan.FromMilliseconds(100));

            // SyncTask runs once before the engine starts; the test waits up to 30 for a tracking
            // row and stops the engine in finally even if the wait fails.
            monitor.SyncTask();
            engine.Start();
            try
            {
                Assert.True(SCloudFixture.WaitFor(() => Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_PolicyCommandTracking")) > 0, 30));
            }
            finally
            {
                engine.Stop();
            }

            // Single also checks that POL-1 was posted exactly once.
            JObject post = f_.Posts("PolicyID", "POL-1").Single();
            Assert.Equal("/WebApp/widget/task_controller.php", (string)post["path"]);
            Assert.Equal("SRV-1", (string)post["form"]["TargetServer"]);
            Assert.Equal(SCloudFixture.SystemGuid, (string)post["form"]["CMID"]);
            Assert.Equal("PLS-1", (string)post["form"]["PluginServiceID"]);
            DataRow server = TestDb.Table("SELECT ProductStatus, LastErrCode FROM tb_server_list WHERE ServerID = 'SRV-1'").Rows[0];
            Assert.Equal(1, Convert.ToInt32(server["ProductStatus"]));
            // LastErrCode and ErrCode are compared as the string "0".
            Assert.Equal("0", server["LastErrCode"]);
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_PolicyJournal WHERE PolicyID = 'POL-1'")));
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Status FROM tb_PolicyTaskDetail")));
            Assert.Equal("0", TestDb.Scalar("SELECT ErrCode FROM tb_PolicyCommandTracking WHERE ServerID = 'SRV-1'"));
        }

        [Fact]
        public void ParentPolicyIsMergedIntoItsChild()
        {
            // Worked case: the parent's managed "scan" value "full" (Inherited) replaces the
            // parent's own "quick", "log":"on" comes from the parent's settings, and the child
            // profile adds "rtscan":"off" (LocallyManaged). Only rtscan is listed as a deviation.
            AddPolicy("PARENT-1", 2, "AM", 1, "{\"scan\":\"quick\",\"log\":\"on\"}", "{\"scan\":{\"Value\":\"full\",\"Mode\":\"Inherited\"}}");
            AddPolicy("CHILD-1", 1, "AM", 2, "{}", "{}");
            // Read before merging, so the final assertion can show that the merge advanced the
            // child's LastUpdateTime.
            DateTime before = (DateTime)TestDb.Scalar("SELECT LastUpdateTime FROM tb_Policy WHERE PolicyID = 'CHILD-1'");
            TestDb.Execute("INSERT INTO tb_PolicyProfile (PolicyID, ProfileID, ParentPolicyID, ManagedSettings) VALUES ('CHILD-1', 'PRF-1', 'PARENT-1', @M)",
                "@M", "{\"rtscan\":{\"Value\":\"off\",\"Mode\":\"LocallyManaged\"}}");

            PolicyMergeHandler handler = new PolicyMergeHandler(f_.Pool);
            // The product proxy cannot be reached on the first pass; the next pass merges again.
            TestDb.Execute("UPDATE tb_sCloudConnectionInfo SET sCloudPort = @P", "@P", SCloudFixture.FreePort().ToString());
            handler.MergeChildPolicy();
            TestDb.Execute("UPDATE tb_sCloudConnectionInfo SET sCloudPort = @P", "@P", f_.WebPort.ToString());
            handler.MergeChildPolicy();

            Assert.Single(f_.Posts("commandtype", "cmd_merge_policy"));
            DataRow profile = TestDb.Table("SELECT CurSetting, SettingDeviations, SubVersion FROM tb_PolicyProfile WHERE PolicyID = 'CHILD-1'").Rows[0];
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"scan\":\"full\",\"log\":\"on\",\"rtscan\":\"off\"}"), JObject.Parse((string)profile["CurSetting"])));
            Assert.Equal("[\"rtscan\"]", profile["SettingDeviations"]);
            Assert.Equal(1, Convert.ToInt32(profile["SubVersion"]));
            Assert.True((DateTime)TestDb.Scalar("SELECT LastUpdateTime FROM tb_Policy WHERE PolicyID = 'CHILD-1'") > before);
        }

        [Fact]
        public void TriggeredPolicyTypeIsResorted()
        {
            // Priorities 5, 9 and 7 sort to A, C, B. The test checks that B, the highest, ends
            // with Priority 3, its position among the three FW policies.
            AddPolicy("A", 1, "FW", 5, "{}", "{}");
            AddPolicy("B", 1, "FW", 9, "{}", "{}");
            AddPolicy("C", 1, "FW", 7, "{}", "{}");
            // TriggerResortFlag 1 asks for a resort; the test waits until the job sets it back to
            // 0.
            TestDb.Execute("INSERT INTO tb_sCloudPolicySortingState (PolicyType, TriggerResortFlag, RepeatCycleInSecs) VALUES ('FW', 1, 3600)");
            CALLEDORJobEngine engine = Engine();

            new PolicyAssigner(f_.Pool, engine).ApplyPolicySorting();
            engine.Start();
            try
            {
                Assert.True(SCloudFixture.WaitFor(() => Convert.ToInt32(TestDb.Scalar("SELECT TriggerResortFlag FROM tb_sCloudPolicySortingState")) == 0, 30));
            }
            finally
            {
                engine.Stop();
            }

            DataTable order = TestDb.Table("SELECT PolicyID FROM tb_Policy WHERE PolicyType = 'FW' ORDER BY Priority");
            Assert.Equal(new[] { "A", "C", "B" }, order.Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(3, Convert.ToInt32(TestDb.Scalar("SELECT Priority FROM tb_Policy WHERE PolicyID = 'B'")));
            Assert.NotNull(TestDb.Scalar("SELECT LastResortUTCTime FROM tb_sCloudPolicySortingState"));
        }

        [Fact]
        public void ScheduleTasksAreDispatchedByTarget()
        {
            AddServer("SRV-W", 0);
            AddServer("SRV-S", 2);
            // The exception list file in the fixture's data folder is expected to end up as a
            // tb_SOExceptionList row.
            File.WriteAllText(Path.Combine(f_.DataDir, "cmd_get_so_exception_list.json"), "[{\"Type\":\"ip\",\"Data\":\"198.51.100.9\",\"Notes\":\"lab\"}]");
            // Both queued criteria are expected in the scan task's retroTaskCriteria, and the
            // queue must be empty afterwards.
            TestDb.Execute("INSERT INTO tb_Inventory_DDES_TaskQueue (ScanCriteria, CriteriaType, ThreatContent_MD5) VALUES ('/tmp/a.exe', 1, 'm1'), ('10.1.1.1', 3, 'm2')");
            // Each tuple holds (ScheduleID, ScheduleName, Target, Parameters) in AddTask's order.
            // Tasks 10 and 11 carry passwords that are encrypted and then URL-escaped.
            var tasks = new[]
            {
                Tuple.Create(1, "SRV-W", "SERVER_STATUS", "Product"),
                Tuple.Create(2, "SRV-S", "SERVER_STATUS", "ProductSaas"),
                Tuple.Create(3, "CloudProcessor", "cCOMMAND_CLOUD_PROCESSOR", ""),
                Tuple.Create(4, "SRV-W", "COMMAND_DETAIL_STATUS", ""),
                Tuple.Create(5, "SOExceptionList", "COMMAND_READ_EXCEPTIONLIST", ""),
                Tuple.Create(6, "DDES", "COMMAND_DDES_TASK", ""),
                Tuple.Create(7, "Subscription", "COMMAND_READ_SUBSCRIPTION_TASK", ""),
                Tuple.Create(8, "RetroScan", "COMMAND_RETRO_SCAN", ""),
                Tuple.Create(9, "KeepAlive", "COMMAND_INTERNAL_KEEPALIVE", ""),
                Tuple.Create(10, "proxy", "PolicyCheck", "ServerGUID=SRV-W&Password=" + Uri.EscapeDataString(new EncryptDecrypt().NewEncryptStr("pw-10"))),
                Tuple.Create(11, "proxy", "ReportCheck", "Password=" + Uri.EscapeDataString(new EncryptDecrypt().NewEncryptStr("pw-11"))),
            };
            foreach (var t in tasks)
                AddTask(t.Item1, t.Item2, t.Item3, t.Item4);

            // Each task is issued directly by its ScheduleID with "1" as the second argument, and
            // every call must return true.
            foreach (var t in tasks)
                Assert.True(new ScheduleJobIssuer().Run(f_.Pool, t.Item1.ToString(), "1"));

            // Tasks 1 to 10 must still be enabled after running; task 11 is outside this check.
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_ScheduleTask WHERE ScheduleID <= 10 AND Enable <> 1")));
            DataRow w = TestDb.Table("SELECT ProductStatus, LastMessage, DetailStatus FROM tb_server_list WHERE ServerID = 'SRV-W'").Rows[0];
            Assert.Equal("online", w["LastMessage"]);
            Assert.Contains("SRV-W", (string)w["DetailStatus"]);
            Assert.Contains(f_.Requests(), r => (string)r["path"] == "/WebApp/widget/sco_controller.php" && (string)r["form"]["ServerGUID"] == "SRV-S");
            Assert.Equal("online", TestDb.Scalar("SELECT LastMessage FROM tb_server_list WHERE ServerID = 'SRV-S'"));
            // Running the keep-alive task changes its FrequencyRange from the inserted 600 to 300.
            Assert.Equal(300, Convert.ToInt32(TestDb.Scalar("SELECT FrequencyRange FROM tb_ScheduleTask WHERE Target = 'COMMAND_INTERNAL_KEEPALIVE'")));
            // The detail-status run leaves exactly one COMMAND_DETAIL_STATUS task named after
            // SRV-W.
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_ScheduleTask WHERE Target = 'COMMAND_DETAIL_STATUS' AND ScheduleName = 'SRV-W'")));
            Assert.Equal("198.51.100.9", TestDb.Scalar("SELECT SOData FROM tb_SOExceptionList"));
            Assert.Single(f_.Posts("commandtype", "cmd_sync_ddes_task"));
            Assert.Single(f_.Posts("commandtype", "cmd_so_subscription_task"));
            JObject scan = JObject.Parse((string)TestDb.Scalar("SELECT Parameters_JSON FROM tb_DDES_ScanTask"));
            Assert.Equal(2, scan["retroTaskCriteria"].Count());
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_Inventory_DDES_TaskQueue")));
            Assert.Contains(f_.Requests(), r => (string)r["method"] == "GET" && (string)r["path"] == "/WebApp/Login.aspx");
            JObject proxy = f_.Posts("Target", "PolicyCheck").Single();
            // The posted ScheduleTaskIDNumber is the row's ID, not its ScheduleID.
            Assert.Equal(TestDb.Scalar("SELECT ID FROM tb_ScheduleTask WHERE ScheduleID = 10").ToString(), (string)proxy["form"]["ScheduleTaskIDNumber"]);
            Assert.Contains("ProxyServer=", (string)proxy["form"]["Parameters"]);
            // PolicyCheck parameters arrive with the password decrypted and a ProxyServer entry
            // added.
            Assert.Contains("&Password=pw-10", (string)proxy["form"]["Parameters"]);
            // ReportCheck parameters arrive with only the decrypted password and nothing added.
            Assert.Equal("Password=pw-11", (string)f_.Posts("Target", "ReportCheck").Single()["form"]["Parameters"]);
        }
    }
}
