/*
 * Copies the widget scope selections of one source account onto target accounts.
 * ComposeWidgetIDWithACLScopeFromCM reads the source's widget ids from the SQL Server table
 * tb_SelectedTreeNodes and stores them with empty scopes in the shared
 * Program.m_dictWidgetIDWithScope. GetWidgetSelectedNodes then fills each id's scope from the
 * userdata rows of the SQLite backup file, and ComposeTbSelectedTreeNodesInput copies the result
 * into Program.m_dictTargetAccount under "target!!widgetId" keys, so the three depend on running
 * in that order. InsertTreeNodes writes one such entry through a stored procedure, and
 * RollbackByBackUpFile swaps the live SQLite file with its backup before triggering the other
 * rollbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Data;
using System.Data.SQLite;

using INI;

namespace WidgetSettingReplicator
{
    /// <summary>
    /// One pending tree-node entry for a target account: the account GUID and the comma-joined
    /// scope GUIDs that ComposeTbSelectedTreeNodesInput takes from the widget's entry in
    /// Program.m_dictWidgetIDWithScope.
    /// </summary>
    class TargetAccount
    {
        public string m_strTargetAccountGUID;
        //TreenodeList
        public string m_strSelectedProductScope; //NESADBD1CE0AC3F48D391E4E541DE47D8B5!!3B3ABED0BD4B4A71BB55C5A0BE666A79!!!!2B9DE44C61AF406ABD3E1E7C00FD4CF2

        public TargetAccount(string TargetAccountGUID, string SelectedNodesGUID)
        {
            m_strTargetAccountGUID = TargetAccountGUID;
            m_strSelectedProductScope = SelectedNodesGUID;
        }
    }

    class WidgetSelectedTreeNodes
    {
        public static void RollbackByBackUpFile()
        {
            Program.logger.Debug(string.Format("WidgetSelectedTreeNodes: >>>>>> Enter {0}", System.Reflection.MethodBase.GetCurrentMethod().Name));

            try
            {
                // The three moves swap the live database and the backup through temp.db: live
                // becomes temp, backup becomes live, then temp becomes the backup, so the
                // displaced live file is kept. File.Move throws if a destination already exists,
                // so a leftover temp.db stops the swap at the first move.
                File.Move(Program.m_strHomeDirectory + @"\WebUI\WebApp\widget\repository\db\sqlite\tmwf.db", Program.m_strHomeDirectory + @"\WebUI\WebApp\widget\repository\db\sqlite\temp.db");
                File.Move(@"./WidgetAccountReplicator_Debug/tmwf-bak.db", Program.m_strHomeDirectory + @"\WebUI\WebApp\widget\repository\db\sqlite\tmwf.db");
                File.Move(Program.m_strHomeDirectory + @"\WebUI\WebApp\widget\repository\db\sqlite\temp.db", @"./WidgetAccountReplicator_Debug/tmwf-bak.db");

                // The account and program rollbacks run only after all three moves succeed; any
                // exception skips them and is logged without being rethrown, so the caller is not
                // told the rollback failed.
                AccountCreator.CreateAccountRollback();
                Program.Rollback();
            }
            catch (System.Exception e)
            {
                String strMessage = String.Format("Unable to roll back the SQLite database file. Another process has locked the database. Verify that no other processes are blocking access to the database and contact AlmeZo Support. Process aborted.");
                System.Console.WriteLine(strMessage); 
                strMessage = string.Format("ERROR:When revert by sqlite back up database file. {0}", e.Message);
                Program.logger.Debug(strMessage);
            }

            Program.logger.Debug(string.Format("WidgetSelectedTreeNodes: <<<<< Leave {0}", System.Reflection.MethodBase.GetCurrentMethod().Name));
        }

        /*get Widget ReferenceKey contains selectscope within SQLite database*/
        public static void GetWidgetSelectedNodes(string strSourceUserSqliteID)
        {
            Program.logger.Debug(string.Format("WidgetSettingReplicator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name));
            
            // With no widget ids there is nothing to query, and an empty IN() list would not be
            // valid SQL, so the method only logs entry and exit.
            if (Program.m_dictWidgetIDWithScope.Count != 0 )
            {
                // One placeholder per widget id; with three ids the loop and the trailing-comma
                // removal below give "... wid IN(@wid0,@wid1,@wid2)".
                string strCommand = "SELECT wid, data FROM userdata WHERE uid = @uid AND wid IN(";

                int nParameter = 0;
                foreach (KeyValuePair<string, string> pair in Program.m_dictWidgetIDWithScope)
                {
                    strCommand += "@wid" + nParameter + ",";
                    nParameter++;
                }

                strCommand = strCommand.Remove(strCommand.Length - 1);
                strCommand += ")";

                    try
                    {
                        // Scopes are read from the backup copy, not from the live tmwf.db under
                        // the home directory.
                        string connectionString = "Data Source=./WidgetAccountReplicator_Debug/tmwf-bak.db";

                        using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(strCommand, conn))
                            {
                                cmd.Parameters.AddWithValue("@uid", ToSqliteValue(strSourceUserSqliteID));
                                // The counter restarts and the unchanged dictionary is enumerated
                                // again, so each @widN is bound to the key that produced that
                                // placeholder above.
                                nParameter = 0;
                                foreach (KeyValuePair<string, string> pair in Program.m_dictWidgetIDWithScope)
                                {
                                    cmd.Parameters.AddWithValue("@wid" + nParameter, ToSqliteValue(pair.Key));
                                    nParameter++;
                                }

                                SQLiteDataReader dr = cmd.ExecuteReader();
                                while (dr.Read())
                                {
                                    Program.logger.DebugFormat("in: strCommand {0}", strCommand);
                                    // Rows whose trimmed wid is not a requested id are skipped and
                                    // leave the dictionary untouched.
                                    if (Program.m_dictWidgetIDWithScope.ContainsKey(dr["wid"].ToString().Trim()))
                                    {

                                        //e.g {"lang":"en","width":50,"height":252,"position":{"id":"col1","index":0},"scope": {"scopes":"[\"N6B12F431F997462EAF3B00897B6C6001!!2B9DE44C61AF406ABD3E1E7C00FD4CF2!!!!2B9DE44C61AF406ABD3E1E7C00FD4CF2\"]","rootGuid":"N6B12F431F997462EAF3B00897B6C6001!!2B9DE44C61AF406ABD3E1E7C00FD4CF2"}}
                                        string strSelectedScope = "";
                                        string strValue = dr["data"].ToString();
                                        if (strValue != null && strValue != "")
                                        {
                                            // Strips two characters from each end and then every
                                            // backslash, so escaped quotes such as \" become plain
                                            // quotes the searches below can find. Data shorter
                                            // than four characters makes Remove throw, which the
                                            // outer catch turns into a rollback, ending the
                                            // reading of all remaining rows.
                                            strValue = strValue.Remove(strValue.Length - 2, 2).Remove(0, 2);
                                            strValue = strValue.Replace("\\", "");

                                            // Data without "scope\":{" leaves the widget's scope
                                            // empty, as it was set. Cutting at the first "}" keeps
                                            // only the scope object's text.
                                            int index = strValue.IndexOf("scope\":{");
                                            if (index < 0)
                                                continue;
                                            // The search needs that exact text with no space after
                                            // the colon. If no "}" follows the scope start,
                                            // IndexOf returns -1, Substring throws and the outer
                                            // catch takes over.
                                            strValue = strValue.Substring(index);
                                            index = strValue.IndexOf("}");
                                            strValue = strValue.Substring(0, index);

                                            // The pattern expects a dashed GUID: 8 hex digits,
                                            // three groups of 4, then 12. The ids in the sample
                                            // data above are undashed 32-character strings and
                                            // would not match it.
                                            Regex regexGuid = new Regex(@"[a-fA-F0-9]{8}(\-[a-fA-F0-9]{4}){3}(\-[a-fA-F0-9]{12})", RegexOptions.IgnoreCase);
                                            Match match = regexGuid.Match(strValue);
                                            if (match.Success)
                                            {
                                                // Each dashed GUID found is appended with a comma
                                                // and the last comma is then removed, so two matches
                                                // give "g1,g2".
                                                foreach (Match m in regexGuid.Matches(strValue))
                                                {
                                                    strSelectedScope += m.Value + ",";
                                                }

                                                strSelectedScope = strSelectedScope.Remove(strSelectedScope.Length - 1);
                                            }
                                        }

                                        // Empty data stores "" here, replacing whatever the entry
                                        // held; this write uses the wid text as read, while the
                                        // check above compared it trimmed.
                                        Program.m_dictWidgetIDWithScope[dr["wid"].ToString()] = strSelectedScope;
                                    }
                                }
                            } //end of using SQLiteCommand
                        } //end of using SQLiteConnection

                    }
                    catch (System.Exception ex)
                    {
                        String strMessage = string.Format("Unable to query ACL in the SQLite database. Ensure that the SQLite database file is valid and try again. Process aborted.");
                        System.Console.WriteLine(strMessage); 
                        strMessage = string.Format("ERROR:When query ACL scope within SQLite Database:{0}",ex.ToString());
                        Program.logger.Debug(strMessage);
                        // Failures are printed and logged, then the account creation is rolled
                        // back; nothing is rethrown, and scopes already written to the dictionary
                        // stay.
                        AccountCreator.CreateAccountRollback();
                    }

            } //End of if (Program.m_dictWidgetIDWithScope.Count != 0 )

            Program.logger.DebugFormat("WidgetSettingReplicator {0}: Leave <<<<<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /*numeric ids are bound as integers so they compare like the unquoted literals*/
        private static object ToSqliteValue(string strValue)
        {
            // " 12 " is bound as the long 12, while "w12" or null is returned unchanged; a
            // non-numeric value keeps its original spacing because only the parse uses the trimmed
            // text.
            long lValue;
            if (strValue != null && long.TryParse(strValue.Trim(), out lValue))
            {
                return lValue;
            }
            return strValue;
        }
            

        /*Compose widgetID w/o ACL scope but with source  user's name*/
        public static void ComposeWidgetIDWithACLScopeFromCM(string source_name)
        {
            Program.logger.DebugFormat("WidgetSettingReplicator {0}: Enter >>>>>>>>>>>> ", System.Reflection.MethodBase.GetCurrentMethod().Name); 
            /*get table tb_SelectedTreeNodes  STN_ReferenceKey  ACLScope */
            SqlConnectionStringBuilder connectionstring = null;
            Program.PrepareConnection(ref connectionstring);
            /*fill the data table with the value of STN_ReferenceKey*/
            Program.m_dictWidgetIDWithScope = new Dictionary<string, string>();
            // The dictionary has already been replaced at this point, so if the query fails it
            // stays empty rather than holding ids from an earlier call.
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring.ConnectionString))
                {
                    DataTable dtblVersion = new DataTable();
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("SELECT STN_ReferenceKey FROM tb_SelectedTreeNodes", conn))
                    {
                        // Every row of the table is loaded; filtering by the source name happens
                        // in memory below.
                        SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                        adapter.Fill(dtblVersion);
                    }
                    foreach (DataRow row in dtblVersion.Rows)
                    {
                        // A key such as "src!!17!!x" splits on "!!" into "src", "17" and "x"; the
                        // row counts when the first part exactly equals source_name
                        // (case-sensitive), and "17", trimmed, becomes the widget id. A matching
                        // key with no second part throws IndexOutOfRangeException, which the catch
                        // turns into a rollback.
                        if (row["STN_ReferenceKey"].ToString().Split(new String[] { "!!" }, StringSplitOptions.RemoveEmptyEntries)[0].Equals(source_name))
                        {
                            // Repeated widget ids are added once, each with an empty scope for
                            // GetWidgetSelectedNodes to fill.
                            if (!Program.m_dictWidgetIDWithScope.ContainsKey(row["STN_ReferenceKey"].ToString().Split(new String[] { "!!" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim()))
                            {
                                Program.m_dictWidgetIDWithScope.Add(row["STN_ReferenceKey"].ToString().Split(new String[] { "!!" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim(), "");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                string strMessage = string.Format("ERROR:When query wid from SQL database:{0}", ex.ToString());
                System.Console.WriteLine("Unable to query widget data in the SQL server database. Verify that Control Manager is connected to the SQL Server and try again. Process aborted.");
                Program.logger.Debug(strMessage);
                AccountCreator.CreateAccountRollback();
            }
            Program.logger.DebugFormat("WidgetSettingReplicator {0}: Leave <<<<<<<<<<<<<< ", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }


        /*Compose WidgetSelectedTreeNodes input paramter*/
        public static void ComposeTbSelectedTreeNodesInput(string strTargetAccountName, string strTargetAccountGUID)
        {
            TargetAccount TargetAccount = null;
            // The target dictionary is created on first use and then kept across calls, so entries
            // for several target accounts accumulate in it.
            if (Program.m_dictTargetAccount == null)
            {
                Program.m_dictTargetAccount = new Dictionary<string, TargetAccount>();
            }
            
            foreach (KeyValuePair<string, string> pair in Program.m_dictWidgetIDWithScope)
            {
                TargetAccount = new TargetAccount(strTargetAccountGUID, pair.Value);
                // Keys join target name and widget id, so "ops" and "17" give "ops!!17"; calling
                // again for the same target replaces the earlier entry with a new TargetAccount.
                if (!Program.m_dictTargetAccount.ContainsKey(strTargetAccountName + "!!" + pair.Key))
                {
                    Program.m_dictTargetAccount.Add(strTargetAccountName + "!!" + pair.Key, TargetAccount);
                }
                else
                {
                    Program.m_dictTargetAccount[strTargetAccountName + "!!" + pair.Key] = TargetAccount;
                }
            }

        }

        //insert selected tree nodes according to stored procedure sp_InsertSelectedWidgetTreeNodes
        public static void InsertTreeNodes(SqlCommand cmd, SqlConnection conn, SqlTransaction transaction, string strReferenceKey, string strTargetAccountGUID, string strSelectedNodes)
        {
            // The caller's command is reused as it is, so it must already carry the open
            // connection and any transaction the insert should join; only its text and parameters
            // are set here.
            cmd.CommandText = "EXEC dbo.sp_InsertSelectedWidgetTreeNodes @SelectedNodes,@ReferenceKey,@TargetAccountGUID";
            // Clearing drops parameters left from the command's previous use, which would
            // otherwise clash with these names on repeated calls.
            cmd.Parameters.Clear();
            // A null argument is sent as an empty string rather than as null.
            cmd.Parameters.AddWithValue("@SelectedNodes", (object)strSelectedNodes ?? "");
            cmd.Parameters.AddWithValue("@ReferenceKey", (object)strReferenceKey ?? "");
            cmd.Parameters.AddWithValue("@TargetAccountGUID", (object)strTargetAccountGUID ?? "");

            // Errors from the procedure are not caught here and reach the caller.
            cmd.ExecuteNonQuery();
        }
    }

}
