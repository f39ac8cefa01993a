using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;

using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.GenericScheduleTask
{
    /// <summary>
    /// A schedule task's state, kept in its Enable column: 0 disabled, 1 waiting, 4 running.
    /// </summary>
    public enum TaskStatus
    {
        Normal = 1,
        In_Progress = 4
    }

    /// <summary>
    /// The schedule tasks in tb_ScheduleTask: one row per task, ScheduleName naming the server (or
    /// the console's system GUID), Target the command and Parameters its arguments.
    /// </summary>
    public class GenericScheduleTask
    {
        public enum SchedulerTaskStatus
        {
            Normal = TaskStatus.Normal
        }

        /// <summary>Seconds between the product status checks of one server.</summary>
        private const int ProductStatusCycleInSecs = 300;
        /// <summary>A server without a status reply for this long counts as abnormal.</summary>
        private const int StatusAbnormalAfterMins = 15;
        private const int StatusAbnormal = 2;

        private const string TaskColumns = "ID, ScheduleID, ScheduleName, Parameters, Context, FrequencyType, FrequencyRange, " +
                                           "RetryTimes, Enable, LastUpdateUTCTime, SpecificTime, Target";

        public static DataTable GetScheduleTasks(string connStr)
        {
            return SqlHelper.Table(connStr, "SELECT " + TaskColumns + " FROM tb_ScheduleTask ORDER BY ID");
        }

        public static DataTable GetScheduleTaskByID(string connStr, string scheduleID)
        {
            return SqlHelper.Table(connStr, "SELECT " + TaskColumns + " FROM tb_ScheduleTask WHERE ScheduleID = @ScheduleID",
                "@ScheduleID", int.Parse(scheduleID));
        }

        /// <summary>
        /// True for a waiting task: enabled and not already running.
        /// </summary>
        public static bool IsEnableScheduleTask(string enable)
        {
            short value;
            return short.TryParse(enable, out value) && value > 0 && value != (short)TaskStatus.In_Progress;
        }

        /// <summary>
        /// Sets the state of an enabled task; a task disabled meanwhile stays disabled.
        /// </summary>
        public static int WSISetScheduleTaskStatus(string connStr, string scheduleID, short status)
        {
            return SqlHelper.Execute(connStr, "UPDATE tb_ScheduleTask SET Enable = @Status WHERE ScheduleID = @ScheduleID AND Enable > 0",
                "@Status", status, "@ScheduleID", int.Parse(scheduleID));
        }

        public static DataTable GetWSIServerList(string connStr)
        {
            return ServerList(connStr, ProdoctServerType.Product);
        }

        public static DataTable GetWSI_SAAS_ServerList(string connStr)
        {
            return ServerList(connStr, ProdoctServerType.ProductSaas);
        }

        private static DataTable ServerList(string connStr, ProdoctServerType type)
        {
            return SqlHelper.Table(connStr, "SELECT ServerID FROM tb_server_list WHERE ServerType = @ServerType ORDER BY ServerID",
                "@ServerType", (int)type);
        }

        /// <summary>
        /// Sets the server's product status and makes sure its SERVER_STATUS task exists (sadp: a
        /// SaaS server, checked through the SaaS path).
        /// </summary>
        public static void WSICreateScheduleTaskforProductStatus(string connStr, string serverID, ProdoctServerType type, int status)
        {
            SqlHelper.Execute(connStr, "UPDATE tb_server_list SET ProductStatus = @Status WHERE ServerID = @ServerID",
                "@Status", status, "@ServerID", serverID);
            string parameter = type == ProdoctServerType.sadp ? ProdoctServerType.ProductSaas.ToString() : ProdoctServerType.Product.ToString();
            EnsureServerTask(connStr, serverID, type.ToString(), PROXYCOMMAND.SERVER_STATUS, parameter);
        }

        /// <summary>
        /// Puts tasks left running by an earlier process back to waiting.
        /// </summary>
        public static int WSIResetAllScheduleTask(string connStr)
        {
            return SqlHelper.Execute(connStr, "UPDATE tb_ScheduleTask SET Enable = @Normal WHERE Enable = @Running",
                "@Normal", (short)TaskStatus.Normal, "@Running", (short)TaskStatus.In_Progress);
        }

        public static int DeleteScheduleTaskByName(string connStr, string scheduleName)
        {
            return SqlHelper.Execute(connStr, "DELETE FROM tb_ScheduleTask WHERE ScheduleName = @ScheduleName", "@ScheduleName", scheduleName);
        }

        public static int CreateScheduleTaskInternal(string connStr, string serverGuid, string serverType, string target,
            short frequencyType, int frequencyRangeInSecs, string parameters, short status)
        {
            return InsertTask(connStr, serverGuid, serverType, target, frequencyType, frequencyRangeInSecs, parameters, status);
        }

        private static int InsertTask(string connStr, string scheduleName, string serverType, string target,
            short frequencyType, int frequencyRange, string parameters, short status)
        {
            return SqlHelper.Execute(connStr,
                "INSERT INTO tb_ScheduleTask (ScheduleID, ScheduleName, ServerType, Target, Parameters, Context, FrequencyType, " +
                "FrequencyRange, RetryTimes, Enable, LastUpdateUTCTime) " +
                "SELECT COALESCE(MAX(ScheduleID), 0) + 1, @ScheduleName, @ServerType, @Target, @Parameters, '', @FrequencyType, " +
                "@FrequencyRange, @RetryTimes, @Enable, @Now FROM tb_ScheduleTask",
                "@ScheduleName", scheduleName, "@ServerType", serverType, "@Target", target, "@Parameters", parameters,
                "@FrequencyType", frequencyType, "@FrequencyRange", frequencyRange, "@RetryTimes", 3, "@Enable", status,
                "@Now", DateTime.UtcNow);
        }

        private static void EnsureServerTask(string connStr, string serverID, string serverType, PROXYCOMMAND target, string parameters)
        {
            object found = SqlHelper.Scalar(connStr, "SELECT COUNT(*) FROM tb_ScheduleTask WHERE ScheduleName = @ScheduleName AND Target = @Target",
                "@ScheduleName", serverID, "@Target", target.ToString());
            if (Convert.ToInt32(found) == 0)
                InsertTask(connStr, serverID, serverType, target.ToString(), 0, ProductStatusCycleInSecs, parameters, (short)TaskStatus.Normal);
        }

        /// <summary>
        /// The parameters with Password and ProxyPassword, which are stored encrypted with
        /// EncryptDecrypt, decrypted; parameters without them are handed on as stored.
        /// </summary>
        public static string DescryptSchedulerParameter(string parameters)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(parameters ?? string.Empty);
            if (nvc["Password"] == null && nvc["ProxyPassword"] == null)
                return parameters ?? string.Empty;
            EncryptDecrypt ed = new EncryptDecrypt();
            foreach (string key in new string[] { "Password", "ProxyPassword" })
                if (nvc[key] != null)
                    nvc[key] = ed.NewDecryptStr(nvc[key]);
            return nvc.ToString();
        }

        /// <summary>
        /// The type of the server the parameters name (ServerGUID=…), -1 when that server is gone;
        /// parameters that name no server take the type stored with their task.
        /// </summary>
        public static int GetServerTypeByParameter(string connStr, string parameters)
        {
            string server = HttpUtility.ParseQueryString(parameters ?? string.Empty)["ServerGUID"];
            if (!string.IsNullOrEmpty(server))
            {
                object type = SqlHelper.Scalar(connStr, "SELECT ServerType FROM tb_server_list WHERE ServerID = @ServerID", "@ServerID", server);
                return type == null ? -1 : Convert.ToInt32(type);
            }

            DataTable dt = SqlHelper.Table(connStr, "SELECT ServerType, Parameters FROM tb_ScheduleTask");
            ProdoctServerType stored;
            foreach (DataRow row in dt.Rows)
                if (DescryptSchedulerParameter(row["Parameters"].ToString()) == (parameters ?? string.Empty) && Enum.TryParse(row["ServerType"].ToString(), out stored))
                    return (int)stored;
            return -1;
        }

        /// <summary>
        /// Counts down a task whose server is gone and deletes it when its retries are used up.
        /// </summary>
        public static int WSIDeleteScheduleTaskWithRetryTime(string connStr, string scheduleID)
        {
            int id = int.Parse(scheduleID);
            SqlHelper.Execute(connStr, "UPDATE tb_ScheduleTask SET RetryTimes = RetryTimes - 1 WHERE ScheduleID = @ScheduleID", "@ScheduleID", id);
            return SqlHelper.Execute(connStr, "DELETE FROM tb_ScheduleTask WHERE ScheduleID = @ScheduleID AND RetryTimes <= 0", "@ScheduleID", id);
        }

        /// <summary>
        /// Adds the web proxy settings of the server the parameters name.
        /// </summary>
        public static string ModifyProxyParameterByParameter(string connStr, string parameters, int serverType)
        {
            NameValueCollection nvc = HttpUtility.ParseQueryString(parameters ?? string.Empty);
            string server = nvc["ServerGUID"];
            if (string.IsNullOrEmpty(server))
                return parameters;
            DataTable dt = SqlHelper.Table(connStr,
                "SELECT ProxyEnable, ProxyProtocol, ProxyServerName, ProxyPort, ProxyUserID, ProxyPassword FROM tb_server_list WHERE ServerID = @ServerID",
                "@ServerID", server);
            if (dt.Rows.Count == 0)
                return parameters;
            DataRow row = dt.Rows[0];
            nvc["ApplyProxy"] = row["ProxyEnable"].ToString();
            nvc["ProxyType"] = row["ProxyProtocol"].ToString();
            nvc["ProxyServer"] = row["ProxyServerName"].ToString();
            nvc["ProxyPort"] = row["ProxyPort"].ToString();
            nvc["ProxyUserID"] = row["ProxyUserID"].ToString();
            nvc["ProxyPassword"] = row["ProxyPassword"].ToString();
            return nvc.ToString();
        }

        /// <summary>
        /// Protocol, host and port of the console's own task controller, from its default
        /// connection row.
        /// </summary>
        public static bool GetProxyIPCConnectionInformation(string connStr, ref string protocol, ref string host, ref string port)
        {
            DataTable dt = ServerCommonUtility.GetConnectionInfo(connStr, string.Empty);
            if (dt.Rows.Count == 0)
                return false;
            protocol = dt.Rows[0]["sCloudProtocol"].ToString();
            host = dt.Rows[0]["sCloudServer"].ToString();
            port = dt.Rows[0]["sCloudPort"].ToString();
            return true;
        }

        /// <summary>
        /// The server's type as a number, or empty for an unknown server.
        /// </summary>
        public static string GetProductServerType(string connStr, string serverGuid)
        {
            object type = SqlHelper.Scalar(connStr, "SELECT ServerType FROM tb_server_list WHERE ServerID = @ServerID", "@ServerID", serverGuid);
            return type == null ? string.Empty : type.ToString();
        }

        /// <summary>
        /// Marks product servers abnormal that have not answered a status check for a while.
        /// </summary>
        public static int WSICheckAllServerStatusAbnormal(string connStr)
        {
            return SqlHelper.Execute(connStr,
                "UPDATE tb_server_list SET ProductStatus = @Abnormal WHERE ServerType IN (@Product, @Saas) " +
                "AND (LastStatusUTCTime IS NULL OR LastStatusUTCTime < @Limit)",
                "@Abnormal", StatusAbnormal, "@Product", (int)ProdoctServerType.Product, "@Saas", (int)ProdoctServerType.ProductSaas,
                "@Limit", DateTime.UtcNow.AddMinutes(-StatusAbnormalAfterMins));
        }

        /// <summary>
        /// One COMMAND_DETAIL_STATUS task per product server: adds the missing ones and drops those
        /// of removed servers.
        /// </summary>
        public static void SyncServerDetailStatusScheduleJob(string connStr)
        {
            foreach (DataRow row in GetWSIServerList(connStr).Rows)
                EnsureServerTask(connStr, row["ServerID"].ToString(), ProdoctServerType.sadl.ToString(), PROXYCOMMAND.COMMAND_DETAIL_STATUS, string.Empty);
            SqlHelper.Execute(connStr,
                "DELETE FROM tb_ScheduleTask WHERE Target = @Target AND ScheduleName NOT IN (SELECT ServerID FROM tb_server_list)",
                "@Target", PROXYCOMMAND.COMMAND_DETAIL_STATUS.ToString());
        }
    }
}
