// What the examples' host does for the libraries: the connection string it hands them, and the
// statements it runs to set up and show the rows the jobs work on.
using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace Examples
{
    /// <summary>The host's connection string.</summary>
    class HostConnectionString : IConnectionString
    {
        private readonly string m_connStr;

        public HostConnectionString(string connStr)
        {
            m_connStr = connStr;
        }

        public string ConnStrKey
        {
            get { return "db_CMConnectionString"; }
        }

        public string GetConnectionString(string key, out string providerName)
        {
            providerName = "System.Data.SqlClient";
            return m_connStr;
        }

        public string GetConnectionString(out string providerName)
        {
            return GetConnectionString(ConnStrKey, out providerName);
        }
    }

    static class ExampleDb
    {
        public static void Exec(string connStr, string sql, params object[] values)
        {
            Query(connStr, sql, values);
        }

        public static DataTable Query(string connStr, string sql, params object[] values)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(sql, connStr);
            for (int i = 0; i < values.Length; i++)
                adapter.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
            DataTable table = new DataTable();
            adapter.Fill(table);
            return table;
        }

        public static void Print(string title, DataTable table)
        {
            Console.WriteLine("{0}:", title);
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            Console.WriteLine();
        }
    }
}
