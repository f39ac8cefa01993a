using System;

using AlmeZo.CALLEDOR.Utilities.GlobalRetroScanController;
using log4net;
using System.Data;

namespace AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask
{
    /// <summary>
    /// Creates global retrospective scan requests and collects their reports using one static
    /// connection string shared by all instances.
    /// </summary>
    public class GlobalRetroScanScheduleTask
    {
        #region Member variables
        private static readonly ILog m_log = log4net.LogManager.GetLogger(typeof(GlobalRetroScanScheduleTask));
        /// <summary>
        /// Must be set through SetConnectionString before either public method runs; otherwise the
        /// controller is built with null.
        /// </summary>
        private static string m_strConntion = null;
        /// <summary>
        /// Set when the class loads and at each sync, so a forced sync happens about 24 hours after
        /// process start or the last sync, not at the first run.
        /// </summary>
        private static DateTime m_lastSyncDate = DateTime.Now;
        #endregion

        #region Public interfaces
        public static void SetConnectionString(string strConnString)
        {
            m_strConntion = strConnString;
            m_log.Info("GlobalRetroScanScheduleTask: Set connection string.");
        }

        /// <summary>
        /// Returns true when nothing needs doing (no DDI registered) or when every step succeeds,
        /// and false as soon as user creation, GUID sync or adding the request fails.
        /// </summary>
        public bool SyncUserInfoAndAddGlobalScanRequest()
        {
            m_log.Debug("GlobalRetroScanScheduleTask.SyncUserInfoAndAddGlobalScanRequest() >>>");
            GlobalRetroScanController grsc = new GlobalRetroScanController(m_strConntion);

            //Check if any DDI has been registered
            if (!grsc.IsDDIRegistered())
            {
                m_log.Debug("Not any DDI servers have been registered to CALLEDOR.");
                return true;
            }

            //Check if user information has been created            
            if (!grsc.IsUserIDCreated())
            {
                //Create user information.
                if (0 == grsc.CreateUserInfo())
                {
                    m_log.Info("Creating global retro scan user successfully.");

                    //Synchronize the aggregated GUID from CP again.
                    if (0 == grsc.SyncAggregatedGUID())
                    {
                        m_log.Info("Sync global retro scan aggregated GUID successfully.");
                    }
                    else
                    {
                        m_log.Error("Failure to sync global retro scan aggregated GUID.");
                        return false;
                    }
                }
                else
                {
                    m_log.Error("Failure to create global retro scan user.");
                    return false;
                }
            }

            #region Add global retro scan request
            // The argument 1 is passed through to GetGlobalRetroScanTask; only whether it returns
            // any rows is used.
            DataTable dt = grsc.GetGlobalRetroScanTask((uint)1);
            TimeSpan span = DateTime.Now.Subtract(m_lastSyncDate);
            // 24 * 60 * 60 = 86400 seconds, so a resync is forced once more than a day has passed.
            if (dt.Rows.Count > 0 || span.TotalSeconds > 24 * 60 * 60 || grsc.IsAnyUnaggregatedServer())
            {
                //Synchronize the aggregated GUID from CP if any global retro scan task exists,
                //the interval is bigger than one day or any server is not aggregated yet
                if (0 == grsc.SyncAggregatedGUID())
                {
                    m_lastSyncDate = DateTime.Now;
                    m_log.Info("Sync global retro scan aggregated GUID successfully.");
                }
                else
                {
                    m_log.Error("Failure to sync global retro scan aggregated GUID.");
                    return false;
                }
            }
            if (0 == grsc.AddGlobalRetroScanRequest())
            {
                m_log.Info("Add global retro scan request successfully.");
            }
            else
            {
                m_log.Error("Failure to add global retro scan request.");
                return false;
            }
            #endregion

            m_log.Debug("GlobalRetroScanScheduleTask.SyncUserInfoAndAddGlobalScanRequest() <<<");
            return true;
        }

        /// <summary>
        /// Always returns true; a failed retrieval is only logged, so callers cannot detect it from
        /// the return value.
        /// </summary>
        public bool RetrieveGlobalScanReport()
        {
            m_log.Debug("GlobalRetroScanScheduleTask.RetrieveGlobalScanReport() >>>");
            GlobalRetroScanController grsc = new GlobalRetroScanController(m_strConntion);

            //Retrieve-global-retro-scan-report
            if (0 == grsc.RetrieveAllGlobalRetroScanReport())
            {
                m_log.Info("Retrieve global retro scan reports successfully.");
            }
            else
            {
                m_log.Error("Failure to Retrieve global retro scan reports.");
            }
            m_log.Debug("GlobalRetroScanScheduleTask.RetrieveGlobalScanReport() <<<");
            return true;
        }
        #endregion
    }
}
