/*
 * Loads the tb_ProcessInfo table through an ADO.NET provider chosen by name and caches one loaded
 * instance per connection-string key in a static dictionary. Each instance exposes both the raw
 * DataTable and a dictionary keyed by process name. GetProcessInfoTable builds and fills an
 * instance on the first request for a key and returns that same instance afterwards. Reload
 * rebuilds the adapter and refills the table, and Update writes DataTable edits back through
 * commands generated from the SELECT. The enum gives result codes for menu list operations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    #region class ProcessInfoTable

    public class ProcessInfoTable : IDisposable
    {
        public struct ProcessInfo
        {
            public string Name;
            public string ProcessName;
            public int Port;

            public ProcessInfo(string name, string processName, int port)
            {
                this.Name = name;
                this.ProcessName = processName;
                this.Port = port;
            }
        }

        /// <summary>
        /// Shared by all callers for the life of the process; entries are added but never removed.
        /// </summary>
        private static Dictionary<string, ProcessInfoTable> s_processInfoTable = new Dictionary<string, ProcessInfoTable>();

        public static ProcessInfoTable GetProcessInfoTable(IConnectionString connStrReader, string connStrKey)
        {
            // Only the empty string is rejected here; a null key reaches Dictionary.ContainsKey,
            // which throws ArgumentNullException.
            if (connStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }

            // Only the first call for a key queries the database; later calls return the cached
            // instance and ignore the connStrReader passed in.
            if (!s_processInfoTable.ContainsKey(connStrKey))
            {
                s_processInfoTable.Add(connStrKey, new ProcessInfoTable(connStrReader, connStrKey));
            }

            return s_processInfoTable[connStrKey];
        }

        public static ProcessInfoTable GetProcessInfoTable(IConnectionString connStrReader)
        {
            return ProcessInfoTable.GetProcessInfoTable(connStrReader, connStrReader.ConnStrKey);
        }

        private Dictionary<string, ProcessInfo> m_processInfo = new Dictionary<string, ProcessInfo>(5);

        private DataTable m_processInfoTable = new DataTable();

        private IConnectionString m_connStrReader;
        private string m_connStrKey;
        private DbDataAdapter m_adapter;

        /// <summary>
        /// Loading in the constructor means every cached instance already has an adapter by the
        /// time Update or Dispose is called.
        /// </summary>
        private ProcessInfoTable(IConnectionString connStrReader, string connStrKey)
        {
            m_connStrKey = connStrKey;
            m_connStrReader = connStrReader;
            this.Reload(connStrReader, connStrKey);
        }

        public void Reload(IConnectionString connStrReader, string connStrKey)
        {
            if (connStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            else
            {
                string providerName;
                string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
                Reload(providerName, connStr);
            }
        }

        public void Reload(IConnectionString connStrReader)
        {
            if (connStrReader.ConnStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            else
            {
                string providerName;
                string connStr = connStrReader.GetConnectionString(out providerName);
                Reload(providerName, connStr);
            }
        }

        /// <summary>
        /// Fill adds to the same DataTable each time; with AddWithKey, fetched rows whose primary
        /// key matches an existing row refresh that row instead of being appended.
        /// </summary>
        public void Reload(string providerName, string connStr)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);

            DbConnection conn = factory.CreateConnection();
            DbCommandBuilder cmdBld = factory.CreateCommandBuilder();

            conn.ConnectionString = connStr;

            m_adapter = factory.CreateDataAdapter();
            cmdBld.DataAdapter = m_adapter;

            m_adapter.SelectCommand = conn.CreateCommand();
            m_adapter.SelectCommand.CommandText = @"SELECT PI_Name,PI_State,PI_FileName,PI_ListenPort,PI_HostName FROM tb_ProcessInfo";
            // The builder derives these commands from the SELECT text set just above, so these
            // calls must come after it; the derivation needs a key column in the selected table.
            m_adapter.InsertCommand = cmdBld.GetInsertCommand();
            m_adapter.UpdateCommand = cmdBld.GetUpdateCommand();
            m_adapter.DeleteCommand = cmdBld.GetDeleteCommand();

            m_adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            m_adapter.Fill(m_processInfoTable);

            // The lookup is rebuilt from every row on each reload, so removed rows disappear from
            // it; if two rows share a PI_Name, only the first is kept. A DBNull name, file name or
            // port makes the cast throw.
            m_processInfo = new Dictionary<string, ProcessInfo>(m_processInfoTable.Rows.Count);
            foreach (DataRow row in m_processInfoTable.Rows)
            {
                if (!m_processInfo.ContainsKey((string)row["PI_Name"]))
                {
                    m_processInfo.Add((string)row["PI_Name"],
                        new ProcessInfo((string)row["PI_Name"], (string)row["PI_FileName"], (int)row["PI_ListenPort"]));

                }
            }
        }

        /// <summary>
        /// Sends every added, changed or deleted row in ProcessesInfoTable to the database.
        /// </summary>
        public void Update()
        {
            if (m_adapter != null)
            {
                m_adapter.Update(m_processInfoTable);
            }
        }

        /// <summary>
        /// Returns the live table, so edits made through it are what Update persists.
        /// </summary>
        public DataTable ProcessesInfoTable
        {
            get
            {
                return m_processInfoTable;
            }
        }

        /// <summary>
        /// Reflects the rows as of the last Reload; edits to ProcessesInfoTable do not change it
        /// until Reload is called again.
        /// </summary>
        public Dictionary<string, ProcessInfo> ProcessesInfo
        {
            get
            {
                return m_processInfo;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            // Only the adapter is disposed; the instance stays in the static cache, and
            // GetProcessInfoTable still returns it.
            m_adapter.Dispose();
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Zero means success; each negative value names a kind of failure.
    /// </summary>
    public enum MenuListReturnCode
    {
        SUCS_OK = 0,
        FAIL_OVERMAX = -1,
        FAIL_DUPLICATE = -2,
        FAIL_NOACCESS = -3,
        FAIL_SYSTEMERROR = -4,
        FAIL_SESSION_TIMEOUT = -5
    };
}
