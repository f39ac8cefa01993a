// Stands in for the global retro scan controller, which commands the registered sandbox servers
// (create the scan user, aggregate the servers under it, queue retro scan requests, fetch their
// reports). Here each server is a row of tb_GlobalRetroScanServer and the commands become rows and
// state changes in the tables of db/schema/011batch.sql. Return codes: 0 success, -1 failure.
using System;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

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
                "@user", Guid.NewGuid().ToString(), "@now", DateTime.UtcNow);
        }

        /// <summary>
        /// Aggregates every registered server under the scan user.
        /// </summary>
        public int SyncAggregatedGUID()
        {
            string user = SqlHelper.Scalar(m_connStr, "SELECT UserID FROM tb_GlobalRetroScanUser") as string;
            if (user == null)
                return -1;
            return Execute("UPDATE tb_GlobalRetroScanServer SET AggregatedGuid = @user", "@user", user);
        }

        public DataTable GetGlobalRetroScanTask(uint status)
        {
            return SqlHelper.Table(m_connStr, "SELECT TaskID, ServerGuid, Status, RequestUTC, ReportUTC FROM tb_GlobalRetroScanTask WHERE Status = @status",
                "@status", (int)status);
        }

        /// <summary>
        /// Queues one request for each aggregated server that has none waiting.
        /// </summary>
        public int AddGlobalRetroScanRequest()
        {
            return Execute("INSERT INTO tb_GlobalRetroScanTask (ServerGuid, Status, RequestUTC) " +
                "SELECT s.ServerGuid, @status, @now FROM tb_GlobalRetroScanServer s WHERE s.AggregatedGuid IS NOT NULL " +
                "AND NOT EXISTS (SELECT 1 FROM tb_GlobalRetroScanTask t WHERE t.ServerGuid = s.ServerGuid AND t.Status = @status)",
                "@status", (int)TaskRequested, "@now", DateTime.UtcNow);
        }

        /// <summary>
        /// Collects the report of every requested task.
        /// </summary>
        public int RetrieveAllGlobalRetroScanReport()
        {
            return Execute("UPDATE tb_GlobalRetroScanTask SET Status = @done, ReportUTC = @now WHERE Status = @requested",
                "@done", (int)TaskReported, "@now", DateTime.UtcNow, "@requested", (int)TaskRequested);
        }

        private int Count(string sql)
        {
            return Convert.ToInt32(SqlHelper.Scalar(m_connStr, sql));
        }

        private int Execute(string sql, params object[] args)
        {
            try
            {
                SqlHelper.Execute(m_connStr, sql, args);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
