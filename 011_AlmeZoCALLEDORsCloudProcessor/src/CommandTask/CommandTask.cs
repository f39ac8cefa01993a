/*
 * Routes one scheduled command row to its handler. The row's Target text is parsed into a
 * PROXYCOMMAND value, and a switch calls the matching static handler in CommandServerStatus or
 * CommandInternalTask, or runs an IIS keep-alive. Each handler receives the same row, connection
 * string and schedule ID. The boolean result only says whether Target named a handled command:
 * handler results, if any, are not used, and handler exceptions are not caught here.
 */
using System;
using System.Web.Services;								// For Web Service
using System.Web.Services.Protocols;					// For SoapException
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;

using log4net;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor.CommandTask
{
    class CommandTask
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(CommandTask));

        /// <summary>
        /// Returns false when Target cannot be parsed or matches no case, and true once a handler
        /// call has returned. Nothing here catches handler exceptions, so a throwing handler ends
        /// this method by exception and no value comes back. For that reason it makes no visible
        /// difference whether bRet is set before or after the handler call.
        /// </summary>
        public static bool CommandHandlerTask(DataRow dataRow, string strConnectionString, string scheID)
        {
            bool bRet = false;
            // A DBNull Target becomes an empty string, which Enum.Parse rejects, so such a row
            // takes the false return below.
            string sTarget = dataRow["Target"].ToString();
            PROXYCOMMAND Transaction;

            try
            {
                // Enum.Parse is case-sensitive here and also accepts numeric text. SERVER_STATUS
                // matches, server_status throws ArgumentException, and a digit string that is not
                // a defined member still parses and falls to the default case.
                Transaction = (PROXYCOMMAND)System.Enum.Parse(typeof(PROXYCOMMAND), sTarget);
            }
            catch (System.ArgumentException)
            {
                Logger.ErrorFormat(" Unsupport Command : {0}", sTarget);
                return false;
            }

            // Each case logs the command name with the schedule ID before dispatching, so the
            // debug log shows which handler was entered even if that handler then throws.
            switch (Transaction)
            {
                case PROXYCOMMAND.SERVER_STATUS:
                    {
                        bRet = true;
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.SERVER_STATUS.ToString());
                        CommandServerStatus.CommandServerStatus.CommandServerStatusHandler(dataRow, strConnectionString, scheID);
                    }
                    break;
                case PROXYCOMMAND.cCOMMAND_CLOUD_PROCESSOR:
                    {
                        bRet = true;
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.cCOMMAND_CLOUD_PROCESSOR.ToString());
                        CommandServerStatus.CommandServerStatus.CommandsCloudProcessorCommand(dataRow, strConnectionString, scheID);
                    }
                    break;
                case PROXYCOMMAND.COMMAND_DETAIL_STATUS:
                    {
                        bRet = true;
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_DETAIL_STATUS.ToString());
                        CommandServerStatus.CommandServerStatus.CommandDetailServerStatusHandler(dataRow, strConnectionString, scheID);
                    }
                    break;
                case PROXYCOMMAND.COMMAND_READ_EXCEPTIONLIST:
                    {
                        bRet = true;
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_READ_EXCEPTIONLIST.ToString());
                        CommandServerStatus.CommandServerStatus.CommandSOExceptionListHandler(dataRow, strConnectionString, scheID);
                    }
                    break;
                case PROXYCOMMAND.COMMAND_DDES_TASK:
                    {
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_DDES_TASK.ToString());
                        CommandServerStatus.CommandServerStatus.CommandDDESTaskHandler(dataRow, strConnectionString, scheID);

                        bRet = true;
                    }
                    break;
                case PROXYCOMMAND.COMMAND_READ_SUBSCRIPTION_TASK:
                    {
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_READ_SUBSCRIPTION_TASK.ToString());
                        CommandServerStatus.CommandServerStatus.CommandSOSubscriptionTaskHandler(dataRow, strConnectionString, scheID);

                        bRet = true;
                    }
                    break;
                case PROXYCOMMAND.COMMAND_RETRO_SCAN:
                    {
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_RETRO_SCAN.ToString());
                        CommandInternalTask.CommandInternalTask.InventroyDDESRetroScanTaskHandler(dataRow, strConnectionString, scheID);

                        bRet = true;
                    }
                    break;
                case PROXYCOMMAND.COMMAND_INTERNAL_KEEPALIVE:
                    {
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask : {2}", MethodBase.GetCurrentMethod().Name, scheID, PROXYCOMMAND.COMMAND_INTERNAL_KEEPALIVE.ToString());
                        // This case ignores the row and the connection string and creates a fresh
                        // IISKeepAliveScheduleTask on every call.
                        InternalTask.IISKeepAliveScheduleTask iisKeepAlive = new InternalTask.IISKeepAliveScheduleTask();
                        iisKeepAlive.KeepAlive();

                        bRet = true;
                    }
                    break;
                // Reached by a numeric Target that parsed to an undefined value, or by a member
                // without a case; bRet stays false.
                default:
                    Logger.ErrorFormat(" Unsupport Command : {0}", sTarget);
                    break;
            }
            return bRet;
        }
    }
}
