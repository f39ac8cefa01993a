/*
 * Runs SQL Server scripts for the query overloads and turns their output into text in a
 * QueryDataResult. Each call opens a new connection from dbConnectInfo.Conn_Str and reads the
 * first row of the first result set to record column names in result.Fields. It then appends every
 * later row of all result sets, turning each value into a string with ToString, so database nulls
 * become empty strings. The cursor overloads also locate cursor columns by name in that first row,
 * and the sectionName QueryData renames fields from a configuration section. No connection
 * outlives a call, and results are appended to the object the caller passes in, never cleared.
 */
using System;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Configuration;
using LogForwarder.Config;

namespace LogForwarder.DataProvider
{
    class SqlDbProvider : IDbProvider, IDisposable
    {
        const int COMMAND_TIMEOUT_IN_SEC = 600;

        bool isConnected;
        /// <summary>
        /// Read again for its Conn_Str at every call, so changes made to the same object after
        /// construction reach later queries.
        /// </summary>
        dbConnectInfo _dbInfo;

        public SqlDbProvider(dbConnectInfo dbInfo)
        {
            _dbInfo = dbInfo;
            isConnected = false;
        }

        /// <summary>
        /// Dispose only suppresses finalization; no connection is kept between calls, so there is
        /// nothing to release.
        /// </summary>
        ~SqlDbProvider()
        {
            Dispose();
        }


        /// <summary>
        /// Opens and closes a SqlConnection built from Conn_Str, whatever Type says. A failure to
        /// open writes the exception text to Msg and returns false; success leaves any earlier Msg
        /// in place.
        /// </summary>
        public static bool TestConnection(ref dbConnectInfo dbInfo)
        {
            bool bRet = false;

            using (SqlConnection odbcConn = new SqlConnection(dbInfo.Conn_Str))
            {
                try
                {
                    odbcConn.Open();
                    odbcConn.Close();
                    bRet = true;
                }
                catch (Exception e)
                {
                    dbInfo.Msg = e.Message;
                    Form1.DebugLog.DebugFormat("connection failed, server : {0}, err : {1}", dbInfo.Server_name, e.Message);
                }
            }
            return bRet;
        }

        #region IDbProvider Members
        /// <summary>
        /// Column names are trimmed here. If the first result set has no rows, Fields stays empty
        /// while rows from later sets are still added. Calling twice on one result repeats the
        /// names in Fields.
        /// </summary>
        public void QueryData(string strScript, ref QueryDataResult result)
        {
            using (SqlConnection conn = new SqlConnection(_dbInfo.Conn_Str))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strScript, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                // This Read consumes the first row, so the loop below carries on from the second.
                if (reader.Read())
                {
                    QueryDataRow row = new QueryDataRow();
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        result.Fields.Add(reader.GetName(i).Trim());
                        row.Add(reader.GetValue(i).ToString());
                    }
                    result.Add(row);
                }

                // The do-while finishes the current set before NextResult moves on. Later sets add
                // rows with their own FieldCount, which need not match Fields.
                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            row.Add(reader.GetValue(i).ToString());
                        }
                        result.Add(row);
                    }
                } while (reader.NextResult());

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// The cursor is matched against untrimmed names. When its column is absent,
        /// cursor._idxField keeps its old value.
        /// </summary>
        public void QueryData(string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            using (SqlConnection conn = new SqlConnection(_dbInfo.Conn_Str))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strScript, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                // Stays -1 when no column matches. With duplicate names the loop keeps overwriting
                // it, so the last matching column wins.
                int nFoundCursorFieldIdx = -1;

                if (reader.Read())
                {
                    QueryDataRow row = new QueryDataRow();
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        result.Fields.Add(reader.GetName(i));

                        if (result.Fields[i] == cursor._strField)
                        {
                            nFoundCursorFieldIdx = i;
                            row.Add(reader.GetValue(i).ToString());
                        }
                        else
                            row.Add(reader.GetValue(i).ToString());
                    }

                    if (-1 != nFoundCursorFieldIdx)
                    {
                        cursor._idxField = nFoundCursorFieldIdx;
                    }

                    result.Add(row);
                }

                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            // Fields holds only the first set's names, so columns beyond it are
                            // not compared.
                            if (i < result.Fields.Count && result.Fields[i] == cursor._strField)
                            {
                                row.Add(reader.GetValue(i).ToString());
                            }
                            else
                                row.Add(reader.GetValue(i).ToString());
                        }
                        result.Add(row);
                    }
                } while (reader.NextResult());

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Binds every cursor in cursorEx that still has -1 to the first-row column with the same
        /// untrimmed name, then reads rows the same way as QueryData. With cursors a and a, both at
        /// -1, and columns a, b, a, the first cursor gets 0 and the second gets 2.
        /// </summary>
        public void QueryDataEx(string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            Form1.DebugLog.DebugFormat("SQL:QueryDataEx");
            using (SqlConnection conn = new SqlConnection(_dbInfo.Conn_Str))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strScript, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    QueryDataRow row = new QueryDataRow();
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        result.Fields.Add(reader.GetName(i));

                        for (int k = 0; k < cursorEx.Count; ++k)
                        {
                            CursorData cursor = cursorEx[k];
                            // Requiring -1 leaves cursors located by an earlier call untouched, so
                            // callers must reset indexes to rebind them. The break gives each
                            // column to at most one cursor.
                            if (cursor._idxField == -1 &&
                                result.Fields[i] == cursor._strField)
                            {
                                cursor._idxField = i;
                                break;
                            }
                        }
                        row.Add(reader.GetValue(i).ToString());
                    }

                    result.Add(row);
                }

                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            row.Add(reader.GetValue(i).ToString());
                        }
                        result.Add(row);
                    }
                } while (reader.NextResult());

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Binds cursors and fills Fields from raw, untrimmed column names, exactly as the overload
        /// above does.
        /// </summary>
        public void QueryDataEx(string sectionName, string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            Form1.DebugLog.DebugFormat("SQL:QueryDataEx");
            using (SqlConnection conn = new SqlConnection(_dbInfo.Conn_Str))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strScript, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    QueryDataRow row = new QueryDataRow();
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        result.Fields.Add(reader.GetName(i));

                        for (int k = 0; k < cursorEx.Count; ++k)
                        {
                            CursorData cursor = cursorEx[k];
                            if (cursor._idxField == -1 &&
                                result.Fields[i] == cursor._strField)
                            {
                                cursor._idxField = i;
                                break;
                            }
                        }
                        row.Add(reader.GetValue(i).ToString());
                    }

                    result.Add(row);
                }

                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            row.Add(reader.GetValue(i).ToString());
                        }
                        result.Add(row);
                    }
                } while (reader.NextResult());

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Works like the cursor QueryData, but column names are trimmed and may be renamed from
        /// the configuration section before they go into Fields.
        /// </summary>
        public void QueryData(string sectionName, string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            using (SqlConnection conn = new SqlConnection(_dbInfo.Conn_Str))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(strScript, conn);
                SqlDataReader reader = cmd.ExecuteReader();

                int nFoundCursorFieldIdx = -1;

                if (reader.Read())
                {
                    // The section is looked up only when the first set has a row; otherwise Fields
                    // stays empty.
                    FormatConfiguration section = null;
                    if (sectionName != string.Empty)
                    {
                        Form1.DebugLog.DebugFormat("SQL:QueryData::scetion name : {0}", sectionName);
                        section = (FormatConfiguration)ConfigurationManager.GetSection(sectionName);
                    }

                    QueryDataRow row = new QueryDataRow();
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        string strField = reader.GetName(i).Trim();
                        Form1.DebugLog.DebugFormat("SQL:QueryData::field name : {0}", strField);
                        if (section != null)
                        {
                            // A column "ip" whose format has Key " src " is stored as "src"; a
                            // missing format, a null Key or a blank Key keeps "ip".
                            if (section.Formats[strField] != null &&
                                section.Formats[strField].Key != null)
                            {
                                Form1.DebugLog.DebugFormat("SQL:QueryData::custom Key name : {0}", section.Formats[strField].Key);
                                if (section.Formats[strField].Key.Trim() != string.Empty)
                                {
                                    result.Fields.Add(section.Formats[strField].Key.Trim());
                                }
                                else
                                {
                                    result.Fields.Add(strField);
                                }
                            }
                            else
                            {
                                result.Fields.Add(strField);
                            }
                        }
                        else
                        {
                            result.Fields.Add(strField);
                        }

                        // The cursor is matched against the trimmed column name, not the renamed
                        // Fields entry. In the example above, a cursor named "ip" is found even
                        // though Fields holds "src".
                        if (strField == cursor._strField)
                        {
                            nFoundCursorFieldIdx = i;
                            row.Add(reader.GetValue(i).ToString());
                        }
                        else
                            row.Add(reader.GetValue(i).ToString());
                    }

                    if (-1 != nFoundCursorFieldIdx)
                    {
                        cursor._idxField = nFoundCursorFieldIdx;
                    }

                    result.Add(row);
                }

                do
                {
                    while (reader.Read())
                    {
                        QueryDataRow row = new QueryDataRow();
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            // Compares against the mapped name. Columns beyond Fields are not
                            // compared.
                            if (i < result.Fields.Count && result.Fields[i] == cursor._strField)
                            {
                                row.Add(reader.GetValue(i).ToString());
                            }
                            else
                                row.Add(reader.GetValue(i).ToString());
                        }
                        result.Add(row);
                    }
                } while (reader.NextResult());

                reader.Close();
                conn.Close();
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only stops the finalizer from running; the object holds no connection or other resource
        /// to release.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
