// Stands in for the product's local CGI utility, which asks the product servers (WSI and SaaS)
// for their status and lists through the console's task controller. Here each call posts its
// command to that controller (task_controller.php / sco_controller.php at the console's
// connection row in tb_sCloudConnectionInfo) and stores the reply.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.Utilities.SOExceptionListWrapper;

namespace AlmeZo.CALLEDOR.Utilities.LocalCGIUtility
{
    public static class TaskWSICommand
    {
        public static void SynWSIServerStatus(string connStr, string serverID)
        {
            ServerList.UpdateServerStatus(connStr, serverID, Controller.Ask(connStr, "cmd_get_server_status", serverID, false));
        }

        public static void SyncDetailServerStatus(string connStr, string serverID)
        {
            ProductServerResult reply = ServerList.ConvertServerResult(Controller.Ask(connStr, "cmd_get_server_detail_status", serverID, false));
            if (reply.errCode == "0")
            {
                SqlHelper.Execute(connStr, "UPDATE tb_server_list SET DetailStatus = @Detail WHERE ServerID = @ServerID",
                    "@Detail", reply.settings, "@ServerID", serverID);
            }
        }

        public static void SyncSOExceptionList(string connStr)
        {
            SOExceptionList.Save(connStr, ServerList.ConvertServerResult(Controller.Ask(connStr, "cmd_get_so_exception_list", string.Empty, false)));
        }

        public static string SyncDDESTask(string connStr)
        {
            return Controller.Ask(connStr, "cmd_sync_ddes_task", string.Empty, false);
        }

        public static string SOSubscriptionTask(string connStr)
        {
            return Controller.Ask(connStr, "cmd_so_subscription_task", string.Empty, false);
        }
    }

    public static class SCOService
    {
        /// <summary>
        /// Asks the SaaS controller for the status of every SaaS server.
        /// </summary>
        public static void SyncSCOProductServerStatus(string connStr)
        {
            foreach (DataRow row in GenericScheduleTask.GenericScheduleTask.GetWSI_SAAS_ServerList(connStr).Rows)
            {
                string serverID = row["ServerID"].ToString();
                ServerList.UpdateServerStatus(connStr, serverID, Controller.Ask(connStr, "cmd_get_server_status", serverID, true));
            }
        }
    }

    internal static class Controller
    {
        /// <summary>
        /// Posts act=command with the command type to the controller; "-1" when it cannot be
        /// reached.
        /// </summary>
        public static string Ask(string connStr, string commandType, string serverID, bool saas)
        {
            DataTable info = ServerCommonUtility.GetConnectionInfo(connStr, serverID);
            if (info.Rows.Count == 0)
                return "-1";
            DataRow row = info.Rows[0];
            string uri = string.Format("{0}://{1}:{2}/WebApp/widget/{3}", row["sCloudProtocol"], row["sCloudServer"], row["sCloudPort"],
                saas ? "sco_controller.php" : "task_controller.php");
            byte[] body = Encoding.ASCII.GetBytes(string.Format("act=command&commandtype={0}&ServerGUID={1}",
                HttpUtility.UrlEncode(commandType), HttpUtility.UrlEncode(serverID)));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                request.Timeout = 60 * 1000;
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException)
            {
                return "-1";
            }
        }
    }
}
