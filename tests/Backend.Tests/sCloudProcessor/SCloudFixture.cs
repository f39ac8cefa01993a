using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.sCloudProcessor
{
    [CollectionDefinition("sCloudProcessor")]
    public class SCloudCollection : ICollectionFixture<SCloudFixture>
    {
    }

    /// <summary>
    /// The product web stand-in on a free port, the console's connection row pointing at it, the
    /// system settings the jobs read, and a connection pool on the stand-in database.
    /// </summary>
    public class SCloudFixture : IDisposable
    {
        public static readonly string[] Tables =
        {
            "tb_ScheduleTask", "tb_server_list", "tb_ServerSSOParameter", "tb_Policy", "tb_PolicyTarget", "tb_PolicyTask",
            "tb_PolicyTaskDetail", "tb_PolicyCommandTracking", "tb_PolicyJournal", "tb_PolicyProfile", "tb_sCloudPolicySortingState",
            "tb_SOExceptionList", "tb_Inventory_DDES_TaskQueue", "tb_DDES_ScanTask"
        };

        private readonly Process web_;
        public readonly int WebPort;
        public readonly string Dir;
        public readonly TmConnectionPool Pool;

        public SCloudFixture()
        {
            WebPort = FreePort();
            Dir = Path.Combine(Path.GetTempPath(), "scloud-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            web_ = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" --port {1} --log \"{2}\" --data \"{3}\"", Path.Combine(TestDb.RepoRoot, "stubs", "ProductWeb", "product_web.py"),
                    WebPort, WebLogFile, Path.Combine(Dir, "data"))) { UseShellExecute = false });
            WaitFor(() => PortOpen(WebPort), 20);

            // The product home is the test folder unless the registry names one; its settings file
            // is the program's, with the install path, when no other test has written it yet.
            SystemConfigurationXmlWrapper cfg = new SystemConfigurationXmlWrapper();
            if (!File.Exists(cfg.DefaultFilePath))
            {
                File.Copy(Path.Combine(TestDb.RepoRoot, "011_AlmeZoCALLEDORsCloudProcessor", "SystemConfiguration.xml"), cfg.DefaultFilePath);
                cfg.SetValueByName("m_strTMS_InstallPath", ProductHome.Directory.TrimEnd('/') + "/");
            }
            cfg.LoadFromFile();
            cfg.SetValueByName("m_uiWebServer_Port", WebPort.ToString());
            cfg.SetValueByName("m_strProtocol", "http");
            cfg.SetValueByName("m_strLoopBackIP", "127.0.0.1");
            cfg.SetValueByName("m_IIS_KeepAlive_Enabled", "1");
            cfg.SetValueByName("m_IIS_KeepAlive_TimeoutInSec", "300");
            cfg.SetValueByName("m_maxDDES_ScanCriteriaTotalSize", "64");
            cfg.SetValueByName("m_maxDDES_ScanTaskExecTimeInSec", "3600");

            Pool = new TmConnectionPool(20, 1, 1, new TestConnectionString());
            Reset();
        }

        public string WebLogFile
        {
            get { return Path.Combine(Dir, "web.log"); }
        }

        public string DataDir
        {
            get { return Path.Combine(Dir, "data"); }
        }

        /// <summary>Empties the program's tables and points the console's connection row at the stand-in.</summary>
        public void Reset()
        {
            foreach (string table in Tables)
                TestDb.Execute("DELETE FROM " + table);
            TestDb.Execute("DELETE FROM tb_sCloudConnectionInfo");
            TestDb.Execute("INSERT INTO tb_sCloudConnectionInfo (ServerGuid, sCloudProtocol, sCloudServer, sCloudWebPort, sCloudPort) " +
                "VALUES ('', 'http', '127.0.0.1', @Port, @Port)", "@Port", WebPort.ToString());
            File.WriteAllText(WebLogFile, string.Empty);
        }

        /// <summary>The requests the web stand-in received: path and form fields.</summary>
        public List<JObject> Requests()
        {
            return File.ReadAllLines(WebLogFile).Where(l => l.Length > 0).Select(JObject.Parse).ToList();
        }

        public List<JObject> Posts(string field, string value)
        {
            return Requests().Where(r => (string)r["form"][field] == value).ToList();
        }

        public static string SystemGuid
        {
            get { return TestDb.Scalar("SELECT SYS_SystemID_Guid FROM tb_SystemInfo").ToString(); }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                web_.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private class TestConnectionString : IConnectionString
        {
            public string ConnStrKey
            {
                get { return "db_CMConnectionString"; }
            }

            public string GetConnectionString(string key, out string providerName)
            {
                providerName = SystemConnectionStrings.DefaultProvider;
                return TestDb.ConnectionString.Replace("Pooling=false", "Pooling=true");
            }

            public string GetConnectionString(out string providerName)
            {
                return GetConnectionString(ConnStrKey, out providerName);
            }
        }
    }
}
