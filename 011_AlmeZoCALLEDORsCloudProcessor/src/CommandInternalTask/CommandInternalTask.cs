/*
 * Runs the internal DDES retro scan command. It asks DDESRetroScanScheduleTask to add DDES retro
 * scan tasks in one batch against the database named by the connection string, and logs entry and
 * exit with the schedule ID.
 */
using System;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

// Logger
using log4net;

using AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask;

namespace AlmeZo.CALLEDOR.sCloudProcessor.CommandInternalTask
{
    public class CommandInternalTask
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(CommandInternalTask));

        public static void InventroyDDESRetroScanTaskHandler(DataRow dataRow, string strConnectionString, string scheID)
        {

            try
            {
                Logger.DebugFormat("{0}:--> CommandInventroyRetroScanTaskHandler ScheID({1}) CALLEDOR Internal command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetDDESTask.ToString());
                #region "Add DDES Retro Scan Tasks"
                DDESRetroScanScheduleTask.AddDDESRetroScanTaskInBatch(strConnectionString);
                #endregion
                Logger.DebugFormat("{0}:<-- CommandInventroyRetroScanTaskHandler ScheID({1}) CALLEDOR Internal command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetDDESTask.ToString());
            }
            catch (Exception ex)
            {
                // The exception is logged by message only and not rethrown, so the caller sees the
                // handler return normally whether or not the batch was added.
                Logger.ErrorFormat("__{0}__ CommandInventroyRetroScanTaskHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }
    }
}
