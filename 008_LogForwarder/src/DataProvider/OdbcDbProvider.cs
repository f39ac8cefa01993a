/*
 * Runs SQL scripts over ODBC and copies their rows into a QueryDataResult as strings. Each query
 * opens its own connection from _dbInfo.Conn_Str inside a using block. It reads the first row on
 * its own to record column names, optional key mappings from an app-config format section and
 * cursor column indexes, then appends every later row of every result set. Overloads without a
 * section name pass an empty one, which skips the mapping. No connection outlives a call, so
 * Dispose only suppresses finalization.
 */
using System;
using System.Data.Odbc;
using System.Configuration;

using LogForwarder.Config;

namespace LogForwarder.DataProvider
{
    class OdbcDbProvider : IDbProvider
    {
        const int COMMAND_TIMEOUT_IN_SEC = 10 * 60;

        dbConnectInfo _dbInfo;
        bool isConnected;

        #region IDbProvider:
        public OdbcDbProvider(dbConnectInfo dbInfo)
        {
            _dbInfo = dbInfo;
			isConnected = false;
        }
        
        /// <summary>
        /// Dispose only calls GC.SuppressFinalize, so calling it from the finalizer has no further
        /// effect.
        /// </summary>
        ~OdbcDbProvider()
        {
            Dispose();
        }

        #region Work around.

        /// <summary>
        /// Returns false when id is not an integer or is larger than the column's current maximum,
        /// and true otherwise, including for an empty table. Example: with a MAX of 120, "100" and
        /// "120" give true, while "121" and "x12" give false.
        /// </summary>
        bool CheckIDNormalStatus(string id, string idField, string table)
        {
            Form1.DebugLog.DebugFormat("[OdbcDbProvider]CheckIDNormalStatus:id[{0}]" , id);
            bool bRet = true;

            // ISNULL turns the NULL that MAX gives for an empty table into -1, which the check
            // below treats as accepting any id. The script needs a driver whose SQL supports
            // two-argument ISNULL.
            string strScript = string.Format("Select IsNULL(MAX({0}), -1) From {1}", idField, table);
            Form1.DebugLog.DebugFormat("Check ID script = {0}", strScript);

            using (OdbcConnection conn = new OdbcConnection(_dbInfo.Conn_Str))
            {
                conn.Open();

                OdbcCommand cmd = new OdbcCommand(strScript, conn);
                OdbcDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows && reader.Read())
                {
                    // The cast needs the column to come back as a 32-bit integer; any other
                    // numeric type throws InvalidCastException.
                    int dbValue = (int)reader[0];
                    if (dbValue != -1)
                    {
                        int id_value = 0;
                        if (int.TryParse(id, out id_value))
                        {
                            if (id_value > dbValue)
                                bRet = false;
                        }
                        else
                        {
                            bRet = false;
                        }
                    }
                }
            }

            Form1.DebugLog.DebugFormat("[OdbcDbProvider]CheckIDNormalStatus[{0}] - id[{1}]", bRet, id);

            return bRet;
        }
        #endregion
        
        /// <summary>
        /// Opens and closes a connection once. On failure the exception message is stored in
        /// dbInfo.Msg and false is returned instead of throwing.
        /// </summary>
        public static bool TestConnection(ref dbConnectInfo dbInfo) {
            bool isConnected = false;
            
            using (OdbcConnection conn = new OdbcConnection(dbInfo.Conn_Str))
            {
                try
                {
                    conn.Open();
                    conn.Close();

                    isConnected = true;
                }
                catch (Exception ex)
                {
                    dbInfo.Msg = ex.Message;
                }
            }

            return isConnected;
        }

        public void QueryData(string strScript, ref QueryDataResult result)
        {
            using (OdbcConnection conn = new OdbcConnection(_dbInfo.Conn_Str))
            {
                conn.Open();

                OdbcCommand cmd = new OdbcCommand(strScript, conn);

                OdbcDataReader reader = cmd.ExecuteReader();

                // The first row is read here only to capture column names into Fields, once per
                // query; the loop below goes on from the second row.
                if (reader.Read())
                {
                    QueryDataRow row = new QueryDataRow();
                    for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                    {
                        // Names come only from the first result set, although rows from later
                        // result sets are appended to the same result.
                        result.Fields.Add(reader.GetName(colCount).Trim());
                        // ToString turns DBNull into an empty string, so NULL columns appear as
                        // "".
                        row.Add(reader.GetValue(colCount).ToString());
                    }
                    result.Add(row);
                }
                
                // Example: a script that returns three rows and then a second set of two rows
                // gives five rows in result. With no rows at all, Fields stays empty and nothing
                // is added.
                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                        {
                            row.Add(reader.GetValue(colCount).ToString());
                        }
                        result.Add(row);    
                    }
                } while (reader.NextResult());
                reader.Close();
                conn.Close();
            }
        }

        public void QueryData(string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            // Both short overloads pass an empty section name, which makes the called overload
            // skip the format-configuration lookup.
            QueryData(string.Empty, strScript, ref result, ref cursor);
        }

        public void QueryDataEx(string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            QueryDataEx(string.Empty, strScript, ref result, ref cursorEx);
        }

        /// <summary>
        /// Fields always holds raw column names. Keys and CALLEDORKeys run parallel to it with one
        /// entry per column. A format entry with a non-blank Key replaces the key name; otherwise
        /// the column name is used and the CALLEDOR key is "".
        /// </summary>
        public void QueryDataEx(string sectionName, string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            Form1.DebugLog.DebugFormat("ODBC:QueryDataEx");

            using (OdbcConnection conn = new OdbcConnection(_dbInfo.Conn_Str))
            {
                conn.Open();

                OdbcCommand cmd = new OdbcCommand(strScript, conn);

                OdbcDataReader reader = cmd.ExecuteReader();

                int idxColField = -1; // 欄位文件中的欄位索引值

                Form1.DebugLog.DebugFormat("ODBC:QueryData::scetion name : {0}", sectionName);

                if (reader.Read())
                {
                    FormatConfiguration formatSection = null;
                    FormatCollection formats = null;

                    if (sectionName != string.Empty)
                    {
                        // GetSection returns null for a section that isn't in the app
                        // configuration; a section of another type makes the cast throw.
                        formatSection = (FormatConfiguration)ConfigurationManager.GetSection(sectionName);
                        if (formatSection != null)
                            formats = formatSection.Formats;
                    }
                    

                    QueryDataRow row = new QueryDataRow();

                    for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                    {
                        string fieldName = reader.GetName(colCount).Trim();
                        Form1.DebugLog.DebugFormat("ODBC:QueryData::field name : {0}", fieldName);

                        result.Fields.Add(fieldName);

                        if (formats != null)
                        {
                            // A mapping is used only when the column has an entry with a non-blank
                            // Key. For example, an entry with Key " EventTime " for column dtTime
                            // adds "EventTime" to Keys, while Fields keeps "dtTime".
                            if (formats[fieldName] != null && formats[fieldName].Key != null
                                && formats[fieldName].Key.Trim() != string.Empty)
                            {
                                Form1.DebugLog.DebugFormat("ODBC:QueryData::custom Key name : {0} - field name : {1}, log supportted : {2}"
											, formats[fieldName].Key                            
											, fieldName
											, formats[fieldName].Log_Supportted.ToString());

                                result.Keys.Add(formats[fieldName].Key.Trim());                                
								
								// Such an entry must also have a non-null CALLEDOR_Key, or Trim
								// throws. Every branch adds exactly one Keys entry and one
								// CALLEDORKeys entry, which keeps them in step with Fields.
								result.CALLEDORKeys.Add(formats[fieldName].CALLEDOR_Key.Trim());                                
                            }
                            else
                            {
                                result.Keys.Add(fieldName);
                                result.CALLEDORKeys.Add("");
                            }
                        }
                        else
                        {
                            result.Keys.Add(fieldName);
                            result.CALLEDORKeys.Add("");
                        }

                        // The search stops at the first cursor entry whose _idxField is -1 and
                        // whose _strField equals this column name, so each column is matched with
                        // at most one entry and entries already holding an index are passed over.
                        // Example: entries "ID" and "Time" with the columns Time, ID, Msg match
                        // Time to 0 and ID to 1.
                        for (int curIdx = 0; curIdx < cursorEx.Count; curIdx++)
                        {
                            CursorData curser = cursorEx[curIdx];
                            if (curser._idxField == -1 && fieldName == curser._strField)
                            {
                                curser._idxField = colCount;
                                break;
                            }
                        }
                        row.Add(reader.GetValue(colCount).ToString());
                    }
                    result.Add(row);
                }
                
                // Same row loop as in QueryData: later rows are copied without touching Fields,
                // Keys or the cursors.
                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                        {
                            row.Add(reader.GetValue(colCount).ToString());
                        }
                        result.Add(row);    
                    }
                } while (reader.NextResult());
                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Unlike QueryDataEx, here Fields receives the mapped key name in place of the column
        /// name, and only a single cursor is resolved.
        /// </summary>
        public void QueryData(string sectionName, string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            using (OdbcConnection conn = new OdbcConnection(_dbInfo.Conn_Str))
            {
                conn.Open();

                OdbcCommand cmd = new OdbcCommand(strScript, conn);

                OdbcDataReader reader = cmd.ExecuteReader();

                int idxColField = -1; // 欄位文件中的欄位索引值

                if (reader.Read())
                {
                    FormatConfiguration formatSection = null;
                    FormatCollection formats = null;

                    Form1.DebugLog.DebugFormat("ODBC:QueryData::scetion name : {0}", sectionName);
                    if (sectionName != string.Empty)
                    {
                        formatSection = (FormatConfiguration)ConfigurationManager.GetSection(sectionName);
                        if (formatSection != null)
                            formats = formatSection.Formats;
                    }

                    QueryDataRow row = new QueryDataRow();
                    for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                    {
                        string colName = reader.GetName(colCount).Trim();
                        Form1.DebugLog.DebugFormat("ODBC:QueryData::field name : {0}", colName);

                        if (formats != null)
                        {
                            // A null, missing or blank Key falls back to the raw column name, so
                            // Fields always gets one entry per column.
                            if (formats[colName] != null && formats[colName].Key != null)
                            {
                                Form1.DebugLog.DebugFormat("ODBC:QueryData::custom Key name : {0} - field name : {1}", formats[colName].Key, colName);
                                if (formats[colName].Key.Trim() != string.Empty)
                                {
                                    result.Fields.Add(formats[colName].Key.Trim());
                                }
                                else
                                {
                                    result.Fields.Add(colName);
                                }
                            }
                            else
                            {
                                result.Fields.Add(colName);
                            }
                        }
                        else
                        {
                            result.Fields.Add(colName);
                        }

                        // Matching uses the raw column name, not the mapped one; if column names
                        // repeat, the last match wins.
                        if (colName == cursor._strField)
                        {
                            idxColField = colCount;
                            row.Add(reader.GetValue(colCount).ToString());
                        }
                        else
                            row.Add(reader.GetValue(colCount).ToString());
                    }

                    // If no column matches, the cursor keeps whatever index it had on entry; a
                    // found index is written back through the ref cursor.
                    if (idxColField != -1)
                    {
                        cursor._idxField = idxColField;
                    }

                    result.Add(row);
                }

                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int colCount = 0; colCount < reader.FieldCount; colCount++)
                        {
                            // This comparison uses the mapped name in Fields. Checking colCount
                            // against Fields.Count stops a later result set with more columns from
                            // indexing past the end.
                            if (colCount < result.Fields.Count && result.Fields[colCount] == cursor._strField)
                            {
                                row.Add(reader.GetValue(colCount).ToString());
                            }
                            else
                                row.Add(reader.GetValue(colCount).ToString());
                        }
                        
                        result.Add(row);
                    }
                } while (reader.NextResult());
                
                reader.Close();
                conn.Close();
            }
        }

        
        /// <summary>
        /// Each query disposes its own connection, so there is nothing to release; suppressing
        /// finalization only spares the finalizer run.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
