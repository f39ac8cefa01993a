/*
 * Static helpers that each run one query or stored procedure and return a scalar string, one
 * column as a string array, or nothing. Each call reads a connection string and provider name from
 * the given IConnectionString, builds a connection through DbProviderFactories, opens it, runs one
 * command and disposes the connection before returning, so calls share no state. String inputs go
 * through AddParameter as parameters, while the enum and integer inputs are formatted into the SQL
 * text. Connection and execution errors are not caught and reach the caller.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    public class StoreProcedures
    {
        /// <summary>
        /// Creates a provider-neutral parameter with no explicit type, so the provider infers the
        /// type from the string. A null argument is sent as an empty string rather than DBNull.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, string value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = (object)value ?? string.Empty;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// type.ToString("D") renders the enum as its underlying integer. For example, a member
        /// whose value is 3 gives "Exec sp_ACL_DM_QueryNodeGuidByNodeType 3".
        /// </summary>
        public static string sp_ACL_DM_QueryNodeGuidByNodeType(SystemNodeType type, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            string targetGuid = string.Empty;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                command.CommandText = string.Format("Exec sp_ACL_DM_QueryNodeGuidByNodeType {0}", type.ToString("D"));
                // ExecuteScalar returns null when there are no rows, which the cast passes
                // through. A DBNull or non-string first column makes the cast throw
                // InvalidCastException.
                targetGuid = (string)command.ExecuteScalar();
            }
            return targetGuid;
        }
        public static string sp_getUILangCodeBySrvCode(string srvCodeName, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            string LangCode = string.Empty;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                command.CommandText = "Exec sp_getUILangCodeBySrvCode @srvCodeName";
                AddParameter(command, "@srvCodeName", srvCodeName);
                // Same scalar rule: no rows yields null, and a NULL value makes the cast throw.
                LangCode = (string)command.ExecuteScalar();
            }
            return LangCode;
        }
        public static void sp_InsertSelectedTreeNodes(string nodeGuid, string referenceKey, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                command.CommandText = "EXEC dbo.sp_InsertSelectedTreeNodes @nodeGuid, @referenceKey";
                AddParameter(command, "@nodeGuid", nodeGuid);
                AddParameter(command, "@referenceKey", referenceKey);
                // Runs the procedure only for its effects, and the affected-row count is
                // discarded.
                command.ExecuteNonQuery();

            }
        }
        public static void sp_DeleteSelectedTreeNodesByRefKey(string refKey, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                // A plain DELETE rather than a procedure. It removes every row with the key, and a
                // key that matches nothing deletes nothing without error.
                command.CommandText = "Delete tb_SelectedTreeNodes Where STN_ReferenceKey = @refKey";
                AddParameter(command, "@refKey", refKey);
                command.ExecuteNonQuery();
            }
        }
        public static string sp_getSelectTreeNodeGuidListByReferenceKey(string refKey, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            string targetGuid = string.Empty;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();
                DbCommand command = conn.CreateCommand();
                command.CommandText = "Exec sp_getSelectTreeNodeGuidListByRefKey @refKey";
                AddParameter(command, "@refKey", refKey);
                // No rows yields null, and a NULL or non-string first column throws on the cast.
                targetGuid = (string)command.ExecuteScalar();
            }
            return targetGuid;
        }
        /// <summary>
        /// Runs a plain query against v_UserInfo, not a procedure. Returns an empty string when no
        /// user has the role.
        /// </summary>
        public static string sp_GetSuperUserGuid(IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            string targetGuid = string.Empty;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();


                DbCommand command = conn.CreateCommand();
                DbDataReader reader = null;

                // A timeout of 0 lets the command wait without limit.
                command.CommandTimeout = 0;
                command.CommandText = string.Format(@"SELECT TOP 1 UserGuid FROM v_UserInfo WHERE RoleName = '_SuperUsers'");
                reader = command.ExecuteReader();

                // TOP 1 allows at most one row, so the loop assigns once at most.
                while (reader.Read())
                {
                    targetGuid = reader["UserGuid"].ToString();
                }
            }
            return targetGuid;
        }

        /// <summary>
        /// The permission integer is formatted into the SQL text and the user GUID is sent as a
        /// parameter. Returns an empty array when no rows match.
        /// </summary>
        public static string[] sp_ACL_GetProductAccessScope(string strUserGuid, int iPermission,  IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            ArrayList arrayNodeCode = new ArrayList();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                DbDataReader reader = null;

                command.CommandTimeout = 0;
                command.CommandText = string.Format("SELECT [Guid] FROM fn_ACL_GetMinAccessibleNodesFilterOSCEClient(@userGuid, {0} )", iPermission);
                AddParameter(command, "@userGuid", strUserGuid);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The first column must hold a non-null string value, or GetString throws.
                    string nodeCode = reader.GetString(0);
                    arrayNodeCode.Add(nodeCode);
                }
            }
            return arrayNodeCode.ToArray(typeof(string)) as string[];
        }
        /// <summary>
        /// The function receives the reference key first and the user GUID second. Only the first
        /// column of each row is read.
        /// </summary>
        public static string[] sp_ACL_GetAccessibleNodesByReferenceKey(string strUserGuid, string ReferenceKey, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            ArrayList arrayNodeCode = new ArrayList();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                DbDataReader reader = null;

                command.CommandTimeout = 0;
                command.CommandText = "select * from fn_ACL_GetAccessibleNodes(@referenceKey, @userGuid)";
                AddParameter(command, "@referenceKey", ReferenceKey);
                AddParameter(command, "@userGuid", strUserGuid);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string nodeCode = reader.GetString(0);
                    arrayNodeCode.Add(nodeCode);
                }
            }
            return arrayNodeCode.ToArray(typeof(string)) as string[];
        }
        /// <summary>
        /// Reads at most one row and returns an empty string when no job matches. A NULL
        /// VLF_InfectionSource also comes back as an empty string, because DBNull.ToString()
        /// returns one.
        /// </summary>
        public static string sp_DDI_GetInterestedIPByJobID2(string strJobID2, IConnectionString connStrReader)
        {
            string provider = "";
            string connectionString = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out provider);
            DbProviderFactory factory = DbProviderFactories.GetFactory(provider);
            string strServerCode = string.Empty;
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                DbCommand command = conn.CreateCommand();
                DbDataReader reader = null;

                command.CommandTimeout = 0;
                command.CommandText = "SELECT TOP 1 VLF_InfectionSource FROM tb_Alert_NTF_JobList WHERE JobID2 = @jobID2";
                AddParameter(command, "@jobID2", strJobID2);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    strServerCode = reader["VLF_InfectionSource"].ToString();
                }
            }
            return strServerCode;
        }
    }
}
