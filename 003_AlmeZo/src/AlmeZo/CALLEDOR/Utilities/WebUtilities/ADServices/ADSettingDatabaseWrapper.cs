/*
 * Stages rows for one database table in a DataSet and writes them back. RetrieveSchemaFromDatabase
 * must run first: it loads the table's columns through an empty TOP 0 query, and NewRow and
 * ClearTable need that table to exist. Rows from NewRow are then written by UpdateToDatabase
 * through a SqlCommandBuilder inside a transaction on the connection borrowed from IAutoConn.
 * DSMComputerDBField holds column-name strings.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    internal class ADSettingDatabaseWrapper
    {
        #region Constructors/Destructors/Field Definitions/Properties
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(ADSettingDatabaseWrapper));

        private SqlConnection m_sqlConn = null;
        
        /// <summary>
        /// Holds one table named tableName_, which has no columns until RetrieveSchemaFromDatabase
        /// fills it.
        /// </summary>
        private DataSet ds_ = new DataSet();

        string tableName_ = String.Empty;

        // alter it when is a setting of "OUTree"
        ADSettingType m_Type = ADSettingType.AD_ADSERVER;

        /// <summary>
        /// The connection is used as given and must already be open for the commands and for
        /// BeginTransaction.
        /// </summary>
        public ADSettingDatabaseWrapper(IAutoConn conn, string tableName, ADSettingType eType)
        {
            tableName_ = tableName;
            m_sqlConn = conn.SqlConn;
            m_Type = eType;
        }

        #endregion

        #region Implementations

        public void RetrieveSchemaFromDatabase()
        {
            SqlConnection conn = m_sqlConn;

            // retrieve schema first
            SqlCommand cmd = new SqlCommand((string.Format("SELECT TOP 0 * FROM {0} WITH(NOLOCK)",tableName_)), conn);
            cmd.CommandTimeout = 30;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds_, tableName_);//AD Table name            
        }

        /// <summary>
        /// For any type other than AD_ADSERVER, all rows with this SettingID are deleted first.
        /// That delete runs before the transaction begins, so a failed Update does not bring those
        /// rows back. The builder derives INSERT, UPDATE and DELETE commands from the TOP 0 select,
        /// and da.Update applies each row by its state. Errors are logged and rethrown.
        /// </summary>
        public void UpdateToDatabase(int serverId)
        {
            SqlConnection conn = m_sqlConn;

            // Delete and reinsert in transactions

            if (m_Type != ADSettingType.AD_ADSERVER)
            {
                // delete all there for instead!!
                string strDelete = string.Format("DELETE {0} WHERE SettingID={1}", tableName_, serverId);
                SqlCommand cmdDelete = new SqlCommand(strDelete, conn);
                    cmdDelete.ExecuteNonQuery();
            }

            // begin transaction
            SqlTransaction tran = conn.BeginTransaction();
            SqlCommand cmd = new SqlCommand((string.Format("SELECT top 0 * FROM {0} WITH(NOLOCK)",tableName_)), conn, tran);
            cmd.CommandTimeout = 30;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            SqlCommandBuilder builder = new SqlCommandBuilder(da);

            try
            {
                da.Update(ds_.Tables[tableName_]);
                tran.Commit();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.Message);
                throw;
            }
            finally
            {
                // disposing an uncommitted transaction rolls it back
                tran.Dispose();
            }
        }

        /// <summary>
        /// The row joins the table at once in Added state, so it will be inserted; fill its columns
        /// before UpdateToDatabase.
        /// </summary>
        public DataRow NewRow()
        {
            DataTable dt = ds_.Tables[tableName_];
            DataRow row = dt.NewRow();

            dt.Rows.Add(row);

            return row;
        }

        /// <summary>
        /// Discards the staged rows in memory only; nothing is deleted in the database by the next
        /// update.
        /// </summary>
        public void ClearTable()
        {
            DataTable dt = ds_.Tables[tableName_];

            dt.Clear();
            dt.AcceptChanges();
        }
        #endregion
    }

    /// <summary>
    /// Column names, as strings, for computer rows.
    /// </summary>
    public static class DSMComputerDBField
    {
        // if this left blank, the server will use the default names by deep security
        public static string FIELD_NAME = "NAME";
        public static string FIELD_DISPLAYNAME = "DISPLAYNAME";
        public static string FIELD_PLATFORM = "PLATFORM";
        public static string FIELD_HOSTTYPE = "HOSTTYPE";
        public static string FIELD_SECURITYPROFILE = "SECURITYPROFILE";

        public static string FIELD_GROUPNAME = "GROUPNAME";
        public static string FIELD_GROUPID = "GROUPID";
        public static string FIELD_PARENTGROUPID = "PARENTGROUPID"; 
        public static string FIELD_PROTECTIONTYPE = "PROTECTIONTYPE";
        public static string FIELD_DSVA = "DSVA";
        
        // Computer settingID must be reset! (prevent AD sync cross server and re-number settingID)
        public static string FIELD_SETTINGID = "SETTINGID";

        // ESX Server
        public static string FIELD_ESXSERVERNAME = "ESXSERVERNAME";
    };
}
