/*
 * Creates the task rows for a policy and sends each row to its target product server. Run lets at
 * most five threads into creation at once and calls Policy.CreatePolicyTask. Only when that
 * returns 0 does it hand the resulting table to SendToServer. For each row, SendToServer fills one
 * TaskDispatcher with the row's columns, sCloud endpoint details, plugin service ID, target server
 * credentials, proxy settings, SSO parameters and the system GUID. It then sends the dispatcher
 * and records the outcome in command tracking. A row whose policy holds LocallyManaged settings is
 * not sent when the server's version is below the configured minimum; instead it is tracked as
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using Common.NET;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.sCloudProcessor.CommonSender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class PolicyTask
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(PolicyTask));
        /// <summary>
        /// Shared by every PolicyTask and created with five slots in the static constructor, so no
        /// more than five Run calls are inside the creation-and-send block together.
        /// </summary>
        private static System.Threading.Semaphore TaskCreationLock;

        static PolicyTask()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, cert, chain, errors) => true);
            TaskCreationLock = new System.Threading.Semaphore(5, 5);
        }


        public bool Run(Utilities.DB.TmConnectionPool connPool, string policyID)
        {
            Logger.DebugFormat("{0}: PolicyID({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, policyID);

            try
            {
                // The slot is held through task creation and the whole send loop, so a slow target
                // server keeps one of the five slots busy.
                TaskCreationLock.WaitOne();

                Logger.DebugFormat("{0}: Before CreatePolicyTask({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, policyID);
                DataTable policyTasks;
                // A result of 0 is treated as success; any other value is only logged. policyTasks
                // can come back null, which is why the count below checks for it.
                var result = Policy.CreatePolicyTask(connPool.EffectiveConnectionString, policyID, out policyTasks);
                var policyTaskCount = policyTasks == null ? 0 : policyTasks.Rows.Count;
                Logger.DebugFormat("{0}: PolicyID({1}), Result({2}), PolicyTaskCount({3})", System.Reflection.MethodBase.GetCurrentMethod().Name, policyID, result, policyTaskCount.ToString());

                // SendToServer's return value is ignored. Only PolicyDatabaseWrapperException is
                // caught below; any other exception leaves Run after the finally block releases
                // the slot.
                if (result == 0)
                    this.SendToServer(connPool, policyID, policyTasks);

            }
            catch (PolicyDatabaseWrapperException e)
            {
                Logger.Error(e.Message);
            }
            finally
            {
                TaskCreationLock.Release();
            }

            // Returns true on every path that does not throw.
            return true;
        }

        /// <summary>
        /// One dispatcher is reused for all rows, and AddOrUpdate overwrites by key. A key set for
        /// one row therefore stays for the next row unless that row sets it again. For example, if
        /// row 2's server has no PLS info, row 1's PluginServiceID is still present.
        /// </summary>
        private bool SendToServer(Utilities.DB.TmConnectionPool connPool, string policyID, DataTable policyTasks)
        {
            TaskDispatcher dataInTask = new TaskDispatcher();


            // Support LocallyManaged versions
            SystemConfigurationXmlWrapper systemXmlWrapper = new SystemConfigurationXmlWrapper();
            // The system configuration is read once per call, before the loop, and the parsed JSON
            // is shared by all rows.
            systemXmlWrapper.LoadFromFile("");
            string jsonString = systemXmlWrapper.GetValueByParameterName("m_SupportLocallyManagedProduct");
            JObject supportLocallyManagedProducts = null;
            try
            {
                // Expected shape: an object keyed by product ID, each entry with productVersion
                // and productBuildNumber. If parsing fails, the null set here turns off the
                // LocallyManaged version check for every row.
                supportLocallyManagedProducts = JsonConvert.DeserializeObject<JObject>(jsonString);
            }
            catch (JsonReaderException)
            {
                supportLocallyManagedProducts = null;
                Logger.WarnFormat("{0}, Can't parse m_SupportLocallyManagedProduct:({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, jsonString);
            }


            foreach (DataRow policyTask in policyTasks.Rows)
            {
                foreach (DataColumn dColumn in policyTasks.Columns)
                {
                    // For TargetClients only the column name is logged, not its value.
                    if ("TargetClients" == dColumn.ColumnName)
                        Logger.DebugFormat("{0}", dColumn.ColumnName);
                    else
                        Logger.DebugFormat("{0},{1}", dColumn.ColumnName, policyTask[dColumn.ColumnName].ToString());

                    // Every column except ManagedSettings is copied into the dispatcher as a
                    // string. ManagedSettings is used only for the LocallyManaged check below.
                    if ("ManagedSettings" != dColumn.ColumnName)
                        dataInTask.AddOrUpdate(dColumn.ColumnName, policyTask[dColumn.ColumnName].ToString());
                }

                string sServerGuid = policyTask["TargetServer"].ToString();
                DataTable connInfoForSettingViewer = ServerCommonUtility.GetConnectionInfo(connPool.EffectiveConnectionString, sServerGuid);

                string sCloudHost = "127.0.0.1";
                string sCloudPort = "443";
                string sCloudWebPort = "80";
                string sCloudProtocol = "https";
                string sProductBuild = "";
                string sProductVersion = "";
                if (connInfoForSettingViewer.Rows.Count > 0)
                {
                    DataRow getConnectionInfo = connInfoForSettingViewer.Rows[0];
                    sCloudProtocol = getConnectionInfo["sCloudProtocol"].ToString();
                    sCloudHost = getConnectionInfo["sCloudServer"].ToString();
                    sCloudWebPort = getConnectionInfo["sCloudWebPort"].ToString();
                    sCloudPort = getConnectionInfo["sCloudPort"].ToString();
                    sProductBuild = getConnectionInfo["ProductBuild"].ToString();
                    sProductVersion = getConnectionInfo["ProductVersion"].ToString();

                    dataInTask.AddOrUpdate("sCloudProtocol", sCloudProtocol)
                        .AddOrUpdate("sCloudPort", sCloudPort)
                        .AddOrUpdate("sCloudServer", sCloudHost)
                        .AddOrUpdate("sCloudWebPort", sCloudWebPort)
                        .AddOrUpdate("ProductBuild", sProductBuild)
                        .AddOrUpdate("ProductVersion", sProductVersion);

                }
                else
                    Logger.WarnFormat("{0}, Could not find server connection information. ServerGuid:({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, sServerGuid);
                #region (LocallyManaged) Check Agent&Server's version
                // Check server version
                if (PolicyProfile.isContainLocallyManaged(policyTask["ManagedSettings"].ToString()))
                {
                    if (supportLocallyManagedProducts != null)
                    {
                        // All three lookups must be non-null for the check to run. Otherwise the
                        // row is sent without any version comparison.
                        if (supportLocallyManagedProducts[policyTask["ProductID"].ToString()] != null &&
                            supportLocallyManagedProducts[policyTask["ProductID"].ToString()]["productVersion"] != null &&
                            supportLocallyManagedProducts[policyTask["ProductID"].ToString()]["productBuildNumber"] != null)
                        {
                            string sSupportProductVerion = supportLocallyManagedProducts[policyTask["ProductID"].ToString()]["productVersion"].ToString();
                            // Worked example with a supported version of 2.0 and build 100. A
                            // server at "1.5" is skipped because 2.0 > 1.5. A server at "2.0"
                            // build 90 is skipped because the version strings match and 100 > 90.
                            // A server at "2.0" build 120 is sent. Versions are compared as
                            // strings for equality, so "2" against "2.0" never reaches the build
                            // comparison.
                            string sSupportProductBuild = supportLocallyManagedProducts[policyTask["ProductID"].ToString()]["productBuildNumber"].ToString();

                            // The server version is smaller than the version support LocallyManaged versions
                            if (string.IsNullOrEmpty(sProductVersion) || (Convert.ToDouble(sSupportProductVerion) > Convert.ToDouble(sProductVersion)) ||
                            ((sSupportProductVerion == sProductVersion) && Convert.ToInt32(sSupportProductBuild) > Convert.ToInt32(sProductBuild)))
                            {
                                Logger.WarnFormat("Can't send the policy which contain LocallyManaged settings to un-support server{0}, server version ({1}.{2}). SupportVersion({3}.{4})",
                                    sServerGuid.ToString(),
                                    sProductVersion,
                                    sProductBuild,
                                    sSupportProductVerion,
                                    sSupportProductBuild);

                                // The tracking record uses errCode -1, like a failed send. The
                                // continue then skips plugin, credential and send steps for this
                                // row only.
                                var svrResultBackwardCompatibility = new ProductServerResult();
                                svrResultBackwardCompatibility.errCode = "-1";
                                svrResultBackwardCompatibility.message = "Product server doesn't support LocallyManaged";

                                PolicyCommandTracking.UpdateCommandTracking(connPool.EffectiveConnectionString, policyTask["TargetServer"].ToString(), policyTask["PolicyType"].ToString(), svrResultBackwardCompatibility, policyTask["PolicyTaskID"].ToString(), policyTask["PolicyTaskDetailID"].ToString());

                                continue; // don't send to un-compatible server
                            }
                        }

                    }

                }
                #endregion

                // Only the first PLS row is used. When there is none, a warning is logged and
                // PluginServiceID is not written for this row.
                DataTable info = Policy.GetPLSInfo(connPool.EffectiveConnectionString, sServerGuid);
                string pluginServiceID = string.Empty;
                if (info.Rows.Count > 0)
                {
                    DataRow plsInfo = info.Rows[0];
                    pluginServiceID = plsInfo["PluginServiceID"].ToString();

                    dataInTask.AddOrUpdate("PluginServiceID", pluginServiceID);
                }
                else
                    Logger.WarnFormat("{0}, Could not find PluginServiceID ServerGuid:({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, sServerGuid);

                // Defaults apply when the server list has no row: credentials null, SSO "0", proxy
                // off with https type. ProxyNeedAuth stays "1" on every path because nothing
                // reassigns sNeedAuth.
                string TargetServerUserID = null;

                string TargetServerPassword = null;

                string sso = "0";

                string host = null;
                string protocol = null;
                string port = null;

                string sApplyProxy = "0";
                string jsonProtocol = "https";
                string sProxyServer = null;
                string sProxyPort = null;

                string sNeedAuth = "1";
                string sProxyUserID = null;
                string sProxyPassword = null;
                string sOthers = "";
                /*
                 * Query host/port from "SERVER_LIST"(Guid, Port, Protocol)
                 */

                Dictionary<string, string> ssoParams = new Dictionary<string, string>();
                // Host, port, protocol, credentials and proxy settings all come from the first row
                // returned for the target server GUID.
                DataTable dt = ServerList.GetServer(connPool.EffectiveConnectionString, sServerGuid.ToString(), true);
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];

                    TargetServerPassword = dr["Password"].ToString();

                    TargetServerUserID = dr["UserID"].ToString();

                    host = dr["Host"].ToString();
                    protocol = dr["Protocol"].ToString();
                    port = dr["Port"].ToString();

                    sOthers = dr["Others"].ToString();

                    sApplyProxy = dr["ProxyEnable"].ToString();
                    jsonProtocol = dr["ProxyProtocol"].ToString();
                    sProxyServer = dr["ProxyServerName"].ToString();
                    sProxyPort = dr["ProxyPort"].ToString();
                    sProxyUserID = dr["ProxyUserID"].ToString();
                    sProxyPassword = dr["ProxyPassword"].ToString();

                    Logger.DebugFormat("[Proxy Setting] Web proxy settings:\nApplyProxy={0}\nProxyType={1}\nProxyServer={2}\nProxyPort={3}\nProxyUserID={4}\nProxyNeedAuth={5}", sApplyProxy, jsonProtocol, sProxyServer, sProxyPort, sProxyUserID, sNeedAuth);

                    /*
                     * Mashal host/port/account/password/SSO
                     */
                    if (TargetServerUserID.Length == 0 && TargetServerPassword.Length == 0)
                    {
                        // An empty user ID together with an empty password selects SSO. If
                        // fetching the SSO parameters throws, the error is logged and ssoParams
                        // keeps its empty dictionary, so USESSO is still "1" but no SSO keys are
                        // added.
                        sso = "1";
                        try
                        {
                            ssoParams = ServerList.GetSSOParameters(connPool.EffectiveConnectionString, sServerGuid, ".");
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorFormat("Exception: {0}", e.ToString());
                            Logger.Error("Fail to get SSO parameters");
                        }
                    }
                }
                else
                {
                    Logger.DebugFormat("Can't query server by TargetGUID {0}", sServerGuid.ToString());
                }

                // These keys are written even when the server row was missing, in which case their
                // values are null.
                dataInTask.AddOrUpdate("ID", TargetServerUserID)
                    .AddOrUpdate("Password", TargetServerPassword)
                    .AddOrUpdate("USESSO", sso)
                    .AddOrUpdate("TargetServerIP", host)
                    .AddOrUpdate("TargetProtocol", protocol)
                    .AddOrUpdate("TargetPort", port);

                dataInTask.AddOrUpdate("Others", sOthers);
                dataInTask.AddOrUpdate("ApplyProxy", sApplyProxy)
                    .AddOrUpdate("ProxyType", jsonProtocol)
                    .AddOrUpdate("ProxyServer", sProxyServer)
                    .AddOrUpdate("ProxyPort", sProxyPort)
                    .AddOrUpdate("ProxyUserID", sProxyUserID)
                    .AddOrUpdate("ProxyPassword", sProxyPassword)
                    .AddOrUpdate("ProxyNeedAuth", sNeedAuth);


                // Get system GUID
                SystemInfo getInfoFromProduct = ServerCommonUtility.GetSystemInfo(connPool.EffectiveConnectionString);
                // The system GUID from GetSystemInfo is sent under the key CMID.
                dataInTask.AddOrUpdate("CMID", getInfoFromProduct.Guid);

                string sDLPFolderUrl = string.Format("http://{0}:{1}/ControlManager/download/DLP/", sCloudHost, sCloudWebPort);
                dataInTask.AddOrUpdate("DLPVRFolder", sDLPFolderUrl);

                dataInTask.AddOrUpdate("WGFS", "1");


                // Add for SSO
                foreach (KeyValuePair<string, string> kv in ssoParams)
                {
                    // SSO parameters are added last, so any that share a key with an earlier entry
                    // overwrite it.
                    dataInTask.AddOrUpdate(kv.Key, kv.Value);
                }

                try
                {
                    // -1 is used when the looked-up string is empty. The value returned by
                    // GetProductServerType is parsed as the timeout; a non-numeric value makes
                    // int.Parse throw, which the catch below records as a failure for this row.
                    int nConnectionTimeout = -1;
                    string sTimeout = Utilities.GenericScheduleTask.GenericScheduleTask.GetProductServerType(connPool.EffectiveConnectionString, sServerGuid.ToString());
                    if (sTimeout != string.Empty)
                    {
                        nConnectionTimeout = int.Parse(sTimeout);
                    }

                    // A result of "-1" means the send failed. In that case the status object's
                    // errCode and message are overwritten with the dispatcher's last error, after
                    // UpdateServerStatus has already run with that result.
                    string result = dataInTask.Send(sCloudProtocol, sCloudHost, sCloudPort, nConnectionTimeout);
                    ProductServerResult svrResult = ServerList.UpdateServerStatus(connPool.EffectiveConnectionString, sServerGuid.ToString(), result);
                    if (result == "-1")
                    {
                        svrResult.errCode = "-1";
                        svrResult.message = dataInTask.getLastErrorMsg();
                    }

                    // The policy journal is updated only on errCode "0". A journal failure is
                    // logged and does not stop the tracking update below.
                    if (svrResult.errCode == "0")
                    {
                        try
                        {
                            Logger.InfoFormat("Update policy journal to database for PolicyID = {0}", policyID);
                            Policy.UpdatePolicyJournal(connPool.EffectiveConnectionString, policyID);
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorFormat("Update policy journal to database fail. Exception = {0}", ex.Message);
                        }

                    }

                    // Every row that reaches the send gets one tracking record, whether it
                    // succeeded or failed.
                    PolicyCommandTracking.UpdateCommandTracking(connPool.EffectiveConnectionString, policyTask["TargetServer"].ToString(), policyTask["PolicyType"].ToString(), svrResult, policyTask["PolicyTaskID"].ToString(), policyTask["PolicyTaskDetailID"].ToString());
                }
                catch (Exception e)
                {
                    // Any exception from timeout parsing, sending, status update or tracking
                    // becomes a tracking record with errCode -1 and the exception message, and the
                    // loop moves on. Exceptions from the lookups earlier in the loop are not
                    // caught here and end the whole loop.
                    ProductServerResult svrResult = new ProductServerResult();
                    svrResult.errCode = "-1";
                    svrResult.message = e.Message;
                    PolicyCommandTracking.UpdateCommandTracking(connPool.EffectiveConnectionString, policyTask["TargetServer"].ToString(), policyTask["PolicyType"].ToString(), svrResult, policyTask["PolicyTaskID"].ToString(), policyTask["PolicyTaskDetailID"].ToString());
                }

            }

            // Always true, and Run does not read it.
            return true;
        }

    }


}
