using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Permission bits of a tb_AccountResourceRelation row.
    /// </summary>
    [Flags]
    public enum ResourcePermission
    {
        /// <summary>
        /// Bit values combine, so a stored permission may hold several bits.
        /// </summary>
        Execution = 1
    }

    /// <summary>
    /// Which product-tree nodes a lookup returns: AccountType takes the nodes granted to the
    /// account itself.
    /// </summary>
    public enum NodeFilterType
    {
        AccountType = 0
    }

    /// <summary>
    /// Product-tree permissions of accounts (tb_AccountResourceRelation: AccountGuid, ResourceGuid,
    /// Permission).
    /// </summary>
    public class ACLProvider
    {
        public enum ACLProviderType
        {
            SqlProvider = 0
        }

        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(ACLProvider));

        private ACLProviderType m_providerType;
        private string m_connectionString;

        public ACLProvider(ACLProviderType providerType)
        {
            m_providerType = providerType;
        }

        /// <summary>
        /// Must be called before GetProductInfoGuidListTableByByUserGuidAndPermission; the update
        /// method takes its own connection string instead.
        /// </summary>
        public void Initial(string connectionString)
        {
            m_connectionString = connectionString;
        }

        /// <summary>
        /// The account's nodes that carry every bit of the permission asked for, with their own
        /// permission value (columns ResourceGuid, Permission).
        /// </summary>
        public DataTable GetProductInfoGuidListTableByByUserGuidAndPermission(string strUserGuid, ResourcePermission permission, NodeFilterType filterType)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(m_connectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT ResourceGuid, Permission FROM tb_AccountResourceRelation " +
                                                "WHERE AccountGuid = @AccountGuid AND (Permission & @Permission) = @Permission", conn);
                cmd.Parameters.Add("@AccountGuid", SqlDbType.Char, 36).Value = strUserGuid;
                cmd.Parameters.Add("@Permission", SqlDbType.Int).Value = (int)permission;
                conn.Open();
                new SqlDataAdapter(cmd).Fill(dt);
            }
            m_log.DebugFormat("ACLProvider: {0} node(s) of {1} with permission {2}.", dt.Rows.Count, strUserGuid, permission);
            return dt;
        }

        /// <summary>
        /// Replaces the account's nodes with the given ones in one transaction. Each node gets
        /// nPermission, unless dtProductInfo (as returned above) holds its own value for it.
        /// </summary>
        public void UpdateUserResourcePermission(string strUserGuid, string[] astrResourceGuids, int nPermission, string strConnectionString, DataTable dtProductInfo)
        {
            // Case-insensitive, so a GUID matches whatever its case in the table or in the input.
            // With duplicate ResourceGuid rows, the last row's permission wins.
            Dictionary<string, int> dictProductPermission = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (dtProductInfo != null)
            {
                foreach (DataRow dr in dtProductInfo.Rows)
                {
                    dictProductPermission[dr["ResourceGuid"].ToString()] = Convert.ToInt32(dr["Permission"]);
                }
            }

            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                conn.Open();
                // The delete and the inserts commit together; on any failure the account keeps its
                // old nodes. An empty array leaves the account with no nodes.
                SqlTransaction transaction = conn.BeginTransaction();
                try
                {
                    SqlCommand cmdDelete = new SqlCommand("DELETE FROM tb_AccountResourceRelation WHERE AccountGuid = @AccountGuid", conn, transaction);
                    cmdDelete.Parameters.Add("@AccountGuid", SqlDbType.Char, 36).Value = strUserGuid;
                    cmdDelete.ExecuteNonQuery();

                    SqlCommand cmdInsert = new SqlCommand("INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission) VALUES (@AccountGuid, @ResourceGuid, @Permission)", conn, transaction);
                    cmdInsert.Parameters.Add("@AccountGuid", SqlDbType.Char, 36).Value = strUserGuid;
                    // The parameters are created once; only their values change for each node.
                    SqlParameter resourceParm = cmdInsert.Parameters.Add("@ResourceGuid", SqlDbType.Char, 36);
                    SqlParameter permissionParm = cmdInsert.Parameters.Add("@Permission", SqlDbType.Int);
                    // A GUID listed twice is inserted twice.
                    foreach (string strResourceGuid in astrResourceGuids)
                    {
                        int nNodePermission;
                        resourceParm.Value = strResourceGuid;
                        // The node's own value from dtProductInfo wins over nPermission.
                        permissionParm.Value = dictProductPermission.TryGetValue(strResourceGuid, out nNodePermission) ? nNodePermission : nPermission;
                        cmdInsert.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            m_log.InfoFormat("ACLProvider: {0} node(s) granted to {1}.", astrResourceGuids.Length, strUserGuid);
        }
    }
}
