/*
 * Keeps the job engine's policy sorting jobs in step with the sorting state table in the database.
 * ApplyPolicySorting works under a lock. It loads the current table, diffs it by ID against a
 * cached copy, and marks the cached rows as Added, Deleted or Modified. AddNewJobs,
 * RemoveDeletedJobs and UpdateChangedJobs then read those row states to add, remove or re-add jobs
 * through AddJob. The cache is then committed with AcceptChanges and its ID-to-row-index map is
 * rebuilt, so each call acts only on what changed since the previous call.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using log4net;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class PolicyAssigner
    {
        /// <summary>
        /// Prefix of every job key. The key is this prefix plus the row's PolicyType, so a
        /// PolicyType of 3 gives "tb_sCloudPolicySortingState+3". Adding, removing and re-adding
        /// all build the same key, which is how they reach the same job.
        /// </summary>
        private const string SortingTaskHeader = "tb_sCloudPolicySortingState+";
        TmConnectionPool connPool_;
        CALLEDORJobEngine jobEngine_;

        /// <summary>
        /// logger
        /// </summary>
        static readonly ILog Logger = LogManager.GetLogger(typeof(PolicyAssigner));

        /// <summary>
        /// loker for sorting status
        /// </summary>
        private object sortingLock_ = new Object();

        /// <summary>
        /// copy for original sorting status
        /// </summary>
        private DataTable oriSortingStateTable_ = null;

        /// <summary>
        /// key: id, value:array position
        /// </summary>
        private Dictionary<int, int> oriID_ = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connPool">database connection pool</param>
        /// <param name="jobEngine">CALLEDOR job engine</param>
        public PolicyAssigner(TmConnectionPool connPool, CALLEDORJobEngine jobEngine)
        {
            this.connPool_ = connPool;
            this.jobEngine_ = jobEngine;
        }

        public void ApplyPolicySorting()
        {
            DataTable newSortingStateTable = null;
            int i = 0;
            Dictionary<int, int> newID = null;

            DataRow orgRow;
            DataRow newRow;

            // Serializes calls, because the cached table and oriID_ are read and replaced
            // throughout this block.
            lock (this.sortingLock_)
            {
                //1. get new sorting status
                newSortingStateTable = PolicySorting.GetSortingState(this.connPool_.EffectiveConnectionString, string.Empty);
                
                //1.1  initialization
                if (this.oriSortingStateTable_ == null)
                {
                    // With no cache yet and nothing loaded, the call does nothing, and the next
                    // call tries initialization again.
                    if (null == newSortingStateTable)
                    {
                        return;
                    }

                    // Clone copies only the schema, so the cache starts with no rows and oriID_
                    // stays empty. On the first pass every loaded row is therefore treated as new
                    // and gets a job.
                    this.oriSortingStateTable_ = newSortingStateTable.Clone();

                    this.oriID_ = new Dictionary<int, int>();
                    // Dictionary.Add throws on a repeated ID, so IDs in the table must be unique;
                    // the same holds for newID and for the rebuild in step 4.
                    for (i = 0; i < this.oriSortingStateTable_.Rows.Count; ++i)
                    {
                        this.oriID_.Add((int)this.oriSortingStateTable_.Rows[i]["ID"], i);
                    }
                }

                //2. update old data                
                newID = new Dictionary<int, int>();
                for (i = 0; i < newSortingStateTable.Rows.Count; ++i)
                {
                    newID.Add((int)newSortingStateTable.Rows[i]["ID"], i);
                }

                //2.1 remove data
                foreach (KeyValuePair<int, int> delta in this.oriID_)
                {
                    // Delete only marks the row and keeps it in Rows until AcceptChanges, so the
                    // stored indices of the other cached rows stay valid while this loop runs.
                    if (!newID.ContainsKey(delta.Key))
                    {
                        PolicyAssigner.Logger.DebugFormat("{0}, removed:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                        this.oriSortingStateTable_.Rows[delta.Value].Delete();
                    }
                    else
                    {
                        // Here orgRow is the freshly loaded row and newRow is the cached one.
                        orgRow = newSortingStateTable.Rows[newID[delta.Key]];
                        newRow = this.oriSortingStateTable_.Rows[delta.Value];

                        if ((short)newRow["TriggerResortFlag"] != (short)orgRow["TriggerResortFlag"] ||
                            (int)newRow["RepeatCycleInSecs"] != (int)orgRow["RepeatCycleInSecs"])
                        {
                            // SetModified only works on an Unchanged row, which every cached row
                            // is after the last AcceptChanges. It must come before the
                            // assignments, because they would already make the row Modified and
                            // SetModified would then throw. A change in LastResortUTCTime alone
                            // does not mark the row.
                            newRow.SetModified();
                            newRow["TriggerResortFlag"] = (short)orgRow["TriggerResortFlag"];
                            newRow["RepeatCycleInSecs"] = (int)orgRow["RepeatCycleInSecs"];
                            newRow["LastResortUTCTime"] = orgRow["LastResortUTCTime"];
                        }
                    }
                }

                //2.2 new data
                foreach (KeyValuePair<int, int> delta in newID)
                {
                    if (!this.oriID_.ContainsKey(delta.Key))
                    {
                        PolicyAssigner.Logger.DebugFormat("{0}, newed:({1})", MethodBase.GetCurrentMethod().Name, delta.Key.ToString());
                        // ImportRow copies the row together with its row state. The state is
                        // therefore reset with AcceptChanges and then forced to Added, which
                        // SetAdded only allows on an Unchanged row. AddNewJobs finds the row by
                        // that Added state.
                        this.oriSortingStateTable_.ImportRow(newSortingStateTable.Rows[delta.Value]);

                        this.oriSortingStateTable_.Select(string.Format("ID={0}", delta.Key))[0].AcceptChanges();
                        this.oriSortingStateTable_.Select(string.Format("ID={0}", delta.Key))[0].SetAdded();
                    }
                }

                //3. handle the changed Table
                //3.1 add new job
                AddNewJobs();

                //3.2 remove deleted Job
                RemoveDeletedJobs();

                //3.3 update changed Job
                UpdateChangedJobs();

                //4 reset buffer
                this.oriSortingStateTable_.AcceptChanges();
                // AcceptChanges has dropped the Deleted rows and shifted the indices, so the ID
                // map is rebuilt from scratch for the next call's diff.
                this.oriID_ = new Dictionary<int, int>();
                for (i = 0; i < this.oriSortingStateTable_.Rows.Count; ++i)
                {
                    this.oriID_.Add((int)this.oriSortingStateTable_.Rows[i]["ID"], i);
                }
            }//! lock
        }

        /// <summary>
        /// Re-creates the job of each Modified row whose TriggerResortFlag is above zero. The old
        /// job is removed by key first, so that AddJob registers the new repeat cycle. Modified
        /// rows with a flag of zero or below keep their existing job.
        /// </summary>
        private void UpdateChangedJobs()
        {
            DataTable changes = this.oriSortingStateTable_.GetChanges(DataRowState.Modified);
            string key;

            if (null != changes)
            {
                changes.TableName = "ChangedPolicyJob";
                PolicyAssigner.Logger.DebugFormat("{0}, Changed: {1}", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(changes, false));

                foreach (DataRow row in changes.Rows)
                {
                    if ((short)row["TriggerResortFlag"] > 0)
                    {
                        key = PolicyAssigner.SortingTaskHeader + row["PolicyType"].ToString();
                        jobEngine_.JobInfo.RemoveJob(key);
                        AddJob(key, (int)row["RepeatCycleInSecs"], row["PolicyType"].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Removes the job of each Deleted row. A deleted row has no Current version, so PolicyType
        /// is read from its Original version.
        /// </summary>
        private void RemoveDeletedJobs()
        {
            DataTable delChanges = this.oriSortingStateTable_.GetChanges(DataRowState.Deleted);
            if (null != delChanges)
            {
                foreach (DataRow row in delChanges.Rows)
                {
                    PolicyAssigner.Logger.DebugFormat("{0}, Removed: {1}", MethodBase.GetCurrentMethod().Name, PolicyAssigner.SortingTaskHeader + row["PolicyType",DataRowVersion.Original].ToString());
                    jobEngine_.JobInfo.RemoveJob(PolicyAssigner.SortingTaskHeader + row["PolicyType", DataRowVersion.Original].ToString());
                }
            }
        }

        /// <summary>
        /// Adds one job per Added row, keyed by SortingTaskHeader plus PolicyType and repeating
        /// every RepeatCycleInSecs seconds.
        /// </summary>
        private void AddNewJobs()
        {
            DataTable addChanges = this.oriSortingStateTable_.GetChanges(DataRowState.Added);
            string key;
            int repeatCycleInSec;


            if (null != addChanges)
            {
                addChanges.TableName = "NewPolicyJob";
                PolicyAssigner.Logger.DebugFormat("{0}, Added: {1}", MethodBase.GetCurrentMethod().Name, PolicyUtility.ConvertToJSON(addChanges, false));
                foreach (DataRow addRow in addChanges.Rows)
                {
                    key = PolicyAssigner.SortingTaskHeader + addRow["PolicyType"].ToString();
                    repeatCycleInSec = (int)addRow["RepeatCycleInSecs"];

                    AddJob(key, repeatCycleInSec, addRow["PolicyType"].ToString());
                }
            }
        }

        /// <summary>
        /// add a policy sorting job into Job engine
        /// </summary>
        /// <param name="sortingTaskID">name in Job engine</param>
        /// <param name="repeatCycleInSeconds"></param>
        public void AddJob(string sortingTaskID, int repeatCycleInSeconds, string policyType)
        {
            // Registers the job under sortingTaskID, naming the PolicyResorter.Run entry point as
            // a string. It also passes the repeat cycle, and then the connection pool, task ID and
            // policy type as further arguments.
            CALLEDORJob job = this.jobEngine_.JobInfo.AddJob(sortingTaskID,
                                                         "AlmeZo.CALLEDOR.sCloudProcessor::PolicyResorter.Run",
                                                         repeatCycleInSeconds,
                                                         this.connPool_,
                                                         sortingTaskID,
                                                         policyType);
            // Schedules an immediate first run of the new job.
            job.ScheduleRunAtOnce();
        }//! method
    }//! class
}//! namepsace
