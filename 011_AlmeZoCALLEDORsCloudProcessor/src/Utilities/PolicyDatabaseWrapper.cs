using System;
using System.Collections.Generic;
using System.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
    public class PolicyDatabaseWrapperException : Exception
    {
        public PolicyDatabaseWrapperException(string message) : base(message) { }
        public PolicyDatabaseWrapperException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Policies (tb_Policy): PolicyKind 1 is deployed to the servers in tb_PolicyTarget, PolicyKind
    /// 2 is a parent whose managed settings its child profiles inherit.
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// The values stored in tb_Policy.PolicyKind.
        /// </summary>
        public const int DeployPolicy = 1;
        public const int ParentPolicy = 2;

        private const string ListColumns = "ID, PolicyID, DisplayName, Context, IsActivated, RepeatCycleInMins, LastUpdateTime, " +
                                           "LastApplyUTCTime, LastApplyTimeSpan";

        /// <summary>
        /// Policies of one kind; policyID empty for all of them.
        /// </summary>
        public static DataTable GetPolicyTable(string connStr, string policyID, int policyKind)
        {
            // An empty or null policyID makes the first OR branch true, so every policy of the
            // kind is returned.
            return SqlHelper.Table(connStr,
                "SELECT " + ListColumns + " FROM tb_Policy WHERE PolicyKind = @PolicyKind AND (@PolicyID = '' OR PolicyID = @PolicyID) ORDER BY ID",
                "@PolicyKind", policyKind, "@PolicyID", policyID ?? string.Empty);
        }

        public static DataTable GetParentPolicyTable(string connStr, string policyID)
        {
            return GetPolicyTable(connStr, policyID, ParentPolicy);
        }

        /// <summary>
        /// The policy's rows with their settings; productID empty for every product.
        /// </summary>
        public static DataTable GetPolicy(string connStr, string policyID, string productID)
        {
            // policyID is not defaulted: null is sent as NULL, which matches no row.
            return SqlHelper.Table(connStr,
                "SELECT ID, PolicyID, ProductID, PolicyType, Settings, ManagedSettings FROM tb_Policy " +
                "WHERE PolicyID = @PolicyID AND (@ProductID = '' OR ProductID = @ProductID) ORDER BY ID",
                "@PolicyID", policyID, "@ProductID", productID ?? string.Empty);
        }

        /// <summary>
        /// Creates a policy task with one detail row per target server and returns those rows;
        /// 0 on success, 1 for an inactive or unknown policy, 2 when it has no target.
        /// </summary>
        public static int CreatePolicyTask(string connStr, string policyID, out DataTable policyTasks)
        {
            policyTasks = null;
            try
            {
                // An unknown ID, a parent policy and an inactive policy all end in the same return
                // code 1.
                DataTable policy = SqlHelper.Table(connStr,
                    "SELECT PolicyID FROM tb_Policy WHERE PolicyID = @PolicyID AND PolicyKind = @Kind AND IsActivated > 0",
                    "@PolicyID", policyID, "@Kind", DeployPolicy);
                if (policy.Rows.Count == 0)
                    return 1;
                DataTable targets = SqlHelper.Table(connStr, "SELECT ServerID FROM tb_PolicyTarget WHERE PolicyID = @PolicyID ORDER BY ServerID",
                    "@PolicyID", policyID);
                if (targets.Rows.Count == 0)
                    return 2;

                // SCOPE_IDENTITY in the same batch yields this insert's ID. It comes back as
                // decimal, hence Convert rather than a cast. Each statement runs on its own
                // connection without a transaction, so an error part-way leaves the task row and
                // any detail rows already inserted.
                int taskID = Convert.ToInt32(SqlHelper.Scalar(connStr,
                    "INSERT INTO tb_PolicyTask (PolicyID, CreateUTCTime) VALUES (@PolicyID, @Now); SELECT SCOPE_IDENTITY()",
                    "@PolicyID", policyID, "@Now", DateTime.UtcNow));
                // Detail rows start at Status 0 until UpdateCommandTracking sets 1 or 2.
                foreach (DataRow target in targets.Rows)
                {
                    SqlHelper.Execute(connStr,
                        "INSERT INTO tb_PolicyTaskDetail (PolicyTaskID, TargetServer, Status, UpdateUTCTime) VALUES (@TaskID, @Server, 0, @Now)",
                        "@TaskID", taskID, "@Server", target["ServerID"].ToString(), "@Now", DateTime.UtcNow);
                }

                // One row per detail and per tb_Policy row of the policy, e.g. 2 targets and 3
                // product rows give 6 rows.
                policyTasks = SqlHelper.Table(connStr,
                    "SELECT t.PolicyTaskID, d.PolicyTaskDetailID, p.PolicyID, p.PolicyType, p.ProductID, d.TargetServer, g.TargetClients, " +
                    "p.Settings, p.ManagedSettings FROM tb_PolicyTask t " +
                    "JOIN tb_PolicyTaskDetail d ON d.PolicyTaskID = t.PolicyTaskID " +
                    "JOIN tb_Policy p ON p.PolicyID = t.PolicyID AND p.PolicyKind = @Kind " +
                    "JOIN tb_PolicyTarget g ON g.PolicyID = t.PolicyID AND g.ServerID = d.TargetServer " +
                    "WHERE t.PolicyTaskID = @TaskID ORDER BY d.PolicyTaskDetailID",
                    "@TaskID", taskID, "@Kind", DeployPolicy);
                return 0;
            }
            catch (Exception e)
            {
                // Wraps every failure with the policyID and keeps the cause as the inner
                // exception. Codes 1 and 2 are returns, not exceptions.
                throw new PolicyDatabaseWrapperException("CreatePolicyTask(" + policyID + "): " + e.Message, e);
            }
        }

        public static DataTable GetPLSInfo(string connStr, string serverGuid)
        {
            return SqlHelper.Table(connStr,
                "SELECT PluginServiceID FROM tb_server_list WHERE ServerID = @ServerID AND PluginServiceID IS NOT NULL",
                "@ServerID", serverGuid);
        }

        /// <summary>
        /// Records an apply: a journal row, the apply time and the minutes since the last apply.
        /// </summary>
        public static void UpdatePolicyJournal(string connStr, string policyID)
        {
            DateTime now = DateTime.UtcNow;
            // Read before the update below, so the span measures from the previous apply.
            object last = SqlHelper.Scalar(connStr, "SELECT MAX(LastApplyUTCTime) FROM tb_Policy WHERE PolicyID = @PolicyID", "@PolicyID", policyID);
            // No earlier apply gives a NULL span. Minutes are truncated and capped at
            // int.MaxValue, e.g. 10:00 to 11:30:40 gives 90.
            object span = last == null ? (object)null : (int)Math.Min(int.MaxValue, (now - (DateTime)last).TotalMinutes);
            SqlHelper.Execute(connStr, "INSERT INTO tb_PolicyJournal (PolicyID, ApplyUTCTime) VALUES (@PolicyID, @Now)",
                "@PolicyID", policyID, "@Now", now);
            SqlHelper.Execute(connStr, "UPDATE tb_Policy SET LastApplyUTCTime = @Now, LastApplyTimeSpan = @Span WHERE PolicyID = @PolicyID",
                "@Now", now, "@Span", span, "@PolicyID", policyID);
        }
    }

    /// <summary>
    /// Re-sorting of the policies of one type (tb_sCloudPolicySortingState).
    /// </summary>
    public static class PolicySorting
    {
        public static DataTable GetSortingState(string connStr, string policyType)
        {
            return SqlHelper.Table(connStr,
                "SELECT ID, PolicyType, TriggerResortFlag, RepeatCycleInSecs, LastResortUTCTime FROM tb_sCloudPolicySortingState " +
                "WHERE @PolicyType = '' OR PolicyType = @PolicyType ORDER BY ID",
                "@PolicyType", policyType ?? string.Empty);
        }

        /// <summary>
        /// Re-sorts the policies of the type: Priority becomes 1..n in the order of the current
        /// priorities (ties by ID), and the resort time is recorded.
        /// </summary>
        public static void SetSortingState(string connStr, string policyType)
        {
            try
            {
                // Ties on Priority resolve by ID, e.g. priorities 5, 5, 9 on IDs 7, 3, 2 give ID 3
                // → 1, ID 7 → 2, ID 2 → 3. Each update runs separately, so an error mid-loop
                // leaves earlier rows renumbered.
                DataTable policies = SqlHelper.Table(connStr,
                    "SELECT ID FROM tb_Policy WHERE PolicyType = @PolicyType ORDER BY Priority, ID", "@PolicyType", policyType);
                for (int i = 0; i < policies.Rows.Count; i++)
                {
                    SqlHelper.Execute(connStr, "UPDATE tb_Policy SET Priority = @Priority WHERE ID = @ID",
                        "@Priority", i + 1, "@ID", policies.Rows[i]["ID"]);
                }
                // Updates only an existing state row; without one, no resort time is recorded.
                SqlHelper.Execute(connStr, "UPDATE tb_sCloudPolicySortingState SET LastResortUTCTime = @Now WHERE PolicyType = @PolicyType",
                    "@Now", DateTime.UtcNow, "@PolicyType", policyType);
            }
            catch (Exception e)
            {
                throw new PolicyDatabaseWrapperException("SetSortingState(" + policyType + "): " + e.Message, e);
            }
        }

        public static void ResetSortingState(string connStr, string policyType)
        {
            // Clears the flag and leaves LastResortUTCTime as it was.
            SqlHelper.Execute(connStr, "UPDATE tb_sCloudPolicySortingState SET TriggerResortFlag = 0 WHERE PolicyType = @PolicyType",
                "@PolicyType", policyType);
        }

        /// <summary>
        /// Sets the resort flag of the type, creating its state row when there is none.
        /// </summary>
        public static void TriggerSorting(string connStr, string policyType, int flag, string unused)
        {
            // Zero rows affected means the type has no state row yet, so one is inserted with
            // RepeatCycleInSecs 0. The short cast sends the flag as smallint.
            if (SqlHelper.Execute(connStr, "UPDATE tb_sCloudPolicySortingState SET TriggerResortFlag = @Flag WHERE PolicyType = @PolicyType",
                    "@Flag", (short)flag, "@PolicyType", policyType) == 0)
            {
                SqlHelper.Execute(connStr,
                    "INSERT INTO tb_sCloudPolicySortingState (PolicyType, TriggerResortFlag, RepeatCycleInSecs) VALUES (@PolicyType, @Flag, 0)",
                    "@PolicyType", policyType, "@Flag", (short)flag);
            }
        }
    }

    /// <summary>
    /// Child profiles of parent policies. Managed settings are a JSON object of setting name →
    /// {"Value": …, "Mode": "Inherited" | "LocallyManaged"}.
    /// </summary>
    public static class PolicyProfile
    {
        public const string LocallyManaged = "LocallyManaged";
        public const string Inherited = "Inherited";

        public static DataTable GetChildProfileList(string connStr, string parentPolicyID, string profileID)
        {
            return SqlHelper.Table(connStr,
                "SELECT PolicyID, ProfileID, ManagedSettings FROM tb_PolicyProfile " +
                "WHERE ParentPolicyID = @ParentPolicyID AND (@ProfileID = '' OR ProfileID = @ProfileID) ORDER BY PolicyID",
                "@ParentPolicyID", parentPolicyID, "@ProfileID", profileID ?? string.Empty);
        }

        private static JObject Parse(string settings)
        {
            // Null or empty means no settings. Malformed JSON or a non-object throws from
            // JObject.Parse.
            return string.IsNullOrEmpty(settings) ? new JObject() : JObject.Parse(settings);
        }

        private static bool IsLocal(JToken setting)
        {
            // A bare value, or an object without Mode "LocallyManaged", counts as inherited.
            return setting is JObject && (string)setting["Mode"] == LocallyManaged;
        }

        /// <summary>
        /// The child's settings with every parent setting the child does not manage locally.
        /// </summary>
        public static string MergePolicyManagedSettings(string parentSettings, string childSettings)
        {
            // Starting from the child keeps the settings only the child has.
            JObject merged = Parse(childSettings);
            foreach (KeyValuePair<string, JToken> setting in Parse(parentSettings))
            {
                if (IsLocal(merged[setting.Key]))
                    continue;
                // The parent entry may be wrapped or bare. Parent {"A":…,"B":5} with a locally
                // managed child A leaves A as it is and sets B to {"Value":5,"Mode":"Inherited"}.
                // A wrapped entry without Value is inherited as null.
                JToken value = setting.Value is JObject ? setting.Value["Value"] : setting.Value;
                merged[setting.Key] = new JObject(new JProperty("Value", value), new JProperty("Mode", Inherited));
            }
            return merged.ToString(Formatting.None);
        }

        /// <summary>
        /// The names of the locally managed settings as a JSON array; subVersion is their count.
        /// </summary>
        public static string GetSettingDeviations(string settings, ref int subVersion)
        {
            JArray deviations = new JArray();
            foreach (KeyValuePair<string, JToken> setting in Parse(settings))
            {
                if (IsLocal(setting.Value))
                    deviations.Add(setting.Key);
            }
            // The incoming value of subVersion is ignored and overwritten.
            subVersion = deviations.Count;
            return deviations.ToString(Formatting.None);
        }

        public static bool isContainLocallyManaged(string settings)
        {
            int count = 0;
            GetSettingDeviations(settings, ref count);
            return count > 0;
        }

        /// <summary>
        /// Saves the merged profile and gives the child policy the merged settings and a new
        /// update time, so it is deployed again.
        /// </summary>
        public static void UpdateChildProfile(string connStr, string policyID, string profileID, string curSetting, string prevSetting,
            string managedSettings, string settingDeviations, int subVersion)
        {
            DateTime now = DateTime.UtcNow;
            // prevSetting goes only to the profile, while curSetting and managedSettings go to
            // both tables. The PolicyKind filter leaves a parent policy with the same ID
            // untouched.
            SqlHelper.Execute(connStr,
                "UPDATE tb_PolicyProfile SET CurSetting = @Cur, PrevSetting = @Prev, ManagedSettings = @Managed, " +
                "SettingDeviations = @Deviations, SubVersion = @SubVersion, LastMergeUTCTime = @Now WHERE PolicyID = @PolicyID AND ProfileID = @ProfileID",
                "@Cur", curSetting, "@Prev", prevSetting, "@Managed", managedSettings, "@Deviations", settingDeviations,
                "@SubVersion", subVersion, "@Now", now, "@PolicyID", policyID, "@ProfileID", profileID);
            SqlHelper.Execute(connStr,
                "UPDATE tb_Policy SET Settings = @Cur, ManagedSettings = @Managed, LastUpdateTime = @Now WHERE PolicyID = @PolicyID AND PolicyKind = @Kind",
                "@Cur", curSetting, "@Managed", managedSettings, "@Now", now, "@PolicyID", policyID, "@Kind", Policy.DeployPolicy);
        }
    }

    public static class PolicyCommandTracking
    {
        /// <summary>
        /// Closes the task detail with the server's answer (1 done, 2 failed) and records it.
        /// </summary>
        public static void UpdateCommandTracking(string connStr, string serverID, string policyType, ProductServerResult result,
            string policyTaskID, string policyTaskDetailID)
        {
            DateTime now = DateTime.UtcNow;
            // Only errCode "0" gives 1; anything else, "-1" included, gives 2. policyTaskDetailID
            // is parsed before this statement, policyTaskID only before the next, so a non-numeric
            // task ID leaves the detail updated and no tracking row.
            SqlHelper.Execute(connStr,
                "UPDATE tb_PolicyTaskDetail SET Status = @Status, ErrCode = @ErrCode, Message = @Message, UpdateUTCTime = @Now " +
                "WHERE PolicyTaskDetailID = @DetailID",
                "@Status", result.errCode == "0" ? 1 : 2, "@ErrCode", result.errCode, "@Message", result.message, "@Now", now,
                "@DetailID", int.Parse(policyTaskDetailID));
            SqlHelper.Execute(connStr,
                "INSERT INTO tb_PolicyCommandTracking (ServerID, PolicyType, PolicyTaskID, PolicyTaskDetailID, ErrCode, Message, TrackUTCTime) " +
                "VALUES (@ServerID, @PolicyType, @TaskID, @DetailID, @ErrCode, @Message, @Now)",
                "@ServerID", serverID, "@PolicyType", policyType, "@TaskID", int.Parse(policyTaskID), "@DetailID", int.Parse(policyTaskDetailID),
                "@ErrCode", result.errCode, "@Message", result.message, "@Now", now);
        }
    }

    /// <summary>
    /// Product servers (tb_server_list) and their status.
    /// </summary>
    public static class ServerList
    {
        /// <summary>
        /// The server's connection and proxy settings (the stand-in database keeps them plain).
        /// </summary>
        public static DataTable GetServer(string connStr, string serverGuid, bool withCredentials)
        {
            // The credential columns are present either way, empty when not requested, so readers
            // see one shape.
            string credentials = withCredentials ? "UserID, Password, ProxyUserID, ProxyPassword" : "'' AS UserID, '' AS Password, '' AS ProxyUserID, '' AS ProxyPassword";
            return SqlHelper.Table(connStr,
                "SELECT ServerID, DisplayName, ServerType, Host, Protocol, Port, Others, ProxyEnable, ProxyProtocol, ProxyServerName, ProxyPort, " +
                credentials + " FROM tb_server_list WHERE ServerID = @ServerID",
                "@ServerID", serverGuid);
        }

        /// <summary>
        /// The server's single sign-on parameters, named "SSO" + separator + name.
        /// </summary>
        public static Dictionary<string, string> GetSSOParameters(string connStr, string serverGuid, string separator)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Assignment by indexer, so a repeated Name keeps the last value instead of throwing.
            // With separator "." and Name "Url", the key is "SSO.Url".
            DataTable dt = SqlHelper.Table(connStr, "SELECT Name, Value FROM tb_ServerSSOParameter WHERE ServerID = @ServerID ORDER BY Name",
                "@ServerID", serverGuid);
            foreach (DataRow row in dt.Rows)
                parameters["SSO" + separator + row["Name"]] = row["Value"].ToString();
            return parameters;
        }

        /// <summary>
        /// Records the server's answer as its status (1 normal, 2 abnormal) and returns it.
        /// </summary>
        public static ProductServerResult UpdateServerStatus(string connStr, string serverGuid, string result)
        {
            // Parsed first, so an unreadable reply throws before the status is touched.
            ProductServerResult svrResult = ConvertServerResult(result);
            SqlHelper.Execute(connStr,
                "UPDATE tb_server_list SET ProductStatus = @Status, LastErrCode = @ErrCode, LastMessage = @Message, LastStatusUTCTime = @Now " +
                "WHERE ServerID = @ServerID",
                "@Status", svrResult.errCode == "0" ? 1 : 2, "@ErrCode", svrResult.errCode, "@Message", svrResult.message,
                "@Now", DateTime.UtcNow, "@ServerID", serverGuid);
            return svrResult;
        }

        /// <summary>
        /// Reads a JSON reply; "-1" (no reply) gives errCode -1, anything else that is not a JSON
        /// object throws.
        /// </summary>
        public static ProductServerResult ConvertServerResult(string result)
        {
            ProductServerResult svrResult = new ProductServerResult();
            // Tested before parsing, since "-1" is not a JSON object and would throw.
            if (result == "-1")
            {
                svrResult.errCode = "-1";
                svrResult.message = "No reply from the product server";
                return svrResult;
            }
            JObject reply;
            try
            {
                reply = JObject.Parse(result);
            }
            catch (JsonReaderException e)
            {
                throw new PolicyDatabaseWrapperException("Unreadable product server reply: " + result, e);
            }
            // A numeric errCode 0 converts to "0" as well, and a missing errCode counts as a
            // failure.
            svrResult.errCode = (string)reply["errCode"] ?? "-1";
            svrResult.message = (string)reply["message"] ?? string.Empty;
            JToken settings = reply["settings"];
            // A string value is stored unwrapped; an object or array is stored as compact JSON
            // text.
            svrResult.settings = settings == null ? string.Empty : settings.Type == JTokenType.String ? (string)settings : settings.ToString(Formatting.None);
            return svrResult;
        }
    }
}
