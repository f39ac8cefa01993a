/*
 * Runs SQL Server stored procedures, plus one plain text query, that serve an email detection
 * view. They cover chunked and paged smart searches, an unpaged export, a field-filtered search,
 * row detail, product information, per-user column settings and the largest log ID. Each query
 * method opens its own SqlConnection, binds input and output parameters, fills a DataTable or
 * DataSet, reads the output parameters back after the fill, and passes the rows to Helper, which
 * writes the JSON result the caller passed by ref. Every method maps SqlException numbers the same
 * way: timeouts and a fixed set of error numbers become RestfulServiceException, and other errors
 * are logged and rethrown. Comments are forwarded to WebDetectionViewDataProvider under the DDEI
 * category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Every method that reads an instance field reads only connStr, and no method writes one, so
    /// one instance can serve repeated calls. Most methods take their connection string as an
    /// argument; only GetMaximumID uses the field.
    /// </summary>
    public class EmailDetectionViewDataProvider
    {
        /// <summary>
        /// Command timeout in seconds, applied to every command in this class. 240 seconds is four
        /// minutes, against the SqlCommand default of 30 seconds. When it is exceeded, SqlClient
        /// raises error number -2, which the catch blocks turn into CommandTimeoutError.
        /// </summary>
        private const int SQL_LONG_TIMEOUT = 240;
        /// <summary>
        /// One static logger is shared by all instances. Methods log their own name through
        /// reflection rather than through a literal string.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(EmailDetectionViewDataProvider));

        /// <summary>
        /// Read only by GetMaximumID. It stays null when the parameterless constructor is used, so
        /// GetMaximumID needs an instance built with the string constructor.
        /// </summary>
        string connStr;
        /// <summary>
        /// Leaves connStr null. That is enough for every method except GetMaximumID, because the
        /// others take their connection string as a parameter.
        /// </summary>
        public EmailDetectionViewDataProvider()
        { 
        }
        /// <summary>
        /// Chains to the parameterless constructor, which does nothing, and then stores the
        /// connection string for GetMaximumID.
        /// </summary>
        public EmailDetectionViewDataProvider(string connStr)
            : this()
        { 
            this.connStr = connStr;
        }
        /// <summary>
        /// The connStr parameter shadows the field, so the stored connection string plays no part
        /// here. logIDs and comment are handed on unparsed, and the return value is whatever the
        /// web provider returns.
        /// </summary>
        public int AddComment(string connStr, string logIDs, string comment, string userGuid)
        { 
            // A fresh provider is created per call, and the connection string travels as an
            // argument rather than through the constructor.
            WebDetectionViewDataProvider webDataProvider = new WebDetectionViewDataProvider();

            // The DDEI enum value is cast to int so the shared comment routine files the comment
            // under this category.
            return webDataProvider.AddComment(connStr, (int)Category.DDEI, logIDs, comment, userGuid);
        }
        /// <summary>
        /// Returns one chunk of a smart search. On success, startDate and endDate are overwritten
        /// with the values the procedure hands back, and jsonResult is filled by Helper. maxID is
        /// not passed by ref, so an updated ID from the procedure reaches only the JSON metadata,
        /// never the caller's variable.
        /// </summary>
        public void GetEmailDetectionViewByChunkSmartSearch(string connStr, int timeRangeInHours, int pageSize, ref string startDate, ref string endDate, bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int maxID, int offset, int mode, ref JObject jsonResult, string userGUID)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    // Uses the same V2 procedure as Export; the two differ only in which
                    // parameters are bound and in @queryMode.
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_MailDetectionView_SmartSearchV2, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    // @timeRange is bound only for a positive value. When the value is zero or
                    // negative the parameter is omitted, and the caller's explicit startDate and
                    // endDate are sent instead (see the date parameters below). Example: 24 binds
                    // @timeRange = 24 and leaves both dates without a value, while 0 omits
                    // @timeRange and sends the given dates.
                    if (timeRangeInHours > 0)
                    {
                        sqlCommand.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    }
                    sqlCommand.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;
                    sqlCommand.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    sqlCommand.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    sqlCommand.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    sqlCommand.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    // Size -1 maps to nvarchar(max), so a long criteria string is passed whole.
                    sqlCommand.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    sqlCommand.Parameters.Add("@queryMode", SqlDbType.Int).Value = mode;

                    // The user GUID is bound only by the V2 procedure calls (this method and
                    // Export). GetEmailDetectionViewBySmartSearch does not send it.
                    sqlCommand.Parameters.Add("@userGuid", SqlDbType.NVarChar,-1).Value = userGUID;
                    
                    // @offset is bound only when replaying the next page. In any other mode the
                    // offset argument is ignored.
                    if (mode == (int)DataProvider.QueryMode.PlaybackNextPage)
                    {
                        sqlCommand.Parameters.Add("@offset", SqlDbType.Int).Value = offset;
                    }

                    // Output-only parameter. Its value exists only after all result sets have been
                    // read, which is why it is read after Fill.
                    SqlParameter outputIdParam = new SqlParameter("@totalCount", SqlDbType.Int);
                    outputIdParam.Direction = ParameterDirection.Output;

                    // Output-only parameter of type varchar(max); its value is passed through to
                    // the JSON metadata.
                    SqlParameter serverLocalTimeParam = new SqlParameter("@serverLocalTime", SqlDbType.VarChar, -1);
                    serverLocalTimeParam.Direction = ParameterDirection.Output;

                    // InputOutput lets a single parameter carry the caller's date in and bring
                    // back the date the procedure actually used.
                    SqlParameter startDateParam = new SqlParameter("@startDate", SqlDbType.VarChar, -1);
                    startDateParam.Direction = ParameterDirection.InputOutput;
                    // With a positive time range the caller's date is not sent, but the returned
                    // value still overwrites the ref argument later.
                    startDateParam.Value = ((timeRangeInHours > 0) ? null : startDate);

                    SqlParameter endDateParam = new SqlParameter("@endDate", SqlDbType.VarChar, -1);
                    endDateParam.Direction = ParameterDirection.InputOutput;
                    endDateParam.Value = ((timeRangeInHours > 0) ? null : endDate);

                    // InputOutput parameter. When maxID is zero or negative, Value stays unset so
                    // no ID is supplied. Example: a first chunk with maxID = 0 sends nothing, and
                    // if the procedure returns 5123, that number is placed in the metadata.
                    SqlParameter maxIDParam = new SqlParameter("@maxID", SqlDbType.Int);
                    maxIDParam.Direction = ParameterDirection.InputOutput;
                    if (maxID > 0)
                        maxIDParam.Value = maxID;


                    // SqlClient matches stored procedure parameters by name, so the order in which
                    // they are added does not matter.
                    sqlCommand.Parameters.Add(outputIdParam);
                    sqlCommand.Parameters.Add(serverLocalTimeParam);
                    sqlCommand.Parameters.Add(startDateParam);
                    sqlCommand.Parameters.Add(endDateParam);
                    sqlCommand.Parameters.Add(maxIDParam);
                    
                    // The connection is opened before Fill, so Fill leaves it open; it is closed
                    // when the using block disposes it.
                    conn.Open();

                    // The DataSet collects every result set. The four tables start empty, so
                    // Helper still receives non-null tables when the procedure returns none.
                    DataSet datatable = new DataSet();
                    DataTable rootTable = new DataTable();
                    DataTable customizedData = new DataTable();
                    DataTable customizedUpdateTime = new DataTable();
                    DataTable granularity = new DataTable();

                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    // Fill reads all result sets to the end, and only after that are the output
                    // and InputOutput parameter values available.
                    dataAdapter.Fill(datatable);
                    // Tables are taken by position: rows, customized data, customized update time
                    // and granularity. The procedure must therefore return them in this order, and
                    // all four together.
                    if (datatable.Tables.Count > 0)
                    { 
                        rootTable = datatable.Tables[0];
                        customizedData = datatable.Tables[1];
                        customizedUpdateTime = datatable.Tables[2];
                        granularity = datatable.Tables[3];
                    }

                    // The unboxing cast requires the procedure to assign @totalCount. A DBNull
                    // value there would raise InvalidCastException, which is handled by the
                    // general catch.
                    int totalCount = (int)outputIdParam.Value;
                    string serverLocalTime = (string)serverLocalTimeParam.Value;
                    // The caller's ref variables are replaced here, so after the call they hold
                    // the procedure's dates even if a time range was used instead of dates.
                    startDate = (string)startDateParam.Value;
                    endDate = (string)endDateParam.Value;
                    // When the procedure returns no ID, the incoming maxID stays in place and is
                    // what the metadata reports.
                    if (maxIDParam.Value != System.DBNull.Value)
                        maxID = (int)maxIDParam.Value;

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageSize({3}), serverLocalTime({4}), maxID({5})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), pageSize.ToString(), serverLocalTime.ToString(),maxID.ToString());

                    // The metadata is gathered as strings keyed by name and passed to Helper
                    // alongside the tables. Example: a total of 1500 rows with pageSize 50 gives
                    // "1500" and "50".
                    Dictionary<string, string> info = new Dictionary<string, string>();
                    info["totalCount"] = totalCount.ToString();
                    info["startDate"] = startDate.ToString();
                    info["endDate"] = endDate.ToString();
                    info["pageSize"] = pageSize.ToString();
                    info["serverLocalTime"] = serverLocalTime.ToString();
                    info["maxID"] = maxID.ToString();
                    
                    // Helper receives the four tables and the metadata and writes into the
                    // caller's JObject by reference. This method itself returns nothing.
                    Helper.generateCustomizedData(rootTable, info, customizedData, customizedUpdateTime, granularity, ref jsonResult);

                }
                catch (SqlException se)
                {
                    // The original number and message are logged before any mapping, because the
                    // RestfulServiceException thrown below carries only a generic payload.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    // Exceptions thrown from inside this catch are not caught by the catch
                    // (Exception) clause below, because sibling catch clauses never handle
                    // exceptions raised in another catch.
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                    // Because of SQL_LONG_TIMEOUT, this case is reached after four
                                    // minutes of waiting. It is reported with CommandTimeoutError
                                    // but with the same DataBaseError JSON payload as the other
                                    // mapped errors.
                                    throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        // These numbers and 8115 all map to SQLReturnCodeError with the
                        // DataBaseError payload.
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            // The bounds are inclusive. Example: 242 maps to SQLReturnCodeError,
                            // while 249 falls through and is rethrown unchanged.
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            // Any unlisted SqlException leaves the method as is, after only the
                            // single log line above.
                            throw se;
                    }
                }
                catch (Exception e)
                {
                    // Handles exceptions that are not SQL exceptions, such as a failed cast on an
                    // output parameter or a missing table index. They are logged with the method
                    // name and then rethrown.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Older paging by page index, against the non-V2 procedure. Here timeRange is always
        /// bound, even when zero, and neither a user GUID nor a max ID is sent. The ref dates are
        /// overwritten with the procedure's values just as in the chunked search.
        /// </summary>
        public void GetEmailDetectionViewBySmartSearch(string connStr, int timeRangeInHours, int pageIndex, int pageSize, ref string startDate, ref string endDate, bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int playbackTotalCount, int mode, ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();
            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_MailDetectionView_SmartSearch, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    // Unlike the chunked search, the time range is always sent, so the procedure
                    // also receives a value of zero.
                    sqlCommand.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    sqlCommand.Parameters.Add("@pageIndex", SqlDbType.Int).Value = pageIndex;
                    sqlCommand.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;
                    sqlCommand.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    sqlCommand.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    sqlCommand.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    sqlCommand.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    sqlCommand.Parameters.Add("@criteria", SqlDbType.NVarChar,-1).Value = criteria;
                    sqlCommand.Parameters.Add("@queryMode", SqlDbType.Int).Value = mode;
                    // Logs the mode, the replay total and the criteria before the call, so a
                    // failing query can be matched to its inputs.
                    m_log.DebugFormat("queryMode({0}), playbackTotalCount({1}), criteria({2})", mode.ToString(), playbackTotalCount.ToString(), criteria.ToString());

                    SqlParameter outputIdParam = new SqlParameter("@totalCount", SqlDbType.Int);
                    outputIdParam.Direction = ParameterDirection.Output;

                    SqlParameter serverLocalTimeParam = new SqlParameter("@serverLocalTime", SqlDbType.VarChar,-1);
                    serverLocalTimeParam.Direction = ParameterDirection.Output;

                    SqlParameter startDateParam = new SqlParameter("@startDate", SqlDbType.VarChar, -1);
                    startDateParam.Direction = ParameterDirection.InputOutput;
                    // An empty string is turned into no value rather than sent as an empty date
                    // string; any other text, including whitespace, is sent as is.
                    startDateParam.Value = ((startDate == String.Empty) ? null : startDate);

                    SqlParameter endDateParam = new SqlParameter("@endDate", SqlDbType.VarChar, -1);
                    endDateParam.Direction = ParameterDirection.InputOutput;
                    endDateParam.Value = ((endDate == String.Empty) ? null : endDate);

                    sqlCommand.Parameters.Add(outputIdParam);
                    sqlCommand.Parameters.Add(serverLocalTimeParam);
                    sqlCommand.Parameters.Add(startDateParam);
                    sqlCommand.Parameters.Add(endDateParam);

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    // Fill into a single DataTable keeps only the first result set; any later sets
                    // the procedure returns are dropped.
                    dataAdapter.Fill(datatable);

                    int totalCount = (int)outputIdParam.Value;

                    
                    // When replaying the next page, the caller's total replaces the procedure's
                    // count. Example: the first page reports 800 rows, the caller passes 800 back
                    // on later pages, and whatever count the procedure returns then is ignored.
                    if(mode  == (int)DataProvider.QueryMode.PlaybackNextPage)
                        totalCount = playbackTotalCount;

                    string serverLocalTime = (string)serverLocalTimeParam.Value;
                    startDate = (string)startDateParam.Value;
                    endDate = (string)endDateParam.Value;

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageIndex({3}), pageSize({4}), serverLocalTime({5})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), pageIndex.ToString(), pageSize.ToString(), serverLocalTime.ToString());
                    // This overload receives the table and each paging value as a separate
                    // argument, not through a metadata dictionary.
                    Helper.generateData(datatable, totalCount, startDate, endDate, pageIndex, pageSize, serverLocalTime, ref jsonResult);

                }
                catch (SqlException se)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                    throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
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
        /// Runs the V2 search in Export mode with pageSize 0 and no time range or offset. The dates
        /// are sent exactly as given, even when empty, unlike the other search methods. The
        /// returned dates overwrite the ref arguments, but the total count and server time are only
        /// logged, never returned.
        /// </summary>
        public void Export(string connStr,  ref string startDate, ref string endDate, bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string criteria, int maxID, ref JObject jsonResult, string userGUID)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();
            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_MailDetectionView_SmartSearchV2, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    // The export always sends 0 here, whatever page size the view uses elsewhere.
                    sqlCommand.Parameters.Add("@pageSize", SqlDbType.Int).Value = 0;
                    sqlCommand.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    sqlCommand.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    sqlCommand.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    sqlCommand.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    sqlCommand.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    // The mode is fixed, so a caller cannot switch this method into a paged mode.
                    sqlCommand.Parameters.Add("@queryMode", SqlDbType.Int).Value = (int)DataProvider.QueryMode.Export;

                    sqlCommand.Parameters.Add("@userGuid", SqlDbType.NVarChar, -1).Value = userGUID;

                    SqlParameter outputIdParam = new SqlParameter("@totalCount", SqlDbType.Int);
                    outputIdParam.Direction = ParameterDirection.Output;

                    SqlParameter serverLocalTimeParam = new SqlParameter("@serverLocalTime", SqlDbType.VarChar, -1);
                    serverLocalTimeParam.Direction = ParameterDirection.Output;

                    SqlParameter startDateParam = new SqlParameter("@startDate", SqlDbType.VarChar, -1);
                    startDateParam.Direction = ParameterDirection.InputOutput;
                    // There is no empty-to-null conversion here, so an empty startDate is sent as
                    // an empty string.
                    startDateParam.Value = startDate;

                    SqlParameter endDateParam = new SqlParameter("@endDate", SqlDbType.VarChar, -1);
                    endDateParam.Direction = ParameterDirection.InputOutput;
                    endDateParam.Value = endDate;

                    SqlParameter maxIDParam = new SqlParameter("@maxID", SqlDbType.Int);
                    maxIDParam.Direction = ParameterDirection.InputOutput;
                    // As in the chunked search, a positive maxID is sent and a zero or negative
                    // one leaves the parameter without a value.
                    if (maxID > 0)
                       maxIDParam.Value = maxID;

                    sqlCommand.Parameters.Add(outputIdParam);
                    sqlCommand.Parameters.Add(serverLocalTimeParam);
                    sqlCommand.Parameters.Add(startDateParam);
                    sqlCommand.Parameters.Add(endDateParam);
                    sqlCommand.Parameters.Add(maxIDParam);

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    // Only the first result set is kept, because the target is a DataTable.
                    dataAdapter.Fill(datatable);

                    int totalCount = (int)outputIdParam.Value;
                    string serverLocalTime = (string)serverLocalTimeParam.Value;
                    startDate = (string)startDateParam.Value;
                    endDate = (string)endDateParam.Value;
                    // The ID read back here is used only in the log line, because maxID is a
                    // by-value parameter.
                    if (maxIDParam.Value != System.DBNull.Value)
                        maxID = (int)maxIDParam.Value;

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), serverLocalTime({3}), maxID({4})", totalCount.ToString(), startDate.ToString(), endDate.ToString(), serverLocalTime.ToString(),maxID.ToString());

                    // This overload receives rows only; no totals or dates from the procedure go
                    // into jsonResult.
                    Helper.generateData(datatable, ref jsonResult);

                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    { 
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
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
        /// Field-filtered search. Each optional filter is bound only when it differs from its
        /// sentinel: an empty string for text fields and -1 for rfc and mailRating. Any filter not
        /// bound is left to the procedure's default. The ref dates follow the same empty-to-null
        /// rule as the paged smart search.
        /// </summary>
        public void GetEmailDetectionView(string connStr, int timeRangeInHours, int pageIndex, int pageSize, ref string startDate, ref string endDate, bool getResolved, bool getUnresolved, bool getIgnored, bool getInvestigation, string overallScore, string loggedBy, string sender, string headerFrom, string recipient, string headerTo, string subject, string peerIpAddress, string reverseDNS, string destinationlocation, int rfc, string ipRating, string urlRating, string fileRating, int mailRating, ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();

            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_MailDetectionView, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    sqlCommand.Parameters.Add("@timeRange", SqlDbType.Int).Value = timeRangeInHours;
                    sqlCommand.Parameters.Add("@pageIndex", SqlDbType.Int).Value = pageIndex;
                    sqlCommand.Parameters.Add("@pageSize", SqlDbType.Int).Value = pageSize;
                    sqlCommand.Parameters.Add("@unresolved", SqlDbType.Bit).Value = getUnresolved;
                    sqlCommand.Parameters.Add("@resolved", SqlDbType.Bit).Value = getResolved;
                    sqlCommand.Parameters.Add("@ignorance", SqlDbType.Bit).Value = getIgnored;
                    sqlCommand.Parameters.Add("@investigation", SqlDbType.Bit).Value = getInvestigation;
                    // overallScore, loggedBy and the three ratings are compared without Trim, so a
                    // whitespace-only value is still sent. The free-text fields below are trimmed
                    // only for the emptiness test and are sent untrimmed. Example: a sender of "
                    // a@b " is sent as " a@b ", while "   " is omitted.
                    if (overallScore != String.Empty)
                    {
                        m_log.DebugFormat("overallScore({0})", overallScore.ToString());
                        // Fixed sizes (32, 64, 40, 1024, 128) set the declared length of each
                        // parameter. SqlClient cuts off longer input values at that size.
                        sqlCommand.Parameters.Add("@overallScore", SqlDbType.NVarChar, 32).Value = overallScore;
                    }
                    if (loggedBy != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@loggedBy", SqlDbType.NVarChar, 64).Value = loggedBy;
                    }
                    // Calling Trim on a null string throws, so a null must never be passed for
                    // these text filters; an empty string is the way to skip them.
                    if (sender.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@sender", SqlDbType.NVarChar, -1).Value = sender;
                    }
                    if (headerFrom.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@headerFrom", SqlDbType.NVarChar, -1).Value = headerFrom;
                    }
                    if (recipient.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@recipient", SqlDbType.NVarChar, -1).Value = recipient;
                    }
                    if (headerTo.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@headerTo", SqlDbType.NVarChar, -1).Value = headerTo;
                    }
                    if (subject.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@subject", SqlDbType.NVarChar, -1).Value = subject;
                    }
                    if (peerIpAddress.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@peerIpAddress", SqlDbType.NVarChar, 40).Value = peerIpAddress;
                    }
                    if (reverseDNS.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@reverseDNS", SqlDbType.NVarChar, 1024).Value = reverseDNS;
                    }
                    if (destinationlocation.Trim() != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@destinationlocation", SqlDbType.NVarChar, 128).Value = destinationlocation;
                    }
                    // -1 means "no RFC filter"; any other value, including 0, is sent.
                    if (rfc != -1)
                    {
                        sqlCommand.Parameters.Add("@RFC", SqlDbType.Int).Value = rfc;
                    }
                    if (ipRating != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@ipRating", SqlDbType.NVarChar, 32).Value = ipRating;
                    }
                    if (urlRating != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@urlRating", SqlDbType.NVarChar, 32).Value = urlRating;
                    }
                    if (fileRating != String.Empty)
                    {
                        sqlCommand.Parameters.Add("@fileRating", SqlDbType.NVarChar, 32).Value = fileRating;
                    }
                    // -1 means "no mail rating filter"; any other value, including 0, is sent.
                    if (mailRating != -1)
                    {
                        sqlCommand.Parameters.Add("@mailRating", SqlDbType.Int).Value = mailRating;
                    }
                    
                    SqlParameter outputIdParam = new SqlParameter("@totalCount", SqlDbType.Int);
                    outputIdParam.Direction = ParameterDirection.Output;

                    SqlParameter serverLocalTimeParam = new SqlParameter("@serverLocalTime", SqlDbType.VarChar,-1);
                    serverLocalTimeParam.Direction = ParameterDirection.Output;

                    SqlParameter startDateParam = new SqlParameter("@startDate", SqlDbType.VarChar, -1);
                    startDateParam.Direction = ParameterDirection.InputOutput;
                    // An empty startDate is not sent as a value, and the procedure's returned date
                    // still overwrites the ref argument afterwards.
                    startDateParam.Value = ((startDate == String.Empty) ? null : startDate);

                    SqlParameter endDateParam = new SqlParameter("@endDate", SqlDbType.VarChar, -1);
                    endDateParam.Direction = ParameterDirection.InputOutput;
                    endDateParam.Value = ((endDate == String.Empty) ? null : endDate);

                    sqlCommand.Parameters.Add(outputIdParam);
                    sqlCommand.Parameters.Add(serverLocalTimeParam);
                    sqlCommand.Parameters.Add(startDateParam);
                    sqlCommand.Parameters.Add(endDateParam);

                    conn.Open();
                    DataSet ds = new DataSet();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    // Tables 0 to 2 are read by index with no count check, so the procedure must
                    // return at least three result sets: rows, customized data and customized
                    // update time.
                    dataAdapter.Fill(ds);
                    datatable = ds.Tables[0];
                    DataTable customizedData = ds.Tables[1];
                    DataTable customizedUpdateTime = ds.Tables[2];

                    // As with the other searches, the output values are only readable after Fill
                    // has consumed every result set.
                    int totalCount = (int)outputIdParam.Value;
                    string serverLocalTime = (string)serverLocalTimeParam.Value;
                    startDate = (string)startDateParam.Value;
                    endDate = (string)endDateParam.Value;

                    m_log.DebugFormat("totalCount({0}), startDate({1}), endDate({2}), pageIndex({3}), pageSize({4}), serverLocalTime({5})", totalCount.ToString(),startDate.ToString(), endDate.ToString(), pageIndex.ToString(), pageSize.ToString(), serverLocalTime.ToString());
                    // This overload takes the paging values individually, together with the two
                    // extra tables; no granularity table is used here.
                    Helper.generateCustomizedData(datatable, totalCount, startDate, endDate, pageIndex, pageSize, serverLocalTime, customizedData, customizedUpdateTime, ref jsonResult);

                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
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
        /// Fetches the detail rows for a single instance ID and type, and returns them through a
        /// JArray instead of a JObject.
        /// </summary>
        public void GetEmailDetectionViewDetail(string connStr, string instanceID, int type, ref JArray jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();

            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_MailDetectionViewDetail, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    // The instance ID is sent as varchar(max) text without parsing, so its format
                    // is checked only by the procedure.
                    sqlCommand.Parameters.Add("@instanceID", SqlDbType.VarChar, -1).Value = instanceID;
                    sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = type;

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    // Only the first result set is kept, because the target is a single DataTable.
                    dataAdapter.Fill(datatable);

                    // This overload writes the rows into the caller's JArray by reference.
                    Helper.generateData(datatable, ref jsonResult);
                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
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
        /// Returns the largest ID in the detection log table, or 0 when the table is empty. This is
        /// the only method that relies on the connection string stored by the constructor.
        /// </summary>
        public long GetMaximumID()
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            long value = 0;
            DataTable datatable = new DataTable();

            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    // A plain text query with no parameters; MAX over a table always produces
                    // exactly one row.
                    SqlCommand sqlCommand = new SqlCommand("SELECT MAX(ID) AS ID FROM tb_MessageDetectionlog", conn);
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    dataAdapter.Fill(datatable);

                    // For an empty table, MAX yields a single NULL, so Rows[0] exists and maps to
                    // 0. Convert.ToInt64 accepts either an int or a bigint column.
                    value = (datatable.Rows[0]["ID"] == System.DBNull.Value) ? 0 : Convert.ToInt64(datatable.Rows[0]["ID"]);
                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
                    }
                    
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }
            // Reached only when no exception was thrown, since every catch path ends in a throw.
            return value;
        }

        /// <summary>
        /// Turns the procedure's product information rows into a dictionary of column name to text.
        /// A DBNull cell becomes a null entry, and zero rows give an empty dictionary. With several
        /// rows, later rows overwrite earlier ones for the same column, so the last row wins.
        /// </summary>
        public Dictionary<String, String> getProductInformation(String connStr, long logID, String userGuid)
        {
            Dictionary<String, String> productInfo = new Dictionary<string, string>();

            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();

            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    m_log.DebugFormat("Get DDEI product info with params: [{0}, {1}, {2}]", logID, Category.DDI, userGuid);

                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_QueryProductInfo, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    // BigInt matches the long logID, so IDs above the int range are passed without
                    // loss.
                    sqlCommand.Parameters.Add("@ID", SqlDbType.BigInt).Value = logID;
                    sqlCommand.Parameters.Add("@Category", SqlDbType.Int).Value = Category.DDEI;
                    sqlCommand.Parameters.Add("@UserGuid", SqlDbType.VarChar,-1).Value = userGuid;

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    dataAdapter.Fill(datatable);

                    m_log.Debug("=====Start to dump Product Info=====");
                    // Each cell is logged as it is copied, so the debug log holds the full raw
                    // result even when later rows overwrite earlier dictionary entries.
                    foreach (DataRow myRow in datatable.Rows)
                    {
                        foreach (DataColumn myColumn in datatable.Columns)
                        {
                            m_log.DebugFormat("[{0}]: {1}", myColumn.ColumnName, myRow[myColumn.ColumnName]);
                            // Assigning through the indexer adds the key or replaces it, so a
                            // repeated column name never raises a duplicate-key error.
                            productInfo[myColumn.ColumnName] = (myRow[myColumn.ColumnName] == System.DBNull.Value) ? null : myRow[myColumn.ColumnName].ToString();
                        }
                    }
                    m_log.Debug("=====End to dump Product Info=====");
                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
                    }
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }

            return productInfo;
        }

        /// <summary>
        /// Reads the user's column layout as one JSON string, taken from the first cell of the
        /// first row, and parses it into a JObject. The return happens inside the using block, so
        /// the connection is still disposed. A missing row, a DBNull cell or invalid JSON all end
        /// up in the general catch and are rethrown.
        /// </summary>
        public JObject GetCustomizeColumnSetting(string connStr, String userGuid)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();
            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_QueryCustomizeColumnsSetting, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    sqlCommand.Parameters.Add("@userGUID", SqlDbType.VarChar, -1).Value = userGuid;
                    sqlCommand.Parameters.Add("@Category", SqlDbType.Int).Value = Category.DDEI;
                    // This method always passes 1 here.
                    sqlCommand.Parameters.Add("@insertDefaultSettings", SqlDbType.Int).Value = 1;

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    dataAdapter.Fill(datatable);

                    // Rows[0] on an empty result throws IndexOutOfRangeException, and casting a
                    // DBNull cell to String throws InvalidCastException. Both are handled by the
                    // general catch.
                    String result = (String)datatable.Rows[0][0];
                    m_log.DebugFormat("[Get Customize Column Setting]: User Guid: {0}, Category: {1}, Setting: {2}", userGuid, Category.DDI, result);
                    // JObject.Parse accepts only a JSON object; an array or other token at the top
                    // level raises JsonReaderException.
                    return JObject.Parse(result);
                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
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
        /// Stores the caller's settings string as given, with no JSON validation here, and returns
        /// the integer in the first cell of the first row the procedure returns.
        /// </summary>
        public int SetCustomizeColumnSetting(string connStr, string userGuid, string settings)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            DataTable datatable = new DataTable();
            String sqlConnectionString = connStr;
            using (SqlConnection conn = new SqlConnection(sqlConnectionString))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCommand = new SqlCommand(SPs.sp_DDM_SetCustomColumnSetting, conn);
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandTimeout = SQL_LONG_TIMEOUT;
                    sqlCommand.Parameters.Add("@userGUID", SqlDbType.VarChar, -1).Value = userGuid;
                    sqlCommand.Parameters.Add("@Category", SqlDbType.Int).Value = Category.DDEI;
                    // The settings string is sent as varchar(max), so its length is not limited by
                    // the parameter.
                    sqlCommand.Parameters.Add("@Value", SqlDbType.VarChar, -1).Value = settings;

                    conn.Open();
                    datatable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCommand);
                    dataAdapter.Fill(datatable);

                    // Convert.ToInt32 accepts int, bigint, decimal or numeric-string cells. A
                    // DBNull cell or an empty result throws, and the error is caught and rethrown
                    // below.
                    int result = Convert.ToInt32(datatable.Rows[0][0]);
                    m_log.DebugFormat("[Set Customize Column Setting]: User Guid: {0}, Category: {1}, Setting: {2}", userGuid, Category.DDI, settings);

                    return result;
                }
                catch (SqlException se)
                {
                    // Uses the same error number mapping as the search methods above.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", se.Number, se.Message);
                    switch (se.Number)
                    {
                        case -2: //*** SQL Server Timeout ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.CommandTimeoutError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                        case 220:
                        case 232:
                        case 3606:
                        case 8115: //*** Arithmetic overflow error converting expression to data type int. ***
                            throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                        default:
                            if (se.Number >= 241 && se.Number <= 248) //*** Conversion failed when converting date and/or time from character string. ***
                            {
                                throw new RestfulServiceException((int)RestServiceErrorCodeAdapter.SQLReturnCodeError, RestServiceReturnCode.DataBaseError.ConvertReturnCodeToJson());
                            }
                            throw se;
                    }
                }
                catch (Exception e)
                {
                    // Logs the failure with the method name before rethrowing, matching the
                    // handling in every other method of the class.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
            }

        }
    }
}
