/*
 * Writes the results of an AD scan into two tables named with a per-sync suffix. UpdateDatabases
 * first fills the OU/computer relation table, then the OU tree table, using the same setting ID
 * and suffix. Each table follows the same steps through ADSettingDatabaseWrapper. It loads the
 * schema and clears the table, then calls UpdateToDatabase with the setting ID. It fills rows from
 * NewRow and calls UpdateToDatabase again. Computer records whose name or domain name is too long
 * are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.DirectoryServices;
using System.Security.Principal;
using System.Data.SqlClient;
using Nini.Config;
using AlmeZo.CALLEDOR.Utilities.DB;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
   public class ADServerDataWrapper
   {
       private static readonly ILog m_log = LogManager.GetLogger(typeof(ADServerDataWrapper));

        static public void UpdateDatabases(IAutoConn conn, int settingID, 
            string tableToSync, Dictionary<string, ADOuComputerRecord> dictData, 
            Dictionary<string, ADOuTreeRecord> dictOuTree)
        {
            UpdateADOuComputerRelation(conn, settingID, tableToSync, dictData);
            UpdateADOuTree(conn, settingID, tableToSync, dictOuTree);
        }

        static private void UpdateADOuComputerRelation(IAutoConn conn, int settingID, 
            string tableToSync, Dictionary<string, ADOuComputerRecord> dictData)
        {
            // The suffix is appended as given; for example, tableToSync "A" targets
            // tb_AD_OuComputerRelation_A.
            string sTableName = "tb_AD_OuComputerRelation_" + tableToSync;

            ADSettingDatabaseWrapper dbInstance = new ADSettingDatabaseWrapper(conn,
                                                    sTableName, ADSettingType.AD_ADSERVER);
            // The schema is loaded before ClearTable and NewRow are used on this instance.
            dbInstance.RetrieveSchemaFromDatabase();

            dbInstance.ClearTable();
            // Save setting ID
            dbInstance.UpdateToDatabase(settingID);

            m_log.Debug("__AD__: Start to update AD computer list to database.");
            // Dictionary keys are not used; each value gives one row unless it fails the length
            // check.
            foreach (KeyValuePair<string, ADOuComputerRecord> entry in dictData)
            {
                if (!CheckIfOverflowColumnExist(entry))
                {
                    DataRow row = dbInstance.NewRow();
                    row["GUID"] = entry.Value.guid;
                    row["ParentGUID"] = entry.Value.parentGuid;
                    row["Name"] = entry.Value.name;
                    row["Type"] = entry.Value.type;
                    row["DN"] = entry.Value.dn;
                    row["DomainName"] = entry.Value.domainName;

                    m_log.DebugFormat("__AD__: GUID({0}), parentGUID({1}, Name({2}), Type({3})", row["GUID"],
                                                row["ParentGUID"], row["Name"], row["Type"]);
                }
            }

            // Save setting ID
            dbInstance.UpdateToDatabase(settingID);
            m_log.Debug("__AD__: End to update AD computer list to database.");
        }

        static private void UpdateADOuTree(IAutoConn conn, int settingID, 
            string tableToSync, Dictionary<string, ADOuTreeRecord> dictOuTree)
        {
            // Same suffix as the relation table, so both tables of one sync share a name ending.
            string sTableName = "tb_AD_OuTree_" + tableToSync;

            ADSettingDatabaseWrapper dbInstance = new ADSettingDatabaseWrapper(conn,
                                                    sTableName, ADSettingType.AD_ADSERVER);
            dbInstance.RetrieveSchemaFromDatabase();

            dbInstance.ClearTable();
            // Save setting ID
            dbInstance.UpdateToDatabase(settingID);

            m_log.Debug("__AD__: Start to update AD OU tree to database.");
            foreach (var pair in dictOuTree)
            {
                DataRow row = dbInstance.NewRow();
                row["Guid"] = pair.Value.guid;
                // The nested-set indexes are written as strings via ToString.
                row["LeftIndex"] = pair.Value.leftIndex.ToString();
                row["RightIndex"] = pair.Value.rightIndex.ToString();
            }

            // Save setting ID
            dbInstance.UpdateToDatabase(settingID);
            m_log.Debug("__AD__: End to update AD OU tree to database.");
        }

        /// <summary>
        /// Both fields are checked without stopping early, so a record with both too long logs two
        /// errors. The limit is 64 characters: a 64-character name passes, while a 65-character one
        /// makes the record skipped.
        /// </summary>
        static private bool CheckIfOverflowColumnExist(KeyValuePair<string, ADOuComputerRecord> pair)
        {
            bool ret = false;
            if (pair.Value.name.Length > 64)
            {
                ret = true;
                m_log.ErrorFormat("__AD__: {0} > 64, Name: {1}", pair.Value.name.Length, pair.Value.name);
            }
            if (pair.Value.domainName.Length > 64)
            {
                ret = true;
                m_log.ErrorFormat("__AD__: {0} > 64, DomainName: {1}", pair.Value.domainName.Length, pair.Value.domainName);
            }

            return ret;
        }
   }
}
