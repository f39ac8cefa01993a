using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Web.Security;
using System.DirectoryServices;
using System.Reflection;

namespace WidgetSettingReplicator
{
    /// <summary>
    /// Each instance is bound to one source account. Its permission and node list are fetched once
    /// in the constructor and reused for every account created through it. The role is read again
    /// on each creation.
    /// </summary>
    class AccountCreator
    {
        public const string SYSTEM_DATABASE_CONNECTION_STRING = "db_CMConnectionString";
        /// <summary>
        /// Role name left out of the source role lookup, so the role copied to new users is always
        /// one other than this group.
        /// </summary>
        const string m_strDefaultUserRole = "_DefaultUsers";

        public string m_strSourceAccountUserName;
        public int m_iSourceAccountPermission;
        public string m_strSourceAccountRole;
        public string[] m_astrSourceAccountSelectedNodes;
        public bool m_bIsADAccount;
        public System.Configuration.Configuration m_config;
        public System.Collections.Specialized.NameValueCollection myParamsCollection;

        /// <summary>
        /// A name containing a backslash, such as DOMAIN\someone, marks the source as a directory
        /// account; the name itself is kept unchanged for the SQL lookups. The role is queried by
        /// name, while the permission and node queries first resolve the name through Program's
        /// name-to-GUID dictionary. A name missing from that dictionary therefore ends in their
        /// catch blocks and Program.Rollback.
        /// </summary>
        public AccountCreator(string strSourceAccountName)
        {
            if (strSourceAccountName.Contains("\\"))
                m_bIsADAccount = true;

            m_strSourceAccountUserName = strSourceAccountName;
            m_strSourceAccountRole = GetSourceAccountRole();
            m_iSourceAccountPermission = GetSourceAccountPermission();
            m_astrSourceAccountSelectedNodes = GetSourceAccountSelectedNodes();
        }

        /// <summary>
        /// Reloads the account dictionaries and deletes every user listed in
        /// Program.m_dict_NewUsers through the membership provider. Program.Rollback is then always
        /// called from the finally block, whether deletion succeeded, was skipped or threw. The
        /// reload comes first because the loop resolves each new user's GUID from the dictionary it
        /// refreshes.
        /// </summary>
        public static void CreateAccountRollback()
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            Program.GetUserAccountDict();

            bool bRet = false;
            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            // A fresh provider instance is created per call and pointed at the connection string
            // that Program.PrepareConnection filled in through the ref parameter.
            AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider m_AccountProvider = new AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider();
            m_AccountProvider.ConnectionString = sConn.ConnectionString;

            try
            {
                //delete user account
                foreach (KeyValuePair<string, List<AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser>> userpair in Program.m_dict_NewUsers)
                {
                    foreach (AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser user in userpair.Value)
                    {
                        // DeleteUser is given the GUID, not the name. A false result only logs and
                        // moves to the next user. A ProviderException ends the whole loop at that
                        // user, and a name missing from the dictionary throws
                        // KeyNotFoundException, which is not caught here. In both cases the
                        // finally block still runs Program.Rollback.
                        bRet = (m_AccountProvider.DeleteUser(Program.m_dictCALLEDOR_Account[user.UserName]));
                        if (!bRet)
                        {
                            Program.logger.DebugFormat("ERROR:[Rollback delete user] User account doesn't exist in CALLEDOR, skip it. AccountCreator: {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                            continue;
                        }
                    }
                }
            }
            catch (System.Configuration.Provider.ProviderException cex)
            {
                Program.logger.DebugFormat("ERROR: AccountCreator: {0}: {1} ", System.Reflection.MethodBase.GetCurrentMethod().Name, cex.ToString());
                // if roll back fail, do nothing, keep going.
            }
            finally
            {
                Program.logger.DebugFormat("{0}: Leave <<<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
                //Rollback replication
                Program.Rollback();
            }
        }

        /// <summary>
        /// Reads the Permission column of the first tb_AccountResourceRelation row for the source
        /// account's GUID and converts it to int; a stored "3" returns 3. No row, an empty value,
        /// non-numeric text or a failed GUID lookup all reach the catch, which prints, logs and
        /// calls Program.Rollback. After that the method still returns 0.
        /// </summary>
        private int GetSourceAccountPermission()
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            SqlConnectionStringBuilder sConn = null;
            // PrepareConnection fills sConn through the ref parameter; each query method builds
            // and disposes its own SqlConnection from it.
            Program.PrepareConnection(ref sConn);

            string strPermission = null;
            int iPermission = 0;

            try
            {
                using (SqlConnection conn = new SqlConnection(sConn.ConnectionString))
                {
                    DataTable dt = new DataTable();
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT Permission FROM tb_AccountResourceRelation WHERE AccountGuid = @SourceAccountGUID", conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("SourceAccountGUID", Program.m_dictCALLEDOR_Account[m_strSourceAccountUserName]));//SourceAccountGUID
                        SqlDataAdapter sda = new SqlDataAdapter(cmd);
                        sda.Fill(dt);
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        strPermission = dr["Permission"].ToString();
                        break;//we only want the record once
                    }
                }

                // An empty result is turned into an exception so it takes the same console, log
                // and rollback path as a connection failure.
                if (strPermission == null || strPermission == "") throw new Exception();
                iPermission = Convert.ToInt32(strPermission);

            }
            catch (Exception e)
            {
                string strTemp = "Unable to query source account permissions. A connection error occurred. Verify that Control Manager is connected to the SQL Server and try again. Process aborted.";
                System.Console.WriteLine(strTemp);
                strTemp = String.Format("ERROR:When query source account permission from SQL database:{0}", e.ToString());
                Program.logger.Debug(strTemp);
                Program.Rollback();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return iPermission;
        }

        /// <summary>
        /// Returns the first role of the source user in v_UsersInRoles other than _DefaultUsers;
        /// for a user in _DefaultUsers and Operators it returns Operators. The query has no ORDER
        /// BY, so with several other roles the server decides which row comes first. With no such
        /// role, or on an error, the catch calls Program.Rollback and null is returned.
        /// </summary>
        private string GetSourceAccountRole()
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            string strRoleName = null;
            

            try
            {
                using (SqlConnection conn = new SqlConnection(sConn.ConnectionString))
                {
                    DataTable dt = new DataTable();
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT RoleName FROM v_UsersInRoles WHERE UserName = @SourceAccountName AND RoleName <> @DefaultUsers", conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("SourceAccountName", m_strSourceAccountUserName));
                        cmd.Parameters.Add(new SqlParameter("DefaultUsers", m_strDefaultUserRole));
                        SqlDataAdapter sda = new SqlDataAdapter(cmd);
                        sda.Fill(dt);
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        strRoleName = dr["RoleName"].ToString();
                        break;
                    }
                }

                if (strRoleName == null || strRoleName == "") throw new Exception();
                

            }
            catch (Exception e)
            {
                string strTemp = "Unable to query source account role. A connection error occurred. Verify that Control Manager is connected to the SQL Server and try again. Process aborted.";
                System.Console.WriteLine(strTemp);
                strTemp = String.Format("ERROR:When query source account role from SQL database:{0}", e.ToString());
                Program.logger.Debug(strTemp);
                Program.Rollback();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return strRoleName;
        }

        /// <summary>
        /// Collects every ResourceGuid linked to the source account's GUID, in row order, as
        /// strings. Unlike the two lookups above, zero rows is not an error and yields an empty
        /// array. On an exception the catch rolls back and whatever was gathered so far is
        /// returned.
        /// </summary>
        private string[] GetSourceAccountSelectedNodes()
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            List<string> strResourceNameList = new List<string>();

            try
            {
                using (SqlConnection conn = new SqlConnection(sConn.ConnectionString))
                {
                    DataTable dt = new DataTable();
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT ResourceGuid FROM tb_AccountResourceRelation WHERE AccountGuid = @SourceAccountGUID", conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("SourceAccountGUID", Program.m_dictCALLEDOR_Account[m_strSourceAccountUserName]));//SourceAccountGUID
                        SqlDataAdapter sda = new SqlDataAdapter(cmd);
                        sda.Fill(dt);
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        strResourceNameList.Add(dr["ResourceGuid"].ToString());
                    }
                }


            }
            catch (Exception e)
            {
                string strTemp = String.Format("ERROR:When query source account selected nodes from SQL database:{0}",e.ToString());
                System.Console.WriteLine("Unable to query source account product tree. A connection error occurred. Verify that Control Manager is connected to the SQL Server and try again. Process aborted.");
                Program.logger.Debug(strTemp);
                Program.Rollback();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return strResourceNameList.ToArray();
        }
        /// <summary>
        /// Passes DomainName\UserName to the ADSI NameTranslate COM object and returns the
        /// translated name as the base DN. GetNTAccountName makes the reverse call with the same
        /// two format codes swapped. Each catch prints a message for its error kind and then calls
        /// CreateAccountRollback, after which null is returned.
        /// </summary>
        public static string GetADBaseDN(string DomainName, string UserName)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            string strADbaseDN = null;
            try
            {
                ActiveDs.ADSystemInfoClass SysInfo = new ActiveDs.ADSystemInfoClass();
                ActiveDs.NameTranslateClass Trans = new ActiveDs.NameTranslateClass();

                Trans.Init(1, DomainName);

                Trans.Set(3, DomainName + "\\" + UserName);
                strADbaseDN = Trans.Get(1);
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                string strTemp = string.Format("ERROR:Get ADBaseDN failed.");
                // ErrorCode carries the COM HRESULT. The two listed codes get specific console
                // text, and every other code falls to the connect-failure message.
                switch (cex.ErrorCode)
                {
                    case unchecked((int)0x80072116)://user account not found
                        Program.logger.Debug(strTemp);
                        Program.logger.Debug(cex.ToString());
                        System.Console.WriteLine("Unable to locate " + DomainName + "\\" + UserName + " Active Directory account. Verify the access permissions to Active Directory and that the user account exists, and try again. Process aborted.");
                        break;
                    case unchecked((int)0x8007054B)://domain does not exist
                        Program.logger.Debug(strTemp);
                        Program.logger.Debug(cex.ToString());
                        System.Console.WriteLine("Unable to locate {0} Active Directory domain. Verify the access permissions to Active Directory and that the domain exists, and try again. Process aborted.", DomainName);
                        break;
                    default://cannot connect to domain
                        Program.logger.Debug(strTemp);
                        Program.logger.Debug(cex.ToString());
                        System.Console.WriteLine("Unable to connect to Active Directory. Contact AlmeZo Support. Process aborted.");
                        break;
                }
                CreateAccountRollback();
            }
            catch (UnauthorizedAccessException uaex)
            {
                string strTemp = string.Format("ERROR:Get ADBaseDN failed.");
                Program.logger.Debug(strTemp);
                Program.logger.Debug(uaex.ToString());
                System.Console.WriteLine("Access to Active Directory denied. Verify the access permissions to Active Directory and try again. Process aborted.");
                CreateAccountRollback();
            }
            catch (Exception ex)
            {
                string strTemp = String.Format("ERROR:Get ADBaseDN failed.");
                Program.logger.Debug(strTemp);
                Program.logger.Debug(ex.ToString());
                System.Console.WriteLine("Unknown error of AD connection");
                CreateAccountRollback();
            }
            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return strADbaseDN;
        }
        public static void GetNTAccountName(string strADbaseDN, ref string domain, ref string username)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            string strDomainAndUser = null;
            try
            {
                ActiveDs.ADSystemInfoClass SysInfo = new ActiveDs.ADSystemInfoClass();
                ActiveDs.NameTranslateClass Trans = new ActiveDs.NameTranslateClass();

                Trans.Init(1, domain);

                Trans.Set(1, strADbaseDN);
                strDomainAndUser = Trans.Get(3);

                domain = strDomainAndUser.Split(new string[] {"\\" },StringSplitOptions.RemoveEmptyEntries)[0];
                username = strDomainAndUser.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1];
            }
            catch (Exception ex)
            {
                string strTemp = String.Format("ERROR:Get NTAccountName failed.");
                System.Console.WriteLine("Unable to access Active Directory. Verify that Control Manager can connect to Active Directory and try again. Process aborted.");
                Program.logger.Debug(strTemp);
                Program.logger.Debug(ex.ToString());
                CreateAccountRollback();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Escapes backslash, asterisk, both parentheses and NUL as a backslash plus two hex
        /// digits, so a(b)* becomes a\28b\29\2a. Every other character passes through, and null
        /// returns null. Each input character is handled exactly once, so the backslashes added by
        /// escaping are never escaped again.
        /// </summary>
        private static string EscapeLdapFilterValue(string strValue)
        {
            if (strValue == null)
                return strValue;

            System.Text.StringBuilder sbEscaped = new System.Text.StringBuilder();
            foreach (char ch in strValue)
            {
                switch (ch)
                {
                    case '\\': sbEscaped.Append("\\5c"); break;
                    case '*': sbEscaped.Append("\\2a"); break;
                    case '(': sbEscaped.Append("\\28"); break;
                    case ')': sbEscaped.Append("\\29"); break;
                    case '\0': sbEscaped.Append("\\00"); break;
                    default: sbEscaped.Append(ch); break;
                }
            }
            return sbEscaped.ToString();
        }

        public static void GetADObjectInfo(ref string ADObjectGUID, ref string domain, ref string username)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                DirectoryEntry ADroot = new DirectoryEntry("LDAP://" + domain);

                DirectorySearcher searcher = null;
                searcher = new DirectorySearcher(ADroot);

                // objectClass=* matches any class, so only sAMAccountName narrows the search. The
                // escaped username makes characters such as * or ( match literally rather than as
                // filter syntax.
                searcher.Filter = "(&(objectClass=*)(sAMAccountName=" + EscapeLdapFilterValue(username) + "))";

                string[] arrPropertiesToLoad = { "objectguid", "distinguishedName" };
                foreach (string oProperty in arrPropertiesToLoad)
                {
                    searcher.PropertiesToLoad.Add(oProperty);
                }
                SearchResult resEnt = searcher.FindOne();

                if (resEnt != null)
                {
                    // The inner body runs once per value of each of the two loaded properties.
                    // With one value each, the GUID is set and GetNTAccountName is called twice.
                    // By the second call, domain and username already hold the translated names.
                    foreach (string propertyKey in arrPropertiesToLoad)
                    {
                        foreach (Object myCollection in resEnt.Properties[propertyKey])
                        {
                            if (resEnt.Properties.Contains("objectguid"))
                            {
                                Program.logger.Debug("User GUID: " + BitConverter.ToString((byte[])resEnt.Properties["objectguid"][0]).Replace("-", string.Empty));
                                // The raw GUID bytes become lowercase hex without separators, in
                                // stored byte order: bytes 0A 1B 2C become 0a1b2c. This is not the
                                // dashed text Guid.ToString would give.
                                ADObjectGUID = BitConverter.ToString((byte[])resEnt.Properties["objectguid"][0]).Replace("-", string.Empty).ToLower();
                            }
                            else
                            {
                                Program.logger.Debug(String.Format("{0,-20} : {1}", propertyKey, myCollection.ToString()));
                            }

                            if (resEnt.Properties.Contains("distinguishedName"))
                            {
                                string strADBaseDN = null;
                                Program.logger.Debug("strBaseDN: " + resEnt.Properties["distinguishedName"][0].ToString());
                                strADBaseDN = resEnt.Properties["distinguishedName"][0].ToString();
                                GetNTAccountName(strADBaseDN, ref domain, ref username);
                            }
                            else
                            {
                                Program.logger.Debug(String.Format("{0,-20} : {1}", propertyKey, myCollection.ToString()));
                            }
                        }
                    }
                }
                else
                {
                    Program.logger.DebugFormat("AccountCreator {0}:User not found!", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                // The message uses the current ref values, which may already be the translated
                // names if the failure came after a GetNTAccountName call.
                string strTemp = String.Format("ERROR:AD server connection failed or Target AD account {0}\\{1} is not existed in AD server.", domain, username);
                System.Console.WriteLine(String.Format("Unable to access Active Directory or the account {0}\\{1} in the TargetUsers field does not exist. Verify that Control Manager can connect to Active Directory and that the target account exists, and try again. Process aborted.", domain, username));
                Program.logger.Debug(strTemp);
                Program.logger.Debug(ex.ToString());
                CreateAccountRollback();
            }
            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Creates a directory-backed user from editUser's name, domain, object GUID and base DN.
        /// It then copies the source permission and nodes to the new user's GUID and adds the user
        /// to the source role, re-read from SQL. The order matters: UpdatePermission needs the
        /// UserGuid the provider returns, and AddUserToRole needs the user to exist. A null result
        /// from the provider returns ModifiedFail.
        /// </summary>
        public AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement AddNewADAccount(AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser editUser)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);
            AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider m_AccountProvider = new AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider();
            m_AccountProvider.ConnectionString = sConn.ConnectionString;

            MembershipCreateStatus status = MembershipCreateStatus.Success;
            // This false is the value the create call below reads from editUser.IsActivate.
            editUser.IsActivate = false;

            try
            {
                editUser = (AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser)m_AccountProvider.CALLEDOR_CreateADUser(editUser.UserName, "", editUser.UserName, "", "", editUser.IsActivate, editUser.DomainName, editUser.ADObjectGuid, editUser.ADBaseDN, out status);
                if (editUser != null)
                {
                    UpdatePermission(editUser.UserGuid);
                    string strRole = GetSourceAccountRole();
                    // AddUserToRole throws ProviderException when the role is not found, including
                    // a null role from a failed lookup. The catch below handles that case.
                    AddUserToRole(editUser.UserName, strRole);
                    
                    return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.Success;
                }
                else
                {
                    return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.ModifiedFail;
                }
            }
            catch (System.Configuration.Provider.ProviderException)
            {
                CreateAccountRollback();
                return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.Success;//ignore the error then roll back
            }
        }

        /// <summary>
        /// Follows the same flow as AddNewADAccount for a SQL account. The password from
        /// GetModifiedPwd is first replaced by its MD5 hash, the provider creates the user with
        /// that hash, and then permission, nodes and role are copied from the source.
        /// </summary>
        public AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement AddNewSQLAccount(AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser targetuser)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            bool block = true;

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);
            AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider m_AccountProvider = new AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipProvider();
            m_AccountProvider.ConnectionString = sConn.ConnectionString;

            MembershipCreateStatus status = MembershipCreateStatus.Success;

            // Encoding.ASCII turns non-ASCII characters into '?' before hashing. For example, abc
            // hashes to 900150983cd24fb0d6963f7d28e17f72, the lowercase dashless hex written back
            // through SetModifiedPwd and read again for the create call.
            byte[] hashbytes = System.Text.Encoding.ASCII.GetBytes(targetuser.GetModifiedPwd());
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(hashbytes);
                targetuser.SetModifiedPwd(BitConverter.ToString(hashBytes).Replace("-", "").ToLower());
            }

            try
            {
                targetuser = (AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser)m_AccountProvider.CALLEDOR_CreateSqlUser(targetuser.UserName, targetuser.GetModifiedPwd(), targetuser.UserName, "", "", "", "", "", "", block, out status);
                if (targetuser != null)
                {
                    UpdatePermission(targetuser.UserGuid);
                    string strRole = GetSourceAccountRole();
                    AddUserToRole(targetuser.UserName, strRole);
                    Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.Success;
                }
                else
                {
                    Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.ModifiedFail;
                }
            }
            catch (System.Configuration.Provider.ProviderException pe)
            {
                Program.logger.DebugFormat(pe.ToString());
                Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
                CreateAccountRollback();
                return AlmeZo.CALLEDOR.Utilities.WebUtilities.enErrorAccountManagement.Success;//ignore the error then roll back
            }
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException rather than
        /// returning null.
        /// </summary>
        private string GetSourceAccountGUID(string strSourceAccountName)
        {
            return Program.m_dictCALLEDOR_Account[strSourceAccountName];
        }

        /// <summary>
        /// Applies the cached source permission and node list to strUserGuid through the SQL ACL
        /// provider. It also passes a product-info table fetched for the source account with
        /// execution permission and an account-type filter. Any exception inside the try is logged
        /// and triggers CreateAccountRollback, and the method then returns normally.
        /// </summary>
        private void UpdatePermission(string strUserGuid)
        {

            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            string strTemp = m_strSourceAccountUserName;
            Program.logger.DebugFormat("strUserGuid:{0}", strUserGuid);

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            int iPermission = m_iSourceAccountPermission;
            string[] astrSelectedNodes = m_astrSourceAccountSelectedNodes;

            try
            {
                StringCollection oSelectedNodes = new StringCollection();
                // The node array goes through a StringCollection and back into a new array, so the
                // provider receives an array separate from the cached field.
                oSelectedNodes.AddRange(astrSelectedNodes);

                AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider provider = new AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider(AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider.ACLProviderType.SqlProvider);
                provider.Initial(sConn.ConnectionString);

                //copy value from StringCollection to String array
                astrSelectedNodes = new String[oSelectedNodes.Count];
                oSelectedNodes.CopyTo(astrSelectedNodes, 0);
                // The table is fetched for the source account, resolved from its name to its GUID,
                // not for the new user.
                System.Data.DataTable dtProductInfoTable = provider.GetProductInfoGuidListTableByByUserGuidAndPermission(GetSourceAccountGUID(strTemp), AlmeZo.CALLEDOR.Utilities.WebUtilities.ResourcePermission.Execution, AlmeZo.CALLEDOR.Utilities.WebUtilities.NodeFilterType.AccountType);

                provider.UpdateUserResourcePermission(strUserGuid, astrSelectedNodes, iPermission, sConn.ConnectionString, dtProductInfoTable);
                
            }
            catch(Exception ex)
            {
                Program.logger.DebugFormat("{0}, Update failed.", ex.ToString());
                CreateAccountRollback();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }


        /// <summary>
        /// Roles are tb_Account rows with Type = 2, matched by ID; a count above zero means the
        /// role exists. Only SqlException is caught: it logs, rolls back and leaves false as the
        /// result. Other exceptions propagate after finally closes the connection.
        /// </summary>
        public bool RoleExists(string rolename)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            bool exists = false;
            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            SqlConnection connection = new SqlConnection(sConn.ConnectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT([ID]) FROM tb_Account WHERE [ID] = @Rolename AND Type = 2 ", connection);
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;
            try
            {
                connection.Open();
                int result = (int)cmd.ExecuteScalar();
                if (result > 0)
                {
                    exists = true;
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                Program.logger.Debug(String.Format("SQL Exception : Check the account type is exist in database fail! ", sqlEx));
                CreateAccountRollback();
            }
            finally
            {
                connection.Close();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return exists;
        }

        /// <summary>
        /// Counts v_UsersInRoles rows for the user and role pair; any count above zero means
        /// membership. Errors are handled the same way as in RoleExists, so a SQL failure returns
        /// false.
        /// </summary>
        public bool IsUserInRole(string username, string rolename)
        {
            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            bool exists = false;
            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            SqlConnection connection = new SqlConnection(sConn.ConnectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM v_UsersInRoles WHERE Username = @Username AND Rolename = @Rolename", connection);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;
            try
            {
                connection.Open();
                int result = (int)cmd.ExecuteScalar();
                if (result > 0)
                {
                    exists = true;
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                Program.logger.DebugFormat(String.Format("SQL Exception {0} : Is user, {1}, in specified account type : {2}. ", sqlEx.ToString(), username, rolename));
                CreateAccountRollback();
            }
            finally
            {
                connection.Close();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return exists;
        }

        /// <summary>
        /// Checks the role first, before any connection is made here, so a missing role reaches the
        /// caller as a ProviderException. It then runs sp_InsertUserInRole only when IsUserInRole
        /// reports no existing membership. Adding an existing member just logs a warning.
        /// </summary>
        public void AddUserToRole(string username, string rolename)
        {

            Program.logger.DebugFormat("AccountCreator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name);

            if (!RoleExists(rolename))
                throw new System.Configuration.Provider.ProviderException("Role name not found.");

            SqlConnectionStringBuilder sConn = null;
            Program.PrepareConnection(ref sConn);

            SqlConnection connection = new SqlConnection(sConn.ConnectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertUserInRole", connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;
            try
            {
                connection.Open();

                // IsUserInRole opens and closes its own connection, so two connections are briefly
                // open here. The one opened above serves only ExecuteNonQuery.
                if (IsUserInRole(username, rolename))
                {
                    Program.logger.DebugFormat(String.Format("Warning : {0}, User is already in role.", System.Reflection.MethodBase.GetCurrentMethod().Name, rolename));
                }
                else
                {

                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // If the first rollback throws, it is attempted once more. An exception from that
                // second attempt skips the log lines below and propagates after the finally block.
                try
                {
                    CreateAccountRollback();
                }
                catch
                {
                    //roll back
                    CreateAccountRollback();
                }
                Program.logger.DebugFormat(String.Format("SQL Exception : Add user, {0}, in account type : {1}. ", username, rolename));
                Program.logger.DebugFormat(String.Format("SQL Exception : {0} ", sqlEx.ToString()));
            }
            finally
            {
                Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
                connection.Close();
            }

            Program.logger.DebugFormat("AccountCreator {0}: Leave <<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

    }
}
