/*
 * Runs one generic schedule task by ID, under a process-wide concurrency limit read from the
 * system configuration. Run loads the task row and, only if it is enabled, marks it In_Progress.
 * It then routes the row: first to the CommandTask handler; if that declines, to a global policy
 * re-sort when the name contains the resorter's schedule name; otherwise to CommonProxyTask. The
 * finally block sets an enabled task back to Normal and releases the semaphore, including after
 * early returns and exceptions.
 */
using System;

using System.Data;
using System.Threading;
using log4net;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    using System;
    using System.Data;
    using System.Reflection;
    using System.Threading;

    using AlmeZo.CALLEDOR.Utilities.DB;
    using AlmeZo.CALLEDOR.Utilities.GenericScheduleTask;
    using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
    using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
    using AlmeZo.CALLEDOR.sCloudProcessor.CommandTask;
    using AlmeZo.CALLEDOR.sCloudProcessor.CommonSender;

    using log4net;

    public class ScheduleJobIssuer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ScheduleJobIssuer));
        private const string SYSCONFIG_m_scloudtaskthread = "m_scloudtaskthreadlimit";
        private const int DEFAULT_m_scloudtaskthreadlimit = 15;
        /// <summary>
        /// Shared by all instances and sized from m_generatic_thread_limit in the static
        /// constructor, so that many Run calls can work at once.
        /// </summary>
        static Semaphore GeneracScheduleTaskLock;
        static int m_generatic_thread_limit;
        static ScheduleJobIssuer()
        {
            try
            {
                SystemConfigurationXmlWrapper _systemXmlWrapper = new SystemConfigurationXmlWrapper();
                _systemXmlWrapper.LoadFromFile("");
                // A missing or non-numeric configuration value throws here, and the catch falls
                // back to 15.
                m_generatic_thread_limit = int.Parse(_systemXmlWrapper.GetValueByParameterName(SYSCONFIG_m_scloudtaskthread));
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                m_generatic_thread_limit = DEFAULT_m_scloudtaskthreadlimit;
            }
            Logger.DebugFormat("{0}: m_generatic_thread_limit ({1})", MethodBase.GetCurrentMethod().Name, m_generatic_thread_limit.ToString());
            GeneracScheduleTaskLock = new Semaphore(m_generatic_thread_limit, m_generatic_thread_limit);
        }


        public bool Run(TmConnectionPool connPool, string scheID, string EnableStatus)
        {
            Logger.DebugFormat("{0}: ScheID({1})", MethodBase.GetCurrentMethod().Name, scheID);
            // Declared outside the try so the finally block resets status based on the value
            // actually read from the database. It stays empty when the row lookup throws or finds
            // nothing.
            var sEnableSatus = string.Empty;
            try
            {
                GeneracScheduleTaskLock.WaitOne();

                var dt = GenericScheduleTask.GetScheduleTaskByID(connPool.EffectiveConnectionString, scheID);

                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    var taskName = dr["ScheduleName"].ToString();
                    sEnableSatus = dr["Enable"].ToString();

                    if (GenericScheduleTask.IsEnableScheduleTask(sEnableSatus))
                    {
                        // Set Task as In progress
                        var iTask_status_after_set = GenericScheduleTask.WSISetScheduleTaskStatus(connPool.EffectiveConnectionString, scheID, (short)TaskStatus.In_Progress);
                        Logger.DebugFormat("{0}: ScheID({1}) SET TASK In Progress count -->: {2}", MethodBase.GetCurrentMethod().Name, scheID, iTask_status_after_set.ToString());
                    }
                    else
                    {
                        Logger.DebugFormat("{0}: ScheID({1}) EnableStatus _ From DB({2}) TASK_Runnig 4 , TASK_DISABLE 0 , do nothing (origional task_status {3})", MethodBase.GetCurrentMethod().Name, scheID, sEnableSatus, EnableStatus);
                        // Returning here still runs the finally block. It releases the semaphore
                        // but does not reset the status, because the same enable check fails there
                        // too.
                        return true;
                    }
                    // [DB]read SCHEDULE_TASK table , check status from sCloud && call sCloud
                    if (CommandTask.CommandTask.CommandHandlerTask(dr, connPool.EffectiveConnectionString, scheID))
                    {
                        // Reached only when CommandHandlerTask returns true, meaning it took this
                        // row. False falls through to the name checks below.
                        Logger.DebugFormat("{0}: ScheID({1}) CommandHandlerTask done", MethodBase.GetCurrentMethod().Name, scheID);
                    }
                    else if (taskName.IndexOf(PolicyResorter.GlobalPolicyResorterScheduleName) != -1)
                    {
                        // ScheduleName: GlobalPolicyResorterScheduleName
                        // Parameter: PolicyType

                        var policyType = dr["Parameters"].ToString();
                        Logger.DebugFormat("{0}: Trigger gSort for PolicyType({1})", MethodBase.GetCurrentMethod().Name, policyType);
                        // The Parameters column holds the policy type. Sorting is triggered first,
                        // then RunGlobal sets and resets the sorting state for that type.
                        PolicySorting.TriggerSorting(connPool.EffectiveConnectionString, policyType, 1, string.Empty);
                        PolicyResorter.RunGlobal(connPool, string.Empty, policyType);
                    }
                    else
                    {
                        Logger.DebugFormat("{0}: Trigger CommonProxyTask scheID ({1})", MethodBase.GetCurrentMethod().Name, scheID);
                        // The proxy task receives the whole table, not just the first row.
                        CommonProxyTask.ProxyTask(connPool.EffectiveConnectionString, dt, scheID);
                    }
                }
                else
                {
                    Logger.DebugFormat("{0}: ScheID({1}) not exists.", MethodBase.GetCurrentMethod().Name, scheID);
                }
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are logged only; control then reaches the final return true, so
                // callers cannot tell success from failure.
                Logger.Error(e.Message);
            }
            finally
            {
                // Runs after every path through the try, so an enabled task that was marked
                // In_Progress is returned to Normal even when routing throws.
                if (GenericScheduleTask.IsEnableScheduleTask(sEnableSatus))
                {
                    var iTask_status_after_set = GenericScheduleTask.WSISetScheduleTaskStatus(connPool.EffectiveConnectionString, scheID, (short)TaskStatus.Normal);
                    Logger.DebugFormat("{0}: ScheID({1}) SET TASK to Normal <-- : {2}", MethodBase.GetCurrentMethod().Name, scheID, iTask_status_after_set.ToString());
                }
                GeneracScheduleTaskLock.Release();
            }

            return true;
        }


    }
}
