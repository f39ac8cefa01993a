/*
 * Holds one role's identifiers, name, description, type, category and compliance-officer flag, and
 * loads the role's menu list from SQL Server on demand. The constructor sets every value, and
 * afterwards only name, description, category and the flag can change. GetAclMenuList queries
 * tb_AccountMenuRelation by the role guid only while the cached list is empty, then keeps the rows
 * on the instance. The AclMenuList setter replaces that cache, so a non-empty list set there is
 * returned without any query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager;



namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
    /// <summary>
    ///  CALLEDOR_Role class
    /// </summary>
    public class CALLEDOR_Role
    {
        /// <summary>
        /// Set from the constructor's accountGuid argument and exposed as AccountGuid; it is also
        /// the key for the menu query.
        /// </summary>
        private string m_roleGuid;
        private string m_creatorGuid;
        private string m_cmGuid;
        private string m_roleName;
        private string m_description;
        /// <summary>
        /// Has no setter, so it keeps the value passed to the constructor.
        /// </summary>
        private int m_roleType;
        private int m_roleCategory;
        private int m_isDLPComplianceOfficer;


        /// <summary>
        /// role guid 
        /// </summary>
        public object AccountGuid { get { return m_roleGuid; } }
        /// <summary>
        /// creator guid
        /// </summary>
        public object CreatorGuid { get { return m_creatorGuid; } }

        /// <summary>
        /// CM guid
        /// </summary>
        public object GetCMGuid { get { return m_cmGuid; } }


        /// <summary>
        /// role name
        /// </summary>
        public string RoleName
        {
            get { return m_roleName; }
            set { m_roleName = value; }
        }
        /// <summary>
        /// description 
        /// </summary>
        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        /// <summary>
        /// role type
        /// </summary>
        public int RoleType
        {
            get { return m_roleType; }

        }

        /// <summary>
        /// RoleCategory
        /// </summary>
        public int RoleCategory
        {
            get { return m_roleCategory; }
            set { m_roleCategory = value; }
        }
        /// <summary>
        /// IsDLPComplianceOfficer
        /// </summary>
        public int isDLPComplianceOfficer
        {
            get { return m_isDLPComplianceOfficer; }
            set { m_isDLPComplianceOfficer = value; }
        }

        /// <summary>
        /// AclMenuList
        /// </summary>
        List<KeyValuePair<string, int>> m_aclMenuList = new List<KeyValuePair< string, int>>();
        /// <summary>
        /// Write-only; the assigned list becomes the cache that GetAclMenuList returns, and
        /// assigning an empty list makes the next GetAclMenuList call query again.
        /// </summary>
        public List<KeyValuePair<string, int>> AclMenuList
        {
            set { m_aclMenuList = value; }
        }

        /// <summary>
        /// construct 
        /// </summary>
        /// <param name="accountGuid"></param>
        /// <param name="creatorGuid"></param>
        /// <param name="cmGuid"></param>
        /// <param name="roleName"></param>
        /// <param name="description"></param>
        /// <param name="roleType"></param>
        /// <param name="roleCategory"></param>
        /// <param name="isDLPComplianceOfficer"></param>
        public CALLEDOR_Role(string accountGuid, 
            string creatorGuid, 
            string cmGuid, 
            string roleName, 
            string description, 
            int roleType,
            int roleCategory,
            int isDLPComplianceOfficer)
        {
            m_roleName = roleName;
            m_description = description;
            m_roleGuid = accountGuid;
            m_creatorGuid = creatorGuid;
            m_cmGuid = cmGuid;
            m_roleType = roleType;
            m_roleCategory = roleCategory;
            m_isDLPComplianceOfficer = isDLPComplianceOfficer;
        }


        #region GetMenuListByAccountTypeId

        /// <summary>
        /// The logger is named after CALLEDOR_RoleProvider, so these messages appear under the
        /// provider's logger.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(CALLEDOR_RoleProvider));
        /// <summary>
        /// Get the menu ID list of this role
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, int>> GetAclMenuList(string connectionString)
        {
            // Loads only while the cache is empty; if the role has no menu rows, the list stays
            // empty and every call repeats the query.
            if (m_aclMenuList.Count == 0)
            {
                System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString);
                System.Data.SqlClient.SqlCommand command =
                    new System.Data.SqlClient.SqlCommand(
                        "SELECT menuid"+
                            " FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID", conn);
                // The guid is sent as fixed-length CHAR(36), which matches the usual hyphenated
                // guid text.
                command.Parameters.Add("@AccountTypeID", System.Data.SqlDbType.Char, 36).Value = m_roleGuid;

                System.Data.SqlClient.SqlDataReader drMenuId = null;
                try
                {
                    conn.Open();
                    drMenuId = command.ExecuteReader();
                    string menuId = "";
                    // The query selects only menuid, so the reader has one field, the branch below
                    // is skipped, and every entry is stored with 0.
                    int isDefaultMenu = 0;
                    while (drMenuId.Read())
                    {
                        // GetString requires menuid to be a text column.
                        menuId = drMenuId.GetString(0);
                        if (drMenuId.FieldCount > 1 && !drMenuId.IsDBNull(1))
                        {
                            isDefaultMenu = drMenuId.GetInt32(1);
                        }
                        // Rows are appended straight to the cache, so rows read before a failure
                        // stay in the list.
                        m_aclMenuList.Add(new KeyValuePair<string, int>(menuId, isDefaultMenu));
                    }

                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // The error is logged and not rethrown, so the caller gets whatever was
                    // loaded, possibly an empty list that will trigger a retry.
                    m_log.Error(string.Format(" SQL Exception : Get menu list by account type guid, {0}, fail. ", m_roleGuid), ex);
                }
                finally
                {
                    // The reader is null when Open or ExecuteReader failed, hence the check; it is
                    // closed before the connection.
                    if (drMenuId != null) drMenuId.Close();
                    conn.Close();
                }
            }
            // The cached list itself is returned, so changes the caller makes to it are seen by
            // later calls.
            return m_aclMenuList;
        }
        #endregion
    }

}
