/*
 * Runs four stored procedures for ignore rules, one per public method: Create inserts a rule and
 * reads back its ID and creation time, ReadAll turns the query result into JSON, and Delete and
 * Update return how many rows they touched. Each call opens and disposes its own SqlConnection, so
 * the methods share only the static logger and the timeout constant and need no call order. Every
 * method translates SQL errors the same way: listed error numbers become a RestfulServiceException
 * with a DB_ERROR body, and anything else is logged and rethrown.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using log4net;

using Newtonsoft.Json.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;

namespace AlmeZo.MileTia.RestfulServiceUtility {
    /// <summary>
    /// Holds no instance state, since its only fields are static, so every instance behaves the
    /// same.
    /// </summary>
    public class IgnoreRuleDataProvider {

        public IgnoreRuleDataProvider() { }

        /* @return int: the new record active Id */
        public int Create(string connStr,
                           int category,
                           bool enabled,
                           string criteria,
                           int status,
                           string userGuid,
                           string comment,
                           int applyScope,
                           out string createLocalTime)
        {
            // The arguments are evaluated whatever the log level, so userGuid must be non-null or
            // its ToString throws here, before any connection is made and outside the try, so the
            // SQL error mapping below does not apply.
            m_log.DebugFormat("{0}: category({1}), enabled({2}), status({3}), userGuid({4}), applyScope({5}), criteria({6})",
                              MethodBase.GetCurrentMethod().Name,
                              category.ToString(),
                              enabled.ToString(),
                              status.ToString(),
                              userGuid.ToString(),
                              applyScope.ToString(),
                              criteria);

            // The using block disposes the connection on every exit path, including the return
            // inside the try and each rethrow below.
            using (SqlConnection sqlConn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    // CommandTimeout is in seconds, so the procedure gets four minutes before the
                    // client gives up, and that timeout arrives as a SqlException with number -2.
                    SqlCommand sqlCmd = new SqlCommand(SPs.sp_DDM_CreateIgnoreRule, sqlConn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = SQL_LONG_TIMEOUT
                    };
                    sqlCmd.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    sqlCmd.Parameters.Add("@enabled", SqlDbType.Bit).Value = enabled;
                    // Size -1 declares NVARCHAR(MAX), so criteria has no client-side length limit;
                    // @creator below is VARCHAR(MAX) in the same way.
                    sqlCmd.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    sqlCmd.Parameters.Add("@status", SqlDbType.Int).Value = status;
                    sqlCmd.Parameters.Add("@creator", SqlDbType.VarChar, -1).Value = userGuid;
                    // Unlike the other strings, comment is declared with a fixed size of 256
                    // characters.
                    sqlCmd.Parameters.Add("@comment", SqlDbType.NVarChar, 256).Value = comment;
                    // The caller's applyScope is sent under the procedure's parameter name
                    // @applyMode.
                    sqlCmd.Parameters.Add("@applyMode", SqlDbType.Int).Value = applyScope;

                    sqlConn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(sqlCmd);
                    // Fill is used because the procedure returns the new row's values as a result
                    // set; the connection is already open, so Fill leaves it open and the using
                    // block closes it.
                    da.Fill(dt);

                    // Only the first row is read. An empty result makes Rows[0] throw, and a NULL
                    // or non-string createLocalTime makes the cast throw; either way the generic
                    // catch logs and rethrows, and the caller never gets a value.
                    createLocalTime = (string)dt.Rows[0]["createLocalTime"];

                    // The ID column must come back as SQL int for this unboxing cast to work; a
                    // bigint or decimal column would throw InvalidCastException.
                    return (int)dt.Rows[0]["ID"];
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    // Mapping: -2 becomes code -6, while 220, 232, 3606, 8115 and every number
                    // from 241 to 248 become code -3. Both carry the same DB_ERROR JSON body, so
                    // callers can tell a timeout from the others only by the numeric code.
                    switch (sqlEx.Number)
                    {
                        case -2: // Timeout
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        case 220:  //Arithmetic overflow error
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        default:
                            if (sqlEx.Number >= 241 && sqlEx.Number <= 248)
                            {
                                throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                            }
                            // Any other SQL error number leaves the method as the original
                            // SqlException.
                            throw sqlEx;
                    }
                }
                catch (Exception ex)
                {
                    // A RestfulServiceException thrown in the SqlException handler never reaches
                    // this handler, since sibling catch clauses only see exceptions from the try
                    // body; this one logs non-SQL failures such as the row access and casts above.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }



        public void ReadAll(string connStr,
                            int category,
                            string userGuid,
                            ref JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);

            using (SqlConnection sqlConn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCmd = new SqlCommand(SPs.sp_DDM_QueryIgnoreRule, sqlConn);

                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.CommandTimeout = SQL_LONG_TIMEOUT;
                    sqlCmd.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    // The same user value that Create sends as @creator is sent here as @userGuid.
                    sqlCmd.Parameters.Add("@userGuid", SqlDbType.VarChar, -1).Value = userGuid;
                    sqlConn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(sqlCmd);
                    // An empty result still leaves dt with its columns and no rows, and that table
                    // is passed on unchanged.
                    da.Fill(dt);

                    // Helper.generateData writes the rows into jsonResult.
                    Helper.generateData(dt, ref jsonResult);
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    // Same error mapping as in Create; the four copies must be changed together to
                    // keep the codes consistent.
                    switch (sqlEx.Number)
                    {
                        case -2: // Timeout
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        case 220:  //Arithmetic overflow error
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        default:
                            if (sqlEx.Number >= 241 && sqlEx.Number <= 248)
                            {
                                throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                            }

                            throw sqlEx;
                    }
                }
                catch (Exception ex)
                {
                    // Non-SQL failures, including any thrown by Helper.generateData, are logged
                    // with the method name and rethrown.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// ruleIDs carries every ID in one string, which the procedure parses. The result is
        /// ExecuteNonQuery's affected-row count, which is -1 if the procedure turns row counts off
        /// with SET NOCOUNT ON, so -1 alone does not show whether rules were deleted.
        /// </summary>
        public int Delete(string connStr,
                          string ruleIDs)
        {
            m_log.DebugFormat("{0}, ruleIDs({1})", 
                            MethodBase.GetCurrentMethod().Name,
                            ruleIDs);

            using (SqlConnection sqlConn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCmd = new SqlCommand(SPs.sp_DDM_DeleteIgnoreRule, sqlConn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = SQL_LONG_TIMEOUT
                    };
                    // The whole ID list goes as one VARCHAR(MAX) value, so the client does not
                    // limit its length.
                    sqlCmd.Parameters.Add("@IDs", SqlDbType.VarChar, -1).Value = ruleIDs;
                    sqlConn.Open();

                    return sqlCmd.ExecuteNonQuery();
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2: // Timeout
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        case 220:  //Arithmetic overflow error
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        default:
                            if (sqlEx.Number >= 241 && sqlEx.Number <= 248)
                            {
                                throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                            }
                            // Unmapped SQL errors propagate as the original SqlException, as in
                            // the other methods.
                            throw sqlEx;
                    }
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Sends the ID list together with one enable flag, one category and one mode in a single
        /// procedure call, and returns the ExecuteNonQuery count with the same meaning as in
        /// Delete.
        /// </summary>
        public int Update(string connStr, string ruleIDs, bool enable, int applyCategory, int applyMode)
        {
            // Only the IDs are logged; the new enable, category and mode values do not appear in
            // the debug output.
            m_log.DebugFormat("{0}, ruleIDs({1})",
                            MethodBase.GetCurrentMethod().Name,
                            ruleIDs);

            using (SqlConnection sqlConn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", MethodBase.GetCurrentMethod().Name);
                    SqlCommand sqlCmd = new SqlCommand(SPs.sp_DDM_UpdateIgnoreRule, sqlConn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = SQL_LONG_TIMEOUT
                    };
                    sqlCmd.Parameters.Add("@IDs", SqlDbType.VarChar, -1).Value = ruleIDs;
                    sqlCmd.Parameters.Add("@enable", SqlDbType.Bit).Value = enable;
                    sqlCmd.Parameters.Add("@applyCategory", SqlDbType.Int).Value = applyCategory;
                    sqlCmd.Parameters.Add("@applyMode", SqlDbType.Int).Value = applyMode;
                    sqlConn.Open();

                    return sqlCmd.ExecuteNonQuery();
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2: // Timeout
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        case 220:  //Arithmetic overflow error
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                        default:
                            if (sqlEx.Number >= 241 && sqlEx.Number <= 248)
                            {
                                throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                            }
                            throw sqlEx;
                    }
                }
                catch (Exception ex)
                {
                    // Logs and rethrows failures that are not SqlException; the using block still
                    // closes the connection.
                    m_log.ErrorFormat("[{0}]: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }


        /// <summary>
        /// One static log4net logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(typeof(IgnoreRuleDataProvider));
        /// <summary>
        /// In seconds; set as CommandTimeout on all four procedure calls in place of the SqlCommand
        /// default of 30 seconds.
        /// </summary>
        private const int SQL_LONG_TIMEOUT = 240;
    } 
}
