using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using LogForwarder;
using LogForwarder.Config;
using log4net;
using Microsoft.Win32;

namespace Backend.Tests.LogForwarding
{
    /// <summary>
    /// A LogForwarder home folder laid out as the start script lays it (the shipped data of
    /// 008_LogForwarder/home, DataSource.xml for the stand-in database) and an application domain
    /// that runs the program's classes with LogForwarder.exe.config (its FormatConfiguration
    /// sections) and a registry of its own under the home, so statics and settings stay per test.
    /// </summary>
    public sealed class LogForwarderHome : IDisposable
    {
        private readonly AppDomain m_domain;
        private readonly HomeRunner m_runner;

        public string Home { get; private set; }

        public LogForwarderHome()
        {
            Home = Path.Combine(Path.GetTempPath(), "lf-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(TestDb.RepoRoot, "008_LogForwarder", "home"), Home);
            // The shipped script paths are relative to the home, the program's working folder.
            string events = Path.Combine(Home, "LogForwarder", "events.ini");
            File.WriteAllText(events, File.ReadAllText(events).Replace("script_file=LogForwarder/", "script_file=" + Home + "/LogForwarder/"));
            WriteDataSource(TestDb.Password);

            string unused = TestDb.OdbcConnectionString; // points unixODBC at the DSN files
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = bin;
            setup.ConfigurationFile = Path.Combine(bin, "LogForwarder.exe.config");
            m_domain = AppDomain.CreateDomain("LogForwarder " + Path.GetFileName(Home), null, setup);
            m_runner = (HomeRunner)m_domain.CreateInstanceAndUnwrap(typeof(HomeRunner).Assembly.FullName, typeof(HomeRunner).FullName);
            m_runner.Init(Home);
        }

        public void WriteDataSource(string password)
        {
            File.WriteAllText(Path.Combine(Home, "DataSource.xml"), string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<DataSource>\n  <Source Name=\"{0}\" ID=\"sa\" Password=\"{1}\" />\n</DataSource>\n",
                TestDb.Dsn, new EncryptDecrypt().NewEncryptStr(password)));
        }

        /// <summary>Runs a static method of LogForwarderTests in the program's domain.</summary>
        public object Run(string method, params object[] args)
        {
            return m_runner.Run(method, args);
        }

        public void Dispose()
        {
            AppDomain.Unload(m_domain);
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Lives in the program's domain: the registry values the start script seeds (HomeDirectory is
    /// the home), Form1's logger and the INI working folder Form1.InitData sets.
    /// </summary>
    public class HomeRunner : MarshalByRefObject
    {
        public void Init(string home)
        {
            typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("machine_store", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(home, "registry"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CMConfiguration.CM_Home_Registry))
            {
                key.SetValue("MenuVersion", "7.0");
                key.SetValue("ServicePackVersion", "0");
                key.SetValue("HomeDirectory", home);
                key.SetValue("WebAddress", "cm-host");
            }
            typeof(Form1).GetField("_log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, LogManager.GetLogger(typeof(Form1)));
            ConfigINI.WorkingDir = home + "\\LogForwarder";
        }

        public object Run(string method, object[] args)
        {
            try
            {
                return typeof(LogForwarderTests).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw new Exception(e.InnerException.ToString());
            }
        }
    }
}
