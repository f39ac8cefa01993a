/*
 * Wraps the stored procedures of a SQL Server database behind a detection-log view. Each public
 * method opens its own SqlConnection, binds parameters to one procedure, and then fills a
 * DataTable, runs a non-query or bulk-copies rows. Query results either go to Helper.generateData,
 * which fills a caller-owned JObject, or become dictionaries, typed log lists, an int or a parsed
 * JObject. Methods that take a connStr argument use it. The tagging, watermark and IP-country
 * methods read the connStr field instead, so they need the one-argument constructor. Most methods
 * that open a connection turn a fixed set of SqlException numbers into RestfulServiceException and
 * log and rethrow anything else; updateLogWatermark and DisableFailedIgnoreRule only log.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Text;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Keeps no connection between calls. Each method creates a SqlConnection inside a using block,
    /// so the connection is disposed on return and on every rethrow. The only per-instance state is
    /// the connStr field, which is never changed after construction.
    /// </summary>
    public class WebDetectionViewDataProvider
    {
        /// <summary>
        /// One static logger shared by all instances. The debug lines it writes include
        /// caller-supplied values such as comment text, criteria strings and user GUIDs.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(WebDetectionViewDataProvider));

        /// <summary>
        /// SqlCommand.CommandTimeout is measured in seconds, so every procedure here may run for up
        /// to 240 seconds (four minutes) before the client stops waiting.
        /// </summary>
        private const int SQL_LONG_TIMEOUT = 240;
        /// <summary>
        /// Return code placed in RestfulServiceException when SqlException.Number is exactly -2. It
        /// is the only number that gets this code.
        /// </summary>
        private const int DB_UNAVAILABLE = -6;
        /// <summary>
        /// Return code for SqlException numbers 220, 232, 3606 and 8115, and for any number from
        /// 241 through 248 inclusive.
        /// </summary>
        private const int DB_OPERATION_FAIL = -3;
        /// <summary>
        /// Set only by the one-argument constructor and otherwise null. It is read by
        /// updateTaggedInformation, InitialTaggingWatermark, GetIPCountryInfo, updateLogWatermark
        /// and getUntaggedLogByBatch, and passed on by ApplyIgnoreRuleOnDDI/ApplyIgnoreRuleOnDDEI.
        /// Methods with their own connStr parameter hide this field and never read it.
        /// </summary>
        private string connStr; 

        /// <summary>
        /// Leaves connStr null. An instance built this way can only use the methods that take a
        /// connection string as an argument.
        /// </summary>
        public WebDetectionViewDataProvider()
        {
        }

        /// <summary>
        /// Chains to the empty constructor and then stores the string. The stored string is the
        /// connection used by the tagging and watermark methods.
        /// </summary>
        public WebDetectionViewDataProvider(string connStr) : this()
        {
            // Stored as given, with no check; a null or malformed string surfaces only when a
            // method builds or opens its connection.
            this.connStr = connStr;
        }

        /// <summary>
        /// Runs the comment-list procedure for one log ID and category, fills a DataTable with the
        /// result, and hands the table to Helper.generateData, which writes into jsonResult.
        /// jsonResult is passed by ref, so the helper may fill or replace the caller's object.
        /// Nothing is returned; failures arrive only as exceptions.
        /// </summary>
        public void GetComments(string connStr, int category, int logID, ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            // Because the connection is created inside the using and the try sits inside it, the
            // connection is disposed even when the catch blocks rethrow.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    // The procedure name comes from SPs and CommandType.StoredProcedure is set
                    // next. SqlClient then sends the parameters by name, so each name below must
                    // match a parameter of the procedure.
                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_QueryCommentList, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // logID goes in as @ID and category as @category. Both are plain ints with no
                    // range check here.
                    comm.Parameters.Add("@ID", SqlDbType.Int).Value = logID;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;

                    // Opened explicitly before Fill. Fill leaves an already open connection open,
                    // and the using block closes it afterwards.
                    conn.Open();
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    // The helper receives the whole table. An empty result still reaches it as a
                    // table with zero rows rather than as an error.
                    Helper.generateData(dt, ref jsonResult);
                }
                catch (SqlException se)
                {
                    // Logs the number and message before the exception is replaced, so the
                    // original SQL error text survives only in this log line.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    // Maps SQL error numbers to service errors. -2 gives DB_UNAVAILABLE (-6). 220,
                    // 232, 3606, 8115 and 241–248 give DB_OPERATION_FAIL (-3). Every other number
                    // rethrows the SqlException itself. Example: Number 245 takes the default
                    // branch, passes the range test, and becomes code -3; Number 249 fails the
                    // test and is rethrown.
                    switch (se.Number)
                    {
                        // The only case that yields DB_UNAVAILABLE as the numeric code.
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        // These four numbers share the DB_OPERATION_FAIL code. The JSON body is
                        // still built from InventoryGenericError.EDB_UNAVAILABLE, so only the
                        // numeric code distinguishes this case from the -2 case.
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                // Both bounds are inclusive: 241 and 248 map to -3, while 240 and
                                // 249 fall through to the rethrow.
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    // The caller receives the SqlException itself. An exception
                                    // thrown inside a catch block is not handled by the other
                                    // catch clauses of the same try, so the catch (Exception)
                                    // below never sees it.
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    // Reached only by non-SQL failures raised in the try, such as an
                    // InvalidOperationException from Open or an error from the helper. The
                    // exception is logged with the method name and rethrown as the same object.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Convenience overload that always sends category 0 to the five-argument AddComment and
        /// returns its row count.
        /// </summary>
        public int AddComment(string connStr, string logIDs, string comment, string userGuid)
        {
            return AddComment(connStr, 0, logIDs, comment, userGuid);
        }

        /// <summary>
        /// Sends a comment for one or more logs and returns the value of ExecuteNonQuery. logIDs
        /// travels as one varchar(max) string, and how it is split is up to the procedure. The
        /// returned number is what SQL Server reports for the procedure's statements; it is -1 when
        /// no row counts are reported.
        /// </summary>
        public int AddComment(string connStr, int category, string logIDs, string comment, string userGuid)
        {
            // This debug line writes the full comment text and the ID list to the log.
            m_log.DebugFormat("{0}: category({1}), logIDs({2}), comment({3})", MethodBase.GetCurrentMethod().Name, category, logIDs, comment);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_AddComment, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // Size -1 declares a max-length parameter, so long ID lists are not cut to a
                    // fixed width here.
                    comm.Parameters.Add("@IDs", SqlDbType.VarChar, -1).Value = logIDs;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    // Char(36) matches the 36-character hyphenated text form of a GUID.
                    comm.Parameters.Add("@user", SqlDbType.Char, 36).Value = userGuid;
                    // NVarChar keeps Unicode comment text intact. Size -1 allows max length.
                    comm.Parameters.Add("@comment", SqlDbType.NVarChar, -1).Value = comment;

                    conn.Open();

                    // No result set is read; only the affected-row count comes back.
                    int rowAffected = comm.ExecuteNonQuery();
                    return rowAffected;
                }
                catch (SqlException se)
                {
                    // Same logging and error-number mapping as GetComments, so callers see the
                    // same -6/-3 codes for the same numbers.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    // Non-SQL failures, for example a failed Open, are logged and rethrown as they
                    // are.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Runs the V2 smart-search procedure with status flags, criteria, page size and query
        /// mode. It reads five output values back and sends the rows plus an extraData dictionary
        /// to Helper.generateData. startDate and endDate are ref, so the caller receives the bounds
        /// the procedure reports. maxID is by value, so an updated maxID reaches the caller only
        /// inside the JSON.
        /// </summary>
        public void GetWebDetectionViewByChunkSmartSearch(string connStr, int timeRangeInHours, int pageSize, ref string startDate, ref string endDate,
            bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int maxID, int offset, int mode,
            ref JObject jsonResult, string userGUID)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_WebDetectionView_SmartSearchV2, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;

                    // @timeRange is added only for a positive value. For 0 or a negative value the
                    // parameter is omitted, and the procedure's own handling of a missing value
                    // applies.
                    if (timeRangeInHours > 0)
                    {
                        m_log.DebugFormat("timeRange({0}), maxID({1})", timeRangeInHours.ToString(), maxID.ToString()); 
                        comm.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    }
                    // pageSize is sent unchecked. Export shows that the procedure also accepts 0
                    // on this parameter.
                    comm.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;
                    comm.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    comm.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    comm.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    comm.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    // criteria is forwarded verbatim as NVarChar(max). Parsing it is left to the
                    // procedure.
                    comm.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    // The same mode value also decides below whether @offset is sent.
                    comm.Parameters.Add("@queryMode", SqlDbType.Int).Value = mode;
                    // The user GUID goes as NVarChar(max) here, unlike the fixed Char(36) used by
                    // AddComment.
                    comm.Parameters.Add("@userGuid", SqlDbType.NVarChar, -1).Value = userGUID;
                    // @offset is added only when mode is 1. In every other mode the offset
                    // argument is ignored.
                    if (mode == 1)
                    {
                        comm.Parameters.Add("@offset", SqlDbType.Int).Value = offset;
                    }

                    // The output and in/out parameters are kept in locals because their values are
                    // read after execution. A parameter added inline could not be read back as
                    // easily.
                    SqlParameter TotalCountReturnValue = new SqlParameter("@totalCount", System.Data.SqlDbType.Int);
                    TotalCountReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter ServerLocalTimeReturnValue = new SqlParameter("@serverLocalTime", System.Data.SqlDbType.VarChar, -1);
                    ServerLocalTimeReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter StartDateReturnValue = new SqlParameter("@startDate", System.Data.SqlDbType.VarChar, -1);
                    StartDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // With a positive time range the caller's dates are replaced by null, so the
                    // range rather than explicit dates is what the procedure gets. Otherwise the
                    // caller's strings are sent. Either way, the value read back after Fill
                    // overwrites the ref argument.
                    StartDateReturnValue.Value = timeRangeInHours > 0 ? null : startDate;

                    SqlParameter EndDateReturnValue = new SqlParameter("@endDate", System.Data.SqlDbType.VarChar, -1);
                    EndDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    EndDateReturnValue.Value = timeRangeInHours > 0 ? null : endDate;

                    SqlParameter MaxIDReturnValue = new SqlParameter("@maxID", System.Data.SqlDbType.Int);
                    MaxIDReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // Value is set only for a positive maxID. For 0 or below the in/out parameter
                    // keeps a null Value.
                    if (maxID > 0)
                    {
                        MaxIDReturnValue.Value = maxID;
                    }

                    comm.Parameters.Add(TotalCountReturnValue);
                    comm.Parameters.Add(ServerLocalTimeReturnValue);
                    comm.Parameters.Add(StartDateReturnValue);
                    comm.Parameters.Add(EndDateReturnValue);
                    comm.Parameters.Add(MaxIDReturnValue);

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    // Fill must finish before the output parameters are read. SqlClient fills
                    // output values only once the data reader has been closed, and Fill reads and
                    // closes it.
                    da.Fill(dt);

                    // These casts require the procedure to set every output. A database NULL in
                    // totalCount or serverLocalTime throws InvalidCastException, which the general
                    // catch logs and rethrows.
                    int totalCount = (int)TotalCountReturnValue.Value;
                    string serverLocalTime = (string)ServerLocalTimeReturnValue.Value;
                    startDate = (string)StartDateReturnValue.Value;
                    endDate = (string)EndDateReturnValue.Value;
                    // If the procedure returns NULL, the local maxID keeps the caller's value.
                    // Example: the caller passes 0, nothing is sent, NULL comes back, and
                    // extraData reports "0".
                    if (MaxIDReturnValue.Value != DBNull.Value)
                    {
                        maxID = (int)MaxIDReturnValue.Value;
                    }

                    // Calls ToString on startDate, endDate and serverLocalTime, so these must be
                    // non-null strings. A null would throw NullReferenceException into the general
                    // catch.
                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageSize({3}), serverLocalTime({4}), maxID({5})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), pageSize.ToString(), serverLocalTime.ToString(), maxID.ToString()); 

                    // Every extra value is stored as a string. Example: totalCount 57 and pageSize
                    // 20 become "57" and "20" beside the returned rows.
                    Dictionary<string, string> extraData = new Dictionary<string, string>();
                    extraData["totalCount"] = totalCount.ToString();
                    extraData["startDate"] = startDate.ToString();
                    extraData["endDate"] = endDate.ToString();
                    extraData["pageSize"] = pageSize.ToString();
                    extraData["serverLocalTime"] = serverLocalTime.ToString();
                    extraData["maxID"] = maxID.ToString();

                    // This overload takes the extra dictionary in addition to the table.
                    Helper.generateData(dt, extraData, ref jsonResult);
                }
                catch (SqlException se)
                {
                    // Same mapping as the other methods: -2 gives -6; 220, 232, 3606, 8115 and
                    // 241–248 give -3; anything else is rethrown.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    // Also receives the InvalidCastException and NullReferenceException cases
                    // raised by the output-value handling above.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        public void Export(string connStr, ref string startDate, ref string endDate,
            bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int maxID, ref JObject jsonResult, string userGUID)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_WebDetectionView_SmartSearchV2, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    comm.Parameters.Add("@pageSize", SqlDbType.Int).Value = 0;   // export data means query all
                    comm.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    comm.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    comm.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    comm.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    comm.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    // Hard-coded to 2, whereas the chunk search sends the caller's mode. Because
                    // of this the offset branch of the chunk search never applies here.
                    comm.Parameters.Add("@queryMode", SqlDbType.Int).Value = 2;
                    comm.Parameters.Add("@userGuid", SqlDbType.NVarChar, -1).Value = userGUID; 

                    SqlParameter TotalCountReturnValue = new SqlParameter("@totalCount", System.Data.SqlDbType.Int);
                    TotalCountReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter ServerLocalTimeReturnValue = new SqlParameter("@serverLocalTime", System.Data.SqlDbType.VarChar, -1);
                    ServerLocalTimeReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter StartDateReturnValue = new SqlParameter("@startDate", System.Data.SqlDbType.VarChar, -1);
                    StartDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // The caller's dates are sent exactly as given. Unlike the view methods, an
                    // empty string is not converted to null here.
                    StartDateReturnValue.Value = startDate;

                    SqlParameter EndDateReturnValue = new SqlParameter("@endDate", System.Data.SqlDbType.VarChar, -1);
                    EndDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    EndDateReturnValue.Value = endDate;

                    SqlParameter MaxIDReturnValue = new SqlParameter("@maxID", System.Data.SqlDbType.Int);
                    MaxIDReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // As in the chunk search, maxID is sent only when positive. Otherwise the
                    // in/out parameter keeps a null Value.
                    if (maxID > 0)
                    {
                        MaxIDReturnValue.Value = maxID;
                    }

                    comm.Parameters.Add(TotalCountReturnValue);
                    comm.Parameters.Add(ServerLocalTimeReturnValue);
                    comm.Parameters.Add(StartDateReturnValue);
                    comm.Parameters.Add(EndDateReturnValue);
                    comm.Parameters.Add(MaxIDReturnValue);

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    // The output parameters become readable only after this Fill has closed its
                    // reader.
                    da.Fill(dt);

                    // The casts need non-NULL outputs. A NULL throws InvalidCastException into the
                    // general catch.
                    int totalCount = (int)TotalCountReturnValue.Value;
                    string serverLocalTime = (string)ServerLocalTimeReturnValue.Value;
                    startDate = (string)StartDateReturnValue.Value;
                    endDate = (string)EndDateReturnValue.Value;
                    // When the procedure returns NULL for maxID, the caller's value is kept for
                    // the log line below.
                    if (MaxIDReturnValue.Value != DBNull.Value)
                    {
                        maxID = (int)MaxIDReturnValue.Value;
                    }

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), serverLocalTime({3}), maxID({4})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), serverLocalTime.ToString(), maxID.ToString());

                    // Uses the table-only overload, so none of the output values appear in the
                    // JSON.
                    Helper.generateData(dt, ref jsonResult);
                }
                catch (SqlException se)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        public void GetWebDetectionViewBySmartSearch(string connStr, int timeRangeInHours, int pageIndex, int pageSize, ref string startDate, ref string endDate,
            bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int playbackTotalCount, int mode, ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_WebDetectionView_SmartSearch, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // Sent whatever its value, in contrast to the V2 search, which omits it when
                    // it is not positive.
                    comm.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    comm.Parameters.Add("@pageIndex", SqlDbType.Int).Value = pageIndex;
                    comm.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;
                    comm.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    comm.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    comm.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    comm.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    comm.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    comm.Parameters.Add("@queryMode", SqlDbType.Int).Value = mode;

                    // criteria.ToString() throws NullReferenceException when criteria is null. The
                    // general catch logs it and rethrows.
                    m_log.DebugFormat("queryMode({0}), playbackTotalCount({1}), criteria({2})", mode.ToString(), playbackTotalCount.ToString(), criteria.ToString()); 

                    SqlParameter TotalCountReturnValue = new SqlParameter("@totalCount", System.Data.SqlDbType.Int);
                    TotalCountReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter ServerLocalTimeReturnValue = new SqlParameter("@serverLocalTime", System.Data.SqlDbType.VarChar, -1);
                    ServerLocalTimeReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter StartDateReturnValue = new SqlParameter("@startDate", System.Data.SqlDbType.VarChar, -1);
                    StartDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // An empty string is sent as null. A null startDate stays null. Any other text
                    // is sent unchanged.
                    StartDateReturnValue.Value = (startDate == string.Empty) ? null : startDate;

                    SqlParameter EndDateReturnValue = new SqlParameter("@endDate", System.Data.SqlDbType.VarChar, -1);
                    EndDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    EndDateReturnValue.Value = (endDate == string.Empty) ? null : endDate; ;

                    comm.Parameters.Add(TotalCountReturnValue);
                    comm.Parameters.Add(ServerLocalTimeReturnValue);
                    comm.Parameters.Add(StartDateReturnValue);
                    comm.Parameters.Add(EndDateReturnValue);

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    // Read before the mode-1 override so that the next log line records both the
                    // procedure's count and the playback count.
                    int totalCount = (int)TotalCountReturnValue.Value;

                    m_log.DebugFormat("queryMode({0}), playbackTotalCount({1}), totalCount({2})", mode.ToString(), playbackTotalCount.ToString(), totalCount.ToString());

                    // In mode 1 the caller-supplied playbackTotalCount replaces the procedure's
                    // count. Example: the procedure reports 20 and playbackTotalCount is 500, so
                    // the JSON carries 500 while the rows come from this call.
                    if (mode == 1)
                    {
                        totalCount = playbackTotalCount;
                    }

                    // serverLocalTime and the two dates are read after the override. They must be
                    // non-NULL for the casts and the ToString calls in the log line.
                    string serverLocalTime = (string)ServerLocalTimeReturnValue.Value;
                    startDate = (string)StartDateReturnValue.Value;
                    endDate = (string)EndDateReturnValue.Value;

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageIndex({3}), pageSize({4}), serverLocalTime({5})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), pageIndex.ToString(), pageSize.ToString(), serverLocalTime.ToString());

                    // Positional overload that receives the count, the dates, the paging values
                    // and the server time directly instead of a dictionary.
                    Helper.generateData(dt, totalCount, startDate, endDate, pageIndex, pageSize, serverLocalTime, ref jsonResult);
                }
                catch (SqlException se)
                {
                    // Same number mapping as the other methods.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Older filter-by-field view. Each string filter becomes a procedure parameter only when
        /// it is not string.Empty. Each rating becomes a parameter only when it is not -1. The
        /// paging values and the four status flags are always sent, and the dates are in/out. The
        /// outputs and the JSON are handled as in GetWebDetectionViewBySmartSearch, without any
        /// count override.
        /// </summary>
        public void GetWebDetectionView(string connStr, int timeRangeInHours, int pageIndex, int pageSize, ref string startDate, ref string endDate,
            bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string overallScore, string loggedBy, string interestedHost,
            string hostOwner, string department, string service, string deviceType, string macAddress, string peerIpAddress, string reverseDNS,
            string destinationLocation, string threatName, string threatType, string url, string urlDomainReputation, string urlDetectionType,
            string fileName, string fileSha1, string fileDetectionType, string analysisResult, string notableCharacteristic,
            int ipRating, int urlRating, int fileRating, string httpReferer, ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_ddm_webdetectionview, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // timeRange, pageIndex and pageSize are always sent, whatever their values.
                    comm.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    comm.Parameters.Add("@pageIndex", SqlDbType.Int).Value = pageIndex;
                    comm.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;

                    // Only string.Empty means "no filter". A null argument is not equal to it, so
                    // a null filter still adds its parameter, carrying a null value.
                    if (overallScore != string.Empty)
                    {
                        m_log.DebugFormat("overallScore({0})", overallScore.ToString()); 
                        // Some filters use fixed sizes (32, 64, 256, 2048) and the rest use -1 for
                        // max length. These sizes are the declared parameter widths.
                        comm.Parameters.Add("@overallScore", SqlDbType.NVarChar, 32).Value = overallScore;
                    } 
                    if (loggedBy != string.Empty)
                    {
                        comm.Parameters.Add("@loggedBy", SqlDbType.NVarChar, 64).Value = loggedBy;
                    }
                    if (interestedHost != string.Empty)
                    {
                        comm.Parameters.Add("@interestedHost", SqlDbType.NVarChar, -1).Value = interestedHost;
                    }
                    if (hostOwner != string.Empty)
                    {
                        comm.Parameters.Add("@hostOwner", SqlDbType.NVarChar, -1).Value = hostOwner;
                    }
                    if (department != string.Empty)
                    {
                        comm.Parameters.Add("@department", SqlDbType.NVarChar, -1).Value = department;
                    }
                    if (service != string.Empty)
                    {
                        comm.Parameters.Add("@service", SqlDbType.NVarChar, -1).Value = service;
                    }
                    if (deviceType != string.Empty)
                    {
                        comm.Parameters.Add("@deviceType", SqlDbType.NVarChar, 64).Value = deviceType;
                    }
                    if (macAddress != string.Empty)
                    {
                        // A width of 17 matches the six-octet colon-separated MAC text, for
                        // example "00:00:00:00:00:00".
                        comm.Parameters.Add("@macAddress", SqlDbType.NVarChar, 17).Value = macAddress;
                    }
                    if (peerIpAddress != string.Empty)
                    {
                        // Among the string filters, only overallScore and peerIpAddress are
                        // written to the debug log.
                        m_log.DebugFormat("peerIpAddress({0})", peerIpAddress); 
                        comm.Parameters.Add("@peerIpAddress", SqlDbType.NVarChar, -1).Value = peerIpAddress;
                    }
                    if (reverseDNS != string.Empty)
                    {
                        comm.Parameters.Add("@reverseDNS", SqlDbType.NVarChar, -1).Value = reverseDNS;
                    }
                    if (destinationLocation != string.Empty)
                    {
                        comm.Parameters.Add("@destinationLocation", SqlDbType.NVarChar, -1).Value = destinationLocation;
                    }
                    if (threatName != string.Empty)
                    {
                        comm.Parameters.Add("@threatName", SqlDbType.NVarChar, 256).Value = threatName;
                    }
                    if (threatType != string.Empty)
                    {
                        comm.Parameters.Add("@threatType", SqlDbType.NVarChar, 32).Value = threatType;
                    }
                    if (url != string.Empty)
                    {
                        comm.Parameters.Add("@url", SqlDbType.NVarChar, -1).Value = url;
                    }
                    if (urlDetectionType != string.Empty)
                    {
                        comm.Parameters.Add("@urlDetectionType", SqlDbType.NVarChar, -1).Value = urlDetectionType;
                    }
                    if (fileName != string.Empty)
                    {
                        comm.Parameters.Add("@fileName", SqlDbType.NVarChar, -1).Value = fileName;
                    }
                    if (fileSha1 != string.Empty)
                    {
                        comm.Parameters.Add("@fileSha1", SqlDbType.NVarChar, -1).Value = fileSha1;
                    }
                    if (fileDetectionType != string.Empty)
                    {
                        comm.Parameters.Add("@fileDetectionType", SqlDbType.NVarChar, -1).Value = fileDetectionType;
                    }
                    if (analysisResult != string.Empty)
                    {
                        comm.Parameters.Add("@analysisResult", SqlDbType.NVarChar, -1).Value = analysisResult;
                    }
                    if (notableCharacteristic != string.Empty)
                    {
                        comm.Parameters.Add("@notableCharacteristic", SqlDbType.NVarChar, -1).Value = notableCharacteristic;
                    }
                    // The ratings use -1 as "not filtering", so 0 is a real filter value. Example:
                    // ipRating 0 sends @ipRating = 0, while ipRating -1 sends nothing.
                    if (ipRating != -1)
                    {
                        comm.Parameters.Add("@ipRating", SqlDbType.Int).Value = ipRating;
                    }
                    if (urlRating != -1)
                    {
                        comm.Parameters.Add("@urlRating", SqlDbType.Int).Value = urlRating;
                    }
                    if (fileRating != -1)
                    {
                        comm.Parameters.Add("@fileRating", SqlDbType.Int).Value = fileRating;
                    }
                    // The referer filter is declared as NVarChar(2048), not max.
                    if (httpReferer != string.Empty)
                    {
                        comm.Parameters.Add("@httpReferer", SqlDbType.NVarChar, 2048).Value = httpReferer;
                    }

                    // The status flags are added after the optional filters. Because SqlClient
                    // matches parameters by name, the order of addition does not matter.
                    comm.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    comm.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    comm.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    comm.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;

                    SqlParameter TotalCountReturnValue = new SqlParameter("@totalCount", System.Data.SqlDbType.Int);
                    TotalCountReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter ServerLocalTimeReturnValue = new SqlParameter("@serverLocalTime", System.Data.SqlDbType.VarChar, -1);
                    ServerLocalTimeReturnValue.Direction = System.Data.ParameterDirection.Output;

                    SqlParameter StartDateReturnValue = new SqlParameter("@startDate", System.Data.SqlDbType.VarChar, -1);
                    StartDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    // Same empty-to-null rule for the dates as in the smart search.
                    StartDateReturnValue.Value = (startDate == string.Empty) ? null : startDate;

                    SqlParameter EndDateReturnValue = new SqlParameter("@endDate", System.Data.SqlDbType.VarChar, -1);
                    EndDateReturnValue.Direction = System.Data.ParameterDirection.InputOutput;
                    EndDateReturnValue.Value = (endDate == string.Empty) ? null : endDate; ;

                    comm.Parameters.Add(TotalCountReturnValue);
                    comm.Parameters.Add(ServerLocalTimeReturnValue);
                    comm.Parameters.Add(StartDateReturnValue);
                    comm.Parameters.Add(EndDateReturnValue);

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    // There is no maxID in this procedure's contract, so only four outputs are
                    // read.
                    int totalCount = (int)TotalCountReturnValue.Value;
                    string serverLocalTime = (string)ServerLocalTimeReturnValue.Value;
                    startDate = (string)StartDateReturnValue.Value;
                    endDate = (string)EndDateReturnValue.Value;

                    // As elsewhere, the outputs must be non-NULL for the casts and the ToString
                    // calls here.
                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageIndex({3}), pageSize({4}), serverLocalTime({5})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), pageIndex.ToString(), pageSize.ToString(), serverLocalTime.ToString());

                    Helper.generateData(dt, totalCount, startDate, endDate, pageIndex, pageSize, serverLocalTime, ref jsonResult);
                }
                catch (SqlException se)
                {
                    // Same mapping of SQL error numbers to -6/-3 as the other methods.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Sets the status of the listed logs and returns ExecuteNonQuery's count. An empty logIDs
        /// returns 0 without opening a connection. A null logIDs is not equal to string.Empty, so
        /// it still goes to the database.
        /// </summary>
        public int UpdateResolveState(string connStr, string logIDs, int category, int status, string userGuid)
        {
            if(logIDs == string.Empty)
            {
                return 0;
            }

            m_log.DebugFormat("{0}: logIDs({1}), category({2}), status({3}), userGuid({4})", MethodBase.GetCurrentMethod().Name, logIDs, category.ToString(), status.ToString(), userGuid);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_UpdateResolvedState, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // The whole ID list travels as one varchar(max) value, as in AddComment.
                    comm.Parameters.Add("@IDs", SqlDbType.VarChar, -1).Value = logIDs;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    comm.Parameters.Add("@status", SqlDbType.Int).Value = status;
                    comm.Parameters.Add("@user", SqlDbType.VarChar, 36).Value = userGuid;

                    conn.Open();

                    // The count is whatever SQL Server reports for the procedure. It is passed
                    // back to the caller unchanged.
                    int rowAffected = comm.ExecuteNonQuery();
                    return rowAffected;
                }
                catch (SqlException se)
                {
                    // Same logging and number mapping as the rest of the class.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }        

        /// <summary>
        /// Runs the ignore-rule procedure for a category and mode, then treats every returned row
        /// as a failure report. Each row is logged, and the method returns -1 if any row came back
        /// and 0 if none did. Any exception first triggers DisableFailedIgnoreRule for the same
        /// category and only then is mapped or rethrown.
        /// </summary>
        public int ApplyIgnoreRule(string connStr, int category, int applyScope, string userGuid)
        {
            m_log.DebugFormat("{0}: category({1}), applyScope({2})", MethodBase.GetCurrentMethod().Name, category.ToString(), applyScope.ToString());
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_ApplyIgnoreRule, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    // category and applyScope go in as @applyCategory and @applyMode. ResolveAll
                    // uses the same procedure with mode 2.
                    comm.Parameters.Add("@applyCategory", SqlDbType.Int).Value = category;
                    comm.Parameters.Add("@applyMode", SqlDbType.Int).Value = applyScope;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    // One error line per returned row, prefixed "[DDM] Apply ignore rule failed."
                    // and followed by every column's name and value.
                    foreach (DataRow row in dt.Rows)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("[DDM] Apply ignore rule failed. ");
                        foreach (DataColumn column in dt.Columns)
                        {
                            sb.AppendFormat("{0}: {1}, ", column.ColumnName, row[column.ColumnName]);                            
                        }
                        // Drops the trailing ", " left by the loop. Example: columns A=1 and B=x
                        // give "A: 1, B: x, ", which becomes "A: 1, B: x".
                        sb.Remove(sb.Length - 2, 2);
                        m_log.Error(sb.ToString());
                    }

                    // Only the row count decides the result; the content of the rows is only
                    // logged.
                    return (dt.Rows.Count == 0) ? 0 : -1; 
                }
                catch (SqlException se)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    // Runs before the switch, so every SqlException, mapped or rethrown, disables
                    // the rule first. DisableFailedIgnoreRule catches its own errors, so the
                    // exception that propagates is still this one.
                    DisableFailedIgnoreRule(connStr, category);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    // Non-SQL failures also disable the rule. Exceptions thrown from the
                    // SqlException catch above never reach here, so the disable runs once per
                    // failure.
                    DisableFailedIgnoreRule(connStr, category);
                    throw e;
                }
            }
        }

        public List<DDILog> getUntaggedDDILogByBatch(int divide)
        {
            return getUntaggedLogByBatch<DDILog>(new DDILog(), AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, divide, null);
        }

        /// <summary>
        /// DDEI variant. It always sends maxID, including 0 or negative values.
        /// </summary>
        public List<DDEILog> getUntaggedDDEILogByBatch(int divide, long maxID)
        {
            return getUntaggedLogByBatch<DDEILog>(new DDEILog(), AlmeZo.MileTia.RestfulServiceUtility.Category.DDEI, divide, maxID);
        }

        /// <summary>
        /// Same as the DDEI variant but for the DDEI_FILE category and DDEIFileLog rows.
        /// </summary>
        public List<DDEIFileLog> getUntaggedDDEIFileLogByBatch(int divide, long maxID)
        {
            return getUntaggedLogByBatch<DDEIFileLog>(new DDEIFileLog(), AlmeZo.MileTia.RestfulServiceUtility.Category.DDEI_FILE, divide, maxID);
        }

        /// <summary>
        /// Same pattern for the DDEI_URL category, producing DDEIURLLog rows.
        /// </summary>
        public List<DDEIURLLog> getUntaggedDDEIURLLogByBatch(int divide, long maxID)
        {
            return getUntaggedLogByBatch<DDEIURLLog>(new DDEIURLLog(), AlmeZo.MileTia.RestfulServiceUtility.Category.DDEI_URL, divide, maxID);
        }

        /// <summary>
        /// Builds a DataTable in the TaggedLog schema with one row per log and bulk-copies it into
        /// tb_DDM_3rdPartyTagging using the connStr field. It returns true on success. If
        /// WriteToServer or the mapping setup throws, it logs every row and returns false. Building
        /// the table and opening the connection happen outside the try, so failures there propagate
        /// as exceptions instead of returning false.
        /// </summary>
        public bool updateTaggedInformation<T>(List<T> logs) where T : TaggedLog
        {
            m_log.DebugFormat("[DDM]Insert tagged result");
            bool result = true;

            // The schema comes from a static TaggedLog method. Each createRow must build its row
            // from this dt, because DataRowCollection.Add throws for a row that belongs to another
            // table.
            DataTable dt = TaggedLog.createDatatable();

            // An empty list gives an empty table, which is still sent to WriteToServer below.
            foreach (T log in logs)
            {
                DataRow row = log.createRow(dt);
                dt.Rows.Add(row);
            }

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // The bulk copy uses the already open connection, and both objects are disposed by
                // their using blocks.
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                {
                    try
                    {
                        m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                        // The destination table name is fixed here rather than taken from SPs.
                        bulkCopy.DestinationTableName = "tb_DDM_3rdPartyTagging";
                        // Columns are mapped by name. Each name must exist in both the source
                        // DataTable and the destination table, or WriteToServer throws. Source
                        // columns without a mapping are not copied.
                        bulkCopy.ColumnMappings.Add("SID", "SID");
                        bulkCopy.ColumnMappings.Add("Category", "Category");
                        bulkCopy.ColumnMappings.Add("InterestedHost", "InterestedHost");
                        bulkCopy.ColumnMappings.Add("HostOwner", "HostOwner");
                        bulkCopy.ColumnMappings.Add("Department", "Department");
                        bulkCopy.ColumnMappings.Add("Service", "Service");
                        bulkCopy.ColumnMappings.Add("DeviceType", "DeviceType");
                        bulkCopy.ColumnMappings.Add("MACAddress", "MACAddress");
                        bulkCopy.ColumnMappings.Add("ReverseDNS", "ReverseDNS");
                        bulkCopy.ColumnMappings.Add("Destination", "Destination");
                        bulkCopy.ColumnMappings.Add("Registrar", "Registrar");
                        bulkCopy.ColumnMappings.Add("Registrant", "Registrant");
                        bulkCopy.ColumnMappings.Add("CreatedDate", "CreatedDate");
                        bulkCopy.ColumnMappings.Add("OverallScore", "OverallScore");
                        bulkCopy.ColumnMappings.Add("IPRating", "IPRating");
                        bulkCopy.ColumnMappings.Add("URLRating", "URLRating");
                        bulkCopy.ColumnMappings.Add("FileRating", "FileRating");
                        // Sends all rows in one WriteToServer call.
                        bulkCopy.WriteToServer(dt);
                    }
                    catch (Exception e)
                    {
                        // The method keeps going so that it can return false. The exception itself
                        // is not rethrown.
                        result = false;
                        m_log.ErrorFormat("[DDM]Insert tagged result failed: {0}", e.Message);
                        m_log.Error("[DDM]Dump failed record content.");
                        // Every row is written to the error log with its zero-based index, so a
                        // large batch produces one log line per row.
                        for(int i = 0; i < dt.Rows.Count; ++i)
                        {   
                            StringBuilder sb = new StringBuilder();
                            sb.AppendFormat("Row {0}: ", i);
                            DataRow row = dt.Rows[i];
                            foreach(DataColumn column in dt.Columns)
                            {
                                sb.AppendFormat("[{0}]:{1}, ", column.ColumnName, row[column]);
                            }
                            // Removes the final ", " from the row text, as in the ignore-rule
                            // logging.
                            sb.Remove(sb.Length - 2, 2);
                            m_log.Error(sb.ToString());
                        }
                    }
                }
            }

            // False only when the bulk-copy block threw; the table build and Open either succeed
            // or throw.
            return result;
        }
        
        /// <summary>
        /// DDI watermark wrapper. updateLogWatermark swallows its own errors, so this neither
        /// returns a result nor throws for database failures.
        /// </summary>
        public void updateDDILogWatermark(long watermark)
        {
            updateLogWatermark(AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, watermark);
        }

        /// <summary>
        /// DDEI counterpart of the DDI watermark wrapper, with the same silent-failure behaviour.
        /// </summary>
        public void updateDDEILogWatermark(long watermark)
        {
            updateLogWatermark(AlmeZo.MileTia.RestfulServiceUtility.Category.DDEI, watermark);
        }

        /// <summary>
        /// Applies the DDI ignore rule with scope -1 over the connStr field. The userGuid argument
        /// is an empty string. The -1/0 result is discarded, but exceptions from ApplyIgnoreRule
        /// still propagate.
        /// </summary>
        public void ApplyIgnoreRuleOnDDI()
        {
            ApplyIgnoreRule(connStr, AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, -1, "");
        }

        /// <summary>
        /// Same as the DDI version for the DDEI category. A failure row in the result is only
        /// visible in the log.
        /// </summary>
        public void ApplyIgnoreRuleOnDDEI()
        {
            ApplyIgnoreRule(connStr, AlmeZo.MileTia.RestfulServiceUtility.Category.DDEI, -1, "");
        }

        /// <summary>
        /// Runs a parameterless procedure on the connStr field and returns ExecuteNonQuery's count.
        /// Errors are mapped the same way as in the other query methods.
        /// </summary>
        public int InitialTaggingWatermark()
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand command = new SqlCommand(SPs.sp_DDM_InitialTaggingWatermark, conn);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandTimeout = SQL_LONG_TIMEOUT;

                    conn.Open();
                    // Open is inside the try, so a connection failure reaches the general catch
                    // and is rethrown.
                    return command.ExecuteNonQuery();
                }
                catch (SqlException se)
                {
                    // Same -6/-3 mapping on SQL error numbers.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Collects each log's QueryExternalIP into one comma-separated string and asks the
        /// database for countries. It returns a dictionary from IP to country name. A NULL country
        /// becomes a null value, and IPs the procedure does not return are simply absent from the
        /// dictionary.
        /// </summary>
        public Dictionary<string, string> GetIPCountryInfo<T>(List<T> logs) where T : TaggableLog
        {
            Dictionary<string, string> returnData = new Dictionary<string, string>();

            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    // Logs with a null IP are skipped and duplicates are kept. An empty list, or
                    // one with only null IPs, sends an empty string.
                    StringBuilder IPLists = new StringBuilder();
                    foreach (T log in logs)
                    {
                        string ip = log.QueryExternalIP;
                        if (ip != null)
                        {
                            // A comma is added only before the second and later entries. Example:
                            // IPs A, null, B give "A,B".
                            if (IPLists.Length > 0)
                            {
                                IPLists.Append(",");
                            }
                            IPLists.Append(ip);
                        }
                    }

                    m_log.DebugFormat("Start to query IP location. IPs:[{0}]", IPLists.ToString());

                    SqlCommand command = new SqlCommand(SPs.sp_DDM_QueryIPCountries, conn);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandTimeout = SQL_LONG_TIMEOUT;
                    // The list is sent as one varchar(max) value; splitting it is up to the
                    // procedure.
                    command.Parameters.Add("@IPs", SqlDbType.VarChar, -1).Value = IPLists.ToString();

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(command);
                    da.Fill(dt);

                    foreach (DataRow row in dt.Rows)
                    {
                        // The IP column must be non-NULL for the string cast. If two rows share an
                        // IP, the later row's country wins.
                        returnData[(string)row["IP"]] = (row["CountryName"] == DBNull.Value) ? null : (string)row["CountryName"];
                    }

                    // The dictionary is new on every call and owned by the caller.
                    return returnData;
                }
                catch (SqlException se)
                {
                    // Same mapping as the other methods.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Queries product information for one log with the category fixed to DDI, and returns the
        /// column names mapped to their values as text. Every row writes the same keys, so with
        /// several rows the dictionary holds the last row's values. With no rows it comes back
        /// empty.
        /// </summary>
        public Dictionary<string, string> getProductInformation(string connStr, long logID, string userGuid)
        {
            Dictionary<string, string> returnData = new Dictionary<string, string>();

            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    m_log.DebugFormat("Get DDI product info with params: [{0}, {1}, {2}]", logID, AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, userGuid);

                    SqlCommand command = new SqlCommand(SPs.sp_DDM_QueryProductInfo, conn);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandTimeout = SQL_LONG_TIMEOUT;
                    // The ID is a BigInt here, whereas GetComments sends its log ID as an int.
                    command.Parameters.Add("@ID", SqlDbType.BigInt).Value = logID;
                    command.Parameters.Add("@Category", SqlDbType.Int).Value = AlmeZo.MileTia.RestfulServiceUtility.Category.DDI;
                    command.Parameters.Add("@UserGuid", SqlDbType.VarChar, -1).Value = userGuid;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(command);
                    da.Fill(dt);

                    // Each column value is logged as it is copied, bracketed by start and end
                    // marker lines.
                    m_log.Debug( "=====Start to dump Product Info=====");
                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (DataColumn column in dt.Columns)
                        {
                            m_log.DebugFormat("[{0}]: {1}", column.ColumnName, row[column.ColumnName]);
                            // DBNull becomes null, and any other value becomes its ToString text.
                            // Example: an int column holding 5 is stored as "5".
                            returnData[column.ColumnName] = (row[column.ColumnName] == DBNull.Value) ? null : row[column.ColumnName].ToString();
                        }
                    }
                    m_log.Debug("=====End to dump Product Info=====");

                    return returnData;
                }
                catch (SqlException se)
                {
                    // Same -6/-3 mapping.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }
        
        public JObject GetCustomizeColumnSetting(string connStr, string userGuid)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    
                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_QueryCustomizeColumnsSetting, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    comm.Parameters.Add("@userGUID", SqlDbType.VarChar, -1).Value = userGuid;
                    comm.Parameters.Add("@Category", SqlDbType.Int).Value = AlmeZo.MileTia.RestfulServiceUtility.Category.DDI;
                    // Always 1, so this read never sends a different flag value.
                    comm.Parameters.Add("@insertDefaultSettings", SqlDbType.Int).Value = 1;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    // An empty result throws IndexOutOfRangeException on Rows[0], and a NULL cell
                    // throws InvalidCastException. Both reach the general catch.
                    string settingStr = (string)dt.Rows[0][0];
                    m_log.DebugFormat("[Get Customize Column Setting]: User Guid: {0}, Category: {1}, Setting: {2}", userGuid, AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, settingStr);

                    // JObject.Parse throws JsonReaderException when the text is not a JSON object.
                    // That also goes through the general catch and is rethrown.
                    return JObject.Parse(settingStr);
                }
                catch (SqlException se)
                {
                    // Same SQL number mapping.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Stores a user's settings text for the DDI category and returns the first cell of the
        /// procedure's first result row as an int.
        /// </summary>
        public int SetCustomizeColumnSetting(string connStr, string userGuid, string settings)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    
                    SqlCommand command = new SqlCommand(SPs.sp_DDM_SetCustomColumnSetting, conn);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandTimeout = SQL_LONG_TIMEOUT;
                    command.Parameters.Add("@userGUID", SqlDbType.VarChar, -1).Value = userGuid;
                    command.Parameters.Add("@Category", SqlDbType.Int).Value = AlmeZo.MileTia.RestfulServiceUtility.Category.DDI;
                    // The settings text is sent as VarChar(max) without any JSON validation here.
                    command.Parameters.Add("@Value", SqlDbType.VarChar, -1).Value = settings;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(command);
                    da.Fill(dt);

                    // Convert.ToInt32 accepts numeric or numeric-text cells. A DBNull cell throws
                    // InvalidCastException, and an empty table throws IndexOutOfRangeException on
                    // Rows[0].
                    int returnValue = Convert.ToInt32(dt.Rows[0][0]);

                    m_log.DebugFormat("[Set Customize Column Setting]: User Guid: {0}, Category: {1}, Setting: {2}", userGuid, AlmeZo.MileTia.RestfulServiceUtility.Category.DDI, settings);

                    return returnValue;
                }
                catch (SqlException se)
                {
                    // Same mapping of SQL errors as the rest of the class.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        public int ResolveAll(string connStr, int category, int resolveState, string startDate, string endDate,
            bool getUnresolved, bool getResolved, bool getIgnored, bool getInvestigation, string criteria, string userGuid)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand command = new SqlCommand(SPs.sp_DDM_ApplyIgnoreRule, conn);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandTimeout = SQL_LONG_TIMEOUT;
                    command.Parameters.Add("@applyCategory", SqlDbType.Int).Value = category;
                    // Mode 2 is the fixed value this method uses. ApplyIgnoreRule passes the
                    // caller's scope instead.
                    command.Parameters.Add("@applyMode", SqlDbType.Int).Value = 2;
                    // The dates go in as plain input parameters. Empty strings are not converted
                    // to null here.
                    command.Parameters.Add("@startDate", SqlDbType.VarChar, -1).Value = startDate;
                    command.Parameters.Add("@endDate", SqlDbType.VarChar, -1).Value = endDate;
                    command.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    command.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    command.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    command.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    // The caller's criteria is sent under the name @onceCriteria, not @criteria as
                    // in the search methods.
                    command.Parameters.Add("@onceCriteria", SqlDbType.NVarChar, -1).Value = criteria;
                    // resolveState travels as @markAs. No range check is done here.
                    command.Parameters.Add("@markAs", SqlDbType.Int).Value = resolveState;
                    command.Parameters.Add("@userGuid", SqlDbType.VarChar, -1).Value = userGuid;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(command);
                    da.Fill(dt);

                    foreach (DataRow row in dt.Rows)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("[DDM] Resolve all failed. ");
                        foreach (DataColumn column in dt.Columns)
                        {
                            sb.AppendFormat("{0}: {1}, ", column.ColumnName, row[column.ColumnName]);
                        }
                        // Trims the trailing ", " from each failure line, as in ApplyIgnoreRule.
                        sb.Remove(sb.Length - 2, 2);
                        m_log.Error(sb.ToString());
                    }

                    // The result depends only on whether any row was returned.
                    return (dt.Rows.Count == 0) ? 0 : -1;
                }
                catch (SqlException se)
                {
                    // Same -6/-3 mapping.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }
        
        /// <summary>
        /// Writes a category's watermark through the connStr field. Every exception, including a
        /// failed Open, is caught and only logged, so callers cannot tell whether the update
        /// happened.
        /// </summary>
        private void updateLogWatermark(int category, long watermark)
        {
            m_log.DebugFormat("[DDM]Update watermark. Category: {0}, Watermark: {1}", category, watermark);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_UpdateTaggedLogWatermark, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    // The watermark is sent as BigInt, which matches its long type.
                    comm.Parameters.Add("@watermark", SqlDbType.BigInt).Value = watermark;

                    conn.Open();
                    comm.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[DDM]Update watermark failed: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Uses the connStr argument, not the field, so ApplyIgnoreRule disables the rule on the
        /// same database it was applying it to. All errors are logged and swallowed, so a failed
        /// disable never replaces the exception being handled by the caller.
        /// </summary>
        private void DisableFailedIgnoreRule(string connStr, int category)
        {
            m_log.DebugFormat("[DDM]Disable failed ignore rule. Category: {0}", category);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_DisableFailedIgnoreRule, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;

                    conn.Open();
                    comm.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[DDM]Fail to disable ignore rule: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Shared by the typed batch methods. It sends the category, the divide value and an
        /// optional maxID, then builds one object per result row from the runtime type of sample.
        /// The sample's own field values are never read. The list is in result-set order and is
        /// empty when no rows return.
        /// </summary>
        private List<T> getUntaggedLogByBatch<T>(T sample, int category, int divide, long? maxID) where T : TaggableLog
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);

                    SqlCommand comm = new SqlCommand(SPs.sp_DDM_QueryUntaggedLogByBatch, conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = SQL_LONG_TIMEOUT;
                    comm.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    comm.Parameters.Add("@divide", SqlDbType.Int).Value = divide;

                    // A null maxID leaves @maxID out of the call. Any value, including 0, is sent.
                    if (maxID != null)
                    {
                        comm.Parameters.Add("@maxID", SqlDbType.BigInt).Value = maxID;
                    }

                    conn.Open();
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(comm);
                    da.Fill(dt);

                    List<T> logs = new List<T>();
                    foreach (DataRow row in dt.Rows)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor on the
                        // sample's runtime type, or it throws MissingMethodException. A subclass
                        // sample yields instances of that subclass, cast to T.
                        T log = (T)Activator.CreateInstance(sample.GetType());
                        // Each new instance receives its row through transform before it is added
                        // to the list.
                        log.transform(row);
                        logs.Add(log);
                    }

                    return logs;
                }
                catch (SqlException se)
                {
                    // Same mapping as elsewhere, but these log lines carry the "[DDM]" prefix.
                    m_log.ErrorFormat("[DDM]SQL Exception(no:{0}), {1}", se.Number, se.Message);

                    switch (se.Number)
                    {
                        case -2:
                            {
                                throw new RestfulServiceException(DB_UNAVAILABLE, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            {
                                throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                            }
                        default:
                            {
                                if ((se.Number >= 241) && (se.Number <= 248))
                                {
                                    throw new RestfulServiceException(DB_OPERATION_FAIL, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.EDB_UNAVAILABLE));
                                }
                                else
                                {
                                    throw se;
                                }
                            }
                    }
                }
                catch (Exception e)
                {
                    // Non-SQL failures, such as a missing constructor or an error in transform,
                    // are logged and rethrown unchanged.
                    m_log.ErrorFormat("[DDM][{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }
    }
}
