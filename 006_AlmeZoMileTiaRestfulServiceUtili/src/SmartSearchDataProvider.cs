/*
 * Runs four stored procedures that list, update, create and delete saved search criteria. Each
 * call opens its own SqlConnection from the connection string passed in, and the using block
 * disposes it. Every method follows the same sequence: build a StoredProcedure command with a
 * 240-second timeout, add typed parameters, open the connection, then fill a DataTable through
 * SqlDataAdapter. The read method hands its table on for a caller-supplied JObject, while update
 * and create return an integer from the first result row. SQL errors are logged and mapped by
 * number to RestfulServiceException codes, and other exceptions are logged and rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class SmartSearchDataProvider
    {
        public SmartSearchDataProvider() { }
        public SmartSearchDataProvider(string connStr)
            : this()
        {
            this.connStr = connStr;
        }
        /// <summary>
        /// Loads the criteria stored for one category and passes the filled table, with the
        /// caller's JObject reference, to Helper.generateData. Because jsonResult is passed by ref,
        /// that helper can replace the object the caller holds, not only change it.
        /// </summary>
        public void ReadAllQueries(string connStr, int category, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    SqlCommand query = new SqlCommand(SPs.sp_DDM_QuerySmartSearchCriteria, conn);
                    query.CommandType = System.Data.CommandType.StoredProcedure;
                    // SQL_LONG_TIMEOUT is 240 seconds against SqlCommand's default of 30, so a
                    // slow procedure run can finish instead of failing as a timeout.
                    query.CommandTimeout = SQL_LONG_TIMEOUT;
                    query.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    // The connection is opened before Fill, so SqlDataAdapter leaves it open
                    // afterwards and the using block closes it.
                    conn.Open();
                    DataTable datatable = new DataTable();
                    SqlDataAdapter sql4data = new SqlDataAdapter(query);
                    sql4data.Fill(datatable);
                    Helper.generateData(datatable, ref jsonResult);
                }
                catch (SqlException sqlEx)
                {
                    // The error number is logged first and then picks the outgoing code. -2
                    // becomes RestfulServiceException code -6, while the four listed numbers and
                    // the inclusive range 241 to 248 become code -3, all with the same DB_ERROR
                    // JSON body. Any other number, for example 2627, falls through and the
                    // original SqlException is rethrown.
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2:
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                            
                    }
                    if (sqlEx.Number >= 241 && 
                        sqlEx.Number <= 248)
                    {
                        throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                    }
                    // An exception thrown from this catch block is not caught by the catch
                    // (Exception) below, because sibling catch clauses only guard the try block,
                    // so a SQL failure is logged once.
                    throw sqlEx;
                }
                catch (Exception ex)
                {
                    // Reached only by non-SQL failures in the try block; the method name and
                    // message are logged before the exception is rethrown.
                    m_log.ErrorFormat("[{0}]: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }

        public int UpdateQuery(string connStr, long? ID, string name, string criteria, string userGUID)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    SqlCommand query = new SqlCommand(SPs.sp_DDM_UpdateSmartSearchCriteria, conn);
                    query.CommandType = System.Data.CommandType.StoredProcedure;
                    query.CommandTimeout = SQL_LONG_TIMEOUT;
                    // When ID is null the @ID parameter is left out altogether rather than sent as
                    // a database NULL.
                    if (ID.HasValue)
                    {
                        query.Parameters.Add("@ID", SqlDbType.BigInt).Value = ID;
                    }
                    query.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = name;
                    // A size of -1 declares NVARCHAR(MAX), so criteria text of any length is
                    // passed whole. @name is capped at 256 characters and the GUID at 36, which
                    // fits the 8-4-4-4-12 form.
                    query.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    query.Parameters.Add("@updateBy", SqlDbType.VarChar, 36).Value = userGUID;
                    conn.Open();
                    DataTable datatable = new DataTable();
                    SqlDataAdapter sql4data = new SqlDataAdapter(query);
                    sql4data.Fill(datatable);
                    // If the procedure returns no rows, Rows[0] throws IndexOutOfRangeException,
                    // and a COUNT value that is not a boxed Int32 throws InvalidCastException.
                    // Both land in the catch (Exception) handler and are rethrown.
                    return (int)datatable.Rows[0]["COUNT"];
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2:
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                    }
                    if (sqlEx.Number >= 241 &&
                        sqlEx.Number <= 248)
                    {
                        throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                    }
                    throw sqlEx;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("[{0}]: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }
        public int CreateQuery(string connStr, int category, string name, string criteria, string userGUID)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    SqlCommand query = new SqlCommand(SPs.sp_DDM_CreateSmartSearchCriteria, conn);
                    query.CommandType = System.Data.CommandType.StoredProcedure;
                    query.CommandTimeout = SQL_LONG_TIMEOUT;
                    query.Parameters.Add("@category", SqlDbType.Int).Value = category;
                    query.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = name;
                    query.Parameters.Add("@criteria", SqlDbType.NVarChar, -1).Value = criteria;
                    query.Parameters.Add("@creator", SqlDbType.VarChar, 36).Value = userGUID;
                    conn.Open();
                    DataTable datatable = new DataTable();
                    SqlDataAdapter sql4data = new SqlDataAdapter(query);
                    sql4data.Fill(datatable);
                    return (int)datatable.Rows[0]["ID"];
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2:
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                    }
                    if (sqlEx.Number >= 241 &&
                        sqlEx.Number <= 248)
                    {
                        throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                    }
                    throw sqlEx;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("[{0}]: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Runs the delete procedure for one ID. The table filled from its result is never read, so
        /// the call reports failure only by throwing.
        /// </summary>
        public void DeleteQueries(string connStr, long ID)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    m_log.DebugFormat("Initial Database connection: {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    SqlCommand query = new SqlCommand(SPs.sp_DDM_DeleteSmartSearchCriteria, conn);
                    query.CommandType = System.Data.CommandType.StoredProcedure;
                    query.CommandTimeout = SQL_LONG_TIMEOUT;
                    query.Parameters.Add("@ID", SqlDbType.BigInt).Value = ID;
                    conn.Open();
                    DataTable datatable = new DataTable();
                    SqlDataAdapter sql4data = new SqlDataAdapter(query);
                    sql4data.Fill(datatable);
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("SQL Exception(no:{0}), {1}", sqlEx.Number, sqlEx.Message);
                    switch (sqlEx.Number)
                    {
                        case -2:
                            throw new RestfulServiceException(-6, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                        case 220:
                        case 232:
                        case 3606:
                        case 8115:
                            throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));

                    }
                    if (sqlEx.Number >= 241 &&
                        sqlEx.Number <= 248)
                    {
                        throw new RestfulServiceException(-3, ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR));
                    }
                    throw sqlEx;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("[{0}]: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Shared by all instances; each method logs its own name at debug level on entry and again
        /// before opening the connection.
        /// </summary>
        static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(SmartSearchDataProvider));
        /// <summary>
        /// Command timeout in seconds applied to all four procedures.
        /// </summary>
        private const int SQL_LONG_TIMEOUT = 240;
        /// <summary>
        /// Set only by the one-argument constructor.
        /// </summary>
        private string connStr;
    }
}
