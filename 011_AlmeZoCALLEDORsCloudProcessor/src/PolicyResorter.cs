/*
 * Runs a global policy re-sort for one policy type by setting the sorting state for that type and
 * then, whatever happens, resetting it. Errors from either step are logged rather than thrown, so
 * callers always get true. ScheduleJobIssuer calls RunGlobal right after triggering sorting for
 * the same type.
 */
using System;
using Common.NET;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class PolicyResorter
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(PolicyResorter));
        public const string GlobalPolicyResorterScheduleName = "GlobalPolicyResorterScheduleName";

        /// <summary>
        /// The instance entry passes straight through to the static method; the class keeps no
        /// per-instance state.
        /// </summary>
        public bool Run(Utilities.DB.TmConnectionPool connPool, string sortingTaskID, string policyType)
        {
            return RunGlobal(connPool, sortingTaskID, policyType);
        }

        public static bool RunGlobal(Utilities.DB.TmConnectionPool connPool, string sortingTaskID, string policyType)
        {
            Logger.DebugFormat("{0}: SortingTaskID({1}), PolicyType({2})", System.Reflection.MethodBase.GetCurrentMethod().Name, sortingTaskID, policyType);

            try
            {
                PolicySorting.SetSortingState(connPool.EffectiveConnectionString, policyType);
            }
            catch (PolicyDatabaseWrapperException e)
            {
                Logger.Error(e.Message);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            finally
            {
                // The reset sits in finally, so it follows the set call even when that call
                // throws. Its own exceptions are caught here so they cannot escape from the
                // finally block.
                try
                {
                    PolicySorting.ResetSortingState(connPool.EffectiveConnectionString, policyType);
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("{0}, Exception from ResetSortingState. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
                }
            }

            // True on every path; failures show only in the log. sortingTaskID appears only in the
            // debug line.
            return true;
        }

    }
}
