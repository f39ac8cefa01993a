/*
 * Static handlers, one per scheduled command, each take the schedule row, a database connection
 * string and a schedule ID. Each passes the work to a sync routine in TaskWSICommand, SCOService,
 * GenericScheduleTask or IISKeepAliveScheduleTask. The schedule ID appears only in log lines. Each
 * sync call sits in a try block that logs the exception message and returns normally, so a failed
 * sync never reaches the caller. Row columns are read before those try blocks, so a missing column
 * throws out of the handler. CommandServerStatusHandler alone branches, choosing the SaaS or WSI
 * sync from the row's Parameters column.
 */
using System;
using System.Collections.Generic;
using System.Data;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.LocalCGIUtility;
using AlmeZo.CALLEDOR.Utilities.GenericScheduleTask;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.Utilities.SOExceptionListWrapper;
using AlmeZo.CALLEDOR.sCloudProcessor.InternalTask;
using log4net;

namespace AlmeZo.CALLEDOR.sCloudProcessor.CommandServerStatus
{
    public class CommandServerStatus
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(CommandServerStatus));
        /// <summary>
        /// Runs three jobs in a fixed order inside one try block: the abnormal-status check, the
        /// detail-status sync, then the IIS keep-alive settings sync. The entry and exit log lines
        /// sit outside the try, so both are written even when a job fails.
        /// </summary>
        public static void CommandsCloudProcessorCommand(DataRow dataRow, string strConnectionString, string scheID)
        {
            Logger.DebugFormat("{0}:--> CommandsCloudProcessorCommand ScheID({1}) Command : {2} ", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.CloudProcessorCommand.ToString());
            try
            {
                #region "Sync Cloud Processor Command"
                // A throw here also skips the detail-status sync and the IIS keep-alive sync that
                // follow.
                GenericScheduleTask.WSICheckAllServerStatusAbnormal(strConnectionString);

                GenericScheduleTask.SyncServerDetailStatusScheduleJob(strConnectionString);    
                
                //Sync IISKeepAlive Setting
                IISKeepAliveScheduleTask tISKeepAliveScheduleTask = new IISKeepAliveScheduleTask();
                // The instance built above loads system configuration only if no earlier instance
                // did, since its wrapper is static. This call then reads the keep-alive settings
                // and writes them to the database.
                tISKeepAliveScheduleTask.SyncIISKeepAliveSetting(strConnectionString);
                #endregion
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the handler goes on to write its exit log line.
                Logger.ErrorFormat("__{0}__ CommandsCloudProcessorCommand: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            Logger.DebugFormat("{0}:<-- CommandsCloudProcessorCommand ScheID({1})  Command : {2}  ", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.CloudProcessorCommand.ToString());
        }

        public static void CommandServerStatusHandler(DataRow dataRow, string strConnectionString, string scheID)
        {
            // Column text is compared with the enum member's name as ToString returns it. DBNull
            // gives an empty string here and so takes the WSI branch. A missing Parameters column
            // throws before any try block.
            string strServerType = dataRow["Parameters"].ToString();

            //0 : Product
            //2 : ProductSaas
            if (strServerType == Utilities.PolicyDatabaseCommonUtility.ProdoctServerType.ProductSaas.ToString())
            {
                try
                {
                    Logger.DebugFormat("{0}:--> CommandServerStatusHandler ScheID({1}) Prodcut Saas command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerStatus.ToString());
                    #region "Sync  Command"
                    // The SaaS path needs only the connection string; ScheduleName is not read on
                    // this branch.
                    SCOService.SyncSCOProductServerStatus(strConnectionString);
                    #endregion
                    Logger.DebugFormat("{0}:<-- CommandServerStatusHandler ScheID({1}) Prodcut Saas command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerStatus.ToString());
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("__{0}__ CommandServerStatusHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                }
            }
            else
            {                
                // Read outside the try below, so a missing ScheduleName column throws out of the
                // handler instead of being logged.
                string strScheduleName = dataRow["ScheduleName"].ToString();

                try
                {
                    Logger.DebugFormat("{0}:--> CommandServerStatusHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerStatus.ToString());
                    #region "Sync  Command"
                    // The WSI path passes the schedule name along with the connection string.
                    TaskWSICommand.SynWSIServerStatus(strConnectionString, strScheduleName);
                    #endregion
                    Logger.DebugFormat("{0}:<-- CommandServerStatusHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerStatus.ToString());
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("__{0}__ CommandServerStatusHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                }
            }
        }


        public static void CommandDetailServerStatusHandler(DataRow dataRow, string strConnectionString, string scheID)
        {
            // As in the WSI branch above, the schedule name is read before the try and passed to
            // the detail-status sync.
            string strScheduleName = dataRow["ScheduleName"].ToString();

            try
            {
                Logger.DebugFormat("{0}:--> CommandDetailServerStatusHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerDetailStatus.ToString());
                #region "Sync  Command"
                TaskWSICommand.SyncDetailServerStatus(strConnectionString, strScheduleName);
                #endregion
                Logger.DebugFormat("{0}:<-- CommandDetailServerStatusHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetServerDetailStatus.ToString());
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("__{0}__ CommandDetailServerStatusHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }


        public static void CommandSOExceptionListHandler(DataRow dataRow, string strConnectionString, string scheID)
        {

            try
            {
                Logger.DebugFormat("{0}:--> CommandSOExceptionListHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetSOExceptionList.ToString());
                #region "Sync SO Exception List"
                // Syncs the SO exception list from the connection string alone; the row is not
                // read.
                TaskWSICommand.SyncSOExceptionList(strConnectionString);
                #endregion
                Logger.DebugFormat("{0}:<-- CommandSOExceptionListHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetSOExceptionList.ToString());
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("__{0}__ CommandSOExceptionListHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }

        public static void CommandDDESTaskHandler(DataRow dataRow, string strConnectionString, string scheID)
        {

            try
            {
                Logger.DebugFormat("{0}:--> CommandDDESTaskHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetDDESTask.ToString());
                #region "Sync DDES Task"
                // Same pattern as the exception-list handler, here with the DDES task sync. An
                // exception from it skips the exit log line, which sits inside the try.
                TaskWSICommand.SyncDDESTask(strConnectionString);
                #endregion
                Logger.DebugFormat("{0}:<-- CommandDDESTaskHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetDDESTask.ToString());
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("__{0}__ CommandDDESTaskHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }

        public static void CommandSOSubscriptionTaskHandler(DataRow dataRow, string strConnectionString, string scheID)
        {
            try
            {
                Logger.DebugFormat("{0}:--> CommandSOSubscriptionTaskHandler ScheID({1}) Prodcut WSI command : {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetSOSubscriptionTask.ToString());
                #region "Sync SO Subscription Task"
                // Only this handler gets a result string back. It is written into the exit log
                // line and not returned, and an exception before that line skips the log.
                string strResult = TaskWSICommand.SOSubscriptionTask(strConnectionString);
                #endregion
                Logger.DebugFormat("{0}:<-- CommandSOSubscriptionTaskHandlerr ScheID({1}) Prodcut WSI command : {2}, Result : {3}", System.Reflection.MethodBase.GetCurrentMethod().Name, scheID, Utilities.PolicyDatabaseCommonUtility.PROXYCOMMAND.GetSOSubscriptionTask.ToString(), strResult);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("__{0}__ CommandSOSubscriptionTaskHandler: Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }

    }
}
