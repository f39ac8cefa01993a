//------------------------------------------------------------------------------------------------
// Decompose Bin File and Write To DB.
//------------------------------------------------------------------------------------------------

using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Reflection;

using log4net;
using Newtonsoft.Json.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask
{
	/// <summary>
	/// Collects queued retrospective scan criteria from the database and merges them into one JSON
	/// scan request. It submits that request through sp_DDES_AddScanTask and then asks the database
	/// to delete the processed queue rows. AddDDESRetroScanTaskInBatch drives the other three
	/// static methods in that order, and the shared static configuration wrapper supplies the size
	/// and timeout limits.
	/// </summary>
	internal class DDESRetroScanScheduleTask
	{
		// Parameters for Inventory retrospection.
		//////////////////////////////////////////////////////////////////////////////////
		private static int                 m_TimeoutInSec = 600;             // Default 10 Min.
		/// <summary>
		/// Loaded lazily by both the constructor and GenerateRetroScanRequestJSON, because the
		/// static entry point can run without any instance having been created.
		/// </summary>
		private static SystemConfigurationXmlWrapper m_sSysCfg = null;

		private static readonly       ILog m_logger = LogManager.GetLogger(typeof(DDESRetroScanScheduleTask));
        /// <summary>
        /// Starting limit on the total character length of scan criteria in one request. It is
        /// overwritten from configuration on every GenerateRetroScanRequestJSON call.
        /// </summary>
        private static int                 m_max_scancriteria            = 1024 * 2048;

		//Enumeration				
		private enum InventoryRetroScanType
        {
			/// <summary>
			/// These numbers must match the CriteriaType values stored with queued tasks. Types 0
			/// and 4 have no case in the JSON builder, so rows with them never reach the request.
			/// </summary>
			unknown      = 0,
			file_path    = 1,
			file_content = 2,
			ip_string    = 3,
			url          = 4, // not use for now.
			dns_query    = 5
		}

		public DDESRetroScanScheduleTask()
		{
			if (m_sSysCfg == null)
			{
				m_sSysCfg = new SystemConfigurationXmlWrapper();
				m_sSysCfg.LoadFromFile("");
			}
		}

		//----------------------------------------------------------------
		// Function: Add DDES retrospective (Inventory Retrospection) Scan Tasks in batch.
		//----------------------------------------------------------------
		public static void AddDDESRetroScanTaskInBatch(string connectionStr)
		{
            m_logger.DebugFormat("__{0}__: AddDDESRetroScanTaskInBatch : Enter AddDDESRetroScanTaskInBatch >>>", MethodBase.GetCurrentMethod().Name);
			
			string      errMsg = string.Empty;
			DataTable   dtTask = new DataTable();
			// Filled from the stored procedure's return value. Zero or less means there is no
			// batch, and every later step is skipped.
			int         batch_id = -1;
			string      requestJSON = string.Empty;
			string      trigger_source = string.Empty;
						
			try
			{
				// (1) Get Queued Inventory Retospection (DDES) Scan Tasks.
				dtTask = GetDDESQueuedRetroScanTasks(connectionStr, out batch_id);

				// (2) Generate Request Body for the retrospect request
				if (batch_id > 0 && dtTask.Rows.Count > 0)
                {
					//  Generate retrospection request JSON
					GenerateRetroScanRequestJSON(connectionStr, dtTask, ref requestJSON, ref trigger_source, ref batch_id);

					// GenerateRetroScanRequestJSON sets batch_id to zero on failure, so it is
					// checked again here.
					if (batch_id > 0 && !string.IsNullOrEmpty(requestJSON))
                    {
						//  Add the scan task to the database.
						using (SqlConnection cn = new SqlConnection(connectionStr))
						{
							// This insert opens its own connection, as do the fetch and delete
							// helpers; no connection is shared between steps.
							cn.Open();
							m_logger.DebugFormat("__AddDDESRetroScanTaskInBatch__: Ready to run 'sp_DDES_AddScanTask'.");
							m_logger.DebugFormat("__AddDDESRetroScanTaskInBatch__: Request JSON={0}, TriggerSource={1}", requestJSON, trigger_source);
							using (SqlCommand sqlCmd = new SqlCommand("sp_DDES_AddScanTask", cn))
							{
								sqlCmd.CommandType = CommandType.StoredProcedure;
								sqlCmd.CommandTimeout = m_TimeoutInSec;

								// The creator, task and IOC identifiers are sent as NULL. The
								// whole request travels in @Parameters_JSON, with the comma-joined
								// threat MD5 list as @TriggerSource and the local current time as
								// @InvestigateTime.
								sqlCmd.Parameters.Add("@CreatorGUID", SqlDbType.Char, 36).Value = DBNull.Value;
								sqlCmd.Parameters.Add("@TaskGUID", SqlDbType.Char, 36).Value = DBNull.Value;
								sqlCmd.Parameters.Add("@IOC_GUID", SqlDbType.Char, 36).Value = DBNull.Value;
								sqlCmd.Parameters.Add("@Parameters_JSON", SqlDbType.NVarChar, -1).Value = requestJSON;
								sqlCmd.Parameters.Add("@InvestigateTime", SqlDbType.DateTime).Value = DateTime.Now;
								sqlCmd.Parameters.Add("@AddedTaskCnt", SqlDbType.Int).Value = 1;
								sqlCmd.Parameters.Add("@TriggerSource", SqlDbType.NVarChar, -1).Value = trigger_source;

								SqlParameter retVal = sqlCmd.Parameters.Add("@ReturnCode", SqlDbType.Int);
								retVal.Value = 0;
								retVal.Direction = ParameterDirection.Output;

								sqlCmd.ExecuteNonQuery();
								// A negative @ReturnCode means the task was not added. -10 is
								// logged at debug level as too many running scan tasks, and any
								// other negative value is logged as an error. In both cases
								// batch_id becomes 0, and that is the value the delete call below
								// receives.
								if (int.Parse(retVal.Value.ToString()) < 0)
								{
									if (int.Parse(retVal.Value.ToString()) == -10)
										m_logger.DebugFormat("__AddDDESRetroScanTaskInBatch__: Too many ongoing scan tasks, try again later.");
									else
										m_logger.ErrorFormat("__AddDDESRetroScanTaskInBatch__: Unknown error occurs in sp_DDES_AddScanTask, ReturnCode: {0}", retVal.Value.ToString());

									batch_id = 0;
								}
							}
						}

						//  Delete all scanned tasks in cache table.
						if (DeleteProcessedTasksInQueue(connectionStr, batch_id) < 0)
						{
							m_logger.ErrorFormat("__AddDDESRetroScanTaskInBatch__: Some errors occur in function 'DeleteProcessedTasksInQueue'.");
						}
					} 
                }
				else
					m_logger.InfoFormat("__AddDDESRetroScanTaskInBatch__: No queued DDES tasks. Skip job this time");
            }
			catch (SqlException SQLexc)
			{
                m_logger.ErrorFormat("__{0}__: AddDDESRetroScanTaskInBatch : SQL Error occurs: {1} ", 
					MethodBase.GetCurrentMethod().Name, SQLexc.Message);
			}
			catch (Exception exc)
			{
                // Exceptions from any step end here and are only logged, including a SqlException
                // rethrown by GetDDESQueuedRetroScanTasks, so the caller never sees them. When the
                // exception comes before the delete call, the delete is skipped.
                m_logger.ErrorFormat("__{0}__: AddDDESRetroScanTaskInBatch : Error : {1} ",
					MethodBase.GetCurrentMethod().Name, exc.Message);
			}

            m_logger.DebugFormat("__{0}__: AddDDESRetroScanTaskInBatch : Leave AddDDESRetroScanTaskInBatch <<<", MethodBase.GetCurrentMethod().Name);
		}

		//-------------------------------------------------------------------------------------
		// Function: Remove processed tasks in cache.
		//-------------------------------------------------------------------------------------
		static int DeleteProcessedTasksInQueue(string strConn, int batchID)
        {
			// Returns the stored procedure's @Result output, or -1 when the call throws. The
			// caller treats any negative value as failure.
			int nResult = 0;
			
			using (SqlConnection cn = new SqlConnection(strConn))
			{
				try
				{
					cn.Open();
					SqlCommand sqlDelCmd = new SqlCommand("sp_Inventory_DDES_DeleteProcessedTasks", cn);
					// Uses the shared 600-second timeout instead of the SqlCommand default of 30
					// seconds.
					sqlDelCmd.CommandTimeout = m_TimeoutInSec;
					sqlDelCmd.CommandType = CommandType.StoredProcedure;
					sqlDelCmd.Parameters.Add("@BatchID", SqlDbType.Int).Value = batchID;
					SqlParameter parm_retVal = sqlDelCmd.Parameters.Add("@Result", SqlDbType.Int);
					parm_retVal.Direction = ParameterDirection.Output;
					parm_retVal.Value = 0;
					sqlDelCmd.ExecuteNonQuery();
					nResult = int.Parse(parm_retVal.Value.ToString());
				}
				catch (SqlException sqle)
				{
					m_logger.ErrorFormat("__DeleteProcessedTasksInQueue__: SQL Exception: {0}", sqle.Message);
					nResult = -1;
				}
				catch (Exception exc)
				{
					m_logger.ErrorFormat("__DeleteProcessedTasksInQueue__: Error: {0}", exc.Message);
					nResult = -1;
				}
			}

			return nResult;
		}


		//-------------------------------------------------------------------------------------
		// Function: Generate JSON request for the retrospective scan task.
		//-------------------------------------------------------------------------------------
		private static void GenerateRetroScanRequestJSON(string strConn, DataTable dtTaskList, ref string requestJSON, ref string threatList, ref int batchID)
		{
            // Results go back through the ref parameters. requestJSON receives the serialized
            // body, and threatList gains the comma-joined distinct ThreatContent_MD5 values. On
            // any exception, batchID is set to 0 and requestJSON is emptied, which the caller
            // checks before submitting.
            m_logger.DebugFormat("__{0}__: GenerateRetroScanRequestJSON : Enter GenerateRetroScanRequestJSON >>>", MethodBase.GetCurrentMethod().Name);

			JObject JsonBody = new JObject();
			JArray RetroTaskCriterias = new JArray();
			List<string> threats_arr = new List<string>();
			DataTable dtTemp = new DataTable();
			int nCnt = 0;

			if (m_sSysCfg == null)
			{
				m_sSysCfg = new SystemConfigurationXmlWrapper();
				m_sSysCfg.LoadFromFile("");
			}

			// Holds the criteria already accepted, so Select can detect a repeat with the same
			// text and type.
			dtTemp.Columns.Add("ScanCriteria");
			dtTemp.Columns.Add("CriteriaType");

			try
			{
				m_logger.DebugFormat("__GenerateRetroScanRequestJSON__: Scan criteria maximum total size: {0} Bytes", m_sSysCfg.GetValueByParameterName("m_maxDDES_ScanCriteriaTotalSize"));
				// Both settings go through int.Parse, so a non-numeric value throws into the catch
				// below and cancels the batch.
				m_max_scancriteria = int.Parse(m_sSysCfg.GetValueByParameterName("m_maxDDES_ScanCriteriaTotalSize"));
				JsonBody.Add("timeRange", "any");
				JsonBody.Add("specificEndpoints", new JArray());
				// The timeout comes from configuration, while timeRange and specificEndpoints are
				// fixed to any and an empty list.
				JsonBody.Add("timeout", int.Parse(m_sSysCfg.GetValueByParameterName("m_maxDDES_ScanTaskExecTimeInSec")));

				// Get the threat criteria.
				for (int el = 0; el < dtTaskList.Rows.Count; el++)
				{
					m_logger.DebugFormat("__GenerateRetroScanRequestJSON__: ScanCriteria={0}, CriteriaType={1}", dtTaskList.Rows[el]["ScanCriteria"].ToString(), dtTaskList.Rows[el]["CriteriaType"].ToString());
					// Lengths are summed in characters before the check, and el > 0 makes sure the
					// first row is always taken even if it alone exceeds the limit. Example: with
					// a limit of 100 and criteria of 60 and 50 characters, row 0 brings the total
					// to 60 and is kept, and row 1 brings it to 110 and ends the loop. Duplicates
					// still count toward the total.
					nCnt += dtTaskList.Rows[el]["ScanCriteria"].ToString().Length;
					if (nCnt > m_max_scancriteria && el > 0)
						break;

					// Single quotes are doubled so that a criterion containing an apostrophe stays
					// a valid DataTable filter literal. CriteriaType is parsed to an int so that
					// it compares as a number.
					string filter = string.Format("ScanCriteria = '{0}' AND CriteriaType = {1}", dtTaskList.Rows[el]["ScanCriteria"].ToString().Replace("'", "''"), int.Parse(dtTaskList.Rows[el]["CriteriaType"].ToString()));
					DataRow[] foundTemp = dtTemp.Select(filter);

					// Clean duplicate scan criteria by string compare.
					if (foundTemp.Length <= 0)
                    {
						DataRow drTemp = dtTemp.NewRow();
						drTemp["ScanCriteria"] = dtTaskList.Rows[el]["ScanCriteria"].ToString();
						drTemp["CriteriaType"] = dtTaskList.Rows[el]["CriteriaType"].ToString();
						dtTemp.Rows.Add(drTemp);
                    } 
					else
						m_logger.DebugFormat("____: Find duplicate criteria, '{0}'(Type={1}). Ignore this one.", dtTaskList.Rows[el]["ScanCriteria"].ToString(), dtTaskList.Rows[el]["CriteriaType"].ToString());

					// The threat MD5 is recorded for every row before the cutoff, even when that
					// row's criterion was a duplicate.
					if (!threats_arr.Contains(dtTaskList.Rows[el]["ThreatContent_MD5"].ToString()))
						threats_arr.Add(dtTaskList.Rows[el]["ThreatContent_MD5"].ToString());
					else
						m_logger.DebugFormat("____: Find duplicate Threat Content in list, '{0}'. Ignore it.", dtTaskList.Rows[el]["ThreatContent_MD5"].ToString());
				}

				// Generate threat MD5 List. 
				for(int tc = 0; tc < threats_arr.Count; tc++)
                {
					// Appends to whatever threatList already held. The caller passes an empty
					// string, so three distinct values a, b and c give a,b,c.
					if (string.IsNullOrEmpty(threatList))
						threatList = threats_arr[tc];
					else
						threatList += "," + threats_arr[tc];
				}

				JObject JsonFileMember = new JObject();
				JObject JsonContentMember = new JObject();
				JObject JsonIPMember = new JObject();
				JObject JsonDNSMember = new JObject();

				JArray RetroValues_File = new JArray();
				JArray RetroValues_Content = new JArray();
				JArray RetroValues_IP = new JArray();
				JArray RetroValues_DNS = new JArray();

				JsonFileMember.Add("type", "file_path");
				JsonContentMember.Add("type", "file_content");
				JsonIPMember.Add("type", "ip_string");
				JsonDNSMember.Add("type", "dns_query");


				for (int i = 0; i < dtTemp.Rows.Count; i++)
				{
					// Each distinct criterion goes into the array for its type. A type without a
					// case is skipped without logging.
					switch (((InventoryRetroScanType)int.Parse(dtTemp.Rows[i]["CriteriaType"].ToString())))
					{
						case InventoryRetroScanType.file_path:
							RetroValues_File.Add(dtTemp.Rows[i]["ScanCriteria"].ToString());
							break;
						case InventoryRetroScanType.ip_string:
							RetroValues_IP.Add(dtTemp.Rows[i]["ScanCriteria"].ToString());
							break;
						case InventoryRetroScanType.dns_query:
							RetroValues_DNS.Add(dtTemp.Rows[i]["ScanCriteria"].ToString());
							break;
						case InventoryRetroScanType.file_content:
							RetroValues_Content.Add(dtTemp.Rows[i]["ScanCriteria"].ToString());
							break;
					}
				}

				// Only types that have values become entries in retroTaskCriteria, always in the
				// order file path, file content, IP, DNS. If every row was skipped, the array is
				// empty, but the request is still built and submitted.
				if (RetroValues_File.Count > 0)
				{
					JsonFileMember.Add("values", RetroValues_File);
					RetroTaskCriterias.Add(JsonFileMember);
				}
				if (RetroValues_Content.Count > 0)
				{
					JsonContentMember.Add("values", RetroValues_Content);
					RetroTaskCriterias.Add(JsonContentMember);
				}
				if (RetroValues_IP.Count > 0)
				{
					JsonIPMember.Add("values", RetroValues_IP);
					RetroTaskCriterias.Add(JsonIPMember);
				}
				if (RetroValues_DNS.Count > 0)
				{
					JsonDNSMember.Add("values", RetroValues_DNS);
					RetroTaskCriterias.Add(JsonDNSMember);
				}

				JsonBody.Add("retroTaskCriteria", RetroTaskCriterias);
				requestJSON = JsonBody.ToString();
                m_logger.InfoFormat("__GenerateRetroScanRequestJSON__: request JSON = {0}", requestJSON);
            }
			catch (Exception exc)
			{
				batchID = 0;
				requestJSON = string.Empty;
                m_logger.ErrorFormat("__GenerateRetroScanRequestJSON__: Error: {0}", exc.Message);
			}

            m_logger.DebugFormat("__{0}__: GenerateRetroScanRequestJSON : Leave GenerateRetroScanRequestJSON <<<", MethodBase.GetCurrentMethod().Name);
		}
		//----------------------------------------------------------------

		//----------------------------------------------------------------
		// Function: Get Queued DDES Retrospect Scan Tasks.
		//
		//----------------------------------------------------------------
		static DataTable GetDDESQueuedRetroScanTasks(string strConn, out int lastID)
		{
			DataTable dtTasks = new DataTable();

			using (SqlConnection cn = new SqlConnection(strConn))
			{
				try
				{
					// Runs the stored procedure through a data adapter. The result set fills
					// dtTasks, and the procedure's return value, read after Fill, becomes lastID.
					// That batch number is what AddDDESRetroScanTaskInBatch later passes to the
					// delete procedure.
					SqlCommand sqlCmd = new SqlCommand("sp_Inventory_DDES_GetQueuedTask", cn);
					sqlCmd.CommandType = CommandType.StoredProcedure;

					cn.Open();
					SqlDataAdapter sda = new SqlDataAdapter(sqlCmd);
					// Adding the return-value parameter after creating the adapter still works,
					// because the adapter executes this same command object.
					SqlParameter retVal = sqlCmd.Parameters.Add("@result", SqlDbType.Int);
					retVal.Value = -1;
					retVal.Direction = ParameterDirection.ReturnValue;

					sda.Fill(dtTasks);
					lastID = int.Parse(retVal.Value.ToString());
				}
				catch (SqlException sqle)
				{
                    m_logger.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, sqle.Message);
					// Errors are logged and rethrown, so the caller never uses an unassigned
					// lastID; its own catch handles the exception.
					throw sqle;
				}
				catch (Exception exc)
				{
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, exc.Message);
					throw exc;
				}
			}
			return dtTasks;
		}
		//---------------------------------------------------------------- 
	}
}
