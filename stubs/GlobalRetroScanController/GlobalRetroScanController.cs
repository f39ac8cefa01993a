// Stands in for the global retro scan controller, which commands the registered sandbox servers
// (create the scan user, aggregate the servers under it, queue retro scan requests, fetch their
// reports). Here each server is a row of tb_GlobalRetroScanServer and the commands become rows and
// state changes in the tables of db/schema/011batch.sql. Return codes: 0 success, -1 failure.
using System;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.GlobalRetroScanController
{
    public class GlobalRetroScanController
    {
        /// <summary>Status of a task that is requested and has no report yet.</summary>
        public const uint TaskRequested = 1;
        /// <summary>Status of a task whose report has been retrieved.</summary>
        public const uint TaskReported = 2;

        private readonly string m_connStr;

        public GlobalRetroScanController(string connStr)
        {
            m_connStr = connStr;
        }

        public bool IsDDIRegistered()
        {
            return Count("SELECT COUNT(*) FROM tb_GlobalRetroScanServer") > 0;
        }

        public bool IsUserIDCreated()
        {
            return Count("SELECT COUNT(*) FROM tb_GlobalRetroScanUser") > 0;
        }

        public bool IsAnyUnaggregatedServer()
        {
            return Count("SELECT COUNT(*) FROM tb_GlobalRetroScanServer WHERE AggregatedGuid IS NULL") > 0;
        }

        public int CreateUserInfo()
        {
            return Execute("INSERT INTO tb_GlobalRetroScanUser (UserID, CreatedUTC) VALUES (@user, @now)",
                new SqlParameter("@user", Guid.NewGuid().ToString()), new SqlParameter("@now", DateTime.UtcNow));
        }

        /// <summary>
        /// Aggregates every registered server under the scan user.
        /// </summary>
        public int SyncAggregatedGUID()
        {
            string user = Scalar("SELECT UserID FROM tb_GlobalRetroScanUser") as string;
            if (user == null)
                return -1;
            return Execute("UPDATE tb_GlobalRetroScanServer SET AggregatedGuid = @user", new SqlParameter("@user", user));
        }

        public DataTable GetGlobalRetroScanTask(uint status)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(m_connStr))
            using (SqlCommand cmd = new SqlCommand("SELECT TaskID, ServerGuid, Status, RequestUTC, ReportUTC FROM tb_GlobalRetroScanTask WHERE Status = @status", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@status", (int)status));
                new SqlDataAdapter(cmd).Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// Queues one request for each aggregated server that has none waiting.
        /// </summary>
        public int AddGlobalRetroScanRequest()
        {
            return Execute("INSERT INTO tb_GlobalRetroScanTask (ServerGuid, Status, RequestUTC) " +
                "SELECT s.ServerGuid, @status, @now FROM tb_GlobalRetroScanServer s WHERE s.AggregatedGuid IS NOT NULL " +
                "AND NOT EXISTS (SELECT 1 FROM tb_GlobalRetroScanTask t WHERE t.ServerGuid = s.ServerGuid AND t.Status = @status)",
                new SqlParameter("@status", (int)TaskRequested), new SqlParameter("@now", DateTime.UtcNow));
        }

        /// <summary>
        /// Collects the report of every requested task.
        /// </summary>
        public int RetrieveAllGlobalRetroScanReport()
        {
            return Execute("UPDATE tb_GlobalRetroScanTask SET Status = @done, ReportUTC = @now WHERE Status = @requested",
                new SqlParameter("@done", (int)TaskReported), new SqlParameter("@now", DateTime.UtcNow),
                new SqlParameter("@requested", (int)TaskRequested));
        }

        private int Count(string sql)
        {
            return Convert.ToInt32(Scalar(sql));
        }

        private object Scalar(string sql)
        {
            using (SqlConnection conn = new SqlConnection(m_connStr))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                object value = cmd.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        private int Execute(string sql, params SqlParameter[] parameters)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(m_connStr))
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
