using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Backend.Tests.sCloudProcessor;
using Microsoft.Win32;

namespace Backend.Tests.sCloudProcessorBatch
{
    /// <summary>
    /// What the offline-batch jobs reach, set up once per test run as the program's start-up does:
    /// the hub stand-in (HTTPS, its certificate trusted through CURL_CA_BUNDLE), the CGI delegate and
    /// command-processor stand-ins, the registry and system settings they read, the console's
    /// install folder, and the jobs' own static set-up from Program.Main.
    /// </summary>
    public sealed class BatchStandIns
    {
        public const string ApiKey = "test-apikey";
        private static readonly object s_lock = new object();
        private static BatchStandIns s_instance;

        private readonly List<Process> m_processes = new List<Process>();
        public readonly string Dir;
        public readonly string Install;
        public readonly int HubPort;
        public readonly TmConnectionPool Pool;
        private readonly CALLEDORJobEngine m_engine;

        public static BatchStandIns Get(SCloudFixture fixture)
        {
            lock (s_lock)
            {
                if (s_instance == null)
                    s_instance = new BatchStandIns(fixture.Pool);
                return s_instance;
            }
        }

        private BatchStandIns(TmConnectionPool pool)
        {
            Pool = pool;
            Dir = Path.Combine(Path.GetTempPath(), "scloud-batch-" + Guid.NewGuid().ToString("N"));
            Install = Path.Combine(Dir, "install") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(Install, "TempProfiles"));
            Directory.CreateDirectory(Path.Combine(Install, "WebUI", "WebApp", "TreeIcons", "Icons"));
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "ATSE", "UnzipFiles"));
            AppDomain.CurrentDomain.ProcessExit += delegate { Stop(); };

            // The hub.
            HubPort = SCloudFixture.FreePort();
            Run("bash", Quote(Path.Combine(TestDb.RepoRoot, "stubs", "SoHub", "make-cert.sh")) + " " + Quote(Dir), null).WaitForExit();
            Environment.SetEnvironmentVariable("CURL_CA_BUNDLE", Path.Combine(Dir, "hub-cert.pem"));
            SetHub(new XElement[0], new XElement[0], "0", 100);
            m_processes.Add(Run("python3", string.Format("{0} --port {1} --data {2} --cert {3} --key {4}",
                Quote(Path.Combine(TestDb.RepoRoot, "stubs", "SoHub", "sohub.py")), HubPort, Quote(HubFile),
                Quote(Path.Combine(Dir, "hub-cert.pem")), Quote(Path.Combine(Dir, "hub-key.pem"))), null));

            // The console's CGI delegate and command processor; the latter merges the profile
            // tables into the L10n files in the working directory, where the job reads them.
            foreach (string f in new[] { "IDMapping.xml", "StringTable.xml" })
                File.Copy(Path.Combine(TestDb.RepoRoot, "011_AlmeZoCALLEDORsCloudProcessor", f), Path.Combine(Directory.GetCurrentDirectory(), f), true);
            int cgiPort = SCloudFixture.FreePort();
            int cmdPort = SCloudFixture.FreePort();
            string standIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CmStandIns.exe");
            m_processes.Add(Run("mono", Quote(standIns) + " cgidelegate " + cgiPort, Directory.GetCurrentDirectory()));
            m_processes.Add(Run("mono", Quote(standIns) + " cmdprocessor " + cmdPort, Directory.GetCurrentDirectory()));
            SCloudFixture.WaitFor(() => SCloudFixture.PortOpen(HubPort) && SCloudFixture.PortOpen(cgiPort) && SCloudFixture.PortOpen(cmdPort), 60);
            SCloudFixture.WaitFor(() => Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM tb_ProcessInfo WHERE PI_Name = 'ID_CMD_PROCESSOR' AND PI_ListenPort = @P", "@P", cmdPort)) == 1, 30);

            const string tvcs = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS";
            Registry.SetValue(tvcs, "WebAddress", "127.0.0.1");
            Registry.SetValue(tvcs, "HTTPPort", cgiPort.ToString());
            Registry.SetValue(tvcs, "Language", "en_US");

            SystemConfigurationXmlWrapper cfg = new SystemConfigurationXmlWrapper(true);
            cfg.SetValueByName("m_strCalledorSoDist_Role", "edge");
            cfg.SetValueByName("m_strCalledorSoDist_HubCalledorRestfulUri", "localhost:" + HubPort);
            cfg.SetValueByName("m_strCalledorSoDist_HubCalledorApikey", ApiKey);
            cfg.SetValueByName("m_iCalledorSoDist_edgeRegisterResult", "1");
            cfg.SetValueByName("m_iATSEEnable", "1");
            TestDb.Execute("UPDATE tb_SystemConfiguration SET Value = @V WHERE Name = 'm_strTMS_InstallPath'", "@V", Install);

            // Program.Main's set-up of the offline-batch jobs.
            ProfileMergeHandler.SetConnectionPool(pool);
            SyncSo_Push.InitialAndSetConnectionPool(pool);
            SyncSo_Pull.InitialAndSetConnectionPool(pool);
            GlobalRetroScanScheduleTask.SetConnectionString(pool.EffectiveConnectionString);
            m_engine = new CALLEDORJobEngine(CALLEDORJobEngine.sCloudScheduleJobSetting, pool, typeof(SyncSo_Pull).Assembly,
                log4net.LogManager.GetLogger("test"));
        }

        public string HubFile
        {
            get { return Path.Combine(Dir, "hub.xml"); }
        }

        public string AtseDir
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "ATSE"); }
        }

        /// <summary>Runs the job registered under this ID in sCloudScheduleJobSetting, as the engine does.</summary>
        public object RunJob(string id)
        {
            ScheduleJobEntry entry = CALLEDORJobEngine.sCloudScheduleJobSetting.Jobs.Single(j => j.ID == id);
            return m_engine.Invoke(entry.Method, new object[0]);
        }

        public static XElement Report(int id, int type, string data, int scanAction = 1, string note = "n")
        {
            return new XElement("REPORT", new XElement("ID", id), new XElement("Type", type), new XElement("Data", data),
                new XElement("SLF_Key", "key" + id), new XElement("SLF_Risklevel", 2), new XElement("ScanAction", scanAction),
                new XElement("Note", note));
        }

        public void SetHub(IEnumerable<XElement> blacklist, IEnumerable<XElement> whitelist, string whitelistVersion, int pageSize)
        {
            new XElement("Hub", new XAttribute("apikey", ApiKey), new XAttribute("uuid", Guid.NewGuid()),
                new XAttribute("whitelistVersion", whitelistVersion), new XAttribute("pageSize", pageSize),
                new XElement("BlackList", blacklist), new XElement("WhiteList", whitelist)).Save(HubFile);
        }

        public static string Config(string name)
        {
            return new SystemConfigurationXmlWrapper(true).GetValueByParameterName(name);
        }

        public static void SetConfig(string name, string value)
        {
            new SystemConfigurationXmlWrapper(true).SetValueByName(name, value);
        }

        public static string SyncState
        {
            get { return (string)TestDb.Scalar("SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_strCalledorSoDist_edgeWhitelistSyncState'"); }
            set { TestDb.Execute("UPDATE tb_SystemConfiguration SET Value = @V WHERE Name = 'm_strCalledorSoDist_edgeWhitelistSyncState'", "@V", value); }
        }

        /// <summary>Starts from an empty hub history: no query IDs, no whitelist received, state unfilled.</summary>
        public void ResetSync()
        {
            SetConfig("m_iCalledorSoDist_edgeLastQueryId", "0");
            SetConfig("m_iCalledorSoDist_edgeWhitelistLastQueryId", "0");
            SetConfig("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion", "0");
            SyncState = "unfilled";
            foreach (string table in new[] { "tb_SuspiciousObjects", "tb_BlacklistRestJournal", "tb_WhitelistForSoDist", "tb_WhitelistForSoDist_New" })
                TestDb.Execute("DELETE FROM " + table);
            SetHub(new XElement[0], new XElement[0], "0", 100);
        }

        private static Process Run(string file, string args, string workDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
            if (workDir != null)
                psi.WorkingDirectory = workDir;
            psi.EnvironmentVariables["CM_CONNECTION_STRING"] = TestDb.ConnectionString;
            return Process.Start(psi);
        }

        private static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        private void Stop()
        {
            foreach (Process p in m_processes)
            {
                try
                {
                    if (!p.HasExited)
                        p.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
