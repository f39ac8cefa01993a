/*
 * Recreates the recurring keep-alive schedule tasks for sCloud processing.
 * CreateKeepAliveScheduleTask deletes the tasks named PolicyCheck, SupportInfoCheck and TmEvent,
 * plus the one named after the system GUID. It then creates four tasks tied to that GUID, all in
 * Normal status: PolicyCheck with 60, and SupportInfoCheck, TmEvent and SysTimeConsistency with
 * 600. The first failure is logged and stops the remaining steps. The static constructor
 * separately prepares a web service invoker for the local sCloudService endpoint.
 */
using System;
using System.Net;
using System.Web.Services;
using Common.NET;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography.X509Certificates;

using AlmeZo.CALLEDOR.Utilities.GenericScheduleTask;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    public class sCloudServiceToucher
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(sCloudServiceToucher));
        /// <summary>
        /// Built once in the static constructor. It stays null if construction throws, because that
        /// exception is only logged.
        /// </summary>
        private static WebServiceInvoker sCloudService;
        public static bool TrustAllCertificatesCallback(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return true;
        }

        static sCloudServiceToucher()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(TrustAllCertificatesCallback);
            try
            {
                sCloudService = new WebServiceInvoker(new Uri("https://localhost/WebApp/sCloudService.asmx"));
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }



        /// <summary>
        /// Deletion runs before creation, so an exception partway through can leave some tasks
        /// deleted and not recreated.
        /// </summary>
        public static void CreateKeepAliveScheduleTask(string connStr)
        {
            try
            {
                GenericScheduleTask.DeleteScheduleTaskByName(connStr, PROXYCOMMAND.PolicyCheck.ToString());
                GenericScheduleTask.DeleteScheduleTaskByName(connStr, PROXYCOMMAND.SupportInfoCheck.ToString());
                GenericScheduleTask.DeleteScheduleTaskByName(connStr, PROXYCOMMAND.TmEvent.ToString());
                SystemInfo SystemInfoTable = ServerCommonUtility.GetSystemInfo(connStr);
                // The task named after the system GUID is deleted as well. The same GUID is passed
                // as the second argument to every task created below.
                GenericScheduleTask.DeleteScheduleTaskByName(connStr, SystemInfoTable.Guid.ToString());
                // PolicyCheck and SysTimeConsistency are created with the sCloud server type,
                // while SupportInfoCheck and TmEvent use Agent. PolicyCheck is the only one given
                // 60 where the others use 600.
                GenericScheduleTask.CreateScheduleTaskInternal(
                   connStr,
                   SystemInfoTable.Guid.ToString(),
                   ProdoctServerType.sCloud.ToString(),
                   PROXYCOMMAND.PolicyCheck.ToString(), 
                   0,
                   60,
                   PROXYCOMMAND.PolicyCheck.ToString(),
                   (short)CALLEDOR.Utilities.GenericScheduleTask.TaskStatus.Normal
                );
                Logger.InfoFormat("sCloudService KeepAlive Started: ({0})", PROXYCOMMAND.PolicyCheck.ToString());
                GenericScheduleTask.CreateScheduleTaskInternal(
                    connStr,
                    SystemInfoTable.Guid.ToString(),
                    ProdoctServerType.Agent.ToString(),
                    PROXYCOMMAND.SupportInfoCheck.ToString(),
                    0,
                    600,
                    PROXYCOMMAND.SupportInfoCheck.ToString(),
                    (short)CALLEDOR.Utilities.GenericScheduleTask.TaskStatus.Normal
                );
                Logger.InfoFormat("sCloudService KeepAlive Started: ({0})", PROXYCOMMAND.SupportInfoCheck.ToString());
                GenericScheduleTask.CreateScheduleTaskInternal(
                    connStr,
                    SystemInfoTable.Guid.ToString(),
                    ProdoctServerType.Agent.ToString(),
                    PROXYCOMMAND.TmEvent.ToString(),
                    0,
                    600,
                    PROXYCOMMAND.TmEvent.ToString(),
                    (short)CALLEDOR.Utilities.GenericScheduleTask.TaskStatus.Normal
                );
                Logger.InfoFormat("sCloudService KeepAlive Started: ({0})", PROXYCOMMAND.TmEvent.ToString());

                GenericScheduleTask.CreateScheduleTaskInternal(
                    connStr,
                    SystemInfoTable.Guid.ToString(),
                    ProdoctServerType.sCloud.ToString(),
                    PROXYCOMMAND.SysTimeConsistency.ToString(),
                    0,
                    600,
                    PROXYCOMMAND.SysTimeConsistency.ToString(),
                    (short)CALLEDOR.Utilities.GenericScheduleTask.TaskStatus.Normal
                );
                Logger.InfoFormat("sCloudService KeepAlive Started: ({0})", PROXYCOMMAND.SysTimeConsistency.ToString());
            }
            catch (Exception e)
            {
                // The error is only logged; the caller is not told that setup failed or which step
                // stopped it.
                Logger.Error(e.Message);
            }
        }

    }
}
