/*
 * Turns ADO.NET DataTable query results into Newtonsoft JSON replies and builds a fixed-shape
 * error object. Most generateData overloads flatten each row into an object that maps column names
 * to the cell's string form and store the list under "data", then add paging fields, output values
 * or child tables grouped by log id, depending on the overload. Several methods build on others.
 * The mail-detail overload and the first generateCustomizedData call the output-values overload,
 * and the second generateCustomizedData calls the paged overload. addRows fills a fresh array
 * through the JArray overload. Failures inside the generateData overloads are logged through the
 * shared log4net logger and rethrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class Helper
    {
        #region private varaible
        /// <summary>
        /// The generateData and generateCustomizedData methods write their debug and error lines
        /// through this one logger, tagged with the current method's name taken from reflection.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(Helper));
        /// <summary>
        /// Written as the Result value of every error object from CreateErrorJson. It is not
        /// readonly, so any code in this class could change it.
        /// </summary>
        private static string TRUE = "1";
        #endregion

        #region public static method
        /// <summary>
        /// Returns the text after the last dot, so "Ns.Type.Method" gives "Method" and a name
        /// without dots comes back whole. An empty string short-circuits to empty. A trailing dot,
        /// as in "Type.", also yields empty, because Split leaves an empty last element.
        /// </summary>
        public static string GetMethodName(string longMeth)
        {
            if (longMeth == string.Empty)
                return string.Empty;
            string[] list = longMeth.Split('.');
            return list[list.Length - 1];
        }
        #endregion

        #region public method
        /// <summary>
        /// Result is always "1" here. For InventoryDBError.Undefined, ErrorCode and ErrorMsg stay
        /// empty strings. For any other value, ErrorCode is the enum's ToString text and ErrorMsg
        /// is whatever ReturnCodeFormatter.GetDBErrorMsg returns for it. The keys are added in the
        /// order Result, ErrorCode, ErrorMsg.
        /// </summary>
        public static JObject CreateErrorJson(InventoryDBError dbErrorCode)
        {
            string result = TRUE;
            string errorCode = string.Empty;
            string errorMsg = string.Empty;

            if (dbErrorCode != InventoryDBError.Undefined)
            {
                errorCode = dbErrorCode.ToString();
                errorMsg = ReturnCodeFormatter.GetDBErrorMsg(dbErrorCode);
            }

            JObject result4 = new JObject();
            result4.Add("Result", result);
            result4.Add("ErrorCode", errorCode);
            result4.Add("ErrorMsg", errorMsg);

            return result4;
        }
        #endregion

        #region public static method
        /// <summary>
        /// Overwrites any existing "data" property of jsonResult with a new array holding one
        /// object per row. Every cell goes through ToString, so numbers and dates become strings in
        /// the current culture's format and DBNull becomes an empty string. An empty table yields
        /// an empty array. Only "data" is touched; other properties already in jsonResult stay in
        /// place.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            // This runs before the try block, so dbResult must not be null here.
            m_log.DebugFormat("{0}, Count({1})", System.Reflection.MethodInfo.GetCurrentMethod().Name, dbResult.Rows.Count.ToString());

            try
            {
                JArray jArrayData = new JArray();
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        // Properties appear in the table's column order. A DataTable does not
                        // allow duplicate column names, so no property is overwritten within a
                        // row.
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }

                    jArrayData.Add(jRow);
                }
                jsonResult["data"] = jArrayData;
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                // The exception is logged and then passed on to the caller. Nothing is wrapped or
                // swallowed.
                throw ex;
            }
        }

        /// <summary>
        /// Appends rows to the array it is given instead of building a new one. Rows already in
        /// jsonData stay, and calling this twice with the same array doubles the content. Cells
        /// become strings exactly as in the overload above. The ref parameter is only mutated,
        /// never reassigned.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, ref Newtonsoft.Json.Linq.JArray jsonData)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }

                    jsonData.Add(jRow);
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// First fills "data" and the output values through the outputValues overload, then adds
        /// "url", "att" and "rfc". Each of these is an object whose property names are log ids and
        /// whose values are arrays of that log's child rows. For example, url rows with logid 7, 7
        /// and 9 produce {"7":[row,row],"9":[row]}, kept in arrival order. Unlike "data", these
        /// entries keep typed values, so severity stays a number.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, System.Collections.Generic.Dictionary<string, string> outputValues,
                                        System.Data.DataTable urls, System.Data.DataTable atts, System.Data.DataTable rfcs, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                generateData(dbResult, outputValues, ref jsonResult);

                #region URL
                JObject jUrls = new JObject();
                foreach (System.Data.DataRow row in urls.Rows)
                {
                    // logid and severity must be int columns and data a string column. The direct
                    // casts throw InvalidCastException for other types or DBNull, and the catch
                    // below logs and rethrows it, leaving jsonResult partly filled.
                    int logId = (int)row["logid"];
                    // A missing key reads back as null from the JObject indexer, which marks the
                    // first row seen for this log id.
                    JArray jUrl = (JArray)jUrls[logId.ToString()];
                    if (jUrl == null)
                    {
                        // The new array is read back after being stored, so later rows for the
                        // same log id append to the instance held under that key.
                        jUrls[logId.ToString()] = new JArray();
                        jUrl = (JArray)jUrls[logId.ToString()];
                    }

                    JObject jRow = new JObject();
                    jRow["severity"] = (int)row["severity"];
                    jRow["data"] = (string)row["data"];
                    jUrl.Add(jRow);
                }
                jsonResult["url"] = jUrls;
                #endregion

                #region ATT
                JObject jAtts = new JObject();
                foreach (System.Data.DataRow row in atts.Rows)
                {
                    int logId = (int)row["logid"];
                    JArray jAtt = (JArray)jAtts[logId.ToString()];
                    if (jAtt == null)
                    {
                        jAtts[logId.ToString()] = new JArray();
                        jAtt = (JArray)jAtts[logId.ToString()];
                    }

                    JObject jRow = new JObject();
                    jRow["severity"] = (int)row["severity"];
                    jRow["data"] = (string)row["data"];
                    // Attachment entries here also carry sha1. The paged overload with urls and
                    // atts writes only severity and data.
                    jRow["sha1"] = (string)row["sha1"];

                    jAtt.Add(jRow);
                }
                jsonResult["att"] = jAtts;
                #endregion

                #region RFC
                JObject jRfcs = new JObject();
                foreach (System.Data.DataRow row in rfcs.Rows)
                {
                    int logId = (int)row["logid"];
                    JArray jRfc = (JArray)jRfcs[logId.ToString()];
                    if (jRfc == null)
                    {
                        jRfcs[logId.ToString()] = new JArray();
                        jRfc = (JArray)jRfcs[logId.ToString()];
                    }

                    JObject jRow = new JObject();
                    // RFC entries keep description and detail as strings and have no severity.
                    jRow["description"] = (string)row["description"];
                    jRow["detail"] = (string)row["detail"];
                    jRfc.Add(jRow);
                }
                jsonResult["rfc"] = jRfcs;
                #endregion
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Builds "data" as in the first overload, then copies each output value to a top-level
        /// string property. Output values are written after "data", so a key named "data" replaces
        /// the row array, and keys that match existing properties overwrite them.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, System.Collections.Generic.Dictionary<string, string> outputValues, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            try
            {
                JArray jArrayData = new JArray();
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }

                    jArrayData.Add(jRow);
                }

                jsonResult["data"] = jArrayData;

                foreach (System.Collections.Generic.KeyValuePair<string, string> item in outputValues)
                {
                    jsonResult[item.Key] = item.Value;
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Besides "data", writes the date range and server time exactly as given, and converts
        /// totalCount, pageIndex and pageSize to strings, so pageIndex 2 is sent as "2". The values
        /// pass through unchecked, so a zero or negative page size is sent as is.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, int totalCount, string startDate, string endDate, int pageIndex, int pageSize, string serverLocalTime, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            try
            {
                JArray jArrayData = new JArray();
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }

                    jArrayData.Add(jRow);
                }

                jsonResult["data"] = jArrayData;
                jsonResult["startDate"] = startDate;
                jsonResult["endDate"] = endDate;
                jsonResult["totalCount"] = totalCount.ToString();
                jsonResult["pageIndex"] = pageIndex.ToString();
                jsonResult["pageSize"] = pageSize.ToString();
                jsonResult["serverLocalTime"] = serverLocalTime;
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Works like the paged overload above, except that pageIndex is left out of the reply, so
        /// only pageSize and totalCount describe the page.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, int totalCount, string startDate, string endDate, int pageSize, string serverLocalTime, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            try
            {
                JArray jArrayData = new JArray();
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }

                    jArrayData.Add(jRow);
                }

                jsonResult["data"] = jArrayData;
                jsonResult["startDate"] = startDate;
                jsonResult["endDate"] = endDate;
                jsonResult["totalCount"] = totalCount.ToString();
                jsonResult["pageSize"] = pageSize.ToString();
                jsonResult["serverLocalTime"] = serverLocalTime;
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Combines the paged fields with "url" and "att" groups keyed by log id, built the same
        /// way as in the detail overload. This overload has no "rfc" group.
        /// </summary>
        public static void generateData(System.Data.DataTable dbResult, int totalCount, string startDate, string endDate, int pageIndex, int pageSize, string serverLocalTime, System.Data.DataTable urls, System.Data.DataTable atts, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            try
            {
                JArray jArrayData = new JArray();
                foreach (System.Data.DataRow row in dbResult.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (System.Data.DataColumn column in dbResult.Columns)
                    {
                        jRow[column.ColumnName] = row[column.ColumnName].ToString();
                    }
                    jArrayData.Add(jRow);
                }

                jsonResult["data"] = jArrayData;
                jsonResult["startDate"] = startDate;
                jsonResult["endDate"] = endDate;
                jsonResult["totalCount"] = totalCount.ToString();
                jsonResult["pageIndex"] = pageIndex.ToString();
                jsonResult["pageSize"] = pageSize.ToString();
                jsonResult["serverLocalTime"] = serverLocalTime;

                #region URL
                JObject jUrls = new JObject();
                foreach (System.Data.DataRow row in urls.Rows)
                {
                    int logId = (int)row["logid"];
                    JArray jUrl = (JArray)jUrls[logId.ToString()];
                    if (jUrl == null)
                    {
                        jUrls[logId.ToString()] = new JArray();
                        jUrl = (JArray)jUrls[logId.ToString()];
                    }

                    JObject jRow = new JObject();
                    jRow["severity"] = (int)row["severity"];
                    jRow["data"] = (string)row["data"];
                    jUrl.Add(jRow);
                }
                jsonResult["url"] = jUrls;
                #endregion

                #region ATT
                JObject jAtts = new JObject();
                foreach (System.Data.DataRow row in atts.Rows)
                {
                    int logId = (int)row["logid"];
                    JArray jAtt = (JArray)jAtts[logId.ToString()];
                    if (jAtt == null)
                    {
                        jAtts[logId.ToString()] = new JArray();
                        jAtt = (JArray)jAtts[logId.ToString()];
                    }

                    JObject jRow = new JObject();
                    jRow["severity"] = (int)row["severity"];
                    jRow["data"] = (string)row["data"];

                    jAtt.Add(jRow);
                }
                jsonResult["att"] = jAtts;
                #endregion
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Chunk reply of the mail view: "data" and the output values as in the overload with
        /// outputValues, plus the customised-column tables as arrays of row objects under
        /// "customizedData", "customizedUpdateTime" and "granularity".
        /// </summary>
        public static void generateCustomizedData(System.Data.DataTable dbResult, System.Collections.Generic.Dictionary<string, string> outputValues,
                                        System.Data.DataTable customizedData, System.Data.DataTable customizedUpdateTime, System.Data.DataTable granularity, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            // Order matters here. generateData replaces "data" first, then each addRows call sets
            // its own key, so a customised table is never merged into the row array. A null table
            // throws inside addRows before the later keys are set.
            generateData(dbResult, outputValues, ref jsonResult);
            addRows(customizedData, "customizedData", jsonResult);
            addRows(customizedUpdateTime, "customizedUpdateTime", jsonResult);
            addRows(granularity, "granularity", jsonResult);
        }

        /// <summary>
        /// Paged reply of the mail view with the customised-column tables under "customizedData" and
        /// "customizedUpdateTime".
        /// </summary>
        public static void generateCustomizedData(System.Data.DataTable dbResult, int totalCount, string startDate, string endDate, int pageIndex, int pageSize, string serverLocalTime,
                                        System.Data.DataTable customizedData, System.Data.DataTable customizedUpdateTime, ref Newtonsoft.Json.Linq.JObject jsonResult)
        {
            m_log.DebugFormat("{0}", MethodInfo.GetCurrentMethod().Name);

            // Fills the paged fields through the pageIndex overload first, then adds the two
            // customised arrays. Unlike the chunk variant, there is no granularity table.
            generateData(dbResult, totalCount, startDate, endDate, pageIndex, pageSize, serverLocalTime, ref jsonResult);
            addRows(customizedData, "customizedData", jsonResult);
            addRows(customizedUpdateTime, "customizedUpdateTime", jsonResult);
        }

        /// <summary>
        /// Builds a new JArray on each call so that tables never share rows, fills it through the
        /// JArray overload, and stores it under key, replacing any earlier value there. An empty
        /// table yields an empty array under that key.
        /// </summary>
        private static void addRows(System.Data.DataTable table, string key, Newtonsoft.Json.Linq.JObject jsonResult)
        {
            JArray rows = new JArray();
            generateData(table, ref rows);
            jsonResult[key] = rows;
        }
        #endregion
    }
}
