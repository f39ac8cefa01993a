/*
 * Writes the flattened menu tree into the menu table and gives per-user access to menu, help and
 * favorite data through stored procedures. SyncMenuList converts MenuList.xml and any plug-in
 * files, chaining their index counters, and passes the combined list to UpdateDatabase.
 * UpdateDatabase drives MenuListDatabaseWrapper in a fixed order: load the empty schema, clear the
 * local table, add one row per entry, then truncate the database table and insert the rows in one
 * transaction. Each favorite helper opens its own connection, runs one procedure, and turns the
 * procedure's return status or any exception into a null table or an error code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    public class MenuBuilderException : UtilityException
    {
        public MenuBuilderException(string message) : base(message) { }
    }

    public class MenuListDatabaseWrapper
    {
        #region Private member variables, constructor(s)

        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuListDatabaseWrapper));
        private IAutoConn conn_;
        /// <summary>
        /// Taken from IAutoConn and never opened or closed here. Fill can open a closed connection
        /// by itself, but BeginTransaction in UpdateToDatabase needs it to be open already.
        /// </summary>
        private SqlConnection m_sqlConn;
        /// <summary>
        /// Holds the local table named by tableName_ from the schema load, through row creation, to
        /// the update.
        /// </summary>
        private DataSet ds_ = new DataSet();
        /// <summary>
        /// Inserted into the SQL text as is, not as a parameter, so it must be a valid table name.
        /// </summary>
        private string tableName_ = string.Empty;

        #endregion

        #region Constructors to initialize the database connection string and menu container

        public MenuListDatabaseWrapper(IAutoConn conn, string tableName)
        {
            conn_ = conn;
            tableName_ = tableName;
            m_sqlConn = conn.SqlConn;
        }

        #endregion

        #region API - RetrieveSchemaFromDatabase()/UpdateToDatabase()

        /// <summary>
        /// Creates the table named tableName_ in ds_ with the database columns and no rows. NewRow,
        /// ClearTable and UpdateToDatabase all need this table, so this call must come first.
        /// </summary>
        public void RetrieveSchemaFromDatabase()
        {
            // March, 30, 2007 - To avoid pulling all data back from Db.
            SqlCommand selectCommand = new SqlCommand(string.Format("SELECT TOP 0 * FROM {0} WITH(NOLOCK)", tableName_), m_sqlConn);
            selectCommand.CommandTimeout = 30; // seconds

            SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);
            adapter.Fill(ds_, tableName_);
        }

        /// <summary>
        /// Replaces the whole table contents. Each row added since the last AcceptChanges is
        /// inserted inside the same transaction that truncates the table.
        /// </summary>
        public void UpdateToDatabase()
        {
            // March 30, 2007 - To clear menu list table.
            // The truncate runs inside the transaction, so a failed insert rolls it back.
            string query = string.Format("TRUNCATE TABLE {0}", tableName_);
            using (SqlTransaction trans = m_sqlConn.BeginTransaction())
            {
                try
                {
                    SqlCommand cmd = new SqlCommand(query, m_sqlConn, trans);
                    cmd.ExecuteNonQuery();

                    // March 30, 2007 - To insert menu list to Db.
                    SqlCommand selectCommand = new SqlCommand(string.Format("SELECT top 0 * FROM {0} WITH(NOLOCK)", tableName_), m_sqlConn, trans);
                    selectCommand.CommandTimeout = 30; // seconds
                    SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);
                    // The builder attaches itself to the adapter and derives the INSERT statement
                    // from the select's column schema, so the instance need not be kept.
                    new SqlCommandBuilder(adapter);

                    // Rows from NewRow are in the Added state, so Update issues one INSERT per
                    // row. Rows removed by ClearTable were accepted away and produce no DELETE.
                    adapter.Update(ds_.Tables[tableName_]);
                    trans.Commit();
                }
                catch (System.Exception ex)
                {
                    // Errors are logged and rethrown; disposing the uncommitted transaction rolls it back.
                    m_log.Debug(ex.Message);
                    throw;
                }
            }
        }
        #endregion

        #region Common functions

        /// <summary>
        /// The row joins the table at once, so values set on it after this returns are saved by the
        /// next UpdateToDatabase. If RetrieveSchemaFromDatabase has not run, the table lookup
        /// returns null.
        /// </summary>
        public DataRow NewRow()
        {
            DataTable table = ds_.Tables[tableName_];
            DataRow row = table.NewRow();
            table.Rows.Add(row);

            return row;
        }

        /// <summary>
        /// Clear all tables for new updated tables
        /// </summary>
        public void ClearTable()
        {
            DataTable table = ds_.Tables[tableName_];
            table.Clear();
            // Accepting the cleared state leaves no pending deletions, so a later Update only
            // inserts.
            table.AcceptChanges();
        }

        #endregion
    }

    public class MenuFavriteWrapper
    {
        #region Private member variables, constructor(s)
        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuFavriteWrapper));
        #endregion

        /// <summary>
        /// Returns the procedure's rows for the user. It returns null when the procedure reports a
        /// nonzero status or anything throws, so those failures look the same to callers.
        /// </summary>
        public static DataTable GetUserMenu(string connStr, string userID, string parentMenuId, string menuId)
        {
            DataTable table = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetMenu", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // userID must be a Guid string. A null or malformed value throws inside the
                    // try, and the method returns null.
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new System.Guid(userID);
                    cmd.Parameters.Add("@parentMenuId", SqlDbType.VarChar, 10).Value = parentMenuId;
                    // @menuId is sent only when it is non-empty; otherwise the parameter is left
                    // out of the call.
                    if (menuId != null && menuId.Length > 0)
                    {
                        cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;
                    }

                    SqlParameter parameter = cmd.Parameters.Add("@result", SqlDbType.Int);
                    parameter.Value = -1; // initial to system error
                    // ReturnValue direction binds this parameter to the procedure's RETURN status,
                    // which is read as success when 0.
                    parameter.Direction = ParameterDirection.ReturnValue;

                    conn.Open();

                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    // SqlClient sets the return status only after all results are consumed, which
                    // Fill has done by the time the check below runs.
                    adapter.Fill(table);

                    // A nonzero status throws away any rows that were already filled.
                    if ((int)parameter.Value != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetMenu 'Invalid parameter' failure. Error code: {1}", MethodInfo.GetCurrentMethod().Name, parameter.Value);
                        table = null;
                    }
                }
                catch (SqlException ex)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
                catch (System.Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
            }

            return table;
        }

        public static DataTable GetUserHelp(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter GetUserHelp()");
            DataTable table = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetHelp", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new System.Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter parameter = cmd.Parameters.Add("@result", SqlDbType.Int);
                    parameter.Value = -1; // initial to system error
                    parameter.Direction = ParameterDirection.ReturnValue;

                    conn.Open();

                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)parameter.Value != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetHelp 'Invalid parameter' failure. Error code: {1}", MethodInfo.GetCurrentMethod().Name, parameter.Value);
                        table = null;
                    }

                }
                catch (SqlException ex)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
                catch (System.Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave GetUserHelp()");
            return table;
        }

        /// <summary>
        /// Returns the user's favorite menu rows, or null on a nonzero status or any exception.
        /// </summary>
        public static DataTable GetUserFavoriteMenu(string connStr, string userID)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter GetUserFavoriteMenu()");

            DataTable table = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetFavoriteMenu", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new System.Guid(userID);

                    SqlParameter parameter = cmd.Parameters.Add("@result", SqlDbType.Int);
                    parameter.Value = -4; // initial to db error
                    parameter.Direction = ParameterDirection.ReturnValue;

                    conn.Open();

                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)parameter.Value != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetFavoriteMenu 'Invalid parameter' failure. Error code: {1}", MethodInfo.GetCurrentMethod().Name, parameter.Value);
                        table = null;
                    }

                }
                catch (SqlException ex)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
                catch (System.Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    table = null;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave GetUserFavoriteMenu()");
            return table;
        }

        /// <summary>
        /// Returns 0 on success, the procedure's nonzero status unchanged, or -4 when an exception
        /// occurs, including a malformed userID.
        /// </summary>
        public static int AddLinkToFavorite(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter AddLinkToFavorite()");

            int result = 0;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_AddLink", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new System.Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter parameter = cmd.Parameters.Add("@result", SqlDbType.Int);
                    parameter.Value = -4; // initial to db error
                    parameter.Direction = ParameterDirection.ReturnValue;

                    conn.Open();
                    // The status is available right after ExecuteNonQuery because no reader stays
                    // open.
                    cmd.ExecuteNonQuery();

                    if ((int)parameter.Value != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_AddLink 'Invalid parameter' failure. Error code: {1}", MethodInfo.GetCurrentMethod().Name, parameter.Value);
                        result = (int)parameter.Value;
                    }

                }
                catch (SqlException ex)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    result = -4;
                }
                catch (System.Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    result = -4;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave AddLinkToFavorite()");
            return result;
        }

        /// <summary>
        /// Same result codes as AddLinkToFavorite: 0, the procedure's status, or -4 on an
        /// exception.
        /// </summary>
        public static int DeleteLinkFromFavorite(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter DeleteLinkFromFavorite()");
            int result = 0;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_DeleteLink", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new System.Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter parameter = cmd.Parameters.Add("@result", SqlDbType.Int);
                    parameter.Value = -4; // initial to db error
                    parameter.Direction = ParameterDirection.ReturnValue;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    if ((int)parameter.Value != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_DeleteLink 'Invalid parameter' failure. Error code: {1}", MethodInfo.GetCurrentMethod().Name, parameter.Value);
                        result = (int)parameter.Value;
                    }
                }
                catch (SqlException ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    result = -4;
                }
                catch (System.Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                    result = -4;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave DeleteLinkFromFavorite()");
            return result;
        }
    }

    public class MenuListBuilder
    {
        #region Private member variables, constructor(s)

        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuListBuilder));

        #endregion

        /// <summary>
        /// strPlugInMenuList is a ';'-separated list of plug-in XML paths. It must not be null, and
        /// an empty string means there are no plug-ins. The relative path MenuList.xml is resolved
        /// against the current working directory.
        /// </summary>
        public static void SyncMenuList(IAutoConn conn, string strPlugInMenuList)
        {
            m_log.Debug("__MENU__: Enter SyncMenuList");
            MenuListXmlConverter converter = new MenuListXmlConverter("MenuList.xml");

            // Write the Xml content(MenuList.xml) as a dictionary into database.
            ArrayList menuData = converter.XmlToDictionary();

            if (strPlugInMenuList.Length > 0)
            {
                m_log.Debug("__MENU__: Begin PlugIn");
                // Split keeps empty pieces, so a trailing ';' produces an empty path that the
                // converter then tries to load.
                foreach (string strMenu in strPlugInMenuList.Split(';'))
                {
                    m_log.DebugFormat("__MENU__: PlugIn file name {0}", strMenu);
                    MenuListXmlConverter plugInconverter = new MenuListXmlConverter(strMenu);
                    // Each plug-in starts numbering where the previous file stopped, so the ranges
                    // do not overlap. For example, if MenuList.xml leaves the counter at 41, the
                    // plug-in's first entry gets LeftIndex 41.
                    plugInconverter.PlugIn(converter.menuSeqIndex);

                    ArrayList menuPlugInData = plugInconverter.XmlToDictionary();
                    foreach (Dictionary<string, string> c in menuPlugInData)
                    {
                        menuData.Add(c);
                    }
                    // Carried forward so that the next plug-in continues after this one.
                    converter.menuSeqIndex = plugInconverter.menuSeqIndex;
                    m_log.DebugFormat("__MENU__: PlugIn SeqIndex {0}", converter.menuSeqIndex);
                }
                m_log.Debug("__MENU__: End PlugIn");
            }
            
            MenuListWrapper.UpdateDatabase(conn, menuData);

            m_log.Debug("__MENU__: Leave SyncMenuList");
        }
    }

    public class MenuListWrapper
    {
        #region Private member variables, constructor(s)

        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuListWrapper));

        #endregion

        /// <summary>
        /// Each key in each entry must name a column of tb_MenuList, because values are assigned to
        /// the row by key.
        /// </summary>
        public static void UpdateDatabase(IAutoConn conn, ArrayList menuData)
        {
            m_log.Debug("__MENU__: Enter UpdateDatabase");
            
            MenuListDatabaseWrapper dbAccess = new MenuListDatabaseWrapper(conn, "tb_MenuList");
            dbAccess.RetrieveSchemaFromDatabase();
            dbAccess.ClearTable();

            m_log.DebugFormat("__MENU__: Start to update MenuList to database. Menu count = {0}", menuData.Count);
            for (int i = 0; i < menuData.Count; ++i)
            {
                Dictionary<string, string> element = (Dictionary<string, string>)menuData[i];
                // Entries without MenuId are skipped, though the converter only produces entries
                // that have one.
                if (element.ContainsKey("MenuId"))
                {
                    DataRow row = dbAccess.NewRow();
                    foreach (KeyValuePair<string, string> item in element)
                    {
                        // An unknown key makes the DataRow indexer throw ArgumentException before
                        // anything reaches the database.
                        row[item.Key] = item.Value;
                    }
                    // Needs ParentMenuId, Title, Alias, Link and IsPlugIn in every entry. An
                    // element without a url attribute has no Link, so this lookup throws
                    // KeyNotFoundException.
                    m_log.DebugFormat("__MENU__: menuid = {0}, parentMenuId = {1}, title = {2}, alias = {3}, link = {4} , IsPlugIn = {5}", element["MenuId"], element["ParentMenuId"], element["Title"], element["Alias"], element["Link"], element["IsPlugIn"]);
                }
            }

            // Everything is written only here, in a single transaction that also truncates the
            // table.
            dbAccess.UpdateToDatabase();
            m_log.Debug("__MENU__: End to update MenuList to database.");
        }
    }
}
