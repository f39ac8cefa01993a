/*
 * Starts the processor. It configures log4net from the exe config file, waits for the database,
 * initialises TMUFE and starts the job scheduler. It then gives the shared connection pool to the
 * static handlers before the task monitor begins. Main goes on only after
 * TaskMonitor.StartAndWaitforExit returns, with the same event that IPCMessageHandler receives; it
 * then stops the scheduler and releases TMUFE.
 */
using System;
using System.Reflection;
using System.Threading;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.Utilities;
using System.IO;
using AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class Program
    {
        /// <summary>
        /// ++i&lt;10 allows nine attempts, i = 1 to 9, 5 seconds apart, about 45 seconds at most.
        /// If every attempt fails, it returns quietly and startup continues anyway.
        /// </summary>
        static void TryConnectDatabase(AlmeZo.CALLEDOR.Utilities.DB.TmConnectionPool connPool)
        {
            int i=0;
            while(++i<10)
            {
                try
                {
                    using (var conn = connPool.GetConnection())
                    {
                    }
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(5 * 1000);
                }
            }
        }
        static void Main(string[] args)
        {
            string strLog4NETConfigFile = "sCloudProcessor.NET.exe.config";

            log4net.Config.XmlConfigurator.ConfigureAndWatch(
                new System.IO.FileInfo(strLog4NETConfigFile));

            // Created in the signalled state and shared by IPCMessageHandler and TaskMonitor.
            var handle = new ManualResetEvent(true);

            var connPool = ConnectionPoolSingleton.Instance().ConnPool;
            #region database connection check
            TryConnectDatabase(connPool);
            #endregion

            AlmeZo.CALLEDOR.Utilities.TMUFEWrapper.InitTMUFE();

            var scheduler = new CALLEDORJobEngine(CALLEDORJobEngine.sCloudScheduleJobSetting, connPool,
                    Assembly.GetExecutingAssembly(), Logger.Instance);
            scheduler.Start();

            // Set connection pool singleton
            ProfileMergeHandler.SetConnectionPool(connPool);
            SyncSo_Push.InitialAndSetConnectionPool(connPool);
            SyncSo_Pull.InitialAndSetConnectionPool(connPool);
            RetroScanTask.GlobalRetroScanScheduleTask.SetConnectionString(connPool.EffectiveConnectionString);

            var messageHandler = new IPCMessageHandler(handle);
            sCloudServiceToucher.CreateKeepAliveScheduleTask(connPool.EffectiveConnectionString);

            // Defaults to 500 ms. The log divides by 1000 with integer division, so 500 is logged
            // as 0.
            int iCheckPolicyTaskIntervalMs = (int)CALLEDORRegistry.GetValue(@"\Package\CALLEDOR\sCloudProcessor", "CheckPolicyTaskIntervalMs", 500);
            Logger.Instance.InfoFormat("CheckPolicyTaskInterval({0})", iCheckPolicyTaskIntervalMs / 1000);
            var taskMonitor = new TaskMonitor(connPool, scheduler, TimeSpan.FromMilliseconds(iCheckPolicyTaskIntervalMs));
            taskMonitor.StartAndWaitforExit(handle);


            // Runs only after the task monitor has returned.
            scheduler.Stop();

            AlmeZo.CALLEDOR.Utilities.TMUFEWrapper.UninitTMUFE();
        }
    }
}
