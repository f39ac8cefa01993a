/*
 * Pushes changes in parent policies down into their child profiles. MergeChildPolicy loads the
 * parent policy table, diffs it by ID against a cached copy, and marks cached rows as Added,
 * Deleted or Modified; on the first call it instead marks every row Modified. MergeSettingToChild
 * takes each Modified parent and merges its managed settings into every child profile. It then
 * asks the product proxy, through MergeFromProductProxy, for the merged settings and writes them
 * to the child. Afterwards the cache is committed and its ID-to-row-index map is rebuilt for the
 * next call's diff.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using log4net;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class PolicyMergeHandler
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(PolicyMergeHandler));
        TmConnectionPool connPool_;

        /// <summary>
        /// copy for original parent policy status
        /// </summary>
        private Dictionary<int, int> oriParentID_ = null;

        /// <summary>
        /// copy for original parent policy 
        /// </summary>
        private DataTable oriParentPolicyList_ = null;

        public PolicyMergeHandler(TmConnectionPool connPool)
        {
            this.connPool_ = connPool;
        }

        public void MergeChildPolicy()
        {
            DataTable newParentPolicyList = null;
            Dictionary<int, int> newParentID = null;

            newParentPolicyList = Policy.GetParentPolicyTable(this.connPool_.EffectiveConnectionString, string.Empty);

            // When the load returns null, every cached parent is deleted, the ID map is emptied
            // and no merge runs. Both fields are non-null afterwards, so the next call takes the
            // diff path and sees every parent as new.
            if (null == newParentPolicyList)
            {
                if ((null != oriParentID_)&&(null != oriParentPolicyList_))
                {
                    foreach (KeyValuePair<int, int> delta in oriParentID_)
                    {
                        Logger.DebugFormat("{0}, removed ID:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                        this.oriParentPolicyList_.Rows[delta.Value].Delete();
                    }
                    oriParentPolicyList_.AcceptChanges();
                    oriParentID_ = new Dictionary<int, int>();
                }
                return;
            }

            // On the first call the table is queried a second time into the cache, and every row
            // is marked Modified, so the first pass merges every parent into its children.
            if (null == oriParentPolicyList_ || null == oriParentID_)
            {
                oriParentPolicyList_ = Policy.GetParentPolicyTable(this.connPool_.EffectiveConnectionString, string.Empty);
                for (int i = 0; i < oriParentPolicyList_.Rows.Count; ++i)
                {
                    Logger.InfoFormat("{0}, in case of oriParentPolicyList_ is null, newed ID:({1})", MethodBase.GetCurrentMethod().Name, newParentPolicyList.Rows[i]["ID"].ToString());
                    int j = (int)oriParentPolicyList_.Rows[i]["ID"];
                    // SetModified needs an Unchanged row, hence AcceptChanges first. The row is
                    // looked up again by ID for each of the two calls.
                    oriParentPolicyList_.Select(string.Format("ID={0}", j))[0].AcceptChanges();
                    oriParentPolicyList_.Select(string.Format("ID={0}", j))[0].SetModified();
                }
            }
            else
            {
                // update old data
                newParentID = new Dictionary<int, int>();
                // Dictionary.Add throws on a repeated ID, so parent IDs must be unique.
                for (int i = 0; i < newParentPolicyList.Rows.Count; ++i) {
                    newParentID.Add((int)newParentPolicyList.Rows[i]["ID"], i);
                }

                DataRow orgRow;
                DataRow newRow;

                // remove data
                foreach (KeyValuePair<int, int> delta in oriParentID_)
                {
                    if (!newParentID.ContainsKey(delta.Key))
                    {
                        Logger.DebugFormat("{0}, removed ID:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                        // The row stays in Rows as Deleted until AcceptChanges, so the other
                        // cached indices stay valid while this loop runs. MergeSettingToChild does
                        // not act on deleted parents.
                        this.oriParentPolicyList_.Rows[delta.Value].Delete();
                    }
                    else
                    {
                        // Here orgRow is the freshly loaded parent and newRow is the cached one.
                        orgRow = newParentPolicyList.Rows[newParentID[delta.Key]];
                        newRow = oriParentPolicyList_.Rows[delta.Value];

                        // Only IsActivated, RepeatCycleInMins and LastUpdateTime decide whether a
                        // parent changed. The other copied columns follow along, but a change in
                        // them alone is not detected.
                        if ((short)orgRow["IsActivated"] != (short)newRow["IsActivated"] ||
                            (int)orgRow["RepeatCycleInMins"] != (int)newRow["RepeatCycleInMins"] ||
                            (DateTime)orgRow["LastUpdateTime"] != (DateTime)newRow["LastUpdateTime"])
                        {
                            Logger.DebugFormat("{0}, modified ID:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                            // The row is marked before the assignments, because once they have
                            // made the row Modified, SetModified would throw.
                            newRow.SetModified();
                            newRow["DisplayName"] = orgRow["DisplayName"];
                            newRow["Context"] = orgRow["Context"];
                            newRow["IsActivated"] = (short)orgRow["IsActivated"];
                            newRow["RepeatCycleInMins"] = (int)orgRow["RepeatCycleInMins"];
                            newRow["LastUpdateTime"] = orgRow["LastUpdateTime"];
                            newRow["LastApplyUTCTime"] = orgRow["LastApplyUTCTime"];
                            newRow["LastApplyTimeSpan"] = orgRow["LastApplyTimeSpan"];
                        }
                    }
                }

                //new data
                foreach (KeyValuePair<int, int> delta in newParentID)
                {
                    if (!oriParentID_.ContainsKey(delta.Key))
                    {
                        Logger.InfoFormat("{0}, newed ID:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                        // ImportRow keeps the source row's state, so the state is reset and forced
                        // to Added. MergeSettingToChild reads only Modified rows, so a parent new
                        // to the cache is not merged on this pass. It is merged only once a later
                        // diff finds one of its compared columns changed.
                        oriParentPolicyList_.ImportRow(newParentPolicyList.Rows[delta.Value]);
                        oriParentPolicyList_.Select(string.Format("ID={0}", delta.Key))[0].AcceptChanges();
                        oriParentPolicyList_.Select(string.Format("ID={0}", delta.Key))[0].SetAdded();
                    }
                }
            }

            // Must run before AcceptChanges, which clears the Modified states it reads. When a
            // merge fails there, the cached LastUpdateTime is reset first and then committed here.
            MergeSettingToChild();
            oriParentPolicyList_.AcceptChanges();
            // AcceptChanges has dropped the Deleted rows and shifted the indices, so the map is
            // rebuilt from the committed rows.
            oriParentID_ = new Dictionary<int, int>();
            for (int i = 0; i < oriParentPolicyList_.Rows.Count; ++i)
            {
                oriParentID_.Add((int)oriParentPolicyList_.Rows[i]["ID"], i);
            }
        }

        /// <summary>
        /// For each Modified parent, looks up its policy rows by PolicyID, and for each of those
        /// rows, the child profiles by that row's PolicyID. Each child is then updated with
        /// settings merged by the product proxy. A failure on one child is logged, and the loop
        /// goes on with the rest.
        /// </summary>
        private void MergeSettingToChild()
        {
            DataTable changes = oriParentPolicyList_.GetChanges(DataRowState.Modified);
            if (null != changes)
            {
                changes.TableName = "ChangedParentPolicyJob";
                Logger.DebugFormat("{0}, Changed:({1})", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));
                foreach (DataRow row in changes.Rows)
                {
                    string parentPolicyID = row["PolicyID"].ToString();
                    DataTable policyTable = Policy.GetPolicy(this.connPool_.EffectiveConnectionString, parentPolicyID, string.Empty);
                    foreach (DataRow policyRow in policyTable.Rows)
                    {
                        string productID = policyRow["PolicyID"].ToString();
                        DataTable policyProfileList = PolicyProfile.GetChildProfileList(this.connPool_.EffectiveConnectionString, productID, string.Empty);
                        foreach (DataRow profileRow in policyProfileList.Rows)
                        {
                            int subVersion = 0;
                            string ManagedSetting = policyRow["ManagedSettings"].ToString();
                            string ChildManagedSetting = profileRow["ManagedSettings"].ToString();
                            string SettingDeviations = "";
                            // The parent's ManagedSettings are merged into the child's. The
                            // deviations and subVersion (passed by ref, starting at 0) are then
                            // derived from that merged result.
                            ChildManagedSetting = PolicyProfile.MergePolicyManagedSettings(ManagedSetting, ChildManagedSetting);
                            SettingDeviations = PolicyProfile.GetSettingDeviations(ChildManagedSetting, ref subVersion);

                            string MergedSetting;
                            bool isOk = MergeFromProductProxy(this.connPool_.EffectiveConnectionString,
                                                              policyRow["ProductID"].ToString(),
                                                              policyRow["Settings"].ToString(),
                                                              ChildManagedSetting,
                                                              out MergedSetting);

                            if (isOk)
                            {
                                string PolicyID = profileRow["PolicyID"].ToString();
                                string ProfileID = profileRow["ProfileID"].ToString();
                                string CurSettingFromProductServer = MergedSetting;
                                // The proxy's result is stored as both the current and the
                                // previous product-server setting. It is saved together with the
                                // merged managed settings, the deviations and subVersion.
                                string PrevSettingFromProductServer = MergedSetting;
                                PolicyProfile.UpdateChildProfile(this.connPool_.EffectiveConnectionString,
                                                                 PolicyID,
                                                                 ProfileID,
                                                                 CurSettingFromProductServer,
                                                                 PrevSettingFromProductServer,
                                                                 ChildManagedSetting,
                                                                 SettingDeviations,
                                                                 subVersion);
                            }
                            else
                            {
                                // On failure the child stays as it was, and the parent's cached
                                // update time is cleared, so the next pass finds it changed and
                                // merges it again.
                                Logger.ErrorFormat("{0}, Failed to merge Settings by MergeFromProductProxy", MethodBase.GetCurrentMethod().Name);
                                oriParentPolicyList_.Select(string.Format("ID={0}", row["ID"]))[0]["LastUpdateTime"] = DateTime.MinValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a cmd_merge_policy command to the product proxy with the product ID, the original
        /// settings and the managed settings. On success it returns true with MergedSettings set to
        /// the settings from the reply. Every failure path returns false and leaves MergedSettings
        /// empty.
        /// </summary>
        private bool MergeFromProductProxy(string connStr, string productID, string OriSettings, string ManagedSettings, out string MergedSettings)
        {
            MergedSettings = "";
            CommonSender.TaskDispatcher taskDispatcher = new CommonSender.TaskDispatcher();
            taskDispatcher
                .AddOrUpdate("act", "command")
                .AddOrUpdate("commandtype", "cmd_merge_policy");
            taskDispatcher.AddOrUpdate("ProductID", productID);
            taskDispatcher.AddOrUpdate("OriSettings", OriSettings);
            taskDispatcher.AddOrUpdate("ManagedSettings", ManagedSettings);
            // The first row of the connection info supplies the protocol, server, ports, product
            // build and product version. With no row, the fallback values below are used and those
            // keys are not sent.
            DataTable connInfoTable = ServerCommonUtility.GetConnectionInfo(connStr, string.Empty);

            string strWebSvrAddress = "127.0.0.1";
            string strWebSvrIISPort = "443";
            string strWebSvrNonSSLPort = "80";
            string strProtocol = "https";
            string strProductBuild = "";
            string strProductVersion = "";
            if (connInfoTable.Rows.Count > 0)
            {
                DataRow dataRow = connInfoTable.Rows[0];
                strProtocol = dataRow["sCloudProtocol"].ToString();
                strWebSvrAddress = dataRow["sCloudServer"].ToString();
                strWebSvrNonSSLPort = dataRow["sCloudWebPort"].ToString();
                strWebSvrIISPort = dataRow["sCloudPort"].ToString();
                strProductBuild = dataRow["ProductBuild"].ToString();
                strProductVersion = dataRow["ProductVersion"].ToString();

                taskDispatcher
                    .AddOrUpdate("sCloudProtocol", strProtocol)
                    .AddOrUpdate("sCloudPort", strWebSvrIISPort)
                    .AddOrUpdate("sCloudServer", strWebSvrAddress)
                    .AddOrUpdate("sCloudWebPort", strWebSvrNonSSLPort)
                    .AddOrUpdate("ProductBuild", strProductBuild)
                    .AddOrUpdate("ProductVersion", strProductVersion);
            }
            else
            {
                Logger.ErrorFormat("{0}, Could not find server connection information. ", MethodBase.GetCurrentMethod().Name);
            }

            // The system GUID is sent along as CMID.
            SystemInfo mSystemInfo = ServerCommonUtility.GetSystemInfo(connStr);
            taskDispatcher.AddOrUpdate("CMID", mSystemInfo.Guid);

            try
            {
                // The command goes to the server over the protocol and the sCloudPort value, not
                // sCloudWebPort.
                string strResult = taskDispatcher.Send(strProtocol, strWebSvrAddress, strWebSvrIISPort, 1);
                ProductServerResult msc = ServerList.ConvertServerResult(strResult);
                // A reply of "-1" means the send failed. The reply is parsed before this check,
                // and any exception from sending or parsing ends in the catch below, which also
                // returns false.
                if (strResult == "-1")
                {
                    Logger.ErrorFormat("{0}, Failed to send command to product proxy", MethodBase.GetCurrentMethod().Name);
                    return false;
                }
                // Only an errCode of "0" counts as success.
                if (msc.errCode == "0")
                {
                    MergedSettings = msc.settings;
                    return true;
                }
                else
                {
                    Logger.ErrorFormat("{0}, result from product proxy is not successful, errcode: {1}", MethodBase.GetCurrentMethod().Name, msc.errCode.ToString());
                    return false;
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged.
                Logger.ErrorFormat("{0}, Failed to send command to product proxy", MethodBase.GetCurrentMethod().Name);
                return false;
            }
        }
    }
}
