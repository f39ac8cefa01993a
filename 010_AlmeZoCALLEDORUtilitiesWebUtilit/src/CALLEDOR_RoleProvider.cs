/*
 * Implements an ASP.NET role provider on SQL Server. Roles are rows of tb_Account with Type 2;
 * membership is read from the view v_UsersInRoles and changed through stored procedures.
 * Initialize must run first: it loads the connection string and configures log4net. After that,
 * each method opens its own SqlConnection from m_connectionString and closes it in a finally
 * block. Most methods catch SqlException, log it and return an empty, false, zero or null result
 * instead of throwing. Beyond the standard provider contract, the class reads and writes role
 * details and per-menu permissions, and GetRoleFromReader turns rows from QUERY_ACCOUNT_TYPE_INFO
 * into CALLEDOR_Role objects.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration.Provider;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Web.Security;

using log4net;
using log4net.Config;
using AlmeZo.CALLEDOR.Utilities.Web;
using System.Web;
using System.IO;
using System.Web.UI.WebControls;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
    public sealed class CALLEDOR_RoleProvider : System.Web.Security.RoleProvider
    {
        /// <summary>
        /// One logger shared by all instances; its appenders come from the file that InitLog4net
        /// loads during Initialize.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(CALLEDOR_RoleProvider));
        /// <summary>
        /// GetRoleFromReader reads this SELECT by ordinal, so the column order here must match
        /// enRoleInfoColumn. Callers append their own WHERE and ORDER BY text to it.
        /// </summary>
        private const string QUERY_ACCOUNT_TYPE_INFO = "SELECT Guid, [ID], DisplayName, CreatorGuid, CMGuid, Category, IsDLPComplianceOfficer " +
                                                        " FROM tb_Account ";
        /// <summary>
        /// Ordinals into QUERY_ACCOUNT_TYPE_INFO; for example, Category = 5 is the sixth selected
        /// column. If you reorder one, reorder the other.
        /// </summary>
        private enum enRoleInfoColumn { RoleGuid=0, RoleName=1, FullName=2, CreatorGuid=3 , CMGuid=4 , Category=5, IsDLPComplianceOfficer=6}
        /// <summary>
        /// Initialize looks the connection string up by this fixed name and does not read a
        /// connection string setting from the provider's config entries.
        /// </summary>
        private const string mDefaultConnectionStringName = "db_CMConnectionString";

        /// <summary>
        /// Set by Initialize or by the ConnectionString setter. Every query builds a new
        /// SqlConnection from it, so it must be set before any other call.
        /// </summary>
        private string m_connectionString;
        private bool m_writeExceptionsToEventLog;
        /// <summary>
        /// Passed as the role type of every CALLEDOR_Role that GetRoleFromReader builds. It is used
        /// even for rows fetched by Guid without a Type filter, because the query never selects the
        /// Type column.
        /// </summary>
        private const int m_DefaultRoleType = 2;

        /// <summary>
        /// NOCREATE is 1 &lt;&lt; 3 = 8. FULL is 255, which sets all eight low bits and so includes
        /// both the READONLY bit (1) and the NOCREATE bit (8). GetMenuPermissionByGuid returns 0,
        /// the same as NOSETTING, when it finds nothing.
        /// </summary>
        public enum MenuPermission
        {
            NOSETTING = 0,
            READONLY = 1,
            NOCREATE = 1 << 3,
            FULL = 255,
        }

        
        public bool WriteExceptionsToEventLog
        {
            get
            {
                return m_writeExceptionsToEventLog;
            }
            set
            {
                m_writeExceptionsToEventLog = value;
            }
        }
        

        /// <summary>
        /// Setting this after Initialize points all later queries at the new database, because each
        /// call reads the field when it opens its connection.
        /// </summary>
        public string ConnectionString
        {
            get { return m_connectionString; }
            set { m_connectionString = value; }
        }

        

        /// <summary>
        /// Sets the default name and description, runs the base initialization, then loads the
        /// connection string and log4net configuration. Every data method depends on the state set
        /// here.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Initialize values from web.config.
            if (config == null)
                throw new ArgumentNullException("config");

            // base.Initialize rejects a null or empty name, so a default is supplied first.
            if (name == null || name.Length == 0)
                name = "SqlRoleProvider";

            // The key is removed before Add because NameValueCollection.Add appends to an existing
            // key. Without the Remove, an empty description entry would end up holding two values.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "CALLEDOR SQL Role provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // The connection string is resolved by the fixed name db_CMConnectionString through
            // WebConnectionStrings.
            WebConnectionStrings connectionString = new WebConnectionStrings(mDefaultConnectionStringName);
            m_connectionString = connectionString.GetConnectionString();


            // Runs after the connection string is loaded, and on every Initialize call. Log calls
            // made before this point use whatever log4net configuration already exists.
            InitLog4net();
        }

        

        // 
        // System.Web.Security.RoleProvider properties.
        //
        public override string ApplicationName
        {
            // The getter always returns an empty string and the setter discards its value. No
            // query filters by application, so every application using this database sees the same
            // roles.
            get { return string.Empty; }
            set {  }
        }

        #region Not supported methods

		/// <summary>
		/// Not supported
		/// </summary>
		/// <param name="rolename"></param>
		public override void CreateRole(string rolename)
		{
			// Roles need a description, creator, category and menu list, so they are created only
			// through the longer CreateRole overload.
			throw new NotSupportedException();
		}

		#endregion

        /// <summary>
        /// Add zero, one or more roles to zero, one or more users (batch operation in a 
        /// single transaction). Note that roles ids can not be duplicated.
        /// </summary>
        /// <param name="usernames"></param>
        /// <param name="rolenames"></param>
        public override void AddUsersToRoles(string[] usernames, string[] rolenames)
        {
            // Insert a new record in the UsersInRoles table for each User/Role pair if one 
            // doesn't already exist.

            foreach (string rolename in rolenames)
            {
                // Every role is checked before any connection is opened, so one unknown role
                // throws and nothing is written. RoleExists returns false on a SqlException, which
                // means a database error here is also reported as "Role name not found."
                if (!RoleExists(rolename))
                {
                    throw new ProviderException("Role name not found.");
                }
            }
            

            // One command is reused for every pair. Only the two parameter values change between
            // calls to the stored procedure.
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertUserInRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter userParm = cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64);
            SqlParameter roleParm = cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64);
            SqlTransaction batchTransaction = null;

            try
            {
                conn.Open();
                // All inserts for the batch run in this one transaction, so they are committed
                // together or rolled back together.
                batchTransaction = conn.BeginTransaction();
                cmd.Transaction = batchTransaction;

                foreach (string username in usernames)
                {
                    foreach (string rolename in rolenames)
                    {
                        // Add user to that role if not already in it.
                        if (!IsUserInRole(username, rolename))
                        {
                            // The IsUserInRole check above opens its own connection and runs
                            // outside batchTransaction. Only pairs that check reports as absent
                            // reach the stored procedure.
                            userParm.Value = username;
                            roleParm.Value = rolename;
                            cmd.ExecuteNonQuery();

                            m_log.Info(string.Format(" Add user : {0} to role : {1}.", username, rolename));
                        }
                    }
                }
                // The commit happens once, after every pair; for example, 2 users and 3 roles give
                // up to 6 procedure calls committed together.
                batchTransaction.Commit();
            }
            catch (SqlException e)
            {
                // Attempt to rollback transaction.
                try
                {
                    // batchTransaction is still null if Open or BeginTransaction failed. Errors
                    // from Rollback are swallowed so the original SqlException is the one logged.
                    if (batchTransaction != null)
                    {
                        batchTransaction.Rollback();
                    }
                }
                catch
                { }

                // The exception is logged and not rethrown, so the caller gets no sign that the
                // batch was rolled back.
                m_log.Error("SQL Exception : Add user to role fail. ", e);
            }
            finally
            {
                // Runs on every path. Exceptions other than SqlException still propagate, but only
                // after the connection is closed.
                conn.Close();
            }
        }


		/// <summary>
		/// Not supported
		/// </summary>
		/// <param name="rolename"></param>
		/// <param name="throwOnPopulatedRole"></param>
		/// <returns></returns>
        public override bool DeleteRole(string rolename, bool throwOnPopulatedRole)
        {
            throw new NotSupportedException();
        }


        //
        // System.Web.Security.RoleProvider methods.
        //

        public override string[] GetAllRoles()
        {
            // IDs are collected into one comma-joined string and split at the end. For example,
            // rows "admin" and "user" give "admin,user,", then "admin,user", then
            // ["admin","user"]. An ID containing a comma would come back as two entries.
            string tmpRoleNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            // Only accounts with Type 2 count as roles, the same filter RoleExists and
            // GetRoleInfoByID use.
            SqlCommand cmd = new SqlCommand("SELECT [ID] FROM tb_Account WHERE Type = 2", conn);
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    tmpRoleNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Get all account type error.", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpRoleNames.Length > 0)
            {
                // Remove trailing comma.
                tmpRoleNames = tmpRoleNames.Substring(0, tmpRoleNames.Length - 1);
                return tmpRoleNames.Split(',');
            }

            // An empty array is returned both when there are no roles and when the query failed.
            return new string[0];
        }


        public override string[] GetRolesForUser(string username)
        {
            string tmpRoleNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            // Role names come from v_UsersInRoles and are joined and split with commas, the same
            // way as in GetAllRoles.
            SqlCommand cmd = new SqlCommand("SELECT RoleName FROM v_UsersInRoles WHERE Username = @Username", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    tmpRoleNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Get user, {0}, account type error.", username), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpRoleNames.Length > 0)
            {
                // Remove trailing comma.
                tmpRoleNames = tmpRoleNames.Substring(0, tmpRoleNames.Length - 1);
                return tmpRoleNames.Split(',');
            }

            // An empty array means either the user has no roles or the query raised a
            // SqlException.
            return new string[0];
        }

        public override string[] GetUsersInRole(string rolename)
        {
            string tmpUserNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            // Lists the members of one role from v_UsersInRoles. Usernames are joined and split
            // with commas, so a name containing a comma would split into two entries.
            SqlCommand cmd = new SqlCommand("SELECT Username FROM v_UsersInRoles WHERE Rolename = @Rolename", conn);
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    tmpUserNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Get all users in the specified account type : {0}.", rolename), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpUserNames.Length > 0)
            {
                // Remove trailing comma.
                tmpUserNames = tmpUserNames.Substring(0, tmpUserNames.Length - 1);
                return tmpUserNames.Split(',');
            }

            return new string[0];
        }

        /// <summary>
        /// A count above zero means the user is in the role. The method returns false on a
        /// SqlException, so a database error looks the same as "not a member" to callers such as
        /// AddUsersToRoles and RemoveUsersFromRoles.
        /// </summary>
        public override bool IsUserInRole(string username, string rolename)
        {
            bool userIsInRole = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM v_UsersInRoles "
                                          + "WHERE Username = @Username AND Rolename = @Rolename", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();
                // COUNT(*) returns a SQL int, so the boxed value unboxes directly to int.
                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    userIsInRole = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Is user, {0}, in specified account type : {1}. ", username, rolename), e);
            }
            finally
            {
                conn.Close();
            }

            return userIsInRole;
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] rolenames)
        {
            // All roles are validated before any change, as in AddUsersToRoles. A single unknown
            // role throws ProviderException and nothing is removed.
            foreach (string rolename in rolenames)
            {
                if (!RoleExists(rolename))
                {
                    throw new ProviderException("Role name not found.");
                }
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_RemoveUserFromRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter userParm = cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64);
            SqlParameter roleParm = cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64);
            // The removals share one transaction and are committed together after the nested loops
            // finish.
            SqlTransaction batchTransaction = null;

            try
            {
                conn.Open();
                batchTransaction = conn.BeginTransaction();
                cmd.Transaction = batchTransaction;

                foreach (string username in usernames)
                {
                    foreach (string rolename in rolenames)
                    {
                        // Remove user in that role.
                        if (!IsUserInRole(username, rolename))
                        {
                            // A pair that is not a current membership is logged as a warning and
                            // skipped; it does not fail the batch.
                            m_log.Warn(string.Format("User, {0}, is not in specified account type : {1}. ", username, rolename));
                        }
                        else
                        {
                            userParm.Value = username;
                            roleParm.Value = rolename;
                            cmd.ExecuteNonQuery();

                            m_log.Info(string.Format("Remove user, {0}, from account type : {1}. ", username, rolename));
                        }
                    }

                }
                // Commits every removal at once. A SqlException from any call jumps to the
                // rollback below instead.
                batchTransaction.Commit();
            }
            catch (SqlException e)
            {
                // Attempt to rollback transaction.
                try
                {
                    if (batchTransaction != null)
                    {
                        batchTransaction.Rollback();
                    }
                }
                catch
                { }

                // Logged only; the caller is not told that the removals were rolled back.
                m_log.Error("SQL Exception : remove user from roles fail!", e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// A role is identified by its ID, and only Type 2 rows count. An account of another type
        /// with the same ID is not a role here.
        /// </summary>
        public override bool RoleExists(string rolename)
        {
            bool exists = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT([ID]) FROM tb_Account WHERE [ID] = @Rolename AND Type = 2 ", conn);
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();

                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    exists = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Check the account type is exist in database fail! ", e);
            }
            finally
            {
                conn.Close();
            }

            // False covers both "no such role" and a failed query.
            return exists;
        }

        /// <summary>
        /// Same check as RoleExists, but by Guid, for callers such as DeleteRole(string) that work
        /// with role Guids.
        /// </summary>
        public bool RoleExistsByGuid(string roleguid)
        {
            bool exists = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT([Guid]) FROM tb_Account WHERE [Guid] = @RoleGuid AND Type = 2 ", conn);
            // Char(36) holds a Guid in its standard hyphenated text form, which is 36 characters.
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = roleguid;

            try
            {
                conn.Open();

                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    exists = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Check the account type is exist in database fail! ", e);
            }
            finally
            {
                conn.Close();
            }

            return exists;
        }


        /// <summary>
        /// The username is compared with equality, not as a pattern. The result therefore holds
        /// only rows for that exact name, or is empty.
        /// </summary>
        public override string[] FindUsersInRole(string rolename, string username)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT Username FROM v_UsersInRoles "
                                                + "WHERE Username = @UsernameSearch AND RoleName = @RoleName ", conn);
            cmd.Parameters.Add("@UsernameSearch", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@RoleName", SqlDbType.NVarChar, 64).Value = rolename;
            string tmpUserNames = "";
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    tmpUserNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Find user, {0}, in specified account type, {1}, fail! ", username, rolename), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpUserNames.Length > 0)
            {
                // Remove trailing comma.
                tmpUserNames = tmpUserNames.Substring(0, tmpUserNames.Length - 1);
                return tmpUserNames.Split(',');
            }

            return new string[0];
        }

        /// <summary>
        /// Adds one membership without a transaction. The role must exist, or ProviderException is
        /// thrown before any connection opens.
        /// </summary>
        public void AddUserToRole(string username, string rolename)
        {
            if (!RoleExists(rolename))
            {
                throw new ProviderException("Role name not found.");
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertUserInRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();

                // Add user to that role, if not already in it.
                if (IsUserInRole(username, rolename) == false)
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Add user, {0}, in account type : {1}. ", username, rolename), e);
            }
            finally
            {
                conn.Close();
            }

        }

        /// <summary>
        /// Validates the name, inserts the account through sp_InsertNewAccountType, then reads the
        /// new row back to get its Guid and writes the menu permission rows on the same open
        /// connection.
        /// </summary>
        public void CreateRole(string strRolename, string strDescription, string strCreatorGuid, string strCMGuid, AccountCategoryType enCategoryType, AccountType enGroupType, 
                                    List<KeyValuePair<string, int>> aclMenuList , int IsDLPComplianceOfficer)
        {
            m_log.InfoFormat(" Create Role Information : role name : {0} , role description : {1}, category : {2}. ", strRolename, strDescription, (int)enCategoryType);

            // Make sure role name is valid and does not already exist.
            if (strRolename.Contains(","))
            {
                throw new ArgumentException("Role names cannot contain commas.");
            }

            // RoleExists returns false on a SqlException, so a database error here lets creation
            // continue to the insert.
            if (RoleExists(strRolename))
            {
                throw new ProviderException("Role name already exists.");
            }

            // Uses the web server's local clock, not the database server's clock.
            DateTime CreateTime = DateTime.Now;

            // Create role.
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertNewAccountType", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = strRolename;
            // The stored Type comes from enGroupType. RoleExists and GetRoleInfoByID only find
            // rows with Type 2.
            cmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int)enGroupType;
            cmd.Parameters.Add("@Category", SqlDbType.Int).Value = (int)enCategoryType;
            cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = strDescription;
            cmd.Parameters.Add("@CreateTime", SqlDbType.DateTime).Value = CreateTime;
            cmd.Parameters.Add("@CreatorGuid", SqlDbType.Char, 36).Value = strCreatorGuid;
            cmd.Parameters.Add("@CMGuid", SqlDbType.Char, 36).Value = strCMGuid;
            cmd.Parameters.Add("@IsDLPComplianceOfficer", SqlDbType.SmallInt).Value = IsDLPComplianceOfficer;

            try
            {
                conn.Open();

                cmd.ExecuteNonQuery();

                // The Guid is assigned in the database, so the row is read back by name on a
                // separate connection to obtain it.
                CALLEDOR_Role newRole = GetRoleInfoByID(strRolename);

                // The insert and the menu write are not in one transaction. If this step raises a
                // SqlException, the new role row stays, the error is logged, and the method
                // returns normally.
                UpdateMenuList(aclMenuList, newRole.AccountGuid.ToString() , conn);
            }
            catch (SqlException e)
            {

                m_log.Error(string.Format("SQL Exception : Create account type, {0}, fail!", strRolename), e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the Guid of the first row the view gives for this user. If the user has no role,
        /// or the query fails, it returns an empty string.
        /// </summary>
        public string GetRoleGuidForUser(string username)
        {
            string tmpRoleGuid = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT RoleGuid FROM v_UsersInRoles WHERE Username = @Username", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            SqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                // Only one row is read. For a user in several roles, which Guid is returned
                // depends on the row order the view produces.
                if (reader.Read())
                {
                    tmpRoleGuid = reader.GetString(0);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type's guid by user name, {0}, fail! ", username), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return tmpRoleGuid;
        }

        /// <summary>
        /// Single-pair version of RemoveUsersFromRoles: no transaction, and a missing membership is
        /// only logged as a warning.
        /// </summary>
        public void RemoveUserFromRole(string username, string rolename)
        {
            if (!RoleExists(rolename))
            {
                throw new ProviderException("Role name not found.");
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_RemoveUserFromRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();

                // Remove user in that role.
                if (!IsUserInRole(username, rolename))
                {
                    m_log.Warn(string.Format(" User, {0}, is not in role, {1},fail!", username, rolename));
                }
                else
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Remove user, {0}, from role, {1},fail!", username, rolename), e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Throws ProviderException when no Type 2 account has this Guid. Otherwise it runs
        /// sp_DeleteRole and returns true, even when the procedure raised a SqlException that was
        /// only logged.
        /// </summary>
        public bool DeleteRole(string strRoleGuid)
        {
            if (!RoleExistsByGuid(strRoleGuid))
            {
                m_log.Info(string.Format("Specified account type, {0},  is not exist in DB! ", strRoleGuid));

                throw new ProviderException("Role does not exist.");
            }

            // Delete role.
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_DeleteRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = strRoleGuid;

            try
            {
                conn.Open();
                // Raises the command timeout from the 30-second default to 300 seconds for the
                // delete procedure.
                cmd.CommandTimeout = 300;
                cmd.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Delete account type, {0}, fail! ", strRoleGuid), e);
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        /// <summary>
        /// Expects the reader to be positioned on a row of QUERY_ACCOUNT_TYPE_INFO. Guid, ID,
        /// DisplayName and Category are read without NULL checks. A NULL CreatorGuid or CMGuid
        /// becomes an empty string, and a NULL IsDLPComplianceOfficer becomes 0.
        /// </summary>
        private CALLEDOR_Role GetRoleFromReader(SqlDataReader reader)
        {
            string strTmpGuid = reader.GetString((int)enRoleInfoColumn.RoleGuid);
            string strTmpID = reader.GetString((int)enRoleInfoColumn.RoleName);
            string strTmpName = reader.GetString((int)enRoleInfoColumn.FullName);

            string strTmpCreatorGuid = "";
            if (reader.GetValue((int)enRoleInfoColumn.CreatorGuid) != DBNull.Value)
                strTmpCreatorGuid = reader.GetString((int)enRoleInfoColumn.CreatorGuid);

            string strTmpCMGuid = "";
            if (reader.GetValue((int)enRoleInfoColumn.CMGuid) != DBNull.Value)
                strTmpCMGuid = reader.GetString((int)enRoleInfoColumn.CMGuid);

            int nTmpCategory = reader.GetInt32((int)enRoleInfoColumn.Category);

            int nIsDLPComplianceOfficer = 0;
            if (!reader.IsDBNull((int)enRoleInfoColumn.IsDLPComplianceOfficer))
                nIsDLPComplianceOfficer = reader.GetInt16((int)enRoleInfoColumn.IsDLPComplianceOfficer);

            CALLEDOR_Role tmpRole = new CALLEDOR_Role(strTmpGuid, strTmpCreatorGuid, strTmpCMGuid, strTmpID, strTmpName, m_DefaultRoleType, nTmpCategory, nIsDLPComplianceOfficer);

            return tmpRole;
        }


        /// <summary>
        /// Unlike GetRoleInfoByID, this query has no Type filter, so any tb_Account row with this
        /// Guid is returned as a role. It returns null when no row matches or the query fails.
        /// </summary>
        public CALLEDOR_Role GetRoleInfoByGuid(string strRoleGuid)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO +
                                            " WHERE Guid = @RoleGuid ", conn);
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = strRoleGuid;

            SqlDataReader reader = null;
            CALLEDOR_Role tmpRole = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    tmpRole = GetRoleFromReader(reader);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type information by account type guid, {0}, fail!", strRoleGuid), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return tmpRole;
        }


        /// <summary>
        /// Asks sp_QueryMenuPermission for one role's permission on one menu. No row, a NULL value
        /// and a SqlException all give 0, which equals MenuPermission.NOSETTING.
        /// </summary>
        public int GetMenuPermissionByGuid(string strRoleGuid, String MenuId)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);

            SqlCommand cmd = new SqlCommand("sp_QueryMenuPermission", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            
            cmd.Parameters.Add("@accguid", SqlDbType.Char, 36).Value = strRoleGuid;
            cmd.Parameters.Add("@menuid", SqlDbType.NVarChar, 10).Value = MenuId;
            
            SqlDataReader reader = null;

            int Permission=0;

            try
            {
                conn.Open();
                
                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                        Permission = reader.GetInt32(0);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type information by account type guid, {0}, fail!", strRoleGuid), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return Permission;
        }


        /// <summary>
        /// Finds a Type 2 role by its ID and returns null when none matches or the query fails.
        /// CreateRole uses this to get the Guid of the row it just inserted.
        /// </summary>
        public CALLEDOR_Role GetRoleInfoByID(string strRoleID)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO +
                                            " WHERE [ID] = @RoleID AND Type = 2", conn);
            cmd.Parameters.Add("@RoleID", SqlDbType.NVarChar, 64).Value = strRoleID;

            SqlDataReader reader = null;
            CALLEDOR_Role tmpRole = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    tmpRole = GetRoleFromReader(reader);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type information by account type id, {0}, fail!", strRoleID), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return tmpRole;
        }

        /// <summary>
        /// Updates name, description and compliance flag by Guid, then replaces the role's menu
        /// rows. It returns false only on a SqlException; any other exception propagates.
        /// </summary>
        public bool UpdateRoleInfo(CALLEDOR_Role myRole)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);

            SqlCommand cmd = new SqlCommand("UPDATE tb_Account SET DisplayName = @AccountFullName, ID = @AccountTypeID, IsDLPComplianceOfficer = @IsDLPComplianceOfficer" +
                                    " WHERE Guid = @AccountGuid " , conn);


            cmd.Parameters.Add("@AccountFullName", SqlDbType.NVarChar, 256).Value = myRole.Description;
            cmd.Parameters.Add("@AccountTypeID", SqlDbType.NVarChar, 50).Value = myRole.RoleName;
            cmd.Parameters.Add("@AccountGuid", SqlDbType.NVarChar, 64).Value =myRole.AccountGuid;
            cmd.Parameters.Add("@IsDLPComplianceOfficer", SqlDbType.SmallInt).Value = myRole.isDLPComplianceOfficer;

            // The menu list is loaded before conn opens. Whatever list GetAclMenuList returns is
            // written back by UpdateMenuList, replacing every stored menu row for this Guid.
            List<KeyValuePair<string, int>> aclMenulist = myRole.GetAclMenuList(this.m_connectionString);
            

            try
            {
                conn.Open();
                
                cmd.ExecuteNonQuery();

                UpdateMenuList(aclMenulist, myRole.AccountGuid.ToString(), conn);
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Update account type, {0}, information fail! ", myRole.RoleName), e);
                return false;
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        /// <summary>
        /// Needs conn to be open, and both callers open it first. All existing menu rows for the
        /// Guid are deleted, then one row per list entry is inserted.
        /// </summary>
        private void UpdateMenuList(List<KeyValuePair<string, int>> menuList , string strAccountGuid , SqlConnection conn)
        {
            SqlCommand cmdDeleteList = new SqlCommand("DELETE FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID " , conn);
            cmdDeleteList.Parameters.Add("@AccountTypeID", SqlDbType.Char, 36).Value = strAccountGuid;
            // The delete always runs, so a null or empty menuList clears the role's menu
            // permissions and adds nothing.
            cmdDeleteList.ExecuteNonQuery();



            if (menuList != null && menuList.Count > 0)
            {
                SqlDataAdapter sda = new SqlDataAdapter();
                DataTable dt = new DataTable();

                // SELECT * over the rows just deleted returns no rows. It gives the DataTable the
                // table's schema and gives SqlCommandBuilder a query to generate the INSERT
                // command from.
                SqlCommand cmd = new SqlCommand("SELECT * FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID ", conn);
                cmd.Parameters.Add("@AccountTypeID", System.Data.SqlDbType.Char, 36).Value = strAccountGuid;

                sda.SelectCommand = cmd;
                SqlCommandBuilder sqlcb = new SqlCommandBuilder(sda);
                // Fill leaves an already open connection open, so conn is still usable for
                // sda.Update.
                sda.Fill(dt);

                DataRow newRow;
                // Each entry becomes one row; for example, [("M1",255),("M2",1)] inserts two rows
                // with permissions FULL and READONLY for this account.
                foreach (var fItem in menuList)
                {
                    newRow = dt.NewRow();
                    newRow["accguid"] = strAccountGuid;
                    newRow["menuid"] = fItem.Key;
                    newRow["permission"] = fItem.Value;

                    dt.Rows.Add(newRow);
                }
                
                // Every row in dt is in the Added state, so Update issues only INSERT statements.
                sda.Update(dt);
                dt.AcceptChanges();
            }
            
        }


        /// <summary>
        /// The two fixed query strings differ only in sort direction; no caller text is
        /// concatenated into the SQL.
        /// </summary>
        public List<CALLEDOR_Role> GetAllRolesInfoOrderByRoleName(bool bAsc)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd;
            if (bAsc)
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + " WHERE Type = 2 ORDER BY [ID] ASC ", conn);
            }
            else
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + " WHERE Type = 2 ORDER BY [ID] DESC ", conn);
            }

            SqlDataReader reader = null;
            List<CALLEDOR_Role> tmpRoleList = new List<CALLEDOR_Role>();

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    CALLEDOR_Role tmpRole = GetRoleFromReader(reader);

                    tmpRoleList.Add(tmpRole);
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Get all account information order by name fail! ", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            // If a SqlException occurs partway through reading, the roles read so far are still
            // returned, and no error reaches the caller.
            return tmpRoleList;
        }

        /// <summary>
        /// Same as GetAllRolesInfoOrderByRoleName, but sorted by DisplayName.
        /// </summary>
        public List<CALLEDOR_Role> GetAllRolesInfoOrderByDescription(bool bAsc)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd;
            if (bAsc)
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO +" WHERE Type = 2 ORDER BY DisplayName ASC ", conn);
            }
            else
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + " WHERE Type = 2 ORDER BY DisplayName DESC ", conn);
            }

            SqlDataReader reader = null;
            List<CALLEDOR_Role> tmpRoleList = new List<CALLEDOR_Role>();

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    CALLEDOR_Role tmpRole = GetRoleFromReader(reader);

                    tmpRoleList.Add(tmpRole);
                }
            }
            catch (SqlException e)
            {

                m_log.Error(" SQL Exception : Get all account information order by description fail! ", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            // The list is empty when there are no Type 2 accounts or when the query failed before
            // any row was read.
            return tmpRoleList;
        }

        private void InitLog4net()
        {
            // The configuration file path comes from MemberShipProviderUtility, so this provider
            // uses the same logging configuration as the membership utilities.
            String confLoc = MemberShipProviderUtility.GetLoggerLocation();

            FileInfo logCfg = new FileInfo(confLoc);


            // Loads log4net settings from that XML file each time Initialize runs.
            log4net.Config.XmlConfigurator.Configure(logCfg);
        }

    }
}
