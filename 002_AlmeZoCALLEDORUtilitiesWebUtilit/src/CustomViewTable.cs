/*
 * Stores, loads, edits, shares and deletes saved ad hoc query views by calling SQL statements and
 * stored procedures that write to tables such as tb_CustomViews and tb_SelectedTreeNodes. Every
 * public operation has an overload that takes a connection key and one that falls back to
 * connStrReader.ConnStrKey, and each call reads the connection string and provider name afresh.
 * Loading, updating, deleting and sharing first ask isResourceAccessible whether the user holds
 * the matching ACL permission, and throw AdHocQueryException when it says no. Insert and update
 * run all their statements in one transaction on a single DbCommand. That command is handed to
 * insertSelectedFieldSequence and insertCriteria, which keep its named parameters through
 * setParameter. A private instance side loads all of tb_CustomViews into a DataTable.
 */
using System;
using System.Data;
using System.Data.OleDb;
using log4net;
using System.Data.Common;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Mostly a set of static data-access methods, plus a private instance form built only through
    /// GetCustomViewTable that holds a snapshot of the custom views table.
    /// </summary>
    public class CustomViewTable
    {
        /// <summary>
        /// One logger shared by every method; the Debug calls bracket each stored procedure with
        /// Begin/End lines so a failing step can be found in the log.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(CustomViewTable));

        /// <summary>
        /// Gets the profile name by id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        public static string GetProfileNameByID(string id, IConnectionString connStrReader, string connStrKey)
        {
            // The provider name comes back through the out parameter and picks the ADO.NET
            // factory, so this lookup runs on whichever provider the configuration names.
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            string res = string.Empty;
            using (DbConnection conn = dbFact.CreateConnection())
            {
                conn.ConnectionString = connStr;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                DbDataReader currReader = null;
                try
                {
                    // The id is bound as a parameter rather than placed in the text; the @id form
                    // assumes a provider that accepts named parameters.
                    command.CommandText = "SELECT CV_Name FROM dbo.tb_CustomViews WHERE CV_ID = @id";
                    DbParameter param = command.CreateParameter();
                    param.ParameterName = "@id";
                    param.Value = id;
                    command.Parameters.Add(param);

                    currReader = command.ExecuteReader();
                    // No matching row gives null, while a matched row with no read value would
                    // keep the empty string, so callers must treat null as not found. The finally
                    // block and the using still close the reader and connection on this early
                    // return.
                    if (!currReader.HasRows)
                    {
                        return null;
                    }

                    // Only the first row is read; any further rows with the same id are ignored.
                    if (currReader.Read())
                    {
                        res = currReader["CV_Name"].ToString();
                    }// end if

                    currReader.Close();
                }// end try
                finally
                {
                    // Covers an exception thrown by the command or by a column access before the
                    // reader was closed in the try block.
                    if (currReader != null)
                    {
                        currReader.Close();
                    }
                }// end finnaly
            }// end using

            return res;
        }

        /// <summary>
        /// Gets the profile name by id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static string GetProfileNameByID(string id, IConnectionString connStrReader)
        {
            // Same lookup using the reader's default connection key.
            return GetProfileNameByID(id, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Gets the UI used custom view by ID.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        public static QueryDocWrapper GetUIUsedCustomViewByID(string user_guid, string guid, IConnectionString connStrReader, string connStrKey)
        {
            // Assembles a QueryDocWrapper from three stored procedures run one after another on
            // one connection: the view header, its ordered select fields, then its criteria.
            m_logger.DebugFormat("GetUIUsedCustomViewByID Begin, guid = {0}", guid);
            QueryDocWrapper doc = new QueryDocWrapper();
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);

            // 1. Is this view saved ?
            bool result = isSaved(guid, ResourceACLType.AdHocQueryResource, connStrReader, connStrKey);

            // 2. Is this view accessible for current user ?
            if (result)
            {
                // Query on Saved view
                result = isResourceAccessible(user_guid, guid, ResourceACLPermissionType.Read, connStrReader, connStrKey);
                // isResourceAccessible returns false on a SQL error as well, so a database failure
                // during the check shows up here as permission denied.
                if (!result)
                {
                    throw new AdHocQueryException(string.Format("Error: permission denied, user id = '{0}', resource id = '{1}', behavior = '{2}'.", user_guid, guid, ResourceACLPermissionType.Read.ToString()));
                }
            }

            // Uses SqlClient types directly whatever providerName says, so this method needs a SQL
            // Server connection string.
            m_logger.DebugFormat("sp_GetCustomViewByID", new object[] { });

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand command = new SqlCommand("sp_GetCustomViewByID", conn);
                command.CommandType = CommandType.StoredProcedure;
                // Char 36 is the length of a GUID in its standard hyphenated text form, which is
                // how ids are created in InsertCustomView.
                command.Parameters.Add("@id", SqlDbType.Char, 36).Value = guid;

                DbDataReader currReader = null;
                try
                {
                    m_logger.DebugFormat("sp_GetCustomViewByID Begin", new object[] { });
                    conn.Open();
                    currReader = command.ExecuteReader();
                    // No header row gives null and the partly built doc is dropped; the finally
                    // block closes the connection and reader.
                    if (!currReader.HasRows)
                    {
                        return null;
                    }

                    if (currReader.Read())
                    {
                        doc.Guid = currReader["CV_ID"].ToString();
                        doc.UserGuid = currReader["CV_UserGuid"].ToString();
                        doc.ViewID = currReader["CV_BasedViewID"].ToString();
                        doc.Name = currReader["CV_Name"].ToString();
                        // Cast straight to the enum, so CV_ViewType must be a non-null integer
                        // column; the nullable columns below are instead checked for DBNull first.
                        doc.ViewType = (ViewType)currReader["CV_ViewType"];
                        // Defaults for DBNull: CALLEDOROnly false, ReferenceKey "", FunctionType
                        // AdHocQuery, TargetType All.
                        doc.OnlyCALLEDORSelected = (currReader["CV_CALLEDOROnly"] is System.DBNull) ? false : (bool)currReader["CV_CALLEDOROnly"];
                        doc.ReferenceKey = (currReader["CV_ReferenceKey"] is System.DBNull) ? "" : currReader["CV_ReferenceKey"].ToString();
                        doc.FunctionType = (currReader["CV_FunctionType"] is System.DBNull) ? FunctionType.AdHocQuery : (FunctionType)currReader["CV_FunctionType"];
                        doc.TargetType = (currReader["CV_TargetType"] is System.DBNull) ? TargetType.All : (TargetType)currReader["CV_TargetType"];
                        // A widget view with a non-empty reference key is flagged as a user
                        // selection; any other combination leaves UserSelection at the wrapper's
                        // default.
                        if (doc.FunctionType == FunctionType.Widget && !string.IsNullOrEmpty(doc.ReferenceKey))
                        {
                            doc.UserSelection = true;
                        }
                    }// end if
                    // The reader must be closed before the same connection runs the next
                    // procedure, as a SqlConnection without multiple active result sets allows
                    // only one open reader.
                    currReader.Close();
                    m_logger.DebugFormat("sp_GetCustomViewByID End", new object[] { });
                    m_logger.DebugFormat("ID = {0}, UserGuid = {1}, BasedViewID = {2}, Name = {3}, ViewType = {4}, CALLEDOROnly = {5}, ReferenceKey = {6}, FunctionType = {7}, TargetType = {8}", new object[] { doc.Guid, doc.UserGuid, doc.ViewID, doc.Name, doc.ViewType.ToString(), doc.OnlyCALLEDORSelected, doc.ReferenceKey, doc.FunctionType.ToString(), doc.TargetType.ToString() });

                    m_logger.DebugFormat("sp_GetSelectedFieldByCustomViewID Begin", new object[] { });
                    // The command is reused, so its parameters are cleared and @id is added again
                    // before each new procedure.
                    command.Parameters.Clear();
                    command.CommandText = "sp_GetSelectedFieldByCustomViewID";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@id", SqlDbType.Char, 36).Value = guid;

                    currReader = command.ExecuteReader();
                    // Fields are added in the order the procedure returns them, which becomes the
                    // select order; insertSelectedFieldSequence stores that order as 0, 1, 2 and
                    // so on.
                    while (currReader.Read())
                    {
                        doc.AddSelectField(currReader["SFS_FieldID"].ToString());
                    }
                    currReader.Close();

                    m_logger.DebugFormat("sp_GetSelectedFieldByCustomViewID End", new object[] { });

                    m_logger.DebugFormat("sp_GetCustomCriteriaByCustomViewID Begin", new object[] { });

                    command.Parameters.Clear();
                    command.CommandText = "sp_GetCustomCriteriaByCustomViewID";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@id", SqlDbType.Char, 36).Value = guid;

                    currReader = command.ExecuteReader();
                    while (currReader.Read())
                    {
                        Criterion criterion = new Criterion();
                        criterion.Guid = currReader["CC_ID"].ToString();
                        criterion.FieldId = currReader["CC_FieldID"].ToString();
                        criterion.OperatorID = currReader["CC_OperatorID"].ToString();
                        criterion.encodedValue = currReader["CC_Value"].ToString();
                        // Enum.GetName turns the stored integer into the enum name, and gives null
                        // for a value the enum does not define, so FieldType and CriterionType are
                        // names or null.
                        criterion.FieldType = Enum.GetName(typeof(FieldType), (int)currReader["CC_ValueType"]);
                        criterion.CriterionType = Enum.GetName(typeof(CriterionType), (int)currReader["CC_Type"]);
                        // Machine wizard criteria keep their node list in tb_SelectedTreeNodes
                        // under the criterion's own id (see insertACLCriteria), so the value is
                        // rebuilt from that list split on commas instead of from CC_Value.
                        if (FieldType.Machine_Wizard.ToString() == criterion.FieldType)
                        {
                            criterion.SetValue(SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(criterion.Guid, connStrReader).Split(','));
                        }
                        // A stored true means AND and false means OR, the reverse of the isAnd
                        // mapping used when criteria are written.
                        bool matchCondition = (bool)currReader["CC_MatchCondition"];
                        if (matchCondition)
                        {
                            criterion.MatchCondition = CriteriaMatchCondition.AND.ToString();
                        }
                        else
                        {
                            criterion.MatchCondition = CriteriaMatchCondition.OR.ToString();
                        }

                        // FieldType and CriterionType are already strings here, so the ToString
                        // calls only matter for display; a null name would make this call throw.
                        m_logger.DebugFormat("Criteria Guid = {0}, FieldID = {1}, OperatorID = {2}, EncodedValue = {3}, FieldType = {4}, CriterionType = {5}",
                                        new object[] { criterion.Guid, criterion.FieldId, criterion.OperatorID, criterion.encodedValue, criterion.FieldType.ToString(), criterion.CriterionType.ToString()}
                                    );

                        doc.AddCriterion(criterion);

                    }// end while
                    currReader.Close();
                    m_logger.DebugFormat("sp_GetCustomCriteriaByCustomViewID End", new object[] { });
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("SQL Exception : {0} ", e.Message);
                    throw;
                }
                finally
                {
                    // The connection is closed before the reader; both are closed again or
                    // disposed by the using, so both end closed on every path.
                    conn.Close();
                    if (currReader != null)
                    {
                        currReader.Close();
                    }
                }
            }// end using

            // Reached only when the header row exists; every other outcome returned null or threw
            // above.
            m_logger.InfoFormat("GetUIUsedCustomViewByID Finished", new object[] { });
            return doc;
        }

        /// <summary>
        /// Gets the UI used custom view by ID.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static QueryDocWrapper GetUIUsedCustomViewByID(string user_guid, string guid, IConnectionString connStrReader)
        {
            // Same load using the reader's default connection key.
            return GetUIUsedCustomViewByID(user_guid, guid, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Inserts the custom view.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        public static string InsertCustomView(QueryDocWrapper doc, bool enable, ResourceACLType type, IConnectionString connStrReader, string connStrKey)
        {
            // Writes a new view and its fields and criteria in one transaction and returns the new
            // id; the ACL registration joins that transaction when enable is true.
            m_logger.DebugFormat("InsertCustomView =>", new object[] { });

            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);

            // A fresh id is written into the caller's doc before any database work, so the doc
            // holds the new Guid even when the insert later fails and is rolled back.
            doc.Guid = System.Guid.NewGuid().ToString();

            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            // Not in a using block; the outer finally disposes it on every path, including a
            // failed Open.
            DbConnection conn = dbFact.CreateConnection();
            try
            {
                conn.ConnectionString = connStr;
                conn.Open();
                // The command gets the transaction once and is passed on to the helper methods, so
                // every statement and the bulk copy in insertACLCriteria commit or roll back
                // together.
                DbTransaction tran = conn.BeginTransaction();
                DbCommand command = conn.CreateCommand();
                command.Transaction = tran;

                try
                {
                    int prtctd = 0;
                    // When enable is true the view is registered with All permissions for its
                    // owner and marked protected (prtctd = 1); otherwise no ACL row is written and
                    // the view is stored with 0.
                    if (enable)
                    {
                        m_logger.DebugFormat("sp_ACL_RegisterResource Begin", new object[] { });
                        prtctd = 1;
                        // type.ToString("D") and ResourceACLPermissionType.All.ToString("D") put
                        // the numeric enum values into the SQL text, not their names.
                        command.CommandText = string.Format("EXEC sp_ACL_RegisterResource @UserGuid, @ResGuid, {0}, {1}", type.ToString("D"), ResourceACLPermissionType.All.ToString("D"));
                        setParameter(command, "@UserGuid", doc.UserGuid);
                        setParameter(command, "@ResGuid", doc.Guid);
                        command.ExecuteNonQuery();
                        m_logger.DebugFormat("sp_ACL_RegisterResource End", new object[] { });
                    }

                    // The based view id carries the query count after a '!' separator, e.g. ViewID
                    // "V7" with WFQueryCount "25" is stored as "V7!25"; with an empty WFQueryCount
                    // it is just "V7".
                    string wfQueryCount = string.Empty;
                    if (doc.WFQueryCount != "")
                    {
                        wfQueryCount = doc.ViewID + "!" + doc.WFQueryCount;
                    }
                    else
                    {
                        wfQueryCount = doc.ViewID;
                    }
                    m_logger.DebugFormat("sp_InsertCustomView Begin", new object[] { });

                    m_logger.DebugFormat("ID = {0}, UserGuid = {1}, BasedViewID = {2}, Name = {3}, ViewType = {4}, CALLEDOROnly = {5}, ReferenceKey = {6}, FunctionType = {7}, TargetType = {8}", new object[] { doc.Guid, doc.UserGuid, wfQueryCount, doc.Name, doc.ViewType.ToString(), doc.OnlyCALLEDORSelected, doc.ReferenceKey, doc.FunctionType.ToString(), doc.TargetType.ToString() });

                    // The fifth argument is a literal empty string, and the protected flag and
                    // numeric view type go into the text; the other values are bound as
                    // parameters.
                    command.CommandText = string.Format("EXEC dbo.sp_InsertCustomView @ResGuid, @UserGuid, @BasedViewID, @PolicyName, '{0}', {1}, {2}, @calledorOnly, @referenceKey, @functionType, @targetType",
                                                        "", prtctd, ((int)doc.ViewType).ToString("D"));
                    // When enable was true, @ResGuid and @UserGuid already exist on the command,
                    // so setParameter only overwrites their values rather than adding them twice.
                    setParameter(command, "@ResGuid", doc.Guid);
                    setParameter(command, "@UserGuid", doc.UserGuid);
                    setParameter(command, "@BasedViewID", wfQueryCount);

                    // The name is bound as a Unicode string, while the reference key below is
                    // bound as AnsiString.
                    DbParameter temp1 = dbFact.CreateParameter();
                    temp1.DbType = DbType.String;
                    temp1.ParameterName = "@PolicyName";
                    temp1.Value = doc.Name;
                    command.Parameters.Add(temp1);

                    DbParameter temp3 = dbFact.CreateParameter();
                    temp3.DbType = DbType.Boolean;
                    temp3.ParameterName = "@calledorOnly";
                    temp3.Value = doc.OnlyCALLEDORSelected;
                    command.Parameters.Add(temp3);

                    DbParameter temp4 = dbFact.CreateParameter();
                    temp4.DbType = DbType.AnsiString;
                    temp4.ParameterName = "@referenceKey";
                    temp4.Value = doc.ReferenceKey;
                    command.Parameters.Add(temp4);

                    // The enum values are boxed and the DbType of Int32 makes the provider send
                    // them as integers.
                    DbParameter temp5 = dbFact.CreateParameter();
                    temp5.DbType = DbType.Int32;
                    temp5.ParameterName = "@functionType";
                    temp5.Value = doc.FunctionType;
                    command.Parameters.Add(temp5);

                    DbParameter temp6 = dbFact.CreateParameter();
                    temp6.DbType = DbType.Int32;
                    temp6.ParameterName = "@targetType";
                    temp6.Value = doc.TargetType;
                    command.Parameters.Add(temp6);

                    // The parameter collection is not cleared after this call, so these values
                    // stay on the command through the helper calls, each of whose statements names
                    // only its own parameters.
                    command.ExecuteNonQuery();

                    m_logger.DebugFormat("sp_InsertCustomView End", new object[] { });

                    // insertSelectedFieldSequence is skipped when no fields are selected;
                    // insertCriteria always runs, and with an empty WhereClause it writes nothing.
                    if (doc.SelectClause.Count > 0)
                        insertSelectedFieldSequence(doc, command);
                    insertCriteria(doc, command, dbFact, conn);

                    tran.Commit();
                }
                catch (DbException e)
                {
                    tran.Rollback();
                    throw e;
                }                
            }// end try
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }// end finally

            m_logger.DebugFormat("InsertCustomView <=", new object[] { });
            // The returned id is the one generated above and matches the ACL resource id when
            // enable was true.
            return doc.Guid;
        }

        /// <summary>
        /// Inserts the custom view.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static string InsertCustomView(QueryDocWrapper doc, bool enable, ResourceACLType type, IConnectionString connStrReader)
        {
            // Same insert using the reader's default connection key.
            return InsertCustomView(doc, enable, type, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Updates the custom view.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        public static bool UpdateCustomView(QueryDocWrapper doc, IConnectionString connStrReader, string connStrKey)
        {
            // Rewrites a view by updating its header row and then deleting and reinserting its
            // criteria, tree nodes and field order in one transaction; requires Write permission.
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            bool result = isResourceAccessible(doc.UserGuid, doc.Guid, ResourceACLPermissionType.Write, connStrReader, connStrKey);
            if (!result)
            {
                throw new AdHocQueryException(string.Format("Error: permission denied, user id = '{0}', resource id = '{1}', behavior = '{2}'.", doc.UserGuid, doc.Guid, ResourceACLPermissionType.Write.ToString()));
            }
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            using (DbConnection conn = dbFact.CreateConnection())
            {
                conn.ConnectionString = connStr;
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();

                DbCommand command = conn.CreateCommand();
                command.Transaction = tran;
                // A CommandTimeout of 0 lets every statement on this command run with no time
                // limit, including the deletes and reinserts.
                command.CommandTimeout = 0;
                
                try
                {
                    // Only the based view id, name, an empty string, view type and CALLEDOROnly
                    // flag are sent. The based view id is ViewID without the "!count" suffix that
                    // InsertCustomView adds, and owner, reference key, function type and target
                    // type are not passed.
                    command.CommandText = string.Format("EXEC dbo.sp_UpdateCustomView @ResGuid,@BasedViewID,@PolicyName,'{0}',{1},@calledorOnly",
                                        "", ((int)doc.ViewType).ToString("D"));
                    setParameter(command, "@ResGuid", doc.Guid);
                    setParameter(command, "@BasedViewID", doc.ViewID);
                    setParameter(command, "@PolicyName", doc.Name);
                    DbParameter temp1 = dbFact.CreateParameter();
                    temp1.DbType = DbType.Boolean;
                    temp1.ParameterName = "@calledorOnly";
                    temp1.Value = doc.OnlyCALLEDORSelected;
                    command.Parameters.Add(temp1);
                    command.ExecuteNonQuery();

                    // Clearing drops the typed @calledorOnly parameter; the three deletes that
                    // follow all bind the view id as @ResGuid.
                    command.Parameters.Clear();                       
                    command.CommandText = "EXEC dbo.sp_DeleteCriteriaByCustomViewID @ResGuid";
                    setParameter(command, "@ResGuid", doc.Guid);
                    command.ExecuteNonQuery();

                    // Removes tree node rows whose reference key is the view id itself.
                    command.CommandText = "Delete tb_SelectedTreeNodes Where STN_ReferenceKey = @ResGuid";
                    command.ExecuteNonQuery();

                    command.CommandText = "EXEC dbo.sp_DeleteSelectedSequenceByCustomViewID @ResGuid";
                    command.ExecuteNonQuery();


                    // The reinserted criteria get brand-new ids from insertCriteria, so criterion
                    // ids change on each update.
                    if (doc.SelectClause.Count > 0)
                        insertSelectedFieldSequence(doc, command);

                    insertCriteria(doc, command, dbFact, conn);

                    tran.Commit();
                }
                catch (DbException dbException)
                {
                    // The command text at the time of failure shows which of the steps above
                    // threw.
                    m_logger.ErrorFormat("{0}:{1}", command.CommandText, dbException.Message);
                    tran.Rollback();
                    throw dbException;
                }
            }// end using
            // Returns true whenever it returns; a denied permission or database error is thrown
            // instead.
            return true;
        }

        /// <summary>
        /// Updates the custom view.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static bool UpdateCustomView(QueryDocWrapper doc, IConnectionString connStrReader)
        {
            // Same update using the reader's default connection key.
            return UpdateCustomView(doc, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Deletes the custom view by unique id.
        /// </summary>
        /// <param name="guid">The unique id.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns>This function will return true.</returns>
        public static bool DeleteCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            // Same delete using the reader's default connection key.
            return DeleteCustomViewByGuid(user_guid, guid, type, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Deletes the custom view by unique id.
        /// </summary>
        /// <param name="guid">The unique id.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns>This function will return true.</returns>
        public static bool DeleteCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader, string connStrKey)
        {
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            // Needs Delete permission; this check sits outside the try block, so a denial throws
            // instead of returning false.
            bool result = isResourceAccessible(user_guid, guid, ResourceACLPermissionType.Delete, connStrReader, connStrKey);
            if (!result)
            {
                throw new AdHocQueryException(string.Format("Error: permission denied, user id = '{0}', resource id = '{1}', behavior = '{2}'.", user_guid, guid, ResourceACLPermissionType.Delete.ToString()));
            }
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            using (DbConnection conn = dbFact.CreateConnection())
            {

                conn.ConnectionString = connStr;
                conn.Open();

                // No transaction is used, so each of the three statements takes effect on its own;
                // if a later one fails, earlier ones stay done and the method returns false.
                DbCommand command = conn.CreateCommand();

                try
                {
                    // These parameters get no DbType, so the provider infers the type from each
                    // value.
                    command.CommandText = "Exec sp_ACL_UnregisterResource @UserGuid, @ResGuid, @Type";

                    DbParameter temp1 = command.CreateParameter();
                    temp1.ParameterName = "@UserGuid";
                    temp1.Value = user_guid;
                    command.Parameters.Add(temp1);

                    DbParameter temp2 = command.CreateParameter();
                    temp2.ParameterName = "@ResGuid";
                    temp2.Value = guid;
                    command.Parameters.Add(temp2);

                    DbParameter temp3 = command.CreateParameter();
                    temp3.ParameterName = "@Type";
                    // The resource type is sent as its numeric value in string form.
                    temp3.Value = type.ToString("D");
                    command.Parameters.Add(temp3);
                    command.ExecuteNonQuery();

                    command.CommandText = "Exec sp_DeleteCustomViewByGuid @id, @unsaveOnly";
                    command.Parameters.Clear();

                    temp1 = command.CreateParameter();
                    temp1.ParameterName = "@id";
                    temp1.Value = guid;
                    command.Parameters.Add(temp1);

                    temp2 = command.CreateParameter();
                    temp2.ParameterName = "@unsaveOnly";
                    // 0 here against 1 in DeleteUnsavedCustomViewByGuid is the only difference
                    // between the two calls to sp_DeleteCustomViewByGuid.
                    temp2.Value = 0;
                    command.Parameters.Add(temp2);
                    command.ExecuteNonQuery();

                    // Tree nodes are removed by matching the view id as reference key.
                    command.CommandText = "Delete tb_SelectedTreeNodes Where STN_ReferenceKey = @guid";
                    command.Parameters.Clear();
                    temp1 = command.CreateParameter();
                    temp1.ParameterName = "@guid";
                    temp1.Value = guid;
                    command.Parameters.Add(temp1);

                    command.ExecuteNonQuery();
                }// end try
                catch (Exception)
                {
                    return false;
                }
            }// end using

            return true;
        }

        /// <summary>
        /// Deletes the unsaved custom view by unique id.
        /// </summary>
        /// <param name="guid">The unique id.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns>This function will return true.</returns>
        public static bool DeleteUnsavedCustomViewByGuid(string guid, IConnectionString connStrReader)
        {
            // Same delete using the reader's default connection key.
            return DeleteUnsavedCustomViewByGuid(guid, connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Deletes the unsaved custom view by unique id.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        public static bool DeleteUnsavedCustomViewByGuid(string guid, IConnectionString connStrReader, string connStrKey)
        {
            // Runs with no permission check, no try block and no transaction; @unsaveOnly is 1,
            // and any exception propagates, so a return always means true.
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            using (DbConnection conn = dbFact.CreateConnection())
            {
                conn.ConnectionString = connStr;
                conn.Open();

                DbCommand command = conn.CreateCommand();

                command.CommandText = "Exec sp_DeleteCustomViewByGuid @id, @unsaveOnly";

                DbParameter temp2 = command.CreateParameter();
                temp2.ParameterName = "@id";
                temp2.Value = guid;
                command.Parameters.Add(temp2);

                // The variable is reused for the second parameter; both parameters stay on the
                // command until the clear below.
                temp2 = command.CreateParameter();
                temp2.ParameterName = "@unsaveOnly";
                temp2.Value = 1;
                command.Parameters.Add(temp2);
                command.ExecuteNonQuery();

                command.CommandText = "Delete tb_SelectedTreeNodes Where STN_ReferenceKey = @guid";
                command.Parameters.Clear();
                DbParameter temp1 = command.CreateParameter();
                temp1.ParameterName = "@guid";
                temp1.Value = guid;
                command.Parameters.Add(temp1);

                command.ExecuteNonQuery();
            }// end using

            return true;
        }

        /// <summary>
        /// Shares the custom view by unique id.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static bool ShareCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            // Same share call using the reader's default connection key.
            return ShareCustomViewByGuid(user_guid, guid, type, connStrReader, connStrReader.ConnStrKey);
        }
        
        /// <summary>
        /// Shares the custom view by unique id.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns>This function will return true.</returns>
        public static bool ShareCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader, string connStrKey)
        {
            // Needs Write permission, then calls the share/unshare procedure with flag 1; the type
            // argument is not part of the statement.
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);

            bool result = isResourceAccessible(user_guid, guid, ResourceACLPermissionType.Write, connStrReader, connStrKey);
            if (!result)
            {
                throw new AdHocQueryException(string.Format("Error: permission denied, user id = '{0}', resource id = '{1}', behavior = '{2}'.", user_guid, guid, ResourceACLPermissionType.Write.ToString()));
            }
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            using (DbConnection conn = dbFact.CreateConnection())
            {
                conn.ConnectionString = connStr;
                conn.Open();

                DbCommand command = conn.CreateCommand();

                try
                {
                    command.CommandText = "Exec sp_ACL_ShareUnShareAdHocQueryProfile @ResGuid, @ShareUnShare";

                    DbParameter temp2 = command.CreateParameter();
                    temp2.ParameterName = "@ResGuid";
                    temp2.Value = guid;
                    command.Parameters.Add(temp2);

                    DbParameter temp3 = command.CreateParameter();
                    temp3.ParameterName = "@ShareUnShare";
                    temp3.Value = 1;
                    command.Parameters.Add(temp3);
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    return false;
                }
            }// end using
            return true;
        }

        /// <summary>
        /// Unshares the custom view by unique id.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        public static bool UnShareCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            // Same unshare call using the reader's default connection key.
            return UnShareCustomViewByGuid(user_guid, guid, type, connStrReader, connStrReader.ConnStrKey);
        }
        
        /// <summary>
        /// Unshares the custom view by unique id.
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="guid">The guid.</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns>This function will return true.</returns>
        public static bool UnShareCustomViewByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader, string connStrKey)
        {
            // Identical to ShareCustomViewByGuid except that @ShareUnShare is 0.
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            bool result = isResourceAccessible(user_guid, guid, ResourceACLPermissionType.Write, connStrReader, connStrKey);
            if (!result)
            {
                throw new AdHocQueryException(string.Format("Error: permission denied, user id = '{0}', resource id = '{1}', behavior = '{2}'.", user_guid, guid, ResourceACLPermissionType.Write.ToString()));
            }
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            using (DbConnection conn = dbFact.CreateConnection())
            {

                conn.ConnectionString = connStr;
                conn.Open();

                DbCommand command = conn.CreateCommand();

                try
                {
                    command.CommandText = "Exec sp_ACL_ShareUnShareAdHocQueryProfile @ResGuid, @ShareUnShare";

                    DbParameter temp2 = command.CreateParameter();
                    temp2.ParameterName = "@ResGuid";
                    temp2.Value = guid;
                    command.Parameters.Add(temp2);

                    DbParameter temp3 = command.CreateParameter();
                    temp3.ParameterName = "@ShareUnShare";
                    temp3.Value = 0;
                    command.Parameters.Add(temp3);
                    command.ExecuteNonQuery();
                }// end try
                catch (Exception)
                {
                    return false;
                }
            }// end using
            return true;
        }

        /// <summary>
        /// Determines whether [is resource accessible] [the specified user_guid].
        /// </summary>
        /// <param name="user_guid">The user_guid.</param>
        /// <param name="res_guid">The res_guid.</param>
        /// <param name="permission">The permission.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns>
        /// 	<c>true</c> if [is resource accessible] [the specified user_guid]; otherwise, <c>false</c>.
        /// </returns>
        private static bool isResourceAccessible( string user_guid, string res_guid, ResourceACLPermissionType permission, IConnectionString connStrReader, string connStrKey)
        {
            // Asks sp_ACL_IsResourceAccessible whether the user holds the permission on the
            // resource; any count above zero means yes.
            bool isResultIncreased = false;
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand command = new SqlCommand("sp_ACL_IsResourceAccessible", conn);
                command.CommandType = CommandType.StoredProcedure;

                // Both ids are sent as NVarChar 36, the hyphenated GUID length.
                command.Parameters.Add("@AccountGuid", SqlDbType.NVarChar, 36).Value = user_guid;
                command.Parameters.Add("@ResourceGuid", SqlDbType.NVarChar, 36).Value = res_guid;
                // The permission enum is passed as its numeric string and converted by the
                // provider for the Int parameter.
                command.Parameters.Add("@Permission", SqlDbType.Int).Value = permission.ToString("D");

                try
                {
                    conn.Open();
                    // The procedure must return a non-null integer scalar; 0 or a negative count
                    // gives false.
                    int queryCount = (int)command.ExecuteScalar();
                    if (queryCount > 0)
                    {
                        isResultIncreased = true;
                    }
                    m_logger.Info(string.Format(" Result count : {0}", queryCount.ToString()));
                }// end try
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("SQL Exception : guid= {0} , {1}", res_guid, e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }// end using

            return isResultIncreased;
        }

        /// <summary>
        /// Determines whether the specified res_guid is saved.
        /// </summary>
        /// <param name="res_guid">The res_guid.</param>
        /// <param name="type">The type.</param>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns>
        /// 	<c>true</c> if the specified res_guid is saved or its state cannot be determined; otherwise, <c>false</c>.
        /// </returns>
        private static bool isSaved(string res_guid, ResourceACLType type, IConnectionString connStrReader, string connStrKey)
        {
            // Asks sp_IsSavedCustomView whether the resource is stored as a saved view of the
            // given type; a count above zero means saved.
            bool isResultIncreased = false;
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand command = new SqlCommand("sp_IsSavedCustomView", conn);
                command.CommandType = CommandType.StoredProcedure;

                // The id is sent as Char 36 here, unlike the NVarChar used by
                // isResourceAccessible.
                command.Parameters.Add("@ResourceGuid", SqlDbType.Char, 36).Value = res_guid;
                command.Parameters.Add("@Type", SqlDbType.Int).Value = type.ToString("D");

                try
                {
                    conn.Open();
                    int queryCount = (int)command.ExecuteScalar();
                    if (queryCount > 0)
                    {
                        isResultIncreased = true;
                    }
                    m_logger.Info(string.Format(" Result count : {0}", queryCount.ToString()));
                }// end try
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("SQLException : guid= {0} , {1}", res_guid, e.Message);
                    isResultIncreased = true;
                }
                finally
                {
                    conn.Close();
                }
            }// end using

            return isResultIncreased;
        }

        /// <summary>
        /// Inserts the ACL criteria.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="cmd">The CMD.</param>
        /// <param name="fact">The fact.</param>
        /// <param name="conn">The conn.</param>
        private static void insertACLCriteria(QueryDocWrapper doc, DbCommand cmd, DbProviderFactory fact, DbConnection conn)
        {
            //Insert criteria in tb_CustomCriterions
            foreach (Criterion criterion in doc.WhereClause)
            {
                // Enum.IsDefined with a string is true only for an exact, case-sensitive enum
                // name, so a null, unknown or differently cased type stays None.
                FieldType fieldType = FieldType.None;
                if (criterion.FieldType != null && Enum.IsDefined(typeof(FieldType), criterion.FieldType))
                {
                    fieldType = (FieldType)Enum.Parse(typeof(FieldType), criterion.FieldType);
                }
                if (fieldType == FieldType.Machine_Wizard)
                {
                    // The new id serves both as the criterion id and as the reference key for its
                    // tree node rows, which GetUIUsedCustomViewByID later uses to rebuild the node
                    // list.
                    System.Guid criterionGuid = System.Guid.NewGuid();
                    string critGuid = criterionGuid.ToString();
                    int isAnd;
                    // Only the exact text "OR" gives 0; any other value, including null, is stored
                    // as AND.
                    if (criterion.MatchCondition == CriteriaMatchCondition.OR.ToString())
                    {
                        isAnd = 0;
                    }
                    else
                    {
                        isAnd = 1;
                    }
                    // An undefined criterion type name falls back to Custom.
                    CriterionType criterionType = CriterionType.Custom;
                    if (Enum.IsDefined(typeof(CriterionType), criterion.CriterionType))
                    {
                        criterionType = (CriterionType)Enum.Parse(typeof(CriterionType), criterion.CriterionType);
                    }
                    // The stored value is the encoded form of the criterion's own id rather than
                    // the selected nodes, which go to tb_SelectedTreeNodes.
                    string value = QueryCriteriaValueCodec.Encode(critGuid);
                    m_logger.DebugFormat("sp_InsertCustomCriterion Begin", new object[] { });
                    cmd.CommandText = string.Format("EXEC dbo.sp_InsertCustomCriterion @CritGuid,@CritViewID,@CritFieldID,@CritOperatorID,@Value,{0},{1},{2}",
                                            ((int)fieldType).ToString("D"), isAnd, ((int)criterionType).ToString("D"));
                    setParameter(cmd, "@CritGuid", critGuid);
                    setParameter(cmd, "@CritViewID", doc.Guid);
                    setParameter(cmd, "@CritFieldID", criterion.FieldId);
                    setParameter(cmd, "@CritOperatorID", criterion.OperatorID);
                    // The @Value parameter is created once per command with a string type and
                    // later only has its value replaced, shared with insertCriteria.
                    if (!cmd.Parameters.Contains("@Value"))
                    {
                        DbParameter temp1 = fact.CreateParameter();
                        temp1.DbType = DbType.String;
                        temp1.ParameterName = "@Value";
                        temp1.Value = value;
                        cmd.Parameters.Add(temp1);
                    }
                    else
                    {
                        cmd.Parameters["@Value"].Value = value;
                    }
                    cmd.ExecuteNonQuery();

                    m_logger.DebugFormat("sp_InsertCustomCriterion End", new object[] { });

                    // Node rows are written only for ad hoc query views; for other function types
                    // only the criterion row is stored.
                    if (doc.FunctionType == FunctionType.AdHocQuery)
                    {
                        m_logger.DebugFormat("tb_SelectedTreeNodes Begin", new object[] { });
                        DataTable nodeTable = new DataTable();
                        nodeTable.Columns.Add("STN_NodeGuid", typeof(string));
                        nodeTable.Columns.Add("STN_ReferenceKey", typeof(string));
                        // Each node value is trimmed, e.g. values " n1" and "n2 " become rows
                        // ("n1", critGuid) and ("n2", critGuid).
                        string[] nodeValues = criterion.GetSelectedNodesValues();
                        for (int i = 0; i < nodeValues.Length; i++)
                        {
                            DataRow nodeRow = nodeTable.NewRow();
                            nodeRow["STN_NodeGuid"] = nodeValues[i].Trim();
                            nodeRow["STN_ReferenceKey"] = critGuid;
                            nodeTable.Rows.Add(nodeRow);
                        }

                        // The casts mean this path needs the SQL Server provider; passing the
                        // command's transaction puts the bulk copy inside the caller's
                        // transaction.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)conn, SqlBulkCopyOptions.KeepIdentity, (SqlTransaction)cmd.Transaction))
                        {
                            // Rows are sent 5000 per batch, and the whole copy may take up to 60
                            // seconds.
                            bulkCopy.BatchSize = 5000;
                            bulkCopy.BulkCopyTimeout = 60;
                            bulkCopy.DestinationTableName = "dbo.tb_SelectedTreeNodes";
                            bulkCopy.ColumnMappings.Add("STN_NodeGuid", "STN_NodeGuid");
                            bulkCopy.ColumnMappings.Add("STN_ReferenceKey", "STN_ReferenceKey");
                            bulkCopy.WriteToServer(nodeTable);
                            bulkCopy.Close();
                        }
                        m_logger.DebugFormat("tb_SelectedTreeNodes End", new object[] { });
                    }
                    // Ends the loop after the first machine wizard criterion is handled.
                    break;
                }// end if
            }//end foreach
        }

        /// <summary>
        /// Inserts the criteria.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="cmd">The CMD.</param>
        /// <param name="fact">The fact.</param>
        /// <param name="conn">The conn.</param>
        private static void insertCriteria(QueryDocWrapper doc, DbCommand cmd, DbProviderFactory fact, DbConnection conn)
        {
            // Insert ACL Selected Machines and Processes
            insertACLCriteria(doc, cmd, fact, conn);

            //Insert criteria in tb_CustomCriterions
            foreach (Criterion criterion in doc.WhereClause)
            {
                // Criteria with a null or unknown type name are stored with FieldType.None rather
                // than skipped.
                FieldType fieldType = FieldType.None;

                if (criterion.FieldType != null && Enum.IsDefined(typeof(FieldType), criterion.FieldType))
                {
                    fieldType = (FieldType)Enum.Parse(typeof(FieldType), criterion.FieldType);
                }

                // Every non-wizard criterion is written, so this loop and insertACLCriteria split
                // the WhereClause between them.
                if (fieldType != FieldType.Machine_Wizard)
                {
                    System.Guid criterionGuid = System.Guid.NewGuid();
                    string critGuid = criterionGuid.ToString();
                    int isAnd;
                    if (criterion.MatchCondition == CriteriaMatchCondition.OR.ToString())
                    {
                        isAnd = 0;
                    }
                    else
                    {
                        isAnd = 1;
                    }
                    CriterionType criterionType = CriterionType.Custom;
                    if (Enum.IsDefined(typeof(CriterionType), criterion.CriterionType))
                    {
                        criterionType = (CriterionType)Enum.Parse(typeof(CriterionType), criterion.CriterionType);
                    }
                    // The value is stored in its already encoded form, which
                    // GetUIUsedCustomViewByID reads back unchanged into encodedValue.
                    string value = criterion.encodedValue;
                    m_logger.DebugFormat("sp_InsertCustomCriterion Begin", new object[] { });
                    // Field type, AND/OR flag and criterion type go into the text as numbers; the
                    // ids and value are bound parameters reused on each pass.
                    cmd.CommandText = string.Format("EXEC dbo.sp_InsertCustomCriterion @CritGuid,@CritViewID,@CritFieldID,@CritOperatorID,@Value,{0},{1},{2}",
                                            ((int)fieldType).ToString("D"), isAnd, ((int)criterionType).ToString("D"));
                    setParameter(cmd, "@CritGuid", critGuid);
                    setParameter(cmd, "@CritViewID", doc.Guid);
                    setParameter(cmd, "@CritFieldID", criterion.FieldId);
                    setParameter(cmd, "@CritOperatorID", criterion.OperatorID);
                    if (!cmd.Parameters.Contains("@Value"))
                    {
                        DbParameter temp1 = fact.CreateParameter();
                        temp1.DbType = DbType.String;
                        temp1.ParameterName = "@Value";
                        temp1.Value = value;
                        cmd.Parameters.Add(temp1);
                    }
                    else
                    {
                        cmd.Parameters["@Value"].Value = value;
                    }
                    cmd.ExecuteNonQuery();

                    m_logger.DebugFormat("sp_InsertCustomCriterion End", new object[] { });
                }// end if
            }// end for
        }

        /// <summary>
        /// Inserts the selected field sequence.
        /// </summary>
        /// <param name="doc">The doc.</param>
        /// <param name="cmd">The CMD.</param>
        private static void insertSelectedFieldSequence(QueryDocWrapper doc, DbCommand cmd)
        {
            //Insert selected fields which belong to the custom view in tb_SelectedFieldSequences.
            for (int i = 0; i < doc.SelectClause.Count; i++)
            {
                cmd.CommandText = string.Format("Exec sp_InsertSelectedFieldSequence @SeqViewID,@SeqFieldID,{0}",
                                                    i.ToString());
                setParameter(cmd, "@SeqViewID", doc.Guid);
                setParameter(cmd, "@SeqFieldID", doc.SelectClause[i].FieldID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a string parameter to the command or updates its value when already present.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">The value.</param>
        private static void setParameter(DbCommand cmd, string name, object value)
        {
            // A null value is sent as an empty string, never as a database null.
            object paramValue = value ?? string.Empty;
            // The first call for a name creates a string parameter; later calls with that name on
            // the same command only change its value, so the type set at creation stays.
            if (!cmd.Parameters.Contains(name))
            {
                DbParameter param = cmd.CreateParameter();
                param.DbType = DbType.String;
                param.ParameterName = name;
                param.Value = paramValue;
                cmd.Parameters.Add(param);
            }
            else
            {
                cmd.Parameters[name].Value = paramValue;
            }
        }

        /// <summary>
        /// Gets the custom view table.
        /// </summary>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <param name="connStrKey">The conn STR key.</param>
        /// <returns></returns>
        private static CustomViewTable GetCustomViewTable(IConnectionString connStrReader, string connStrKey)
        {
            // Builds an instance whose constructor loads the whole custom views table at once.
            return new CustomViewTable(connStrReader, connStrKey);
        }

        /// <summary>
        /// Gets the custom view table.
        /// </summary>
        /// <param name="connStrReader">The conn STR reader.</param>
        /// <returns></returns>
        private static CustomViewTable GetCustomViewTable(IConnectionString connStrReader)
        {
            // Same factory using the reader's default connection key.
            return GetCustomViewTable(connStrReader, connStrReader.ConnStrKey);
        }

        /// <summary>
        /// Filled by Reload; Fill adds rows to the existing table, so each further Reload would add
        /// the rows again.
        /// </summary>
        private DataTable m_customViewTable = new DataTable();

        private DataTable CustomViewsTable
        {
            get
            {
                return m_customViewTable;
            }
        }

        /// <summary>
        /// Loading happens inside the constructor, so a database error surfaces while the instance
        /// is being built.
        /// </summary>
        private CustomViewTable(IConnectionString connStrReader, string connStrKey)
        {
            Reload(connStrReader, connStrKey);
        }

        void Reload(IConnectionString connStrReader, string connStrKey)
        {
            // Only an empty key is rejected here; any other key is passed to the connection string
            // reader.
            if (connStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            string providerName = null;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            Reload(providerName, connStr);
        }

        void Reload(string providerName, string connStr)
        {
            // No Open call is made: DbDataAdapter.Fill opens a closed connection itself and closes
            // it again once the rows are read.
            DbProviderFactory dbFact = DbProviderFactories.GetFactory(providerName);
            DbConnection conn = dbFact.CreateConnection();
            conn.ConnectionString = connStr;
            DbDataAdapter adp = dbFact.CreateDataAdapter();
            adp.SelectCommand = conn.CreateCommand();
            // Loads every row and column of tb_CustomViews with no filter.
            adp.SelectCommand.CommandText = "SELECT * FROM tb_CustomViews";
            adp.Fill(m_customViewTable);
        }// void Reload(string connStr)


    }//CustomViewTable
}
