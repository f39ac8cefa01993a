using System;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;
using AlmeZo.CALLEDOR.Utilities.Web;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    /// <summary>
    /// Makes and removes console accounts: a tb_Account row of type AccountType.User keyed by a new
    /// Guid, which v_UsersInRoles and the role provider read. SQL errors come out as ProviderException.
    /// </summary>
    public class CALLEDOR_MembershipProvider
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(CALLEDOR_MembershipProvider));

        /// <summary>
        /// Category is always written as 0. Every other column comes from a parameter set in
        /// CreateAccount.
        /// </summary>
        private const string INSERT_ACCOUNT = "INSERT INTO tb_Account (Guid, [ID], Type, DisplayName, CreateTime, Category, Password, Email, IsActivate, DomainName, ADObjectGuid, ADBaseDN) " +
                                              "VALUES (@Guid, @ID, @Type, @DisplayName, @CreateTime, 0, @Password, @Email, @IsActivate, @DomainName, @ADObjectGuid, @ADBaseDN)";

        private string m_connectionString;

        public string ConnectionString
        {
            get { return m_connectionString; }
            set { m_connectionString = value; }
        }

        /// <summary>
        /// A domain account: its password stays with the directory, so none is stored.
        /// </summary>
        public MembershipUser CALLEDOR_CreateADUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
                                                    bool isActivate, string domainName, string adObjectGuid, string adBaseDN, out MembershipCreateStatus status)
        {
            // The password, question and answer are all dropped here. The null password is stored
            // as NULL in the Password column.
            return CreateAccount(username, null, email, isActivate, domainName, adObjectGuid, adBaseDN, out status);
        }

        /// <summary>
        /// A local account; the password arrives already hashed (MD5 hex) and is stored as given.
        /// The flag before status is the account's activation, as in CALLEDOR_CreateADUser.
        /// </summary>
        public MembershipUser CALLEDOR_CreateSqlUser(string username, string hashedPassword, string email, string passwordQuestion, string passwordAnswer,
                                                     string fullName, string phone, string mobile, string description, bool isActivate, out MembershipCreateStatus status)
        {
            // Only a missing hash is rejected; its format is not checked. An MD5 hex string is 32
            // characters, within the 64 of the @Password parameter.
            if (string.IsNullOrEmpty(hashedPassword))
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }
            return CreateAccount(username, hashedPassword, email, isActivate, null, null, null, out status);
        }

        private MembershipUser CreateAccount(string username, string password, string email, bool isActivate,
                                             string domainName, string adObjectGuid, string adBaseDN, out MembershipCreateStatus status)
        {
            // Checked before any connection is opened, so an empty name costs no database round
            // trip.
            if (string.IsNullOrEmpty(username))
            {
                status = MembershipCreateStatus.InvalidUserName;
                return null;
            }

            // Made once, so the inserted row, the log line and the returned user all carry the
            // same 36-character value.
            string strGuid = Guid.NewGuid().ToString().ToUpper();
            SqlConnection conn = new SqlConnection(m_connectionString);
            try
            {
                conn.Open();

                // Uniqueness is per ID among User-type rows only. An account of another type with
                // the same ID does not count as a duplicate.
                SqlCommand cmdExists = new SqlCommand("SELECT COUNT(*) FROM tb_Account WHERE [ID] = @ID AND Type = @Type", conn);
                cmdExists.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = username;
                cmdExists.Parameters.Add("@Type", SqlDbType.Int).Value = (int)AccountType.User;
                // COUNT(*) comes back as an int, so the direct cast holds.
                if ((int)cmdExists.ExecuteScalar() > 0)
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }

                SqlCommand cmd = new SqlCommand(INSERT_ACCOUNT, conn);
                cmd.Parameters.Add("@Guid", SqlDbType.Char, 36).Value = strGuid;
                cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = username;
                cmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int)AccountType.User;
                cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = username;
                // Local server time, unlike the UTC times kept in the policy tables.
                cmd.Parameters.Add("@CreateTime", SqlDbType.DateTime).Value = DateTime.Now;
                // The object cast lets null and DBNull share one expression. Domain accounts get
                // NULL here, local ones the hash.
                cmd.Parameters.Add("@Password", SqlDbType.NVarChar, 64).Value = (object)password ?? DBNull.Value;
                cmd.Parameters.Add("@Email", SqlDbType.NVarChar, 256).Value = (object)email ?? DBNull.Value;
                cmd.Parameters.Add("@IsActivate", SqlDbType.Bit).Value = isActivate;
                cmd.Parameters.Add("@DomainName", SqlDbType.NVarChar, 64).Value = (object)domainName ?? DBNull.Value;
                cmd.Parameters.Add("@ADObjectGuid", SqlDbType.NVarChar, 64).Value = (object)adObjectGuid ?? DBNull.Value;
                cmd.Parameters.Add("@ADBaseDN", SqlDbType.NVarChar, 512).Value = (object)adBaseDN ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped, with the original kept as the inner exception.
                // Other exceptions pass through unchanged.
                m_log.Error(string.Format("SQL Exception : Create account, {0}, fail!", username), e);
                throw new ProviderException("Create account failed.", e);
            }
            finally
            {
                // Also runs on the duplicate-name return, so no path leaves the connection open.
                conn.Close();
            }

            // Reached only after the insert succeeded; both early returns skip the log and the
            // Success status.
            m_log.Info(string.Format(" Create account : {0} ({1}).", username, strGuid));
            status = MembershipCreateStatus.Success;
            // The returned user carries no password or e-mail.
            return new CALLEDOR_MembershipUser(strGuid, username, isActivate, domainName, adObjectGuid, adBaseDN);
        }

        /// <summary>
        /// Removes the account with its role memberships and resource permissions. False when no
        /// account has that Guid.
        /// </summary>
        public bool DeleteUser(string strUserGuid)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlTransaction transaction = null;
            int nRows = 0;
            try
            {
                conn.Open();
                // All three deletes share one transaction, so the relations and the account go
                // together or not at all.
                transaction = conn.BeginTransaction();
                // nRows is overwritten on each pass, so only the tb_Account delete decides the
                // result, and it must stay last. For the Guid of a non-User account, the relation
                // rows are still deleted, the account row stays and the result is false.
                foreach (string strSql in new string[] { "DELETE FROM tb_AccountRoleRelation WHERE AccountGuid = @Guid",
                                                         "DELETE FROM tb_AccountResourceRelation WHERE AccountGuid = @Guid",
                                                         "DELETE FROM tb_Account WHERE Guid = @Guid AND Type = " + (int)AccountType.User })
                {
                    SqlCommand cmd = new SqlCommand(strSql, conn, transaction);
                    cmd.Parameters.Add("@Guid", SqlDbType.Char, 36).Value = strUserGuid;
                    nRows = cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch (SqlException e)
            {
                if (transaction != null)
                {
                    // A failing rollback is swallowed so that the original SqlException is the one
                    // reported.
                    try { transaction.Rollback(); } catch { }
                }
                m_log.Error(string.Format("SQL Exception : Delete account, {0}, fail!", strUserGuid), e);
                throw new ProviderException("Delete account failed.", e);
            }
            finally
            {
                conn.Close();
            }
            return nRows > 0;
        }
    }
}
