/*
 * Copies one account's widget dashboard settings, held in a SQLite database under the web
 * application's home directory, onto other accounts listed in an INI file, with IIS stopped while
 * it works. Main stops w3svc, checks the registry version, reads the SQL Server connection
 * details, then copies the live SQLite file into the debug folder and validates both files. It
 * then reads and validates each INI group, creates any new accounts, and for each group replicates
 * onto target roles, target users and new users, always writing to the copy. CommitChange swaps
 * the copy into place, the selected-tree-node rows go into SQL Server in one transaction, and IIS
 * is started again. The methods share state through static fields: SQL user name to GUID, SQLite
 * email to id, the parsed groups and the new users to create. Most failures end in Rollback, which
 * deletes the copy, restarts IIS and exits with -1, so the live SQLite file is not touched before
 * CommitChange.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.IO;
using System.Security.Cryptography;
using System.Security.AccessControl;
using Microsoft.Win32;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using System.Data.SQLite;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using MethodBase = System.Reflection.MethodBase;

namespace WidgetSettingReplicator
{
    /// <summary>
    /// All state is static and shared. Methods pass results through the fields below rather than
    /// through return values, so the call order in Main decides which fields are filled when a
    /// method reads them.
    /// </summary>
    class Program
    {

        public static string m_strLogMessage = string.Empty;
        /// <summary>
        /// Default only; GetDataSourceInfo overwrites it with the registry value "SQLServer" before
        /// any connection is built.
        /// </summary>
        public static string m_strSQLServer = "(local)\\SQLEXPRESS";
        /// <summary>
        /// Set from the registry value "HomeDirectory" in GetDataSourceInfo. SQLite paths are built
        /// by plain concatenation with m_strSQLiteFilePath, so this must be set before
        /// BackUpAndValidateSQLite runs.
        /// </summary>
        public static string m_strHomeDirectory = "";
        public static string m_strDBName = "db_ControlManager";
        /// <summary>
        /// True only when the registry value "SQLWinAccount" is exactly "1"; PrepareConnection then
        /// switches to integrated security.
        /// </summary>
        public static bool m_bWindowsAuthentication = false;
        /// <summary>
        /// One entry per INI section, built by InitSettings. A domain source name is replaced with
        /// its resolved form after validation, so later steps see the resolved name.
        /// </summary>
        public static List<Group> m_lstGroups = null;
        /// <summary>
        /// Trimmed SQL user name to trimmed UserGuid, rebuilt by GetUserAccountDict. A user in
        /// several roles returns several rows, and the first one wins. Main reloads it after
        /// NewUsersCreation so that newly created accounts can be found as targets.
        /// </summary>
        public static Dictionary<string, string> m_dictCALLEDOR_Account = new Dictionary<string, string>();
        /// <summary>
        /// Trimmed SQLite email to user id, read from the backup copy. Plain accounts are keyed by
        /// user name, while domain accounts are keyed by their SQL UserGuid, which is why lookups
        /// for domain names go through m_dictCALLEDOR_Account first.
        /// </summary>
        public static Dictionary<string, string> m_dictSQLite_Account = new Dictionary<string, string>();
        public static Dictionary<string, string> m_dictWidgetIDWithScope = null;
        /// <summary>
        /// UpdateTbSelectedTreeNodes does nothing while this is null. Each entry's key, GUID and
        /// selected product scope become one tree-node insert.
        /// </summary>
        public static Dictionary<string, TargetAccount> m_dictTargetAccount = null;
        /// <summary>
        /// Role IDs from tb_Account with Type = 2, reloaded on every TargetRoleValidation call.
        /// </summary>
        public static List<string> lst_RoleNames = new List<string>();
        /// <summary>
        /// Target keys for one Replication call. Both ReplicateToRoles and ReplicateToUsers reset
        /// it. Entries use the SQLite email form: the user name for plain accounts and the UserGuid
        /// for domain accounts.
        /// </summary>
        public static List<string> listTargetUser = new List<string>();
        /// <summary>
        /// Upper bound for WaitForStatus when stopping or starting w3svc: 10000 ms, or 10 seconds.
        /// </summary>
        public static int iIISTimeOutMillisecond = 10000;
        /// <summary>
        /// Registry subkey used when getOSArchitecture reports x86.
        /// </summary>
        public static string strCALLEDORRootKeyx86 = "SOFTWARE\\AlmeZo\\TVCS";
        /// <summary>
        /// Used on 64-bit machines. The Wow6432Node path is where the registry keeps entries
        /// written by 32-bit programs.
        /// </summary>
        public static string strCALLEDORRootKeyx64 = "SOFTWARE\\Wow6432Node\\AlmeZo\\TVCS";
        #region "Return Value"

        public const int nReturnErrorMinus500 = -500;
        #endregion

        #region "Configuration File Define"

        public const string m_strSectionPrefix = "Group";
        /// <summary>
        /// Entry names read from every INI section by InitSettings. The TargetUsers, NewUserNames
        /// and TargetRoleNames values are comma-separated lists that are split and trimmed later.
        /// </summary>
        public const string m_strSourceUserNameKey = "SourceUserName";
        public const string m_strTargetUsersKey = "TargetUsers";
        public const string m_strNewAccountUsersKey = "NewUserNames";
        public const string m_strNewUserPasswordKey = "NewUserPassword";
        public const string m_strTargetRoleNamesKey = "TargetRoleNames";
        #endregion

        #region "DB File"
        /// <summary>
        /// Appended to m_strHomeDirectory by string concatenation, not Path.Combine; the file name
        /// is appended after it in the same way.
        /// </summary>
        public const string m_strSQLiteFilePath = "\\WebUI\\WebApp\\widget\\repository\\db\\sqlite\\";
        public const string m_strSQLiteFileName = "tmwf.db";
        /// <summary>
        /// The working copy lives in m_strDebugFolderPath. Every replication write goes to this
        /// copy, and CommitChange later swaps it with the live file.
        /// </summary>
        public const string m_strSQLiteBackUpFileName = "tmwf-bak.db";
        public const string m_strConfigurationFileName = "WidgetAccountReplicationSettings.ini";
        #endregion

        #region "CALLEDOR Registry Keys"
        /// <summary>
        /// Registry value names checked by CheckCALLEDORVersion. Only "6.0" together with "3" is
        /// accepted.
        /// </summary>
        public const string strCALLEDORVersionKey = "Version";
        public const string strTMCMSPVersionKey = "ServicePackVersion";
        /// <summary>
        /// Read at machine scope by getOSArchitecture to choose the registry view.
        /// </summary>
        public const string ENV_ProcessorArcitecture = "PROCESSOR_ARCHITECTURE"; //Environment Variables
        public const string X86_StringPattern = "x86";
        #endregion

        #region "Debug Mode"
        /// <summary>
        /// The log file path for debug mode
        /// </summary>
        public const string m_strDebugFolderPath = @"./WidgetAccountReplicator_Debug/";

        public const string m_strDebugLogFileName = "Debug.log";

        #endregion
        /// <summary>
        /// Maps a group's source user name to the new accounts to be created from it.
        /// NewUsersValidation builds it and NewUsersCreation consumes it; groups that share a
        /// source name have their lists merged.
        /// </summary>
        public static Dictionary<string, List<AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser>> m_dict_NewUsers = null;
        #region "Private Variables"
        /// <summary>
        /// Log object
        /// </summary>
        public static log4net.ILog logger;

        /// <summary>
        /// User ID
        /// </summary>
        public static string m_strUserID;

        /// <summary>
        /// Password
        /// </summary>
        public static string m_strPassword;
        #endregion

        #region Method
        /// <summary>
        /// Common abort path. It deletes the working copy, which discards all replication work,
        /// restarts IIS and ends the process. Because Environment.Exit never returns, any statement
        /// after a Rollback() call in a caller does not run.
        /// </summary>
        public static void Rollback()
        {
            logger.DebugFormat("{0}: Enter >>>>>>>>>>>> ", MethodBase.GetCurrentMethod().Name);

            //Delete back up files.
            try
            {
                // This literal equals m_strDebugFolderPath + m_strSQLiteBackUpFileName, the file
                // written by BackUpAndValidateSQLite.
                if (File.Exists("./WidgetAccountReplicator_Debug/tmwf-bak.db"))
                {
                    File.Delete("./WidgetAccountReplicator_Debug/tmwf-bak.db");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to back up the SQLite database. The backup file is currently locked or user privileges are insufficient. Verify write access to the backup file in the ./WidgetAccountReplicator_Debug/ folder and try again. Process aborted.");
                logger.Debug(string.Format("ERROR:Delete back up database file failed, {0}", ex.Message));
            }

            // StartIISservice catches and logs its own errors, so the exit below is always
            // reached.
            StartIISservice();
           
            logger.DebugFormat("{0}: Leave <<<<<<<<<<<< ", MethodBase.GetCurrentMethod().Name);
            // Exit code -1 sets an abort apart from the 0 returned by Main.
            Environment.Exit(-1);
        }
        /// <summary>
        /// Compares the first three characters of PROCESSOR_ARCHITECTURE with "x86", ignoring case.
        /// For example "AMD64" gives x64, "x86" gives x86, and a missing or empty variable also
        /// gives x86.
        /// </summary>
        private static ProcessorArchitecture getOSArchitecture()
        {
            string pa = Environment.GetEnvironmentVariable(ENV_ProcessorArcitecture, System.EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrEmpty(pa) && string.Compare(pa, 0, X86_StringPattern, 0, 3, true) != 0)
            {
                return ProcessorArchitecture.x64; // 64 bit machines are X64
            }
            else
            {
                return ProcessorArchitecture.x86; // 32 bit machines are x86
            }
        }
        /// <summary>
        /// Opens the HKLM subkey that matches the machine architecture and returns the named value
        /// as text. A missing subkey or value raises an exception instead of returning null, and
        /// the callers handle that in their catch blocks.
        /// </summary>
        public static string GetCalledorRegValue(string strKeyName)
        {
            RegistryKey lm = Registry.LocalMachine;
            string strSubkey = (getOSArchitecture() == ProcessorArchitecture.x86) ? strCALLEDORRootKeyx86 : strCALLEDORRootKeyx64;
            RegistryKey rk = lm.OpenSubKey(strSubkey);
            object oValue = rk.GetValue(strKeyName);
            return oValue.ToString();
        }
        /// <summary>
        /// Allows only main version "6.0" with service pack "3", using exact string comparison, so
        /// "6.00" or "3.0" are rejected. Any mismatch or registry exception ends in Rollback, which
        /// exits the process.
        /// </summary>
        private static void CheckCALLEDORVersion()
        {
            try
            {
                string strCALLEDORMainVersion = null;
                string strTMCMSPVersion = null;
                strCALLEDORMainVersion = GetCalledorRegValue(strCALLEDORVersionKey);
                strTMCMSPVersion = GetCalledorRegValue(strTMCMSPVersionKey);
                if (strCALLEDORMainVersion == null || strTMCMSPVersion == null)
                {
                    Console.WriteLine("Unable to extract the registry information. An internal error has occurred. Contact AlmeZo Support. Process aborted.");
                    logger.Debug(string.Format("ERROR:Failed to extract registry information. abort action. strCALLEDORMainVersion or strTMCMSPVersion is null"));
                    Rollback();
                }
                // Any main version other than "6.0" falls through to the else branch and aborts.
                // Within "6.0", only a service pack other than "3" aborts.
                if (strCALLEDORMainVersion == "6.0")
                {
                    if (strCALLEDORMainVersion == "6.0" && strTMCMSPVersion != "3")
                    {
                        Console.WriteLine("Unable to continue. An incompatible version of Control Manager has been detected. Ensure that you have Control Manager 6.0 SP3 installed and try again. Process aborted.");
                        logger.Debug(string.Format("ERROR:AlmeZo Control Manager version is not compatible. Abort action. CurrentVersion:{0}, ServicePack:{1}", strCALLEDORMainVersion, strTMCMSPVersion));
                        Rollback();
                    }
                }
                else
                {
                    Console.WriteLine("Unable to continue. An incompatible version of Control Manager has been detected. Ensure that you have Control Manager 6.0 SP3 installed and try again. Process aborted.");
                    logger.Debug(string.Format("ERROR:AlmeZo Control Manager version is not compatible. Abort action. CurrentVersion:{0}, ServicePack:{1}", strCALLEDORMainVersion, strTMCMSPVersion));
                    Rollback();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to extract the registry information. An internal error has occurred. Contact AlmeZo Support. Process aborted.");
                logger.Debug(string.Format("ERROR:Failed to extract registry information. abort action. {0}", ex.ToString()));
                Rollback();
            }
        }

        /// <summary>
        /// Main calls this first so that the web server is down while the SQLite file is copied,
        /// changed and swapped. A running service is stopped and awaited for up to
        /// iIISTimeOutMillisecond; a timeout or any other error goes to Rollback, which tries to
        /// start IIS again and exits.
        /// </summary>
        private static void StopIISservice()
        {
            logger.Debug(string.Format(">>>>>>>>>>>>> Enter {0}", MethodBase.GetCurrentMethod()));
            Console.WriteLine("Stop IIS service...");
            logger.Debug("Stop IIS service...");

            ServiceController ctl = new ServiceController("w3svc");
            try
            {
                if (ctl.Status == ServiceControllerStatus.Running)
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(iIISTimeOutMillisecond);
                    // "." is the local machine, which is the same machine the constructor already
                    // targets.
                    ctl.MachineName = ".";
                    //Finally stop the service.
                    ctl.Stop();
                    ctl.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Console.WriteLine("Stop IIS service successfully.");
                    logger.Debug("Stop IIS service successfully.");
                }
                else
                {
                    // An already stopped service is reported to the console as a successful stop.
                    // Only the log tells the two cases apart.
                    Console.WriteLine("Stop IIS service successfully.");
                    logger.Debug("IIS service has stopped already.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to stop the IIS service. Another process is preventing the tool from stopping the IIS service. Verify that no other processes are using the IIS service and try again. Process aborted.");
                logger.Debug(string.Format("{0}:Error during stop IIS server,{1}", MethodBase.GetCurrentMethod(), ex.ToString()));
                Rollback();
            }
            logger.Debug(string.Format("<<<<<<<<<<<<<<< Leave {0}", MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Calls Start without checking the current status. If the service is already running,
        /// ServiceController.Start throws InvalidOperationException, which is caught here and only
        /// logged. The caller therefore always continues; Rollback depends on this to reach its
        /// exit.
        /// </summary>
        private static void StartIISservice()
        {
            logger.Debug(string.Format(">>>>>>>>>>>>> Enter {0}", MethodBase.GetCurrentMethod()));
            Console.WriteLine("Start IIS service...");

            ServiceController ctl = new ServiceController("w3svc");
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(iIISTimeOutMillisecond);
                ctl.MachineName = ".";
                ctl.Start();
                ctl.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Console.WriteLine("Start IIS service successfully.");
                logger.Debug("Start IIS service successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to start the IIS service. Another process is preventing the tool from starting the IIS service. Verify that no other processes are blocking the IIS service and try again.");
                logger.Debug(string.Format("{0}:Error during start IIS server,{1}", MethodBase.GetCurrentMethod(), ex.ToString()));
            }
            logger.Debug(string.Format("<<<<<<<<<<<<<<< Leave {0}", MethodBase.GetCurrentMethod()));

        }

        /// <summary>
        /// Rebuilds m_dictCALLEDOR_Account from v_UsersInRoles, skipping rows for '_SuperUsers' and
        /// '_DefaultUsers'. An account that holds only those roles is absent, so it can be neither
        /// a source nor a target. A query failure aborts through Rollback.
        /// </summary>
        public static void GetUserAccountDict()
        {
            logger.Debug(string.Format(">>>>>>>>>>>>> Enter {0}", System.Reflection.MethodBase.GetCurrentMethod()));
            m_dictCALLEDOR_Account = new Dictionary<string, string>();

            try
            {

                SqlConnectionStringBuilder builder = null;
                // The builder is filled from the fields that GetDataSourceInfo sets, so this
                // depends on Main having run GetDataSourceInfo first.
                PrepareConnection(ref builder);

                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    DataTable accountDataTable = new DataTable();
                    conn.Open();
                    using (SqlCommand sqlCmd = new SqlCommand("SELECT UserName, UserGuid FROM v_UsersInRoles WHERE RoleName <> '_SuperUsers' AND RoleName <> '_DefaultUsers'", conn))
                    {
                        SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                        sqlAdapter.Fill(accountDataTable);
                    }

                    foreach (DataRow dr in accountDataTable.Rows)
                    {
                        // The same user appears once per role. For example, rows (DOM\a, g1,
                        // RoleX) and (DOM\a, g1, RoleY) produce a single entry DOM\a to g1.
                        if (!m_dictCALLEDOR_Account.ContainsKey(dr["UserName"].ToString().Trim()))
                        {
                            m_dictCALLEDOR_Account.Add(dr["UserName"].ToString().Trim(), dr["UserGuid"].ToString().Trim());
                        }
                        
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to query the SQL database. An internal error has occurred. Ensure that the SQL database is working normally and try again. Process aborted.");
                logger.Debug(string.Format("ERROR:When query user infomation from SQL Database:{0}", ex.ToString()));
                Rollback();
            }
            logger.Debug(string.Format("<<<<<<<<<<<<<<< Leave {0}", System.Reflection.MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Reads email and id from the users table of the backup copy, not the live file, into
        /// m_dictSQLite_Account. Nothing is caught here, so an error propagates to InitSettings,
        /// whose catch calls Rollback. Duplicate emails keep their first id.
        /// </summary>
        private static void GetSqliteUserAccountDict()
        {
            logger.Debug(string.Format(">>>>>>>>>>>>>>> Enter {0}", System.Reflection.MethodBase.GetCurrentMethod()));

            m_dictSQLite_Account = new Dictionary<string, string>();

            string ConnString = "Data Source=" + @"./WidgetAccountReplicator_Debug/tmwf-bak.db";
            using (SQLiteConnection conn = new SQLiteConnection(ConnString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT email, id FROM users", conn))
                {
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        if (!m_dictSQLite_Account.ContainsKey(reader["email"].ToString().Trim()))
                        {
                            m_dictSQLite_Account.Add(reader["email"].ToString().Trim(), reader["id"].ToString().Trim());
                        }
                    }
                }
            }

            logger.Debug(string.Format("<<<<<<<<<<<<<<< Leave {0}", System.Reflection.MethodBase.GetCurrentMethod()));
        }

        private static string GetRealNTAccountName(string domain, string username)
        {
            AccountCreator.GetADBaseDN(domain, username);
            string ADObjectGuid = null;
            AccountCreator.GetADObjectInfo(ref ADObjectGuid, ref domain, ref username);
            string strReturn = domain + "\\" + username;
            return strReturn;
        }

        /// <summary>
        /// Checks that the source account exists in SQL Server and in the SQLite copy. Both checks
        /// run and their failures are collected in isValidation, so both messages can be printed
        /// before a single Rollback.
        /// </summary>
        private static void SourceUserValidation(string strSource)
        {
            logger.Debug(string.Format(">>>>>>>>>>>>>>> Enter {0}", System.Reflection.MethodBase.GetCurrentMethod()));

            bool isValidation = true;

            //Check if the source user is a CALLEDOR account
            if (strSource.Contains("\\"))
            {
                // Splitting "DOM\bob" gives ["DOM", "bob"]. Because empty entries are removed, a
                // name with nothing before or after the backslash leaves a single element, so
                // index 1 throws and the caller's catch handles it.
                string strDomainAccount_Domain = strSource.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                string strDomainAccout_SAM = strSource.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                string realName = GetRealNTAccountName(strDomainAccount_Domain, strDomainAccout_SAM);

                if (!Program.m_dictCALLEDOR_Account.ContainsKey(realName))
                {
                    string strT = "Source account does not exist. Check that the source account exists in Control Manager and try again. Process aborted.";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR: Source account:{0} does not exist in CALLEDOR. abort action.", strSource);
                    logger.Debug(strT);
                    isValidation = false;
                }

            }
            else
            {
                // Plain names are matched exactly. The dictionary uses the default case-sensitive
                // comparer, so "Bob" does not match "bob".
                if (!Program.m_dictCALLEDOR_Account.ContainsKey(strSource))
                {
                    string strT = "Source account does not exist or is the \"root\" account. Check that the source account exists in Control Manager and is not the \"root\" account and try again. Process aborted.";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR: Source account:{0} validation failed, abort action. (Please make sure {0} is existed and it's not a super user.)", strSource);
                    logger.Debug(strT);
                    isValidation = false;
                }
            }

            //Check if the source user exist in sqlite database.
            if (strSource.Contains("\\"))
            {

                string strDomainAccount_Domain = strSource.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                string strDomainAccout_SAM = strSource.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                string realName = GetRealNTAccountName(strDomainAccount_Domain, strDomainAccout_SAM);
                // For a domain account the SQLite email is its SQL UserGuid, so the resolved name
                // is first mapped to its GUID and the GUID is then looked up.
                if (!Program.m_dictSQLite_Account.ContainsKey(Program.m_dictCALLEDOR_Account[realName]))
                {
                    string strT = "Source account does not exist in SQLite database. Log onto the Control Manager console, check the account settings, and try again. Process aborted.";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR: Source account:{0} does not exist in WidgetFramework SQLite database, please login with source account first. abort current action.", strSource);
                    logger.Debug(strT);
                    isValidation = false;
                }
            }
            else
            {
                // For a plain account the SQLite email equals the user name itself.
                if (!Program.m_dictSQLite_Account.ContainsKey(strSource))
                {
                    string strT = "Source account does not exist in SQLite database. Log onto the Control Manager console, check the account settings, and try again. Process aborted.";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR: Source account:{0} does not exist in WidgetFramework SQLite database, please login with source account first. abort current action.", strSource);
                    logger.Debug(strT);
                    isValidation = false;
                }
            }

            if (!isValidation)
            {
                Rollback();
            }
            logger.Debug(string.Format("<<<<<<<<<<<<<<< Leave {0}", System.Reflection.MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Reloads lst_RoleNames and reports when strUserRole is not among them. A missing role is
        /// only a warning: ReplicateToRoles still runs the member query for it, which then finds no
        /// users. A SQL failure goes to AccountCreator.CreateAccountRollback instead of Rollback.
        /// </summary>
        private static void TargetRoleValidation(string strUserRole)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            Program.lst_RoleNames = new List<string>();
            bool bRoleExist = false;
            try
            {

                SqlConnectionStringBuilder builder = null;
                PrepareConnection(ref builder);

                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    DataTable roleDataTable = new DataTable();
                    conn.Open();
                    using (SqlCommand sqlCmd = new SqlCommand("SELECT ID FROM tb_Account WHERE Type = 2", conn))
                    {
                        SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                        sqlAdapter.Fill(roleDataTable);
                    }

                    foreach (DataRow dr in roleDataTable.Rows)
                    {
                        // IDs are compared as text and stored once each; the role name passed in
                        // is compared against these IDs.
                        if (!Program.lst_RoleNames.Contains(dr["ID"].ToString()))
                        {
                            Program.lst_RoleNames.Add(dr["ID"].ToString());
                        }
                    }
                }
                if (Program.lst_RoleNames.Contains(strUserRole))
                {
                    bRoleExist = true;
                }
                if (!bRoleExist)
                {
                    string strT = string.Format("The target role {0} does not exist...", strUserRole);
                    Console.WriteLine(strT);
                    logger.Debug(strT);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to extract role information from the SQL database. An internal error has occurred. Verify that the SQL database is working normally and that Control Manager can connect to the database, and try again. Process aborted.");
                logger.Debug(string.Format("ERROR:Extract role information from CALLEDOR database. {0}", ex.Message));
                AccountCreator.CreateAccountRollback();
            }
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Names longer than 32 characters fail. Any name containing a backslash is treated as a
        /// domain account and accepted without the regex. Other names must consist only of letters,
        /// digits, '_', '-', '.' or '$'. For example "svc.user$" passes and "a b" fails.
        /// </summary>
        private static bool InputAccountValidation(string strUserAccount)
        {
            Regex r = new Regex("^[a-zA-Z0-9_\\-\\.\\$]+$", RegexOptions.IgnoreCase);
            Match m = r.Match(strUserAccount);
            bool bReturn = false;
            if (strUserAccount.Length > 32)
            {
                return bReturn;
            }
            if (!strUserAccount.Contains("\\"))
            {
                try
                {
                    if (m.Success)
                    {
                        bReturn = true;
                        return bReturn;
                    }
                    else
                    {
                        bReturn = false;
                        return bReturn;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An internal error has occurred. Contact AlmeZo Support. Process aborted.");
                    logger.DebugFormat("ERROR:Unknown error, {0}", ex.ToString());
                    Rollback();
                    return bReturn;
                }
            }
            else
            {
                bReturn = true;
                return bReturn;
            }
        }

        /// <summary>
        /// Rejects a password containing '&lt;', '&gt;', a double quote or a space, or one longer
        /// than 32 characters. For example "p@ss word" fails because of its space. An empty string
        /// passes, and GroupValidation decides separately whether a password is required. A null
        /// password throws inside the try and ends in Rollback.
        /// </summary>
        private static bool InputPasswordValidation(string strUserPassword)
        {
            bool bReturn = false;
            try
            {
                if (strUserPassword.IndexOf(">") >= 0 || strUserPassword.IndexOf("<") >= 0 || strUserPassword.IndexOf(@"""") >= 0 || strUserPassword.IndexOf(' ') >= 0 || strUserPassword.Length > 32)
                {
                    bReturn = false;
                }
                else
                {
                    bReturn = true;
                }
                return bReturn;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An internal error has occurred. Contact AlmeZo Support. Process aborted.");
                logger.DebugFormat("ERROR:Unknown error, {0}", ex.ToString());
                Rollback();
                return bReturn;
            }
        }

        /// <summary>
        /// Builds m_dict_NewUsers from every group's NewUserNames in two passes. The first pass
        /// rejects a name that appears twice anywhere in the file. The second pass validates each
        /// name and password, resolves domain names, and groups the resulting accounts by source
        /// user.
        /// </summary>
        private static void NewUsersValidation()
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

            m_dict_NewUsers = new Dictionary<string, List<CALLEDOR_MembershipUser>>();

            List<CALLEDOR_MembershipUser> lstNewUsers = null;

            List<string> lstNewUserName = new List<string>();
            for (int i = 0; i < m_lstGroups.Count; i++)
            {
                // This pass sits outside the try below, so the exception it throws on a duplicate
                // reaches InitSettings, whose catch calls Rollback.
                string[] NewUsers = m_lstGroups[i].m_strNewUserNames.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < NewUsers.Length; j++)
                {
                    NewUsers[j] = NewUsers[j].Trim();
                }
                foreach (string strname in NewUsers)
                {
                    // Compared in upper case, so "Alice" in one group and "ALICE" in another count
                    // as duplicates.
                    if (!lstNewUserName.Contains(strname.ToUpper()))
                    {
                        lstNewUserName.Add(strname.ToUpper());
                    }
                    else
                    {
                        string strT = string.Format("The new user {0} has a duplicate entry in the NewUserNames field. Process aborted.", strname);
                        Console.WriteLine(strT);
                        strT = string.Format("ERROR:New user {0} has been added to target new user list (Duplicate new user in section {1})", strname, m_lstGroups[i].m_strGroupName);
                        logger.Debug(strT);
                        Exception ex = new Exception();
                        throw ex;
                    }
                }

            }

            #region newUserValidation
            int nGroupIndex = 0;
            try
            {
                for (int i = 0; i < m_lstGroups.Count; i++)
                {
                    lstNewUsers = new List<CALLEDOR_MembershipUser>();
                    nGroupIndex = i;
                    string[] str_newUsers = m_lstGroups[i].m_strNewUserNames.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strtemp in str_newUsers)
                    {
                        string strname = strtemp.Trim();

                        // Split already drops empty entries, but an entry of spaces trims to ""
                        // and is skipped here.
                        if (strname != null && strname != "")
                        {
                            // A name already in SQL Server aborts. Domain names are checked again
                            // at the end of this block, after resolution, because the configured
                            // spelling may differ from the stored one.
                            if (!m_dictCALLEDOR_Account.ContainsKey(strname))
                            {
                                CALLEDOR_MembershipUser u = new CALLEDOR_MembershipUser();

                                if (InputAccountValidation(strname))
                                {
                                    u.SetUserName(strname);
                                }
                                else
                                {
                                    string strT = string.Format("The new user {0} name is invalid. The account name cannot be longer than 32 characters and only permits the following characters: A to Z, a to z, 0 to 9, -, ., or _\". Process aborted.", strname);
                                    Console.WriteLine(strT);
                                    logger.Debug(strT);

                                    // Rollback exits, so an invalid name never reaches the
                                    // password check or account creation.
                                    Rollback();
                                }
                                // Every new user in a group gets the group's single
                                // NewUserPassword, domain accounts included.
                                if (InputPasswordValidation(m_lstGroups[i].m_strNewUserPassword))
                                {
                                    u.SetModifiedPwd(m_lstGroups[i].m_strNewUserPassword);
                                }
                                else
                                {
                                    string strT = string.Format("The new user password {0} is invalid. The account password cannot be longer than 32 characters cannot contain the following characters: < > \\\" or a space. Process aborted.", m_lstGroups[i].m_strNewUserPassword);
                                    Console.WriteLine(strT);
                                    logger.Debug(string.Format("The new user password for {0} is invalid. Process aborted.", strname));
                                    Rollback();
                                }

                                if (strname.Contains("\\"))
                                {
                                    // For "DOM\bob", the domain becomes "DOM" and the account name
                                    // part becomes "bob". Both may then be replaced by the values
                                    // that GetADObjectInfo writes back.
                                    u.DomainName = u.UserName.Split('\\')[0].Trim();
                                    u.ADBaseDN = AccountCreator.GetADBaseDN(u.DomainName, u.UserName.Split('\\')[1].Trim());
                                    string strOldUserName = u.UserName;
                                    string strNetBiosDomain = u.DomainName;
                                    string samName = u.UserName.Split('\\')[1].Trim();
                                    string objectGuid = null;
                                    AccountCreator.GetADObjectInfo(ref objectGuid, ref strNetBiosDomain, ref samName);
                                    u.DomainName = strNetBiosDomain;
                                    u.ADObjectGuid = objectGuid;
                                    u.SetUserName(strNetBiosDomain + "\\" + samName);
                                    // Rewrites the group's NewUserNames text so that Main's later
                                    // ReplicateToUsers call looks up the resolved name under which
                                    // the account is created.
                                    m_lstGroups[i].m_strNewUserNames = m_lstGroups[i].m_strNewUserNames.Replace(strOldUserName, strNetBiosDomain + "\\" + samName);
                                    logger.DebugFormat("newuser.domain:{0}", u.DomainName);
                                    logger.DebugFormat("newuser.ADObjectGuid:{0}", u.ADObjectGuid);

                                    if (m_dictCALLEDOR_Account.ContainsKey(u.UserName))
                                    {
                                        Console.WriteLine("The new user {0} already exists in Control Manager. Process aborted.", strname);
                                        logger.DebugFormat("ERROR:Account {0} is already existed.", strname);
                                        Rollback();
                                    }
                                }
                                
                                lstNewUsers.Add(u);

                            }
                            else
                            {
                                Console.WriteLine("The new user {0} already exists in Control Manager. Process aborted.", strname);
                                logger.DebugFormat("ERROR:Account {0} is already existed.", strname);
                                Rollback();
                            }
                        }



                    }

                    // When two groups share a source user, the second group's new users are
                    // appended to the first group's list instead of replacing it.
                    if (!m_dict_NewUsers.ContainsKey(m_lstGroups[i].m_strSourceUserName))
                    {
                        m_dict_NewUsers.Add(m_lstGroups[i].m_strSourceUserName, lstNewUsers);
                    }
                    else
                    {
                        foreach (CALLEDOR_MembershipUser u in lstNewUsers)
                        {
                            m_dict_NewUsers[m_lstGroups[i].m_strSourceUserName].Add(u);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string strT = string.Format("An internal error has occurred. Contact AlmeZo Support. Process aborted.");
                Console.WriteLine(strT);
                // nGroupIndex records the group being processed, so the log names the INI section
                // where the error occurred.
                strT = "ERROR: An internal error has occurred at parsing new account NewUserNames, at section " + m_lstGroups[nGroupIndex].m_strGroupName + ".Process aborted.";
                logger.Debug(strT);
                logger.Debug(ex.ToString());
                Rollback();
            }
            #endregion

            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Creates the validated new accounts. AccountCreator is built once per source user, and
        /// names containing a backslash become directory accounts while the rest become SQL
        /// accounts. Any failure goes to AccountCreator.CreateAccountRollback. Main calls
        /// GetUserAccountDict right afterwards so the new accounts can be found as targets.
        /// </summary>
        private static void NewUsersCreation()
        {
            try
            {
                foreach (KeyValuePair<string, List<CALLEDOR_MembershipUser>> item in m_dict_NewUsers)
                {
                    string strAccountSource = item.Key.Trim();
                    AccountCreator account = new AccountCreator(strAccountSource);
                    foreach (CALLEDOR_MembershipUser u in item.Value)
                    {
                        if (u.UserName.Contains("\\"))
                        {
                            account.AddNewADAccount(u);
                        }
                        else
                        {
                            account.AddNewSQLAccount(u);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.DebugFormat("Error:{0}", ex.ToString());
                AccountCreator.CreateAccountRollback();
            }
        }

        /// <summary>
        /// Turns a comma-separated list of target names into SQLite keys in listTargetUser: the
        /// UserGuid for domain accounts and the user name for plain ones. Names not found in SQL
        /// Server, and names already added, are skipped with a warning; neither aborts. Every name
        /// that is found, duplicates included, also yields a tree-node input entry.
        /// </summary>
        private static void TargetUsersValidation(string strTargets, ref List<string> listTargetUser)
        {
            string[] strTarget_Accounts = strTargets.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < strTarget_Accounts.Length; i++)
            {
                strTarget_Accounts[i] = strTarget_Accounts[i].Trim();
            }

            for (int j = 0; j < strTarget_Accounts.Length; j++)
            {
                // Plain names are used as typed. Only names containing a backslash are resolved
                // through the directory before the lookup.
                string realName = strTarget_Accounts[j];

                if (strTarget_Accounts[j].Contains("\\"))
                {
                    string strDomainAccount_Domain = strTarget_Accounts[j].Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string strDomainAccout_SAM = strTarget_Accounts[j].Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                    realName = GetRealNTAccountName(strDomainAccount_Domain, strDomainAccout_SAM);
                }

                //Check if the target user is a CALLEDOR account
                if (m_dictCALLEDOR_Account.ContainsKey(realName))
                {
                    if (strTarget_Accounts[j].Contains("\\"))
                    {
                        // Duplicates are detected on the GUID, so two spellings that resolve to
                        // the same domain account count as one target.
                        if (!listTargetUser.Contains(m_dictCALLEDOR_Account[realName]))
                        {
                            listTargetUser.Add(m_dictCALLEDOR_Account[realName]);
                        }
                        else
                        {
                            string strT = string.Format("A TargetUsers account {0} has been added. Skipping the replication for {0}...", strTarget_Accounts[j]);
                            Console.WriteLine(strT);
                            strT = string.Format("WARNING:{0} has been added to target user, ignore it. (Duplicate User)", strTarget_Accounts[j]);
                            logger.Debug(strT);
                        } 
                    }
                    else
                    {
                        // Plain names are compared exactly, so "Bob" and "bob" are both kept; only
                        // the one that exists in SQL Server passes the check above.
                        if (!listTargetUser.Contains(strTarget_Accounts[j]))
                        {
                            listTargetUser.Add(strTarget_Accounts[j]);
                        }
                        else
                        {
                            string strT = string.Format("A TargetUsers account {0} has been added. Skipping the replication for {0}...", strTarget_Accounts[j]);
                            Console.WriteLine(strT);
                            strT = string.Format("WARNING:{0} has been added to target user, ignore it. (Duplicate User)", strTarget_Accounts[j]);
                            logger.Debug(strT);
                        }
                    }
                    // GetAccountGUID replaces strTargetAccount with its UserGuid when SQL has a
                    // matching row. Otherwise the name is left as is. The tree-node input pairs
                    // the resolved name with that value.
                    string strTargetAccount = realName;
                    SqlConnectionStringBuilder builder = null;
                    PrepareConnection(ref builder);
                    GetAccountGUID(builder, ref strTargetAccount);
                    
                        WidgetSelectedTreeNodes.ComposeTbSelectedTreeNodesInput(realName, strTargetAccount);
                        
                }
                else
                {
                    string strT = string.Format("The TargetUsers account {0} does not exist in Control Manager. Skipping the replication for {0}...", strTarget_Accounts[j]);
                    Console.WriteLine(strT);
                    logger.Debug(strT);
                }



            }
        }


        /// <summary>
        /// Writes every entry of m_dictTargetAccount inside one SQL transaction, so either all
        /// tree-node rows are committed or none are. On failure it rolls back and calls
        /// WidgetSelectedTreeNodes.RollbackByBackUpFile. An error during that recovery is only
        /// logged. This method does not exit the process, so Main goes on to start IIS.
        /// </summary>
        private static void UpdateTbSelectedTreeNodes()
        {
            SqlConnectionStringBuilder builder = null;
            PrepareConnection(ref builder);

            if (m_dictTargetAccount != null)
            {
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                    // The transaction shares the command's connection. Each InsertTreeNodes call
                    // receives the command, the connection and the transaction, so every insert
                    // joins the same transaction.
                    SqlTransaction transaction = conn.BeginTransaction("InsertTreeNodesTransaction");

                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.Transaction = transaction;

                    try
                    {
                        foreach (KeyValuePair<string, TargetAccount> item in m_dictTargetAccount)
                        {
                            WidgetSelectedTreeNodes.InsertTreeNodes(cmd, conn, transaction, item.Key, item.Value.m_strTargetAccountGUID, item.Value.m_strSelectedProductScope);
                        }

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            transaction.Rollback();
                            string strT = "Unable to replicate product tree settings. Contact AlmeZo Support. Process aborted.";
                            Console.WriteLine(strT);
                            strT = string.Format("ERROR:When insert product scope for each user into tb_SelectedTreeNodes:{0}", ex.ToString());
                            logger.Debug(strT);
                            WidgetSelectedTreeNodes.RollbackByBackUpFile();
                        }
                        catch (Exception ex2)
                        {
                            logger.DebugFormat("Rollback Exception Type: {0}", ex2.GetType());
                            logger.DebugFormat("  Message: {0}", ex2.Message);
                        }
                    }
                }
            }
            
        }
        #endregion


        /// <summary>
        /// Runs the whole flow once and returns 0 when it reaches the end. Aborts through Rollback
        /// leave with exit code -1 instead.
        /// </summary>
        static int Main(string[] args)
        {

            // log4net is configured from the application configuration before anything else,
            // because every method writes through logger.
            log4net.Config.XmlConfigurator.Configure();
            logger = log4net.LogManager.GetLogger(typeof(Program));
            logger.Debug(@"====================Start Widget Setting Replicator====================");
            Console.WriteLine(@"====================Start Widget Setting Replicator====================");


            // The web server is stopped before any registry, SQL or SQLite work begins.
            StopIISservice();

            // CheckCALLEDORVersion, GetDataSourceInfo and BackUpAndValidateSQLite must run before
            // InitSettings. InitSettings needs the registry-derived SQL connection and reads the
            // backup database, not the live one.
            CheckCALLEDORVersion();
            Program.GetDataSourceInfo();
            BackUpAndValidateSQLite();

            Program.InitSettings();
            // New accounts are created before replication so that they can receive settings as
            // targets.
            Program.NewUsersCreation();
            // Reloads the SQL account dictionary so TargetUsersValidation finds the accounts just
            // created. Without this reload they would be skipped as unknown.
            Program.GetUserAccountDict();
            try
            {
            // Each group can make up to three Replication passes on the same SQLite copy.
            // Replication deletes and recreates each target's rows, so when an account is a target
            // in several groups, the last pass wins.
            foreach (Group group in m_lstGroups)
            {
                Console.WriteLine("====================[" + @group.m_strGroupName + @"]====================");
                logger.Debug(@"====================[" + @group.m_strGroupName + @"]====================");
                // Both an empty string and null skip role replication with only a log warning.
                if (group.m_strTargetRoleNames != "" && group.m_strTargetRoleNames != null)
                {
                    Console.WriteLine("Replicate to roles...");
                    ReplicateToRoles(group.m_strSourceUserName, group.m_strTargetRoleNames);
                    Console.WriteLine("OK.");
                }
                else
                {
                    string strT = string.Format("WARNING:There's not any target role specified, skip profile replication based on user role.");
                    logger.Debug(strT);
                }

                if (group.m_strTargetUsers != "" && group.m_strTargetUsers != null)
                {
                    Console.WriteLine("Replicate to users...");
                    ReplicateToUsers(group.m_strSourceUserName, group.m_strTargetUsers);
                    Console.WriteLine("OK.");
                }
                else
                {
                    string strT = string.Format("WARNING:There's not any target users specified, skip profile replication based on users.");
                    logger.Debug(strT);
                }

                if (group.m_strNewUserNames != "" && group.m_strNewUserNames != null)
                {
                    Console.WriteLine("Replicate to new users...");
                    // New users are replicated like target users. Their domain names were already
                    // rewritten to the resolved form by NewUsersValidation.
                    ReplicateToUsers(group.m_strSourceUserName, group.m_strNewUserNames);
                    Console.WriteLine("OK.");
                }
                else
                {
                    string strT = string.Format("WARNING:There's not any new users specified, skip profile replication based on new users.");
                    logger.Debug(strT);

                }
            }

            // Runs only after every group has finished, so the live SQLite file is replaced once
            // with all changes.
            CommitChange();
            // The SQL Server tree-node rows are written after the SQLite swap, from the inputs
            // gathered during replication.
            UpdateTbSelectedTreeNodes();
                StartIISservice();
                Console.WriteLine("User widget setting update successfully.");
            logger.Debug(@"====================End Widget Setting Replicator====================");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unknown Error. Abort the action.");
                logger.Debug(string.Format("ERROR:Unknown Error.{0}",ex.ToString()));
                // Any exception from the group loop, commit or tree-node update ends in Rollback
                // and exit code -1.
                Rollback();
            }
            return 0;
        }


        /// <summary>
        /// Checks the start of the file against the SQLite header text, which begins with "SQLite
        /// format". A missing file returns false. FileShare.ReadWrite lets the file be opened even
        /// while another process has it open for writing. A file shorter than 16 bytes leaves the
        /// rest of the buffer zero-filled, so the check fails unless the text is present.
        /// </summary>
        private static bool IsSqliteDatabase(string filename)
        {
            if (!File.Exists(filename))
            {
                return false;
            }

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] header = new byte[16];
                fs.Read(header, 0, 16);
                fs.Close();

                string h = System.Text.Encoding.ASCII.GetString(header);
                return h.Contains("SQLite format");
            }
        }

        /// <summary>
        /// Checks that the file can be opened as a database. FailIfMissing=True makes a missing
        /// file an error instead of creating a new empty database, and a transaction is begun and
        /// rolled back. Any exception prints a message and returns false.
        /// </summary>
        private static Boolean DatabaseIsValid(string filename)
        {
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + filename + ";FailIfMissing=True;"))
            {
                try
                {
                    cnn.Open();

                    using (SQLiteTransaction x = cnn.BeginTransaction())
                    {
                        x.Rollback();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to access the SQLite database. The database is not valid. Contact AlmeZo Support. Process aborted.");
                    logger.Debug(string.Format("ERROR: SQLite database file is not valid. {0}", ex.ToString()));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the live database, copies it over any earlier backup in the debug folder,
        /// copies its access rules onto the copy, then validates the copy. Each failed step calls
        /// Rollback, which exits, so later steps run only after earlier ones succeed. File.Copy
        /// fails if the debug folder does not exist, and that also aborts.
        /// </summary>
        private static void BackUpAndValidateSQLite()
        {
            if (!IsSqliteDatabase(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName))
            {
                string strT = "Unable to access the SQLite database. The database (tmwf.db) is corrupt. Contact AlmeZo Support. Process aborted.";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:SQLite file corrupt. Abort action, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                logger.Debug(strT);
                Rollback();
            }
            if (!DatabaseIsValid(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName))
            {
                string strT = "Unable to access the SQLite database. Access permission is insufficient. Verify the access permissions to the SQLite database and try again..";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:SQLite file permission check failed, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                logger.Debug(strT);
                Rollback();
            }
            try
            {
                File.Copy(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName, m_strDebugFolderPath + m_strSQLiteBackUpFileName, true);

                FileInfo file = new FileInfo(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                FileSecurity sec = file.GetAccessControl();
                // isProtected=true stops the copy inheriting rules from its new folder, and
                // preserveInheritance=true turns the inherited rules into explicit ones. The copy,
                // later swapped into the live path, therefore carries the live file's permissions.
                sec.SetAccessRuleProtection(true, true);
                FileInfo file2 = new FileInfo(m_strDebugFolderPath + m_strSQLiteBackUpFileName);
                file2.SetAccessControl(sec);
            }
            catch (Exception ex)
            {
                string strT = string.Format("Unable to copy the SQLite database file. Another process is preventing the file copy action. Verify that no other processes are blocking file copy actions and try again. Process aborted.");
                Console.WriteLine(strT);
                strT = string.Format("ERROR:SQLite file copy failed, SQLite file.", ex.ToString());
                logger.Debug(strT);
                Rollback();
            }
            // The copy is checked in the same way as the original, so a partial or unreadable copy
            // aborts before any write.
            if (!IsSqliteDatabase(m_strDebugFolderPath + m_strSQLiteBackUpFileName))
            {
                string strT = "Unable to access the SQLite database. The database (tmwf.db) is corrupt. Contact AlmeZo Support. Process aborted.";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:SQLite file corrupt. Abort action, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                logger.Debug(strT);
                Rollback();
            }

            if (!DatabaseIsValid(m_strDebugFolderPath + m_strSQLiteBackUpFileName))
            {
                string strT = "Unable to access the SQLite database. Access permission is insufficient. Verify the access permissions to the SQLite database and try again..";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:SQLite file permission check failed, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                logger.Debug(strT);
                Rollback();
            }
        }

        /// <summary>
        /// Returns the first non-default role of the given user, or null if the user has none. The
        /// query sets no order, so for a user in several roles, only one of them is returned. A SQL
        /// failure goes to AccountCreator.CreateAccountRollback.
        /// </summary>
        private static string GetSourceUserRole(string strSourceUser)
        {
            SqlConnectionStringBuilder builder = null;
            PrepareConnection(ref builder);

            string strRoleName = null;

            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            try
            {
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    DataTable roleDataTable = new DataTable();
                    conn.Open();
                    using (SqlCommand sqlCmd = new SqlCommand("SELECT RoleName FROM v_UsersInRoles WHERE UserName = @Source AND RoleName <> '_DefaultUsers' AND RoleName <> '_SuperUsers'", conn))
                    {
                        // The user name is passed as a parameter, not concatenated into the query
                        // text.
                        sqlCmd.Parameters.Add(new SqlParameter("Source", strSourceUser));
                        SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                        sqlAdapter.Fill(roleDataTable);
                    }

                    foreach (DataRow dr in roleDataTable.Rows)
                    {
                        strRoleName = dr["RoleName"].ToString();
                        break;
                    }
                }

            }
            catch
            {
                string strT = "Unable to extract source user role information from the SQL database. An internal error has occurred. Verify that the SQL database is working normally and that Control Manager can connect to the database, and try again.";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:Failed to extract source user role name from SQLSERVER.");
                logger.Debug(strT);
                AccountCreator.CreateAccountRollback();
            }
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
            return strRoleName;
        }

        /// <summary>
        /// Aborts when a group's source account is also among its TargetUsers, or when the source's
        /// role is listed in TargetRoleNames. The target check runs first, so a group that fails
        /// both prints only the target message before Rollback exits.
        /// </summary>
        private static void SourceUserAndTargetUserCompasion(Group group)
        {
            bool bSourceAccountInTarget = false;
            bool bSourceRoleInTarget = false;

            if (group.m_strTargetUsers != null && group.m_strTargetUsers != "")
            {
                string[] strTargetAccount = group.m_strTargetUsers.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < strTargetAccount.Length; j++)
                {
                    strTargetAccount[j] = strTargetAccount[j].Trim();

                    // Domain names are compared ignoring case; plain names only match exactly. For
                    // example, source "DOM\Bob" matches target "dom\bob", but source "bob" does
                    // not match target "Bob".
                    if (group.m_strSourceUserName.ToUpper() == strTargetAccount[j].ToUpper() && strTargetAccount[j].Contains("\\"))
                    {
                        bSourceAccountInTarget = true;
                    }
                    else if (group.m_strSourceUserName == strTargetAccount[j])
                    {
                        bSourceAccountInTarget = true;
                    }

                }
            }
            if (group.m_strSourceUserName != null && group.m_strSourceUserName != "")
            {
                string strRealname = group.m_strSourceUserName;
                if (group.m_strSourceUserName.Contains("\\"))
                {
                    string strDomainAccount_Domain = group.m_strSourceUserName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string strDomainAccout_SAM = group.m_strSourceUserName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                    // The role lookup needs the resolved name, because SQL Server stores domain
                    // accounts under that form.
                    strRealname = GetRealNTAccountName(strDomainAccount_Domain, strDomainAccout_SAM);
                }
                string strSourceRole = GetSourceUserRole(strRealname);
                if (group.m_strTargetRoleNames != null && group.m_strTargetRoleNames != "")
                {
                    string[] strRoles = group.m_strTargetRoleNames.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < strRoles.Length; j++)
                    {
                        strRoles[j] = strRoles[j].Trim();
                        // Role names are compared exactly after trimming. A null source role,
                        // meaning the user has no non-default role, matches nothing.
                        if (strSourceRole == strRoles[j])
                        {
                            bSourceRoleInTarget = true;
                        }
                        
                    }
                }
                
            }


            if (bSourceAccountInTarget == true)
            {
                string strT = "Unable to replicate settings. The source user account exists in the target user account list. Remove the source user account from the target list and try again. Process aborted." ;
                Console.WriteLine(strT);
                strT = string.Format("ERROR:Source user account was contained in target user list in section {0}. Abort action.", group.m_strGroupName);
                logger.Debug(strT);
                Rollback();
            }
            if (bSourceRoleInTarget == true)
            {
                string strT = "The source account is the same role as the TargetRoleNames field. Change the source account role in Control Manager or choose a different source account. Process aborted.";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:Source user account was contained in target role list in section {0}. Abort action.", group.m_strGroupName);
                logger.Debug(strT);
                Rollback();
            }
        }

        /// <summary>
        /// Checks one INI group. SourceUserName is required, source and targets must not overlap,
        /// and at least one of TargetRoleNames, TargetUsers or NewUserNames must be set.
        /// NewUserPassword is required when any new user name is a plain account. Every failure
        /// calls Rollback, which exits.
        /// </summary>
        private static void GroupValidation(Group group)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            
            if (group.m_strSourceUserName == null || group.m_strSourceUserName == "")
            {
                string strT = string.Format("No SourceUserName specified in the group {0}. Process aborted.", group.m_strGroupName);
                Console.WriteLine(strT);
                logger.Debug(strT);
                Rollback();
            }
            else
            {
                logger.Debug(string.Format("SourceUserName = {0}", group.m_strSourceUserName));
            }

            SourceUserAndTargetUserCompasion(group);

            if ((group.m_strTargetRoleNames == null || group.m_strTargetRoleNames == "") && (group.m_strTargetUsers == null || group.m_strTargetUsers == "") && (group.m_strNewUserNames == null || group.m_strNewUserNames == ""))
            {
                string strT = string.Format("No TargetUsers, TargetRoleNames, or NewUserNames specified in the group {0}. Process aborted. ", group.m_strGroupName);
                Console.WriteLine(strT);
                logger.Debug(strT);
                Rollback();
            }
            else
            {
                logger.Debug(string.Format("TargetRoleName = {0}", group.m_strTargetRoleNames));
                logger.Debug(string.Format("TargetUsers = {0}", group.m_strTargetUsers));
                logger.Debug(string.Format("NewUserNames = {0}", group.m_strNewUserNames));
            }
            if (group.m_strNewUserNames != "" && group.m_strNewUserNames != null)
            {
                string[] strnames = group.m_strNewUserNames.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                bool bADAcountNames = false;
                int cntADAccount = 0;
                foreach (string strname in strnames)
                {
                    if (strname.Trim().Contains("\\"))
                    {
                        bADAcountNames = true;
                        cntADAccount++;
                    }
                }

                if (bADAcountNames)
                {
                    // A password is needed unless every entry contains a backslash. For example,
                    // "DOM\a, b" has 2 entries and 1 domain entry, so a password is required;
                    // "DOM\a, DOM\b" needs none.
                    if (strnames.Length != cntADAccount)
                    {
                        if (group.m_strNewUserPassword == "" || group.m_strNewUserPassword == null)
                        {
                            string strT = string.Format("No NewUserPassword specified in the group {0}. Process aborted.", group.m_strGroupName);
                            Console.WriteLine(strT);
                            logger.Debug(strT);
                            Rollback();
                        }
                    }
                }
                else
                {
                    if (group.m_strNewUserPassword == "" || group.m_strNewUserPassword == null)
                    {
                        string strT = string.Format("No NewUserPassword specified in the group {0}. Process aborted.", group.m_strGroupName);
                        Console.WriteLine(strT);
                        strT = string.Format("ERROR:NewUserNames contains CALLEDOR account but NewUserPassword didn't specified in section {0}. Abort action.", group.m_strGroupName);
                        logger.Debug(strT);
                        Rollback();
                    }
                }
            }

            logger.Debug(string.Format("WidgetSettingReplicator: <<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Reads ./WidgetAccountReplicationSettings.ini from the working directory into
        /// m_lstGroups. It loads both account dictionaries, builds and validates one Group per
        /// section, then validates new users across all groups. Any exception ends in Rollback. The
        /// SQLite dictionary is read from the backup copy, so BackUpAndValidateSQLite must already
        /// have run.
        /// </summary>
        private static void InitSettings()
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

            try
            {
                if (File.Exists(@"./WidgetAccountReplicationSettings.ini"))
                {
                    m_lstGroups = new List<Group>();

                    INI.IniFileName xmlFile = new INI.IniFileName(@"./WidgetAccountReplicationSettings.ini");
                    string[] group_names = xmlFile.GetSectionNames();
                    // Declared outside the loop. It is set and used only for sources containing a
                    // backslash, and the same condition guards both places.
                    string sourceID = null;
                    // A single empty section name is treated as a file with no groups.
                    if (group_names.Length == 1 && group_names[0] == "")
                    {
                        string strT = string.Format("No groups specified in the configuration file. Process aborted.");
                        Console.WriteLine(strT);
                        logger.Debug(strT);
                        Rollback();
                    }

                    // Both dictionaries must be filled before the groups are read, because
                    // GroupValidation and SourceUserValidation look names up in them.
                    GetUserAccountDict();
                    GetSqliteUserAccountDict();

                    foreach (string group_name in group_names)
                    {

                        Group group = new Group();
                        group.m_strGroupName = group_name;
                        // Every value is trimmed on read, so values made only of spaces count as
                        // empty in the checks that follow.
                        group.m_strSourceUserName = ((string)xmlFile.GetEntryValue(group_name, Program.m_strSourceUserNameKey)).Trim();
                        group.m_strTargetRoleNames = ((string)xmlFile.GetEntryValue(group_name, Program.m_strTargetRoleNamesKey)).Trim();
                        group.m_strTargetUsers = ((string)xmlFile.GetEntryValue(group_name, Program.m_strTargetUsersKey)).Trim();
                        group.m_strNewUserNames = ((string)xmlFile.GetEntryValue(group_name, Program.m_strNewAccountUsersKey)).Trim();
                        group.m_strNewUserPassword = ((string)xmlFile.GetEntryValue(group_name, Program.m_strNewUserPasswordKey)).Trim();

                        if (group.m_strSourceUserName.Contains("\\"))
                        {
                            string strDomainAccount_Domain = group.m_strSourceUserName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                            string strDomainAccout_SAM = group.m_strSourceUserName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                            AccountCreator.GetADBaseDN(strDomainAccount_Domain, strDomainAccout_SAM);
                            string ADObjectGuid = null;
                            AccountCreator.GetADObjectInfo(ref ADObjectGuid, ref strDomainAccount_Domain, ref strDomainAccout_SAM);
                            sourceID = strDomainAccount_Domain + "\\" + strDomainAccout_SAM;
                        }
                        // Validation runs on the source name as written. SourceUserValidation
                        // resolves domain names itself.
                        GroupValidation(group);

                        SourceUserValidation(group.m_strSourceUserName);
                        if (group.m_strSourceUserName.Contains("\\"))
                        {
                            group.m_strSourceUserName = sourceID;
                        }
                        m_lstGroups.Add(group);

                    }
                }
                else
                {
                    Console.WriteLine("Configuration file not found. Process aborted.", MethodBase.GetCurrentMethod().Name);
                    logger.Debug(string.Format("ERROR:[{0}]Couldn't find the ReplicateSettings.ini.", MethodBase.GetCurrentMethod().Name));
                    Rollback();
                }
                // Runs after all groups have been read, so the duplicate check covers every
                // section.
                NewUsersValidation();
            }

            catch (Exception ex)
            {
                Console.WriteLine("Configuration file missing or contains an invalid format. Process aborted.", MethodBase.GetCurrentMethod().Name);
                logger.Debug(string.Format("ERROR:[{0}]Couldn't find the ReplicateSettings.ini or configuration value error.", MethodBase.GetCurrentMethod().Name));
                logger.Debug(ex.ToString());
                Rollback();
            }
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Swaps the two files by three renames: the live file becomes temp.db, the working copy
        /// takes the live name, and temp.db takes the backup name. Afterwards the debug folder
        /// holds the database as it was before the run. File.Move throws if a destination already
        /// exists, so a leftover temp.db makes the first rename fail and the catch runs. The new
        /// live file is then checked again.
        /// </summary>
        private static void CommitChange()
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

            try
            {
                File.Move(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName, m_strHomeDirectory + m_strSQLiteFilePath + "temp.db");
                File.Move(m_strDebugFolderPath + m_strSQLiteBackUpFileName, m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                File.Move(m_strHomeDirectory + m_strSQLiteFilePath + "temp.db", m_strDebugFolderPath + m_strSQLiteBackUpFileName);
                if (!IsSqliteDatabase(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName))
                {
                    string strT = "Unable to access the SQLite database. The database (tmwf.db) is corrupt. Contact AlmeZo Support. Process aborted.";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR:SQLite file corrupt. Abort action, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                    logger.Debug(strT);
                    AccountCreator.CreateAccountRollback();
                }

                if (!DatabaseIsValid(m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName))
                {
                    string strT = "Unable to access the SQLite database. Access permission is insufficient. Verify the access permissions to the SQLite database and try again..";
                    Console.WriteLine(strT);
                    strT = string.Format("ERROR:SQLite file permission check failed, SQLite file:{0}", m_strHomeDirectory + m_strSQLiteFilePath + m_strSQLiteFileName);
                    logger.Debug(strT);
                    AccountCreator.CreateAccountRollback();
                }
            }
            catch (Exception ex)
            {
                string strT = "Unable to update the SQLite database file. Another process is preventing the commit action. Verify that no other processes are blocking access to the database and try again. Process aborted.";
                Console.WriteLine(strT);
                strT = string.Format("ERROR:When commit change to sqlite database file. {0}", ex.Message);
                logger.Debug(strT);
                AccountCreator.CreateAccountRollback();
            }
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));

        }

        /// <summary>
        /// Fills the SQL connection fields from four registry values, then takes ID and the
        /// decrypted Password from the first /DataSource/Source element in DataSource.xml under the
        /// home directory. Errors print "Unknown Error" and are logged, but the run continues, so
        /// later SQL calls use whatever values were already set.
        /// </summary>
        private static void GetDataSourceInfo()
        {

            try
            {
                logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

                m_strSQLServer = GetCalledorRegValue("SQLServer");
                m_strDBName = GetCalledorRegValue("DBName");
                m_bWindowsAuthentication = GetCalledorRegValue("SQLWinAccount") == "1" ? true : false;
                m_strHomeDirectory = GetCalledorRegValue("HomeDirectory");

                // FileShare.ReadWrite lets the XML be read while another process holds it open for
                // writing.
                using (System.IO.StreamReader sr = new System.IO.StreamReader(new System.IO.FileStream(System.IO.Path.Combine(m_strHomeDirectory, "DataSource.xml"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    XPathDocument doc = new XPathDocument(sr);
                    XPathNodeIterator iter = doc.CreateNavigator().Select("/DataSource/Source");

                    if (iter == null)
                    {
                        return;
                    }
                    // XPath iterators start before the first match, so MoveNext is needed before
                    // Current refers to the Source element.
                    iter.MoveNext();

                    m_strUserID = iter.Current.GetAttribute("ID", "");

                    AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt m_ED = new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt();
                    m_strPassword = m_ED.NewDecryptStr(iter.Current.GetAttribute("Password", ""));
                }

                logger.Debug(string.Format("WidgetSettingReplicator: <<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
            }
            catch (Exception ex)
            {
                string strT = string.Format("Unknown Error");
                Console.WriteLine(strT);
                strT = string.Format("ERROR:{0}:{1}", MethodBase.GetCurrentMethod(), ex.ToString());
                logger.Debug(strT);
            }

        }

        /// <summary>
        /// Returns a fresh builder on each call. Pooling is off, so every connection made from it
        /// opens a new physical connection. With integrated security on, SqlClient ignores UserID
        /// and Password and uses the process's Windows identity. PersistSecurityInfo=false keeps
        /// the password out of the connection string once the connection is open.
        /// </summary>
        public static void PrepareConnection(ref SqlConnectionStringBuilder builder)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            builder = new SqlConnectionStringBuilder();

            if (m_bWindowsAuthentication)
            {
                builder.PersistSecurityInfo = false;
                builder.IntegratedSecurity = true;// Windows authentication will be used
                builder.UserID = m_strUserID;
                builder.Password = m_strPassword;
                builder.InitialCatalog = m_strDBName; //set the database name 
                builder.DataSource = m_strSQLServer;
                builder.Pooling = false;
            }
            else
            {
                builder.PersistSecurityInfo = false;
                builder.UserID = m_strUserID;
                builder.Password = m_strPassword;
                builder.InitialCatalog = m_strDBName; //set the database name 
                builder.DataSource = m_strSQLServer;
                builder.Pooling = false;
            }
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Replaces strSource with the UserGuid of the first matching row in v_UsersInRoles and
        /// leaves it unchanged when nothing matches. For example, "DOM\a" becomes that account's
        /// GUID text. No role filter is applied here, unlike GetUserAccountDict. A SQL failure goes
        /// to AccountCreator.CreateAccountRollback.
        /// </summary>
        public static void GetAccountGUID(SqlConnectionStringBuilder builder, ref string strSource)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            try
            {
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    DataTable roleDataTable = new DataTable();
                    conn.Open();
                    using (SqlCommand sqlCmd = new SqlCommand("SELECT UserName, UserGuid FROM v_UsersInRoles WHERE UserName = @Source", conn))
                    {
                        sqlCmd.Parameters.Add(new SqlParameter("Source", strSource));
                        SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                        sqlAdapter.Fill(roleDataTable);
                    }

                    foreach (DataRow dr in roleDataTable.Rows)
                    {
                        strSource = dr["UserGuid"].ToString();
                        break;
                    }
                }

            }
            catch
            {
                string strT = string.Format("Failed to extract source user information from SQLSERVER.");
                Console.WriteLine(strT);
                strT = string.Format("ERROR:Failed to extract source user information from SQLSERVER.");
                logger.Debug(strT);
                AccountCreator.CreateAccountRollback();
            }

            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Copies the source user's rows onto each target in the SQLite working copy. For each
        /// target it removes the users row, re-creates it from the source row, copies userdata, and
        /// replaces serverlist and proxylist. No SQLite transaction is used, so each statement
        /// stands on its own; the live file is untouched until CommitChange, and Rollback discards
        /// the copy. Failures go to AccountCreator.CreateAccountRollback.
        /// </summary>
        private static void Replication(string strSource, List<string> listTargetUser)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));
            try
            {
                string ConnString = "Data Source=" + @"./WidgetAccountReplicator_Debug/tmwf-bak.db";

                using (SQLiteConnection conn = new SQLiteConnection(ConnString))
                {
                    conn.Open();
                    string userid = null;
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT id FROM users WHERE email = @Source", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("Source", strSource));
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        // If several rows share the email, the last one read wins. If none exist,
                        // userid stays null and the copies below select no rows.
                        while (reader.Read())
                        {
                            userid = reader["id"].ToString();
                        }

                    }
                    foreach (string item in listTargetUser)
                    {
                        using (SQLiteCommand dcmd = new SQLiteCommand("DELETE FROM users WHERE email=@Target", conn))
                        {
                            dcmd.Parameters.Add(new SQLiteParameter("Target", item));
                            dcmd.ExecuteNonQuery();
                        }

                        // The id column is not listed, so SQLite assigns the re-created target row
                        // a new id. If the source email is absent, no row is inserted and
                        // targetUserid stays null.
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO users(email,pass,data,cdata,udata,pdata,lang,theme) SELECT @Target as email,pass as pass,data as data,cdata as cdata,udata as udata,pdata as pdata,lang as lang,theme as theme FROM users WHERE email = @Source", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("Source", strSource));
                            cmd.Parameters.Add(new SQLiteParameter("Target", item));
                            cmd.ExecuteNonQuery();
                        }

                        string targetUserid = null;
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT id FROM users WHERE email = @Target", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("Target", item));
                            SQLiteDataReader reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                targetUserid = reader["id"].ToString();
                            }
                        }

                        // The target's new id has no userdata yet, so rows are only inserted here.
                        // The data held under the target's old id is removed by the cleanup after
                        // the loop.
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO userdata(uid,wid,modname,data,pid,widget_key,param)SELECT @TargetUid as uid, wid as wid, modname as modname, data as data, pid as pid, widget_key as widget_key, param as param FROM userdata WHERE uid = @SourceUid", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("TargetUid", targetUserid));
                            cmd.Parameters.Add(new SQLiteParameter("SourceUid", userid));
                            cmd.ExecuteNonQuery();
                        }


                        // Unlike userdata, these lists are cleared by owner id before copying, so
                        // rows already under the new id are replaced.
                        using (SQLiteCommand dcmd = new SQLiteCommand("DELETE FROM serverlist WHERE owner=@TargetUid", conn))
                        {
                            dcmd.Parameters.Add(new SQLiteParameter("TargetUid", targetUserid));
                            dcmd.ExecuteNonQuery();
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO serverlist(owner,deleted,lastcheck,name,hostinfo,guid) SELECT @TargetUid as owner, deleted as deleted, lastcheck as lastcheck, name as name, hostinfo as hostinfo, guid as guid FROM serverlist WHERE owner = @SourceUid", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("TargetUid", targetUserid));
                            cmd.Parameters.Add(new SQLiteParameter("SourceUid", userid));
                            cmd.ExecuteNonQuery();
                        }


                        using (SQLiteCommand dcmd = new SQLiteCommand("DELETE FROM proxylist WHERE owner=@TargetUid", conn))
                        {
                            dcmd.Parameters.Add(new SQLiteParameter("TargetUid", targetUserid));
                            dcmd.ExecuteNonQuery();
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO proxylist(owner,deleted,lastcheck,name,hostinfo) SELECT @TargetUid as owner, deleted as deleted, lastcheck as lastcheck, name as name, hostinfo as hostinfo FROM proxylist WHERE owner = @SourceUid", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("TargetUid", targetUserid));
                            cmd.Parameters.Add(new SQLiteParameter("SourceUid", userid));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Deletes userdata rows whose uid no longer matches any users row. For
                    // example, a target that had id 7 and was re-created as id 12 gets the
                    // source's data under 12, while its old rows under 7 are removed here.
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM userdata WHERE uid NOT IN ( SELECT DISTINCT ud.uid FROM userdata as ud INNER JOIN users as u ON ud.uid = u.id)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("SQLite database inaccessible. Ensure no processes have blocked the database and sufficient privileges are granted. Process aborted.");
               logger.Debug(string.Format("ERROR: Failed to update widget settings to sqlite, {0}", ex.Message));
                AccountCreator.CreateAccountRollback();
            }

            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Replicates the source's settings to every member of the listed roles. Duplicate role
        /// names are skipped with a warning, and a role is validated before its members are read.
        /// Members are collected into listTargetUser with their SQLite keys, and a tree-node input
        /// is composed for each. One Replication call then serves all the roles. Always returns
        /// true.
        /// </summary>
        private static bool ReplicateToRoles(string strSource, string strTargetRoles)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

            string strOriginalSource = strSource;

            listTargetUser = new List<string>();
            SqlConnectionStringBuilder builder = null;

            PrepareConnection(ref builder);
            if (strSource.Contains("\\"))
            {
                // Domain sources are stored in SQLite under their GUID, so the name is converted
                // before it is used as a key in m_dictSQLite_Account.
                GetAccountGUID(builder, ref strSource);
            }
            // Takes the name as configured, not the GUID, while the next call takes the source's
            // SQLite id.
            WidgetSelectedTreeNodes.ComposeWidgetIDWithACLScopeFromCM(strOriginalSource);
            // The indexer throws if the key is absent. SourceUserValidation has already required
            // the source to exist in the SQLite dictionary.
            WidgetSelectedTreeNodes.GetWidgetSelectedNodes(m_dictSQLite_Account[strSource]);

            bool check = false;
            List<string> lst_DistinctRoleNames = new List<string>();
            string[] strWildcardRoles = strTargetRoles.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < strWildcardRoles.Length; i++)
            {
                strWildcardRoles[i] = strWildcardRoles[i].Trim();
            }
            foreach (string strRole in strWildcardRoles)
            {
                check = false;
                try
                {
                    if (!lst_DistinctRoleNames.Contains(strRole))
                    {
                        lst_DistinctRoleNames.Add(strRole);
                        TargetRoleValidation(strRole);

                        using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                        {
                            DataTable roleDataTable = new DataTable();
                            conn.Open();
                            using (SqlCommand sqlCmd = new SqlCommand("SELECT UserName, UserGuid FROM v_UsersInRoles WHERE RoleName = @Target", conn))
                            {
                                sqlCmd.Parameters.Add(new SqlParameter("Target", strRole));
                                SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                                sqlAdapter.Fill(roleDataTable);
                            }

                            foreach (DataRow dr in roleDataTable.Rows)
                            {
                                // Domain members are keyed by GUID and plain members by name,
                                // matching how m_dictSQLite_Account stores emails.
                                if (dr["UserName"].ToString().Contains("\\"))
                                {
                                    listTargetUser.Add(dr["UserGuid"].ToString());
                                    check = true;
                                }
                                else
                                {
                                    listTargetUser.Add(dr["UserName"].ToString());
                                    check = true;
                                }
                                string strUserName = dr["UserName"].ToString();
                                string strUserGuid = strUserName;
                                GetAccountGUID(builder, ref strUserGuid);
                                WidgetSelectedTreeNodes.ComposeTbSelectedTreeNodesInput(strUserName, strUserGuid);
                            }
                        }
                    }
                    else
                    {
                        string strT = string.Format("The target role {0} has a duplicate entry in the TargetRoleNames field. Skipping duplicate entry...", strRole);
                        Console.WriteLine(strT);
                        strT = string.Format("WARNING: {0} has been added to target role, ignore it. (Duplicate role)", strRole);
                        logger.Debug(strT);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to extract target user information from SQLSERVER");
                    logger.Debug(string.Format("ERROR:Failed to extract target user information from SQLSERVER, {0}", ex.Message));
                    // A failure for one role is handed to AccountCreator.CreateAccountRollback,
                    // and the loop then goes on to the next role.
                    AccountCreator.CreateAccountRollback();
                }

                // check is reset for each role and set only when the member query returns rows.
                if (!check)
                {
                    Console.WriteLine("The target role {0} does not have any associated accounts. Skipping the replication for {0}...", strRole);
                    logger.Debug(string.Format("WARNING:There's no user belong to target role. Role name:{0}", strRole));
                }
            }

            Replication(strSource, listTargetUser);

            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));

            return true;
        }

        /// <summary>
        /// Same source preparation as ReplicateToRoles, but the targets come from a comma-separated
        /// name list checked by TargetUsersValidation. Main uses it for both TargetUsers and
        /// NewUserNames. Always returns true.
        /// </summary>
        private static bool ReplicateToUsers(string strSource, string strTargets)
        {
            logger.Debug(string.Format("WidgetSettingReplicator: >>>>>> Enter {0}", MethodBase.GetCurrentMethod().Name));

            string strOriginalSource = strSource;

            listTargetUser = new List<string>();
            SqlConnectionStringBuilder builder = null;

            PrepareConnection(ref builder);
            if (strSource.Contains("\\"))
            {
                GetAccountGUID(builder, ref strSource);
            }
            WidgetSelectedTreeNodes.ComposeWidgetIDWithACLScopeFromCM(strOriginalSource);
            WidgetSelectedTreeNodes.GetWidgetSelectedNodes(m_dictSQLite_Account[strSource]);

            // Passes listTargetUser by reference so that the static list reset above is the one
            // filled and then handed to Replication.
            TargetUsersValidation(strTargets, ref listTargetUser);

            Replication(strSource, listTargetUser);
            logger.Debug(string.Format("WidgetSettingReplicator: <<<<<<<< Leave {0}", MethodBase.GetCurrentMethod().Name));

            return true;
        }

    }
}
