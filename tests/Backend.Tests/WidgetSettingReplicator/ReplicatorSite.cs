using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Backend.Tests.WidgetSettingReplicator
{
    /// <summary>
    /// A site for one run of the program's methods: registry (MONO_REGISTRY_PATH), product home with
    /// DataSource.xml and the widget database folder, service state, and the program's working
    /// folder. Steps run in a process of their own (ProgramRunner.cs), since aborts end the process.
    /// </summary>
    public class ReplicatorSite
    {
        /// <summary>
        /// Lazy compiles the runner with mcs once per test process and shares it across all sites.
        /// Lazy also caches a compile failure, so every later Run rethrows it.
        /// </summary>
        static readonly Lazy<string> s_runner = new Lazy<string>(CompileRunner);

        public readonly string Root = Path.Combine(Path.GetTempPath(), "wsr-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Name appends these 8 hex characters, e.g. Name("src") gives "src_1a2b3c4d". This keeps
        /// accounts from different runs and tests distinct in the shared database.
        /// </summary>
        public readonly string Suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ReplicatorSite()
        {
            // Run points MONO_REGISTRY_PATH at Root/registry, so this folder holds the registry
            // key the program reads; its values are stored in values.xml.
            string values = Path.Combine(Root, "registry", "LocalMachine", "software", "almezo", "tvcs");
            Directory.CreateDirectory(values);
            // SQLServer is written as "host,port", so the program connects to the test database
            // port.
            File.WriteAllText(Path.Combine(values, "values.xml"), "<values>" +
                Value("Version", "6.0") + Value("ServicePackVersion", "3") + Value("SQLServer", "127.0.0.1," + TestDb.Port) +
                Value("DBName", TestDb.DatabaseName) + Value("SQLWinAccount", "0") + Value("HomeDirectory", Home) + "</values>");
            Directory.CreateDirectory(Path.GetDirectoryName(LiveDb));
            Directory.CreateDirectory(Path.GetDirectoryName(BackupDb));
            Directory.CreateDirectory(Path.Combine(Root, "services"));
            File.Copy(Path.Combine(DataFolder, "DataSource.xml"), Path.Combine(Home, "DataSource.xml"));
        }

        public static string DataFolder { get { return Path.Combine(TestDb.RepoRoot, "012_WidgetSettingReplicator", "data"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string WorkFolder { get { return Path.Combine(Root, "tool"); } }
        public string LiveDb { get { return Path.Combine(Home, "WebUI", "WebApp", "widget", "repository", "db", "sqlite", "tmwf.db"); } }
        public string BackupDb { get { return Path.Combine(WorkFolder, "WidgetAccountReplicator_Debug", "tmwf-bak.db"); } }
        public string W3svcState { get { return Path.Combine(Root, "services", "w3svc.state"); } }

        public string Name(string prefix) { return prefix + "_" + Suffix; }

        /// <summary>A widget database with the shipped tables (data/tmwf.sql) and no rows.</summary>
        public void CreateWidgetDb(string path)
        {
            string schema = File.ReadAllText(Path.Combine(DataFolder, "tmwf.sql"));
            // Only the text before the first INSERT is kept, so the tables exist but hold no rows.
            // If tmwf.sql has no INSERT, IndexOf returns -1 and Substring throws.
            Sqlite(path, schema.Substring(0, schema.IndexOf("INSERT", StringComparison.Ordinal)));
        }

        /// <summary>Runs SQL on a widget database, parameters as "@name", value pairs; returns its rows, columns joined by '|'.</summary>
        public static List<string> Sqlite(string path, string sql, params object[] nameValuePairs)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + path))
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                // Parameters are read in pairs; an odd trailing name is ignored.
                for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                conn.Open();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // NextResult collects the rows of every statement in a multi-statement script,
                    // not only the first.
                    do
                    {
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            // Null columns join as empty text, e.g. "2||en".
                            rows.Add(string.Join("|", values));
                        }
                    } while (reader.NextResult());
                }
            }
            return rows;
        }

        public void WritePlan(string ini)
        {
            // The plan goes into WorkFolder, which is the folder Run passes to the runner.
            File.WriteAllText(Path.Combine(WorkFolder, "WidgetAccountReplicationSettings.ini"), ini);
        }

        /// <summary>Runs the steps; returns the exit code and what the program printed.</summary>
        public int Run(out string output, params string[] steps)
        {
            // Backslashes and quotes in a step are escaped, so a step containing them still
            // reaches the runner as one argument.
            StringBuilder args = new StringBuilder("--debug \"" + s_runner.Value + "\" \"" + WorkFolder + "\"");
            foreach (string step in steps)
                args.Append(" \"" + step.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            ProcessStartInfo psi = new ProcessStartInfo("mono", args.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            psi.EnvironmentVariables["SERVICE_STATE_DIR"] = Path.Combine(Root, "services");
            using (Process p = Process.Start(psi))
            {
                string error = null;
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and stall the child. Stderr is appended after stdout, not
                // interleaved with it.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) error += e.Data + "\n"; };
                p.BeginErrorReadLine();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += error;
                return p.ExitCode;
            }
        }

        static string Value(string name, string value)
        {
            return "<value name=\"" + name + "\" type=\"string\">" + value + "</value>";
        }

        static string CompileRunner()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramRunner.exe");
            string source = Path.Combine(TestDb.RepoRoot, "tests", "Backend.Tests", "WidgetSettingReplicator", "ProgramRunner.cs");
            using (Process p = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + exe + "\" \"" + source + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("mcs failed on " + source);
            }
            return exe;
        }
    }
}
