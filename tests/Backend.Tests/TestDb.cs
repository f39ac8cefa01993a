/*
 * Gives the tests one way to reach the jobs' SQL Server database, whether through SqlClient, ODBC
 * or the web application's encrypted config reader, with every setting read from environment
 * variables that fall back to defaults. Execute, Scalar and Table each open a new unpooled
 * connection through Open, build a parameterized command with Command, and dispose both after a
 * single call. Account and InRole insert rows through Execute. The assembly attribute stops tests
 * from running in parallel against the shared database rows and the process-wide environment
 * variables that this class sets.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Reaches the database the jobs use (db_ControlManager) through the SQL Server stand-in that
    /// scripts/start-db.sh starts (see db/README.md). Port from SQLSTANDIN_PORT, default 14330.
    /// </summary>
    public static class TestDb
    {
        public const string DatabaseName = "db_ControlManager";
        /// <summary>
        /// The data source name that unixODBC looks up in the odbc.ini chosen by
        /// OdbcConnectionString; it is kept apart from DatabaseName even though the two values are
        /// equal.
        /// </summary>
        public const string Dsn = "db_ControlManager";

        public static string Port
        {
            get { return Env("SQLSTANDIN_PORT", "14330"); }
        }

        public static string Password
        {
            get { return Env("SQLSTANDIN_PASSWORD", "CmSa_2026"); }
        }

        /// <summary>The SqlClient connection string programs use, pointed at the stand-in.</summary>
        public static string ConnectionString
        {
            get
            {
                // Pooling is off, so disposing a connection from Open really closes it and does
                // not return it to a pool.
                return string.Format("Server=127.0.0.1,{0};Database={1};User ID=sa;Password={2};Pooling=false",
                    Port, DatabaseName, Password);
            }
        }

        /// <summary>ODBC connection string by DSN; points unixODBC at run/odbc unless already set.</summary>
        public static string OdbcConnectionString
        {
            get
            {
                string odbcDir = Path.Combine(RepoRoot, "run", "odbc");
                // Each variable is set only when it is unset or empty, so a value from the outer
                // environment wins; the change is process-wide and applies to every later ODBC
                // connection in this process.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ODBCSYSINI")))
                    Environment.SetEnvironmentVariable("ODBCSYSINI", odbcDir);
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ODBCINI")))
                    Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(odbcDir, "odbc.ini"));
                return string.Format("DSN={0};UID=sa;PWD={1}", Dsn, Password);
            }
        }

        /// <summary>
        /// Makes the check-then-write of WebApp a single step, so two threads cannot both rewrite
        /// the config file at once.
        /// </summary>
        static readonly object s_webConfigLock = new object();

        /// <summary>
        /// The web application's connection string reader the programs use (db_CMConnectionString of
        /// &lt;product home&gt;/WebUI/WebApp/Web.Config, encrypted), pointed at the stand-in. With no
        /// HomeDirectory in the registry the product home is the test folder; the file is written there.
        /// </summary>
        public static IConnectionString WebApp
        {
            get
            {
                SystemConnectionStrings reader = new SystemConnectionStrings("/WebApp", "db_CMConnectionString");
                lock (s_webConfigLock)
                {
                    string file = reader.ConfigFile;
                    string provider;
                    bool current = false;
                    // The file counts as current only when it exists and its decrypted value
                    // equals ConnectionString; any exception while reading, such as a garbled
                    // file, is treated as stale and leads to a rewrite.
                    try { current = File.Exists(file) && reader.GetConnectionString(out provider) == ConnectionString; }
                    catch (Exception) { }
                    if (!current)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        // Stores the encrypted ConnectionString, so changing SQLSTANDIN_PORT or
                        // SQLSTANDIN_PASSWORD makes the next call rewrite the file.
                        File.WriteAllText(file, string.Format(
                            "<configuration><connectionStrings><add name=\"db_CMConnectionString\" connectionString=\"{0}\" providerName=\"System.Data.SqlClient\" /></connectionStrings></configuration>",
                            new EncryptDecrypt().NewEncryptStr(ConnectionString)));
                    }
                }
                return reader;
            }
        }

        /// <summary>The worktree root (the folder holding db/), found upwards from the test assembly.</summary>
        public static string RepoRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Climbs parent folders from the test binaries until one contains db/schema; if no
                // ancestor has it, the current directory is returned instead.
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "db", "schema")))
                    dir = dir.Parent;
                return dir == null ? Directory.GetCurrentDirectory() : dir.FullName;
            }
        }

        /// <summary>Runs SQL (T-SQL as the code writes it); parameters as "@name", value pairs.</summary>
        public static int Execute(string sql, params object[] nameValuePairs)
        {
            // Returns the affected row count from ExecuteNonQuery.
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = Command(conn, sql, nameValuePairs))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first column of the first row, null when there are no rows, or DBNull when
        /// that value is SQL NULL.
        /// </summary>
        public static object Scalar(string sql, params object[] nameValuePairs)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = Command(conn, sql, nameValuePairs))
                return cmd.ExecuteScalar();
        }

        public static DataTable Table(string sql, params object[] nameValuePairs)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = Command(conn, sql, nameValuePairs))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                DataTable table = new DataTable();
                // The connection is already open, so Fill leaves it open and the using blocks
                // close it.
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>A tb_Account row (type 1 user, 2 role); returns its Guid.</summary>
        public static string Account(string id, int type)
        {
            // The upper-case Guid string is both stored and returned, and DisplayName is given the
            // same text as ID.
            string guid = Guid.NewGuid().ToString().ToUpper();
            Execute("INSERT INTO tb_Account (Guid, [ID], Type, DisplayName) VALUES (@Guid, @ID, @Type, @ID)", "@Guid", guid, "@ID", id, "@Type", type);
            return guid;
        }

        public static void InRole(string userGuid, string roleGuid)
        {
            Execute("INSERT INTO tb_AccountRoleRelation (AccountGuid, RoleGuid) VALUES (@User, @Role)", "@User", userGuid, "@Role", roleGuid);
        }

        public static SqlConnection Open()
        {
            SqlConnection conn = new SqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        static SqlCommand Command(SqlConnection conn, string sql, object[] nameValuePairs)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
            return cmd;
        }

        static string Env(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset and falls back too.
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
