/*
 * Loads an ID mapping XML file and a string table XML file into memory once, then writes their
 * entries into the L10nCALLEDOR table. Update reads the TableMapping/Item entries from the mapping
 * document and handles each one on its own. An entry that names a string table goes to
 * StringTableWalker, which raises one event per String element; StringTableUpdater handles each
 * event and updates or inserts a row per symbolic name, category and language. An entry that names
 * only an ID map goes to IdMappingUpdater, which inserts category/idmap/symbolic rows that are not
 * already there. Every command runs on the caller's connection, and nothing here opens or closes
 * it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;


namespace AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch
{
    /// <summary>
    /// Loads the ID mapping and string table XML files once, then writes their entries to the
    /// L10nCALLEDOR table through the connection passed to Update.
    /// </summary>
    public class L10nTable
    {
        /// <summary>
        /// Both documents are read-only after construction and are reused by every Update call; the
        /// mapping document supplies both the TableMapping list and the IDMappingTable lookups.
        /// </summary>
        private readonly XPathDocument m_xIdMap = null;
        private readonly XPathDocument m_xStrTbl = null;

        public L10nTable(string idmapFilename, string stringTableFilename)
        {
            if (idmapFilename == null || stringTableFilename == null)
                throw new ArgumentNullException();

            // The XPathDocument constructors read each file fully before the readers are closed,
            // and a file that cannot be opened makes the constructor throw.
            using (StreamReader idmapReader = new StreamReader(idmapFilename))
            {
                using (StreamReader strTblReader = new StreamReader(stringTableFilename))
                {
                    m_xIdMap = new XPathDocument(idmapReader);
                    m_xStrTbl = new XPathDocument(strTblReader);
                }
            }
        }

        /// <summary>
        /// Each Item is handled on its own: any exception it raises is logged as a warning, and the
        /// loop goes on to the next Item.
        /// </summary>
        public void Update(SqlConnection conn)
        {
            if (conn == null)
                throw new ArgumentNullException();

            // Get all categories from id mapping table
            XPathNodeIterator iter = m_xIdMap.CreateNavigator().Select("//TableMapping/Item");
            if (iter == null) return;

            while (iter.MoveNext())
            {
                try
                {
                    // GetAttribute returns an empty string when Category is missing, so int.Parse
                    // throws; the catch below logs that Item and skips it.
                    int category = int.Parse(iter.Current.GetAttribute("Category", ""));
                    string idmapName = iter.Current.GetAttribute("IdMapName", "");
                    string strTblName = iter.Current.GetAttribute("StrTableName", "");

                    // StrTableName wins when both names are set, and IdMapName is then only an
                    // optional lookup; for example Category="3" IdMapName="A" StrTableName=""
                    // writes only the ID mapping rows.
                    if (strTblName.Length > 0)
                        updateStringTable(conn, category, idmapName, strTblName);
                    else if (idmapName.Length > 0)
                        updateIdMappingTable(conn, category, idmapName);
                    else
                        throw new FormatException("Wrong definition: IdMapName and StrTableName are both empty.");
                }
                catch (Exception e)
                {
                    // OuterXml writes the whole Item element to the log, so the faulty definition
                    // can be found in the XML.
                    Logger.Instance.WarnFormat("Unable to update L10nCalledor for {0}", iter.Current.OuterXml);
                    Logger.Instance.Warn(e);
                }
            }
        }


        /// <summary>
        /// One command is prepared for the category and run once per name/ID pair in the named map.
        /// </summary>
        private void updateIdMappingTable(SqlConnection conn, int category, string idMapName)
        {
            // Category, Symbolic Name, IdMap
            using (IdMappingUpdater updater = new IdMappingUpdater(category, conn))
            {
                IdMapping idMapping = new IdMapping(idMapName, m_xIdMap);
                foreach (KeyValuePair<string, int> item in idMapping)
                {
                    string symbolicName = item.Key;
                    int idmap = item.Value;

                    updater.Update(idmap, symbolicName);
                }
            }
        }

        /// <summary>
        /// An exception from the updater passes up through Go to Update's catch, so the rest of
        /// that table is skipped while rows already written stay in place.
        /// </summary>
        private void updateStringTable(SqlConnection conn, int category, string idMapName, string strTblName)
        {
            // IdMapping table is optional in L10n tables.
            Dictionary<string, int> idMapping = (idMapName.Length > 0) ? new IdMapping(idMapName, m_xIdMap) : new Dictionary<string, int>();

            using (StringTableUpdater updater = new StringTableUpdater(idMapping, category, conn))
            {
                StringTableWalker walker = new StringTableWalker(strTblName, m_xStrTbl);
                // The handler must be attached before Go, because the walker raises nothing when
                // the event has no subscribers.
                walker.OnStringItemFound += new StringItemHandler(updater.OnStringItemFound);
                walker.Go();
            }
        }
    }

    #region Helper Classes

    // Insert data into table "L10nCALLEDOR"

    internal class IdMappingUpdater : IDisposable
    {
        private readonly SqlCommand m_cmd;

        public IdMappingUpdater(int category, SqlConnection conn)
        {
            m_cmd = new SqlCommand();
            m_cmd.Connection = conn;
            m_cmd.CommandType = CommandType.Text;
            // The existence check makes a rerun harmless: a row with the same category, idmap and
            // symbolic name is not inserted a second time.
            m_cmd.CommandText =
                "if not exists(select top 1 * from L10nCALLEDOR where category=@cat and idmap=@idmap and symbolic=@sym) " +
                "insert into L10nCALLEDOR (category, idmap, symbolic) " +
                "values (@cat, @idmap, @sym)";

            // Parameters
            m_cmd.Parameters.Add(new SqlParameter("@cat", category));
            m_cmd.Parameters.Add(new SqlParameter("@idmap", SqlDbType.Int));
            m_cmd.Parameters.Add(new SqlParameter("@sym", SqlDbType.VarChar));
        }

        public void Update(int idmap, string symbolicName)
        {
            m_cmd.Parameters["@idmap"].Value = idmap;
            m_cmd.Parameters["@sym"].Value = symbolicName;

            m_cmd.ExecuteNonQuery();
        }

        public void Dispose() { m_cmd.Dispose(); }
    }   // end of class "IdMappingUpdater"

    // Insert or update data in table "L10nCALLEDOR"

    internal class StringTableUpdater : IDisposable
    {
        private readonly Dictionary<string, int> m_idMap;
        private readonly SqlCommand m_cmd;

        public StringTableUpdater(Dictionary<string, int> idMap, int category, SqlConnection conn)
        {
            // idMap can be an empty object, but not null.
            if (idMap == null || conn == null) throw new ArgumentNullException();

            m_idMap = idMap;
            m_cmd = initSqlCommand(category, conn);
        }

        private static SqlCommand initSqlCommand(int category, SqlConnection conn)
        {
            // Rows are keyed on symbolic name, category and language, and idmap is only written on
            // insert; a rerun with a changed DisplayName updates the text but leaves the existing
            // idmap as it was.
            SqlCommand cmd = new SqlCommand(
                    "if exists (select top 1 id from L10nCALLEDOR where symbolic=@sym and category=@cat and lang=@lang) " +
                    "update L10nCALLEDOR set displayname=@displayname where symbolic=@sym and category=@cat and lang=@lang " +
                    "else " +
                    "insert into L10nCALLEDOR (category, idmap, symbolic, displayname, lang) " +
                    "values (@cat, @idmap, @sym, @displayname, @lang)", conn);
            cmd.Parameters.Add(new SqlParameter("@cat", SqlDbType.Int));
            cmd.Parameters.Add(new SqlParameter("@idmap", SqlDbType.Int));
            cmd.Parameters.Add(new SqlParameter("@lang", SqlDbType.VarChar));
            // Display names go as Unicode (NVarChar), while the symbolic name and language go as
            // VarChar.
            cmd.Parameters.Add(new SqlParameter("@displayname", SqlDbType.NVarChar));
            cmd.Parameters.Add(new SqlParameter("@sym", SqlDbType.VarChar));

            cmd.Parameters["@cat"].Value = category;
            return cmd;
        }

        public void OnStringItemFound(string idName, string lang, string displayName)
        {
            try
            {
                // An ID with no entry in the mapping is stored with a NULL idmap instead of
                // failing.
                if (m_idMap.ContainsKey(idName))
                    m_cmd.Parameters["@idmap"].Value = m_idMap[idName];
                else
                    m_cmd.Parameters["@idmap"].Value = System.DBNull.Value;

                m_cmd.Parameters["@sym"].Value = idName;
                m_cmd.Parameters["@lang"].Value = lang;
                m_cmd.Parameters["@displayname"].Value = displayName;

                m_cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // The wrapped message carries the ID, language and text, and the database error is
                // kept as the inner exception.
                throw new Exception( string.Format(
                    "Unable to update L10n string table: id:{0}, lang:{1}, displayname:{2}", idName, lang, displayName), e);
            }
        }

        public void Dispose() { m_cmd.Dispose(); }
    }

    internal delegate void StringItemHandler(string idName, string lang, string displayName);

    // Helper class for L10nTable class.
    // It fetches data from the ID mapping XML.

    internal class IdMapping : Dictionary<string, int>
    {
        /// <summary>
        /// Only the first ID for a name is kept; MapItems Name="X" ID="5" and then Name="X" ID="7"
        /// give X→5. A missing or non-numeric ID makes int.Parse throw out of the constructor.
        /// </summary>
        public IdMapping(string tableName, XPathDocument xIdMap)
        {
            if (tableName == null || xIdMap == null) throw new ArgumentNullException();

            // Only MapItems of an IDMappingTable with this exact Name under a Category whose Type
            // is 'SLF_PRODUCT_TVCS' are matched.
            string xpathExp = string.Format("//Category[@Type='SLF_PRODUCT_TVCS']/IDMappingTable[@Name='{0}']/MapItem", tableName);

            XPathNodeIterator iter = xIdMap.CreateNavigator().Select(xpathExp);
            if (iter == null) return;

            while (iter.MoveNext())
            {
                // Name  ID
                string symbolicName = iter.Current.GetAttribute("Name", "");
                int idmap = int.Parse(iter.Current.GetAttribute("ID", ""));

                if (!ContainsKey(symbolicName))
                    Add(symbolicName, idmap);
            }
        }
    }   // end of class "IdMapping"

    // Helper class for L10nTable class.
    // It fetches string and ID entries from the string table XML.

    internal class StringTableWalker
    {
        private string m_tableName = null;
        private XPathDocument m_xStrTbl = null;

        public StringTableWalker(string tableName, XPathDocument xStrTbl)
        {
            if (tableName == null || xStrTbl == null)
                throw new ArgumentNullException();

            m_tableName = tableName;
            m_xStrTbl = xStrTbl;
        }

        public event StringItemHandler OnStringItemFound;

        /// <summary>
        /// The same table name can appear under several Language elements, and each match is walked
        /// with that language, so one table yields rows for every language.
        /// </summary>
        public void Go()
        {
            string xpathExp = string.Format("//Category[@Type='SLF_PRODUCT_TVCS']/StringTable[@Name='{0}']", m_tableName);
            XPathNodeIterator tableIter = m_xStrTbl.CreateNavigator().Select(xpathExp);
            if (tableIter == null) return;

            while (tableIter.MoveNext())
            {
                // The path is Language/Category/StringTable/String, so going two levels up from
                // the table reaches the Language element; tables placed anywhere else are skipped
                // without notice.
                XPathNavigator parent = tableIter.Current.SelectSingleNode("../..");
                if (!parent.LocalName.Equals("Language"))
                    continue;   // It should be an error.

                // A Language element without a Type attribute passes an empty string as the
                // language.
                string lang = parent.GetAttribute("Type", "");

                XPathNodeIterator strIter = tableIter.Current.SelectChildren("String", "");
                if (strIter == null) continue;

                while (strIter.MoveNext())
                {
                    // A missing ID or DisplayName is passed on as an empty string, not skipped.
                    string id = strIter.Current.GetAttribute("ID", "");
                    string displayName = strIter.Current.GetAttribute("DisplayName", "");

                    raiseStringItemFoundEvent(id, lang, displayName);
                } // end of search id/displayname pairs
            }     // end of search tables
        }

        private void raiseStringItemFoundEvent(string idName, string lang, string displayName)
        {
            if (OnStringItemFound != null) OnStringItemFound(idName, lang, displayName);
        }
    }   // end of class "StringTableWalker"

    #endregion      // end of Helper Classes

}   // end of namespace "AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch"
