/*
 * Keeps the job engine in step with two database tables: schedule tasks and activated policies.
 * TaskMonitor.StartAndWaitforExit loops until the exit event is set. On each timeout it merges
 * child policies, diffs the policy table against a cached copy, runs policy sorting, and then runs
 * the schedule-task diff. Both diffs keep the previous snapshot as a DataTable plus an
 * ID-to-row-index map, and mark each row Added, Deleted or Modified. Each kind of change becomes a
 * job-engine add, removal or re-add, and the changes are then accepted and the map rebuilt for the
 * next pass. Schedule jobs are keyed by "ScheduleTask+" plus the ScheduleID, and policy jobs by
 * the bare PolicyID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;

using log4net;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    /// <summary>
    /// Mirrors the schedule-task table into job-engine jobs that run ScheduleJobIssuer.Run, one job
    /// per schedule, and prepares database state once when it is created.
    /// </summary>
    internal class ScheduleTaskMonitor
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ScheduleTaskMonitor));

        /// <summary>
        /// Prefix of every schedule job ID, so ScheduleID 7 becomes job "ScheduleTask+7"; removals
        /// must build the same string to find the job.
        /// </summary>
        private const string ScheTaskHeader = "ScheduleTask+";
        private TmConnectionPool connPool_;
        private CALLEDORJobEngine jobEngine_;
        private readonly object scheJobLock_ = new object();
        /// <summary>
        /// Snapshot of the schedule table as of the last pass; it stays null until the first fetch
        /// that returns a table.
        /// </summary>
        private DataTable oriScheJobTable_ = null;
        /// <summary>
        /// Maps each schedule's ID column to its row index in oriScheJobTable_; it is only valid
        /// between one AcceptChanges and the next.
        /// </summary>
        private Dictionary<int, int> oriID_ = null;

        /// <summary>
        /// Runs once, before any UpdateScheduleTask call: for each server in each of the two server
        /// lists it creates a product-status task tagged with that list's server type.
        /// </summary>
        public ScheduleTaskMonitor(TmConnectionPool connPool, CALLEDORJobEngine jobEngine)
        {
            this.connPool_ = connPool;
            this.jobEngine_ = jobEngine;
            DataTable WSIServerList = new DataTable("WSIServerList"); 

            //1. get all WSI servers
            WSIServerList = AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.GetWSIServerList(connPool_.EffectiveConnectionString);
            for (int i = 0; i < WSIServerList.Rows.Count; i++)
            {
                Logger.DebugFormat("{0}, Reset WSIServerList  ScheduleTaskMonitor: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, WSIServerList.Rows[i]["ServerID"].ToString());
                //reset the product Status
                AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.WSICreateScheduleTaskforProductStatus(connPool_.EffectiveConnectionString, WSIServerList.Rows[i]["ServerID"].ToString(), ProdoctServerType.sadl, 3);
            }

            DataTable WSISAASServerList = new DataTable("WSISAASServerList"); 

            WSISAASServerList = AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.GetWSI_SAAS_ServerList(connPool_.EffectiveConnectionString);
            for (int j = 0; j < WSISAASServerList.Rows.Count; j++)
            {
                Logger.DebugFormat("{0}, Reset WSISAASServerList ScheduleTaskMonitor: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, WSISAASServerList.Rows[j]["ServerID"].ToString());
                //reset the product Status
                AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.WSICreateScheduleTaskforProductStatus(connPool_.EffectiveConnectionString, WSISAASServerList.Rows[j]["ServerID"].ToString(), ProdoctServerType.sadp, 3);
            }
            //2. reset all schedule task which are processing status to be waiting status 
            AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.WSIResetAllScheduleTask(connPool_.EffectiveConnectionString);
        }

        /// <summary>
        /// Diffs the freshly read schedule table against the snapshot and applies the difference to
        /// the job engine; the lock keeps two callers from editing the snapshot and its index at
        /// the same time.
        /// </summary>
        public void UpdateScheduleTask()
        {
            lock (scheJobLock_)
            {
                DataTable scheJobTable = AlmeZo.CALLEDOR.Utilities.GenericScheduleTask.GenericScheduleTask.GetScheduleTasks(connPool_.EffectiveConnectionString);

                // First pass: Clone copies only the columns, so the snapshot starts empty and
                // every fetched row is treated as new; for example, 5 fetched schedules give 5
                // added jobs.
                if (oriScheJobTable_ == null)
                {
                    if (scheJobTable == null)
                        return;
                    oriScheJobTable_ = scheJobTable.Clone();
                    oriID_ = new Dictionary<int, int>();
                    for (int i = 0; i < oriScheJobTable_.Rows.Count; i++)
                    {
                        oriID_.Add((int)oriScheJobTable_.Rows[i]["ID"], i);
                    }
                }

                // IDs must be unique in the fetched table, because Dictionary.Add throws on a
                // duplicate and the whole pass then fails.
                Dictionary<int, int> newID = new Dictionary<int, int>();
                for (int i = 0; i < scheJobTable.Rows.Count; i++)
                {
                    newID.Add((int)scheJobTable.Rows[i]["ID"], i);
                }

                foreach (KeyValuePair<int, int> sche in oriID_)
                {
                    //delete
                    if (!newID.ContainsKey(sche.Key))
                    {
                        Logger.DebugFormat("{0}, removed:({1})", MethodBase.GetCurrentMethod().Name, sche.Key.ToString()); 
                        // Delete only marks the row, which stays in Rows until AcceptChanges. The
                        // indexes held in oriID_ therefore stay valid for the rest of the loop,
                        // and RemoveDeletedJobs can still read the row's original values.
                        oriScheJobTable_.Rows[sche.Value].Delete();
                        continue;
                    }

                    //modify
                    DataRow newSche = scheJobTable.Rows[newID[sche.Key]];
                    DataRow oriSche = oriScheJobTable_.Rows[sche.Value];
                    string oriTime = oriSche["SpecificTime"] == null ? string.Empty : oriSche["SpecificTime"].ToString();
                    string newTime = newSche["SpecificTime"] == null ? string.Empty : newSche["SpecificTime"].ToString();
                    // A change is detected only through LastUpdateUTCTime, FrequencyRange or
                    // SpecificTime; edits to other columns alone leave the row Unchanged and its
                    // job untouched.
                    if ((DateTime)oriSche["LastUpdateUTCTime"] != (DateTime)newSche["LastUpdateUTCTime"] ||
                        (int)oriSche["FrequencyRange"] != (int)newSche["FrequencyRange"] ||
                        oriTime != newTime)
                    {
                        // SetModified needs an Unchanged row, which holds because the previous
                        // pass ended with AcceptChanges; the copies below then carry the new
                        // values into the Modified row.
                        oriSche.SetModified();
                        oriSche["ScheduleName"] = newSche["ScheduleName"];
                        oriSche["ScheduleID"] = newSche["ScheduleID"];
                        oriSche["Parameters"] = newSche["Parameters"];
                        oriSche["Context"] = newSche["Context"];
                        oriSche["FrequencyType"] = newSche["FrequencyType"];
                        oriSche["FrequencyRange"] = newSche["FrequencyRange"];
                        oriSche["RetryTimes"] = newSche["RetryTimes"];
                        oriSche["Enable"] = newSche["Enable"];
                        oriSche["LastUpdateUTCTime"] = newSche["LastUpdateUTCTime"];
                        oriSche["SpecificTime"] = newSche["SpecificTime"];
                    }
                }

                foreach (KeyValuePair<int, int> sche in newID)
                {
                    if (!oriID_.ContainsKey(sche.Key))
                    {
                        Logger.DebugFormat("{0}, newed:({1})", MethodBase.GetCurrentMethod().Name, sche.Key.ToString()); 
                        // ImportRow keeps the source row's state, so the row is accepted first and
                        // then marked with SetAdded, which is only allowed on an Unchanged row;
                        // this makes every imported row report as Added.
                        oriScheJobTable_.ImportRow(scheJobTable.Rows[sche.Value]);
                        oriScheJobTable_.Select(string.Format("ID={0}", sche.Key))[0].AcceptChanges();
                        oriScheJobTable_.Select(string.Format("ID={0}", sche.Key))[0].SetAdded();
                    }
                }

                // These three read row states through GetChanges, so they must run before
                // AcceptChanges clears those states.
                AddNewJobs();
                RemoveDeletedJobs();
                UpdateChangedJobs();

                // Accepting drops Deleted rows and turns Added and Modified rows Unchanged, ready
                // for the next diff.
                oriScheJobTable_.AcceptChanges();

                // Rebuilt from scratch because removals shift row positions: deleting row 1 of 3
                // moves the old row 2 to index 1.
                oriID_ = new Dictionary<int, int>();
                for (int i = 0; i < oriScheJobTable_.Rows.Count; i++)
                {
                    oriID_.Add((int)oriScheJobTable_.Rows[i]["ID"], i);
                }
            }
            return;
        }

        /// <summary>
        /// Re-registers each modified schedule: an enabled one has its job removed and added again
        /// with the new timing, and a disabled one just loses its job.
        /// </summary>
        private void UpdateChangedJobs()
        {
            DataTable changes = oriScheJobTable_.GetChanges(DataRowState.Modified);

            if (changes != null)
            {
                changes.TableName = "ChangedScheduleTask";
                Logger.DebugFormat("{0}, Changed: {1}", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));

                foreach (DataRow row in changes.Rows)
                {

                    // Enable must be stored as a 16-bit integer, or this cast throws.
                    short isActivated = (short)row["Enable"];
                    string JobID = ScheTaskHeader + row["ScheduleID"].ToString();

                    if (isActivated > 0)
                    {
                        int repeatCycle = (int)row["FrequencyRange"];
                        jobEngine_.JobInfo.RemoveJob(JobID);
                        short freqType = (short)row["FrequencyType"];
                        string specificTime = row["SpecificTime"] == null ? string.Empty : row["SpecificTime"].ToString();
                        // Type 1 goes through RepeatAt with FrequencyRange as a day count and
                        // requires a specific time. Every other type uses FrequencyRange as
                        // seconds, starting at the specific time when one is given and otherwise
                        // added directly.
                        if (freqType == 1)
                        {
                            if (specificTime != string.Empty)
                            {
                                Add_RepeatAt_Jobb(JobID, specificTime, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                            }
                            else
                            {
                                // The old job was already removed above, so this schedule has no
                                // job until its row changes again.
                                Logger.WarnFormat("{0}, Incorrect Daily format. Specific Time must not be empty.!!!", MethodBase.GetCurrentMethod().Name);
                            }
                        }
                        else
                        {
                            if (specificTime != string.Empty)
                            {
                                Add_StartAt_Job(JobID, specificTime, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                            }
                            else
                            {
                                AddJob(JobID, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                            }
                        }
                    }
                    else
                        jobEngine_.JobInfo.RemoveJob(JobID);
                }
            }
        }

        /// <summary>
        /// Removes the job of each deleted schedule.
        /// </summary>
        private void RemoveDeletedJobs()
        {
            DataTable changes = oriScheJobTable_.GetChanges(DataRowState.Deleted);

            if (changes != null)
            {
                foreach (DataRow row in changes.Rows)
                {
                    // Deleted rows can only be read through their Original version, so the job ID
                    // is rebuilt from the ScheduleID the row held before deletion.
                    Logger.DebugFormat("{0}, Removed: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, (ScheTaskHeader + row["ScheduleID", DataRowVersion.Original].ToString()));
                    jobEngine_.JobInfo.RemoveJob(ScheTaskHeader + row["ScheduleID", DataRowVersion.Original].ToString());
                }
            }
        }

        /// <summary>
        /// Registers a job for each Added row using the same type and time rules as
        /// UpdateChangedJobs; the Enable value is passed to the job as a string argument.
        /// </summary>
        private void AddNewJobs()
        {
            DataTable changes = oriScheJobTable_.GetChanges(DataRowState.Added);

            if (changes != null)
            {
                changes.TableName = "NewScheduleTask";
                Logger.DebugFormat("{0}, Added: {1}", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));

                foreach (DataRow row in changes.Rows)
                {
                    string JobID = ScheTaskHeader + row["ScheduleID"].ToString();
                    int repeatCycle = (int)row["FrequencyRange"];
                    short freqType = (short)row["FrequencyType"];
                    string specificTime = row["SpecificTime"] == null ? string.Empty : row["SpecificTime"].ToString();
                    if (freqType == 1)
                    {
                        if (specificTime != string.Empty)
                        {
                            Add_RepeatAt_Jobb(JobID, specificTime, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                        }
                        else
                        {
                            Logger.WarnFormat("{0}, Incorrect Daily format. Specific Time must not be empty. !!! No schedule job created.", MethodBase.GetCurrentMethod().Name);
                        }
                    }
                    else
                    {
                        if (specificTime != string.Empty)
                        {
                            Add_StartAt_Job(JobID, specificTime, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                        }
                        else
                        {
                            AddJob(JobID, repeatCycle, row["ScheduleID"].ToString(), row["Enable"].ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers a ScheduleJobIssuer.Run job that repeats every repeatCycleInSeconds, passing
        /// the connection pool, schedule ID and enable string as its arguments.
        /// </summary>
        public void AddJob(string scheTaskID, int repeatCycleInSeconds, string scheID, string EnableStatus)
        {
            CALLEDORJob job = jobEngine_.JobInfo.AddJob(scheTaskID, "AlmeZo.CALLEDOR.sCloudProcessor::ScheduleJobIssuer.Run", repeatCycleInSeconds,
                this.connPool_, scheID, EnableStatus);
            job.ScheduleRunAtOnce();
        }

        /// <summary>
        /// Anchors the job at specificTime and repeats it every given number of days through
        /// RepeatAt. Any exception from RepeatAt or ScheduleRunAtOnce is logged and swallowed, so
        /// the caller's pass goes on and the schedule is left without a job.
        /// </summary>
        public void Add_RepeatAt_Jobb(string scheTaskID, string specificTime, int days, string scheID, string EnableStatus)
        {
            Logger.InfoFormat("{0}, Specific time schedule task({1}), SpecificTime({2}), Days({3})",
                MethodBase.GetCurrentMethod().Name, scheTaskID, specificTime, days.ToString());
            try
            {
                CALLEDORJob job = jobEngine_.JobInfo.RepeatAt(specificTime, days, scheTaskID,
                    "AlmeZo.CALLEDOR.sCloudProcessor::ScheduleJobIssuer.Run", this.connPool_, scheID, EnableStatus);
                job.ScheduleRunAtOnce();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}, Failed to add specific time schedule task({1}), SpecificTime({2}), Exception({3})", 
                    MethodBase.GetCurrentMethod().Name, scheTaskID, specificTime, ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as Add_RepeatAt_Jobb, but uses StartAt with an interval in seconds;
        /// failures are likewise logged and not rethrown.
        /// </summary>
        public void Add_StartAt_Job(string scheTaskID, string specificTime, int repeatCycleInSeconds, string scheID, string EnableStatus)
        {
            Logger.InfoFormat("{0}, Specific time schedule task({1}), SpecificTime({2})",
                MethodBase.GetCurrentMethod().Name, scheTaskID, specificTime);
            try
            {
                CALLEDORJob job = jobEngine_.JobInfo.StartAt(specificTime, repeatCycleInSeconds, scheTaskID,
                    "AlmeZo.CALLEDOR.sCloudProcessor::ScheduleJobIssuer.Run", this.connPool_, scheID, EnableStatus);
                job.ScheduleRunAtOnce();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}, Failed to add specific time schedule task({1}), SpecificTime({2}), Exception({3})", 
                    MethodBase.GetCurrentMethod().Name, scheTaskID, specificTime, ex.Message);
            }
        }
    }

    /// <summary>
    /// Drives the polling loop and mirrors activated policies into PolicyTask.Run jobs keyed by
    /// PolicyID, using the same snapshot diff as ScheduleTaskMonitor.
    /// </summary>
    internal class TaskMonitor
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TaskMonitor));

        private TmConnectionPool connPool_; 
        private CALLEDORJobEngine jobEngine_;
        /// <summary>
        /// Time StartAndWaitforExit waits on the exit event between passes; it is converted to
        /// whole milliseconds there.
        /// </summary>
        private TimeSpan interval_;
        private PolicyAssigner policyAssigner_;
        private ScheduleTaskMonitor scheMonitor_;
        private PolicyMergeHandler policyMergeHandler_;
        private readonly object m_jobCollectionLock = new object(); 
        private Dictionary<int, int> oriID_ = null;
        private DataTable oriPolicyList_ = null;


        /// <summary>
        /// Creating ScheduleTaskMonitor here runs its database resets immediately, before the loop
        /// starts.
        /// </summary>
        public TaskMonitor(TmConnectionPool connPool, CALLEDORJobEngine jobEngine, TimeSpan span)
        {
            connPool_ = connPool;
            jobEngine_ = jobEngine;
            interval_ = span;

            policyAssigner_ = new PolicyAssigner(connPool_, jobEngine_);
            scheMonitor_ = new ScheduleTaskMonitor(connPool_, jobEngine_);
            policyMergeHandler_ = new PolicyMergeHandler(connPool_);
        }

        private void AssignPolicy()
        {
            policyAssigner_.ApplyPolicySorting();          
        }

        private void AssignScheduleTask()
        {
           scheMonitor_.UpdateScheduleTask();
        }

        /// <summary>
        /// Merges child policies first so the table read next already reflects the merge, then
        /// diffs that table against the snapshot in the same way as UpdateScheduleTask.
        /// </summary>
        public void SyncTask()
        {
            lock (m_jobCollectionLock)
            {
                //merge parent policy and child policy
                policyMergeHandler_.MergeChildPolicy();

                DataTable policyTable = Policy.GetPolicyTable(connPool_.EffectiveConnectionString, string.Empty, 1);

                // The first pass clones only the schema, so every fetched policy becomes an Added
                // row. A null fetch on the first pass leaves the snapshot null, and the next pass
                // tries again.
                if (oriPolicyList_ == null)
                {
                    if (policyTable == null)
                        return;
                    oriPolicyList_ = policyTable.Clone();
                    oriID_ = new Dictionary<int, int>();
                    for (int i = 0; i < oriPolicyList_.Rows.Count; i++)
                    {
                        oriID_.Add((int)oriPolicyList_.Rows[i]["ID"], i);
                    }
                }

                Dictionary<int, int> newID = new Dictionary<int, int>();
                for (int i = 0; i < policyTable.Rows.Count; i++)
                {
                    newID.Add((int)policyTable.Rows[i]["ID"], i);
                }

                foreach (KeyValuePair<int, int> policy in oriID_)
                {
                    //delete
                    if (!newID.ContainsKey(policy.Key))
                    {
                        Logger.DebugFormat("{0}, removed:({1})", MethodBase.GetCurrentMethod().Name, policy.Key.ToString());
                        oriPolicyList_.Rows[policy.Value].Delete();
                        continue;
                    }

                    //modify
                    DataRow newPolicy = policyTable.Rows[newID[policy.Key]];
                    DataRow oriPolicy = oriPolicyList_.Rows[policy.Value];
                    // Only IsActivated, RepeatCycleInMins and LastUpdateTime trigger an update;
                    // the other copied columns are refreshed only when one of these differs.
                    if ((short)newPolicy["IsActivated"] != (short)oriPolicy["IsActivated"] ||
                        (int)newPolicy["RepeatCycleInMins"] != (int)oriPolicy["RepeatCycleInMins"] ||
                        (DateTime)newPolicy["LastUpdateTime"] != (DateTime)oriPolicy["LastUpdateTime"])
                    {
                        oriPolicy.SetModified();
                        oriPolicy["DisplayName"] = newPolicy["DisplayName"];
                        oriPolicy["Context"] = newPolicy["Context"];
                        oriPolicy["IsActivated"] = (short)newPolicy["IsActivated"];
                        oriPolicy["RepeatCycleInMins"] = (int)newPolicy["RepeatCycleInMins"];
                        oriPolicy["LastUpdateTime"] = newPolicy["LastUpdateTime"];
                        oriPolicy["LastApplyUTCTime"] = newPolicy["LastApplyUTCTime"];
                        oriPolicy["LastApplyTimeSpan"] = newPolicy["LastApplyTimeSpan"];
                    }
                }

                foreach (KeyValuePair<int, int> policy in newID)
                {
                    if (!oriID_.ContainsKey(policy.Key))
                    {
                        Logger.InfoFormat("{0}, newed({1})", MethodBase.GetCurrentMethod().Name, policy.Key.ToString());
                        oriPolicyList_.ImportRow(policyTable.Rows[policy.Value]);
                        //to avoid duplicate insert
                        oriPolicyList_.Select(string.Format("ID={0}", policy.Key))[0].AcceptChanges();
                        oriPolicyList_.Select(string.Format("ID={0}", policy.Key))[0].SetAdded();
                    }
                }

                // Must run before AcceptChanges, which clears the row states these handlers select
                // on.
                AddNewJobs();
                RemoveDeletedJobs();
                UpdateChangedJobs();

                oriPolicyList_.AcceptChanges();

                // Rebuilt because the rows that AcceptChanges removed shift the indexes of later
                // rows.
                oriID_ = new Dictionary<int, int>();
                for (int i = 0; i < oriPolicyList_.Rows.Count; i++)
                {
                    oriID_.Add((int)oriPolicyList_.Rows[i]["ID"], i);
                }
            }
            return;
        }

        /// <summary>
        /// Turns each modified policy into a job change: deactivated policies lose their job, and
        /// activated ones are added again with their current cycle.
        /// </summary>
        private void UpdateChangedJobs()
        {
            DataTable changes = oriPolicyList_.GetChanges(DataRowState.Modified);

            if (changes != null)
            {
                changes.TableName = "ChangedEnforcePolicyJob";
                Logger.DebugFormat("{0}, Changed:({1})", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));

                foreach (DataRow row in changes.Rows)
                {
                    short isActivated = (short)row["IsActivated"];
                    string policyID = row["PolicyID"].ToString();

                    if (isActivated > 0)
                    {
                        // Example: RepeatCycleInMins 15 gives 900 seconds.
                        int repeatCycle = (int)row["RepeatCycleInMins"] * 60; // Conver to seconds
                        
                        object lastApplyUTCTime = row["LastApplyUTCTime"];
                        object lastApplyTimeSpan = row["LastApplyTimeSpan"];
                        // LastApplyTimeSpan is compared directly with RepeatCycleInMins. Missing
                        // apply data, a span of zero or less, or a span longer than the cycle goes
                        // to AddJob; otherwise the job starts from the last apply time. Example:
                        // with a cycle of 10, a span of 4 uses StartAt and a span of 12 uses
                        // AddJob.
                        if (lastApplyUTCTime == DBNull.Value ||
                            lastApplyTimeSpan == DBNull.Value ||
                            (Int32)lastApplyTimeSpan <= 0 ||
                            (Int32)lastApplyTimeSpan > (Int32)row["RepeatCycleInMins"])
                        {
                            AddJob(policyID, repeatCycle);
                        }
                        else
                            Add_StartAt_Job(policyID, TimeZone.CurrentTimeZone.ToLocalTime((DateTime)lastApplyUTCTime), repeatCycle);
                    }
                    else
                    {
                        jobEngine_.JobInfo.RemoveJob(policyID);
                    }
                }
            }
        }

        /// <summary>
        /// Deleted rows expose their values only through the Original version, so the PolicyID the
        /// row held before deletion names the job to remove.
        /// </summary>
        private void RemoveDeletedJobs()
        {
            DataTable changes = oriPolicyList_.GetChanges(DataRowState.Deleted);

            if (changes != null)
            {                
                foreach (DataRow row in changes.Rows)
                {
                    jobEngine_.JobInfo.RemoveJob(row["PolicyID", DataRowVersion.Original].ToString());
                }
            }
        }

        /// <summary>
        /// Registers jobs only for new policies that are activated; an inactive new policy gets no
        /// job until a later modification activates it.
        /// </summary>
        private void AddNewJobs()
        {
            DataTable changes = oriPolicyList_.GetChanges(DataRowState.Added);

            if (changes != null)
            {
                changes.TableName = "NewEnforcePolicyJob";
                Logger.DebugFormat("{0}, Added:({1})", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));

                foreach (DataRow row in changes.Rows)
                {
                    short isActivated = (short)row["IsActivated"];
                    string policyID = row["PolicyID"].ToString();

                    if (isActivated > 0)
                    {                        
                        int repeatCycle = (int)row["RepeatCycleInMins"] * 60; // Conver to seconds
                        object lastApplyUTCTime = row["LastApplyUTCTime"];
                        object lastApplyTimeSpan = row["LastApplyTimeSpan"];
                        // Same start rule as UpdateChangedJobs, except that a span of zero or less
                        // does not force AddJob here: a span of 0 with a cycle of 10 goes to
                        // StartAt.
                        if (lastApplyUTCTime == DBNull.Value ||
                            lastApplyTimeSpan == DBNull.Value ||
                            (Int32)lastApplyTimeSpan > (Int32)row["RepeatCycleInMins"])
                        {
                            AddJob(policyID, repeatCycle);
                        }
                        else
                            Add_StartAt_Job(policyID, TimeZone.CurrentTimeZone.ToLocalTime((DateTime)lastApplyUTCTime), repeatCycle);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a PolicyTask.Run job under the policy ID itself, repeating every
        /// repeatCycleInSeconds, with the connection pool and policy ID as its arguments.
        /// </summary>
        public void AddJob(string policyID, int repeatCycleInSeconds)
        {
            Logger.InfoFormat("{0}, PolicyID({1}), RepeatInSecs({2})", MethodBase.GetCurrentMethod().Name, policyID, repeatCycleInSeconds.ToString());

            CALLEDORJob job = jobEngine_.JobInfo.AddJob(policyID, "AlmeZo.CALLEDOR.sCloudProcessor::PolicyTask.Run",
                repeatCycleInSeconds, this.connPool_, policyID);
            job.ScheduleRunAtOnce();
        }

        /// <summary>
        /// lut is a local time. Any exception from StartAt or ScheduleRunAtOnce is logged and
        /// swallowed, leaving the policy without a job.
        /// </summary>
        public void Add_StartAt_Job(string policyID, DateTime lut, int repeatCycleInSeconds)
        {
            Logger.InfoFormat("{0}, PolicyID({1}), SpecificTime({2}), RepeatInSecs({3})",
                MethodBase.GetCurrentMethod().Name, policyID, lut.ToString(), repeatCycleInSeconds.ToString());
            try
            {
                CALLEDORJob job = jobEngine_.JobInfo.StartAt(lut, repeatCycleInSeconds, policyID,
                "AlmeZo.CALLEDOR.sCloudProcessor::PolicyTask.Run", this.connPool_, policyID);
                job.ScheduleRunAtOnce();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}, Failed to add PolicyID({1}) task, SpecificTime({2}), RepeatInSecs({3}). Exception:{4}",
                    MethodBase.GetCurrentMethod().Name, policyID, lut.ToString(), repeatCycleInSeconds.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Thread entry point that takes the exit event as state; a state that is not a
        /// ManualResetEvent makes the cast below throw.
        /// </summary>
        public void StartAndWaitforExit(object state)
        {
            if (state == null)
                throw new ArgumentException("Exit event is null");

            ManualResetEvent exitEvent = (ManualResetEvent)state;
            Logger.Info("sCloud Process (.Net) started successfully.");
            while (true)
            {
                // WaitOne returns false on timeout, which runs a pass; once the event is set it
                // returns true and the loop ends.
                if (!exitEvent.WaitOne((int)interval_.TotalMilliseconds, false))
                {
                    // Each step has its own try, so a failure in one is logged and the other two
                    // still run in the same pass.
                    try
                    {
                        SyncTask();
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("SyncTask Exception. Message=[{0}]", e.Message);
                    }

                    try
                    {
                        AssignPolicy();
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("AssignPolicy Exception. Message=[{0}]", e.Message);
                    }

                    try
                    {
                        AssignScheduleTask();
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("ApplyScheduler Exception. Message=[{0}]", e.Message);
                    }
                }
                else
                {
                    Logger.Info("sCloud Process (.Net) received stop signal.");
                    break;
                }                
            }
        }
    }
}
