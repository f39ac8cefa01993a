/*
 * Forwards one scheduled task to a proxy process: the first row of the schedule table is copied
 * column by column into a TaskDispatcher, and the Parameters column is decrypted on the way. The
 * decrypted parameters decide the server type, and that type chooses the path. With no matching
 * server (-1) the schedule is deleted, its status is reset to Normal and nothing is sent. An
 * internal spyware-pattern server keeps its parameters unchanged, and any other type has its proxy
 * parameters rewritten first. After the loop the dispatcher is sent over IPC only when a server
 * type was found and the IPC connection details can be read.
 */
using System;
using System.Data;
using System.Web;
using System.Reflection;
using System.Collections.Specialized;
using AlmeZo.CALLEDOR.Utilities.GenericScheduleTask;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor.CommonSender
{
    class CommonProxyTask
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(CommonProxyTask));
        public static void ProxyTask(string connString, DataTable scheTask, string scheID)
        {
            // Only the first row is used; the column loop below reads every value from this row.
            DataRow oRow = scheTask.Rows[0];
            Logger.DebugFormat("[{0}]: Generic Schedule Task {1}", (MethodBase.GetCurrentMethod().Name), oRow["ScheduleID"].ToString());
            TaskDispatcher tskDsp = new TaskDispatcher();
            int iProxyType = -1;
            String strParameter = string.Empty;
            NameValueCollection keyValCol = new NameValueCollection();

            // Columns are visited in table order, so a break on an unknown server leaves any later
            // columns out of the dispatcher.
            foreach (DataColumn column in scheTask.Columns)
            {
                Logger.DebugFormat("[{0}] From ScheduleTask: {1},{2}", (MethodBase.GetCurrentMethod().Name), column.ColumnName, oRow[column.ColumnName].ToString());
                if (column.ColumnName == "ID")
                {
                    tskDsp.AddOrUpdate("ScheduleTaskIDNumber", oRow[column.ColumnName].ToString());
                }
                else if (column.ColumnName == "Parameters")
                {
                    // The cast needs ScheduleName to hold a string. When it is empty, strParameter
                    // stays empty and that empty string is what gets classified below.
                    if ((string)scheTask.Rows[0]["ScheduleName"] != string.Empty)
                    {
                        strParameter = GenericScheduleTask.DescryptSchedulerParameter(oRow["Parameters"].ToString());
                        // keyValCol is used only in log messages, which is why both password keys
                        // are removed from it right away.
                        keyValCol = HttpUtility.ParseQueryString(strParameter);
                        keyValCol.Remove("ProxyPassword");
                        keyValCol.Remove("Password");
                    }

                    // A result of -1 means no server type matches these parameters; every other
                    // value is a ProdoctServerType.
                    iProxyType = AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.GetServerTypeByParameter(connString, strParameter);

                    if (iProxyType == -1)
                    {
                        Logger.DebugFormat("[{0}]: delete Scheduler while server deleting from tb_server_list {1} : {2}", (MethodBase.GetCurrentMethod().Name), oRow["ScheduleID"].ToString(), keyValCol.ToString());
                        GenericScheduleTask.WSIDeleteScheduleTaskWithRetryTime(connString, oRow["ScheduleID"].ToString());
                        // The status update uses the scheID argument, while the delete above uses
                        // the ScheduleID taken from the row.
                        int modifiedRow = GenericScheduleTask.WSISetScheduleTaskStatus(connString, scheID, (short)GenericScheduleTask.SchedulerTaskStatus.Normal);
                        Logger.DebugFormat("{0}: ScheID({1}) SET TASK to Normal <-- : {2}", (MethodBase.GetCurrentMethod().Name), scheID, modifiedRow.ToString());
                        // Leaving the loop here keeps iProxyType at -1, so the send step after the
                        // loop is skipped.
                        break;
                    }
                    else if (iProxyType != (int)ProdoctServerType.SPYWARE_PATTERN_INTERNAL)
                    {
                        Logger.DebugFormat("[{0}]: Modify ProxyParameter for web proxy setting: {1}", (MethodBase.GetCurrentMethod().Name), keyValCol.ToString());
                        // The rewritten string replaces strParameter, so the dispatcher gets the
                        // modified proxy settings; it is parsed again only for logging.
                        strParameter = AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.ModifyProxyParameterByParameter(connString, strParameter, iProxyType);
                        keyValCol = HttpUtility.ParseQueryString(strParameter);
                        keyValCol.Remove("ProxyPassword");
                        keyValCol.Remove("Password");
                    }
                    else
                    {
                        Logger.DebugFormat("[{0}]: ServerVisibility Will handle the internal proxy setting : {1} : ServerType : {2}", (MethodBase.GetCurrentMethod().Name), keyValCol.ToString(), ((ProdoctServerType)iProxyType).ToString());
                    }
                    // The dispatcher receives the full decrypted parameter string, passwords
                    // included; only the logged copy is stripped.
                    tskDsp.AddOrUpdate(column.ColumnName, strParameter);
                }
                else if (column.ColumnName == "LastUpdateUTCTime")
                {
                    // The stored value is labelled UTC without being converted, so the round-trip
                    // "o" format ends in "Z" instead of a local offset.
                    tskDsp.AddOrUpdate(column.ColumnName, DateTime.SpecifyKind((DateTime)oRow[column.ColumnName], DateTimeKind.Utc).ToString("o"));
                }
                else
                {
                    tskDsp.AddOrUpdate(column.ColumnName, oRow[column.ColumnName].ToString());
                }
            }

            // This is still -1 if the table has no Parameters column, so such a task is never
            // sent.
            if (iProxyType != -1)
            {
                string strHostNamepath = string.Empty, strProcessspath = string.Empty, strIPCName = string.Empty;

                // The three ref strings are filled by this call, and the dispatcher is sent only
                // when it returns true.
                if (GenericScheduleTask.GetProxyIPCConnectionInformation(connString, ref strProcessspath, ref strHostNamepath, ref strIPCName))
                {
                    Logger.DebugFormat("{0}: ScheID({1}) schedule task dispatcher.Send : strParameter: {2} ", (MethodBase.GetCurrentMethod().Name), scheID, keyValCol.ToString());
                    tskDsp.Send(strProcessspath, strHostNamepath, strIPCName, iProxyType);
                }
                else
                {
                    Logger.DebugFormat("{0}: ScheID({1}) GetProxyIPCConnectionInformation NULL", (MethodBase.GetCurrentMethod().Name), scheID);
                }
            }
        }
    }
}
