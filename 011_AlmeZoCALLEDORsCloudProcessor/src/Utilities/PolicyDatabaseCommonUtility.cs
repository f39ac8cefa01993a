using System;
using System.Data;
using System.Data.SqlClient;

using Newtonsoft.Json;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility
{
    /// <summary>
    /// Server types as tb_server_list.ServerType holds them (0 product, 2 product SaaS).
    /// </summary>
    public enum ProdoctServerType
    {
        /// <summary>
        /// These numbers are what the column stores, so members must keep their values if
        /// reordered.
        /// </summary>
        Product = 0,
        sadl = 1,
        ProductSaas = 2,
        sadp = 3,
        sCloud = 4,
        Agent = 5,
        SPYWARE_PATTERN_INTERNAL = 6
    }

    /// <summary>
    /// Commands a schedule task's Target names, and the command names the handlers log.
    /// </summary>
    public enum PROXYCOMMAND
    {
        /// <summary>
        /// Values are implicit (0, 1, …), so inserting a member shifts every later value.
        /// </summary>
        PolicyCheck,
        SupportInfoCheck,
        TmEvent,
        SysTimeConsistency,
        SERVER_STATUS,
        cCOMMAND_CLOUD_PROCESSOR,
        COMMAND_DETAIL_STATUS,
        COMMAND_READ_EXCEPTIONLIST,
        COMMAND_DDES_TASK,
        COMMAND_READ_SUBSCRIPTION_TASK,
        COMMAND_RETRO_SCAN,
        COMMAND_INTERNAL_KEEPALIVE,
        GetDDESTask,
        CloudProcessorCommand,
        GetServerStatus,
        GetServerDetailStatus,
        GetSOExceptionList,
        GetSOSubscriptionTask
    }

    /// <summary>
    /// A product server's reply: {"errCode":"0","message":"…","settings":"…"}.
    /// </summary>
    public class ProductServerResult
    {
        /// <summary>
        /// Fields start empty rather than null, so a reply that lacks a member reads as "".
        /// </summary>
        public string errCode = string.Empty;
        public string message = string.Empty;
        public string settings = string.Empty;
    }

    public class SystemInfo
    {
        public string Guid = string.Empty;
    }

    public static class PolicyUtility
    {
        public static string ConvertToJSON(DataTable table, bool indent)
        {
            // The table serializes as a JSON array with one object per row, keyed by column name.
            return JsonConvert.SerializeObject(table, indent ? Formatting.Indented : Formatting.None);
        }
    }

    public static class ServerCommonUtility
    {
        /// <summary>
        /// The console's web connection for a product server: the server's own row in
        /// tb_sCloudConnectionInfo, else the console's default row (empty ServerGuid).
        /// </summary>
        public static DataTable GetConnectionInfo(string connStr, string serverGuid)
        {
            // Descending order puts any non-empty ServerGuid before the '' default row. A null
            // serverGuid becomes '', which matches the default row only.
            DataTable dt = SqlHelper.Table(connStr,
                "SELECT ServerGuid, sCloudProtocol, sCloudServer, sCloudWebPort, sCloudPort, ProductBuild, ProductVersion " +
                "FROM tb_sCloudConnectionInfo WHERE ServerGuid = @ServerGuid OR ServerGuid = '' ORDER BY ServerGuid DESC",
                "@ServerGuid", serverGuid ?? string.Empty);
            // Keeps only the first row, e.g. rows "AB12" and "" leave "AB12". When neither row
            // exists, the table comes back empty.
            while (dt.Rows.Count > 1)
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            return dt;
        }

        public static SystemInfo GetSystemInfo(string connStr)
        {
            SystemInfo info = new SystemInfo();
            // The lowest SYS_SystemID wins. Guid stays "" when the table is empty.
            DataTable dt = SqlHelper.Table(connStr, "SELECT SYS_SystemID_Guid FROM tb_SystemInfo ORDER BY SYS_SystemID");
            if (dt.Rows.Count > 0)
                info.Guid = dt.Rows[0][0].ToString();
            return info;
        }
    }

    /// <summary>
    /// Parameterised statements for the wrappers: name/value pairs as "@name", value, ….
    /// </summary>
    internal static class SqlHelper
    {
        private static SqlCommand Command(SqlConnection conn, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            // Pairs are read two at a time, so an odd trailing element is ignored. Null becomes
            // DBNull because a parameter whose value is null is not sent at all. AddWithValue
            // takes the SQL type from the CLR type, e.g. short gives smallint.
            for (int i = 0; i + 1 < args.Length; i += 2)
                cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
            return cmd;
        }

        public static DataTable Table(string connStr, string sql, params object[] args)
        {
            // Fill opens and closes the connection itself, so there is no Open here.
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = Command(conn, sql, args))
            using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                sda.Fill(dt);
                return dt;
            }
        }

        public static int Execute(string connStr, string sql, params object[] args)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = Command(conn, sql, args))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string connStr, string sql, params object[] args)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = Command(conn, sql, args))
            {
                conn.Open();
                object o = cmd.ExecuteScalar();
                // DBNull is mapped to null, so callers test one value for both an empty result and
                // a NULL result.
                return o == DBNull.Value ? null : o;
            }
        }
    }
}
