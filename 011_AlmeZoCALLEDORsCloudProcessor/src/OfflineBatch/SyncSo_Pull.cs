/*
 * Pulls two kinds of data from a remote REST service over HTTPS GET and passes them on locally.
 * VA/UD report pages are parsed by the MCP blacklist utility and sent to cgidelegate, while
 * whitelist pages are bulk-copied into a database view. A one-time static initialisation stores
 * the connection pool, reads the address, API key and role from the system configuration XML,
 * loads the GUID and resets the whitelist state, and StartToPull refuses to run until that has
 * succeeded. Each request carries headers signed with a SHA-1 checksum over the API key and header
 * values, and goes through a libcurl wrapper that collects the body into a fixed buffer. Paging
 * follows a last-query ID kept in a static field and saved to the configuration file, and the
 * whitelist side steps through a sync-state value stored in tb_SystemConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml;

using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Reflection;
using log4net;

using CurlSharp;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.SuspiciousObjectsModule;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch
{
    /// <summary>
    /// All fields are static, so every instance shares the configuration, the paging cursor and the
    /// blacklist utility, and instance methods such as StartToPull read and change that shared
    /// state.
    /// </summary>
    internal class SyncSo_Pull
    {
        /// <summary>
        /// Header names sent with the requests; any of them present in the header dictionary and
        /// starting with the X-DTAS prefix can feed the checksum built by GenerateHeaderChecksum.
        /// </summary>
        private const string Header_ProtocolVersion = "X-DTAS-ProtocolVersion";
        private const string Header_ProductName = "X-DTAS-ProductName";
        private const string Header_ClientHostname = "X-DTAS-ClientHostname";
        private const string Header_ClientUUID = "X-DTAS-ClientUUID";
        private const string Header_SourceID = "X-DTAS-SourceID";
        private const string Header_SourceName = "X-DTAS-SourceName";
        private const string Header_LastQueryID = "X-DTAS-LastQueryID";
        private const string Header_Time = "X-DTAS-Time";
        private const string Header_Challenge = "X-DTAS-Challenge";
        private const string Header_Checksum = "X-DTAS-Checksum";
        /// <summary>
        /// Prefix a header name must carry to be folded into the checksum; names from a custom
        /// order that lack it are skipped.
        /// </summary>
        private const string Header_CnC_PREFIX = "X-DTAS";
        /// <summary>
        /// When this header is in the dictionary, its comma-separated value replaces
        /// m_arrstrHeaderNames as the order in which header values are concatenated for the
        /// checksum.
        /// </summary>
        private const string Header_CheckSumCalculatingOrder = "X-DTAS-ChecksumCalculatingOrder";

        /// <summary>
        /// Fixed capacity of the buffer OnWriteData fills; one zero byte must stay free as a
        /// terminator, so at most RESP_BODY_LEN - 1 body bytes can be kept.
        /// </summary>
        private const int RESP_BODY_LEN = 2097152;      // response body's length: 2MB
        /// <summary>
        /// Initial capacity of the memory stream used for hashing; the stream grows past it for
        /// longer input.
        /// </summary>
        private const int m_iDefaultsize = 4096;
        /// <summary>
        /// Default checksum order. Only names also present in the dictionary contribute, so with
        /// the headers built in this class the values are taken as ProtocolVersion, ClientUUID,
        /// LastQueryID, Time, Challenge.
        /// </summary>
        private static string[] m_arrstrHeaderNames = { Header_ProtocolVersion,
                                                        Header_ProductName,
                                                        Header_ClientHostname,
                                                        Header_ClientUUID,
                                                        Header_SourceID,
                                                        Header_SourceName,
                                                        Header_LastQueryID,
                                                        Header_Time,
                                                        Header_Challenge };

        /// <summary>
        /// Sync states accepted from the database. Index 0, "unfilled", is the state a reset falls
        /// back to; any other stored value makes StartToPull call ResetPullWhietlistStatus.
        /// </summary>
        private static string[] m_arrstrValidSyncState = {"unfilled", "performed", "unhandled", "syncing"};

        private static readonly ILog m_log = LogManager.GetLogger(typeof(SyncSo_Pull));
        /// <summary>
        /// Set by InitialAndSetConnectionPool; every database helper below takes a connection from
        /// it inside a using block.
        /// </summary>
        private static IConnectionPool m_dbConnPool;
        /// <summary>
        /// Shared MCP utility whose LatestQueryId and HasMoreReport carry results from a parse to
        /// the code that reads them afterwards, including the VA/UD loop condition in StartToPull.
        /// </summary>
        private static McpBlackListUtility m_mcpBlackList;
        /// <summary>
        /// Maps an XML element name to its MCP key and data type for ComposeBlob; elements whose
        /// names are not keys here are logged and skipped.
        /// </summary>
        private static Dictionary<string, McpKeyTypeInfo> m_dictReportMapping = new Dictionary<string, McpKeyTypeInfo>();
        /// <summary>
        /// Created by whichever reader needs it first; later reads clear and reload it from file.
        /// </summary>
        private static SystemConfigurationXmlWrapper m_sysConfig = null;

        /// <summary>
        /// Paging cursor sent in the LastQueryID header. It is reloaded from the configuration file
        /// before each VA/UD page, set to "0" before the whitelist pages, and advanced by each
        /// parsed page.
        /// </summary>
        private static string m_strLastQueryId = "";

        /// <summary>
        /// Full request URI; StartToPull and GetHubWhitelistVersion overwrite it before each phase,
        /// so a request uses whichever URI was assigned last.
        /// </summary>
        private static string m_strHubRestfulUri = string.Empty;
        private static string m_strHubRestfulPartialAddress = string.Empty;
        private static string m_strHubRestfulApiKey = string.Empty;
        private static string m_strCalledorGuid = string.Empty;

        /// <summary>
        /// Server address and port read from the registry on first need and cached for the rest of
        /// the process; an empty value means they have not been read yet.
        /// </summary>
        private static string m_registryKey_IP = string.Empty;
        private static string m_registryKey_Port = string.Empty;
        
        /// <summary>
        /// Set to true only at the end of InitialAndSetConnectionPool after every step succeeded;
        /// StartToPull returns false while it is false.
        /// </summary>
        private static bool m_bInitialStatus = false;
        private static string m_strRole = string.Empty;

        /// <summary>
        /// Result of one whitelist page: whether it was fetched, parsed, stored and its cursor
        /// saved, and whether the response asked for another page.
        /// </summary>
        public struct RetVal
        {
            public bool bExecuteResult;
            public bool bMoreReport;
        }

        /// <summary>
        /// Must be called before StartToPull. The steps run in order and any failure returns early,
        /// leaving m_bInitialStatus false so every later pull is refused; the pool is stored first
        /// because GetCalledorGuid and ResetPullWhietlistStatus both take connections from it.
        /// </summary>
        public static void InitialAndSetConnectionPool(TmConnectionPool connPool)
        {
            m_log.Info("[SyncSo_Pull]: InitialAndSetConnectionPool -> Set connection pool and initial values");

            m_dbConnPool = connPool;

            // initial MCP related resource
            m_mcpBlackList = new McpBlackListUtility();
            m_mcpBlackList.InitialMappingTable();
            m_mcpBlackList.AddSkipKey("ID");

            // read value from system configuration xml
            if (false == ReadSettings())
            {
                return;
            }

            // GetCalledorGuid logs and rethrows database errors; catching here ends initialisation
            // without setting m_bInitialStatus.
            try
            {
                // 2015.11.18 get cmguid from db
                m_strCalledorGuid = GetCalledorGuid();
            }
            catch
            {
                return;
            }
            
            if (false == ResetPullWhietlistStatus())
                return;

            // set status : pass initialization process
            m_bInitialStatus = true;
        }

        /// <summary>
        /// Empties the whitelist temp table through a stored procedure and then stores "unfilled"
        /// as the sync state, so the next whitelist pull starts from an empty staging table. Both
        /// steps must succeed for true; if the clean fails, the stored state is left as it was.
        /// </summary>
        private static bool ResetPullWhietlistStatus()
        {
            // clear DtasSourceVersion table
            if (false == CleanTable())
            {
                m_log.ErrorFormat("[SyncSo_Pull]: CleanTable() unsuccessfully");
                return false;
            }
            
            // reset edge whitelist sync state
            if (false == UpdateValueToDb("m_strCalledorSoDist_edgeWhitelistSyncState", "unfilled"))
            {
                m_log.ErrorFormat("[SyncSo_Pull]: set m_strCalledorSoDist_edgeWhitelistSyncState to 'unfilled' unsuccessfully");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an MCP message from the child elements of one XML node. Each child's name is
        /// looked up in m_dictReportMapping, and its text is added under the mapped key only if it
        /// converts to the mapped type: empty strings are dropped, and "70000" for a TYPE_UINT16
        /// key fails ushort.TryParse (maximum 65535) and is left out without a warning.
        /// </summary>
        private Message ComposeBlob(XmlNode xn)
        {
            int i;
            McpKeySet key = default(McpKeySet);
            DataType dataType;

            Message msg = new Message();

            for (i = 0; i < xn.ChildNodes.Count; ++i)
            {
                string strKey = xn.ChildNodes[i].Name;
                string strVal = xn.ChildNodes[i].InnerText;

                if (false == m_dictReportMapping.ContainsKey(strKey))
                {
                    m_log.WarnFormat("[SyncSo_Pull]: An unknown key: [{0}], its value: [{1}]", strKey, strVal);
                    continue;
                }

                key = m_dictReportMapping[strKey].McpKey;
                dataType = m_dictReportMapping[strKey].McpDataType;
                switch (dataType)
                {
                    case DataType.TYPE_STRING:
                        if (null != strVal && string.Empty != strVal && "" != strVal)
                            msg.Add((int)key, strVal);
                        break;
                    case DataType.TYPE_UINT32:
                        uint uintVal = 0;
                        if (uint.TryParse(strVal, out uintVal))
                            msg.Add((int)key, uintVal);
                        break;
                    case DataType.TYPE_UINT16:
                        ushort ushortVal = 0;
                        if (ushort.TryParse(strVal, out ushortVal))
                            msg.Add((int)key, ushortVal);
                        break;

                    default:
                        // Types other than string, UInt32 and UInt16 are logged, and that element
                        // is left out of the message.
                        m_log.WarnFormat("[SyncSo_Pull]: An unknown type: [{0}]", (int)m_dictReportMapping[strKey].McpDataType);
                        break;
                }
            }

            return msg;
        }

        #region read - write methods for <SystemConfiguration.xml> & DB

        /// <summary>
        /// Creates the configuration wrapper if needed and reads the address fragment, API key and
        /// role. Any exception from the wrapper fails the whole read, which stops initialisation.
        /// Only the fact that the key was read is logged, not its value.
        /// </summary>
        private static bool ReadSettings()
        {
            // read CM-Hub's restful partial address
            if (null == m_sysConfig)
                m_sysConfig = new SystemConfigurationXmlWrapper(true);

            try
            {
                m_strHubRestfulPartialAddress = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_HubCalledorRestfulUri").Trim();
                m_log.DebugFormat("[SyncSo_Pull]: m_strHubRestfulPartialAddress = {0}", m_strHubRestfulPartialAddress);

                // read CM-Hub's restfulApikey
                m_strHubRestfulApiKey = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_HubCalledorApikey").Trim();
                m_log.Debug("[SyncSo_Pull]: m_strCalledorSoDist_HubCalledorApikey is read");

                // read role
                m_strRole = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_Role");
                m_log.DebugFormat("[SyncSo_Pull]: m_strCalledorSoDist_Role = {0}", m_strRole);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Read values from SystemConfiguration.xml unsuccessfully.\n{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }
            return true;
        }

        private static string ReadDataFromSysConfig(string strKey)
        {
            // Returns the trimmed value for strKey. Once the wrapper exists, each call clears it
            // and reloads it from file first, so values written to the configuration since the
            // last read are seen.
            m_log.InfoFormat("[SyncSo_Pull]: ===> ReadDataFromSysConfig, strKey={0}", strKey);
            
            string strReadData = string.Empty;

            if (null == m_sysConfig)
                m_sysConfig = new SystemConfigurationXmlWrapper(true);
            else
            {
                m_sysConfig.ClearResource();
                m_sysConfig.LoadFromFile("");
            }

            strReadData = m_sysConfig.GetValueByParameterName(strKey).Trim();

            return strReadData;
        }

        // for HTTP GET - 2015.9.11
        private static string ReadLastQueryIdFromXml(string strKey)
        {
            // Reloads the configuration the same way as ReadDataFromSysConfig and returns the
            // trimmed cursor. A stored "0" becomes an empty string, so the request then carries an
            // empty LastQueryID header; for example "0" gives "" and "1234" is returned unchanged.
            m_log.InfoFormat("[SyncSo_Pull]: ===> ReadLastQueryIdFromXml, strKey={0}", strKey);

            string strLastQueryId = string.Empty;
            if (null == m_sysConfig)
                m_sysConfig = new SystemConfigurationXmlWrapper(true);
            else
            {
                m_sysConfig.ClearResource();
                m_sysConfig.LoadFromFile("");
            }

            strLastQueryId = m_sysConfig.GetValueByParameterName(strKey).Trim();

            if (strLastQueryId == "0")
                strLastQueryId = "";

            return strLastQueryId;
        }

        // for HTTP GET - 2015.9.11
        private bool UpdateValueToXml(string strKey, string strValue)
        {
            // Writes through the wrapper's SetValueByName and turns any exception into false. It
            // uses m_sysConfig without creating it, so the wrapper must already exist from
            // ReadSettings or an earlier read.
            m_log.InfoFormat("[SyncSo_Pull]: ===> UpdateValueToXml, strKey={0}, strValue={1}", strKey, strValue);

            try
            {
                // 2015.9.21 In order to synchronize with the UI part, we use this API in 'SystemConfigurationXmlWrapper'
                m_sysConfig.SetValueByName(strKey, strValue);
            }
            catch(Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Failed to update {0}({1})\n{2}\n{3}", strKey, strValue, e.Message, e.StackTrace);
                return false;
            }

            return true;
        }
        
        // for HTTP GET - 2015.9.15
        private bool ReadValueFromDb(string strKey, ref string strValue)
        {
            // Returns true only when a row with Name = strKey exists, and then strValue holds its
            // Value text. With no row it returns false and empties strValue; after an exception
            // strValue keeps whatever the caller passed in.
            m_log.InfoFormat("[SyncSo_Pull]: ===> ReadValueFromDb, strKey={0}", strKey);
            
            bool ret = false;

            SqlDataReader reader = null;

            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                try
                {
                    // Step 1. Prepare the SQL command.
                    string strCmd = @"SELECT Value FROM tb_SystemConfiguration WHERE Name = @p_key";
                    
                    SqlCommand cmd = new SqlCommand(strCmd, conn.SqlConn);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@p_key", System.Data.SqlDbType.VarChar).Value = strKey;

                    // Step 2. Execute the SQL command.
                    reader = cmd.ExecuteReader();
                    if ((ret = reader.Read()))
                        strValue = reader["Value"].ToString();

                    else
                        strValue = string.Empty;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: ReadValueFromDb failed, key={0}, value={1}\n{2}\n{3}", strKey, strValue, e.Message, e.StackTrace);
                    ret = false;
                }
                finally
                {
                    // The reader was opened outside a using block and is closed here; the
                    // enclosing using releases the connection.
                    if (null != reader)
                        reader.Close();
                }
            }

            m_log.InfoFormat("[SyncSo_Pull]: ReadValueFromDb key={0}, value={1}", strKey, strValue);
            
            return ret;
        }

        // for HTTP GET - 2015.9.15
        private static bool SwitchView()
        {
            // Runs stored procedure sp_SwitchView_ForWhitelistDist; true means it finished without
            // an exception. StartToPull calls it for the "performed" state, before the temp table
            // is cleaned.
            m_log.InfoFormat("[SyncSo_Pull]: ===> SwitchView");

            bool ret = false;

            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                try
                {
                    // Step 1. Prepare the SQL command.
                    string strCmd = @"sp_SwitchView_ForWhitelistDist";

                    SqlCommand cmd = new SqlCommand(strCmd, conn.SqlConn);

                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.ExecuteNonQuery();

                    ret = true;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: SwitchView failed \n{0}\n{1}", e.Message, e.StackTrace);
                }
            }

            return ret;
        }

        // for HTTP GET - 2015.9.15
        private static bool CleanTable()
        {
            // Runs sp_CleanTempTable_ForWhitelistDist; true means no exception. Initialisation
            // calls it, and so does every path in StartToPull that discards staged whitelist rows.
            m_log.InfoFormat("[SyncSo_Pull]: ===> CleanTable");

            bool ret = false;

            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                try
                {
                    // Step 1. Prepare the SQL command.
                    string strCmd = @"sp_CleanTempTable_ForWhitelistDist";

                    SqlCommand cmd = new SqlCommand(strCmd, conn.SqlConn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.ExecuteNonQuery();

                    ret = true;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: CleanTable failed \n{0}\n{1}", e.Message, e.StackTrace);
                }
            }

            return ret;
        }

        // for HTTP GET - 2015.9.15
        private static bool UpdateValueToDb(string strKey, string strValue)
        {
            // Updates one row of tb_SystemConfiguration and succeeds only when exactly one row
            // changed. A key with no row (0 rows) and duplicated names (2 or more rows) both give
            // false, and a missing key is never inserted.
            m_log.InfoFormat("[SyncSo_Pull]: ===> UpdateValueToDb, strKey={0}, strValue={1}", strKey, strValue);

            bool ret = false;

            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                try
                {
                    // Step 1. Prepare the SQL command.
                    string strCmd = @"UPDATE tb_SystemConfiguration SET Value = @p_value WHERE Name = @p_key";
                    m_log.InfoFormat("[SyncSo_Pull]: UpdateValueToDb: set [{0}] to [{1}]", strKey, strValue);
                    SqlCommand cmd = new SqlCommand(strCmd, conn.SqlConn);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@p_value", System.Data.SqlDbType.VarChar).Value = strValue;
                    cmd.Parameters.AddWithValue("@p_key", System.Data.SqlDbType.VarChar).Value = strKey;

                    ret = (1 == cmd.ExecuteNonQuery());
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: UpdateValueToDb failed, key={0}, value={1}\n{2}\n{3}", strKey, strValue, e.Message, e.StackTrace);
                }
            }

            return ret;
        }

        #endregion

        #region Pull VA/UD
        // 2015.11.18
        private bool Action_PullVaUd()
        {
            // Requests one page of VA/UD data. A 421 status counts as success with nothing to
            // forward, 200 hands the body to AnalyzeXmlandForwardToCgiDelegate, and a transport
            // failure or any other status gives false, which ends the paging loop in StartToPull.
            bool bRet = false;
            uint uintHttpRespCode = 0;
            string strHttpRespBody = string.Empty;
            // Elapsed time since the Unix epoch, measured against DateTime.Now; the Time header
            // holds it as whole seconds rounded by Convert.ToInt32.
            TimeSpan ts = (DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            
            // CurlWrapper
            Dictionary<string, string> dictRetHeaders = new Dictionary<string, string>();
            dictRetHeaders[Header_ProtocolVersion]  = "1.3";
            dictRetHeaders[Header_ClientUUID]       = m_strCalledorGuid;
            dictRetHeaders[Header_LastQueryID]      = m_strLastQueryId;
            dictRetHeaders[Header_Time]             = Convert.ToInt32(ts.TotalSeconds).ToString();
            // A fresh GUID for each request changes the checksum input every time, even when the
            // other headers repeat.
            dictRetHeaders[Header_Challenge]        = Guid.NewGuid().ToString();
            // Computed after all other headers are set, because the checksum concatenates their
            // values; with the default order the input is API key + "1.3" + GUID + last query ID +
            // time + challenge.
            dictRetHeaders[Header_Checksum]         = GenerateHeaderChecksum(m_strHubRestfulApiKey, dictRetHeaders);

            bRet = CurlWrapper(m_strHubRestfulUri, dictRetHeaders, ref uintHttpRespCode, ref strHttpRespBody);

            if (!bRet)
            {
                return false;
            }
            else
            {
                if (421 == uintHttpRespCode)
                {
                    m_log.DebugFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.DebugFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return true;
                }
                else if (200 == uintHttpRespCode)
                {
                    m_log.DebugFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.DebugFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return AnalyzeXmlandForwardToCgiDelegate(strHttpRespBody);
                }
                else
                {
                    m_log.WarnFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.WarnFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return false;
                }
            }
        }

        // 2015.11.18
        private bool AnalyzeXmlandForwardToCgiDelegate(string strXml)
        {
            // Handles one 200 response. It resolves the local server address once, lets the MCP
            // utility parse the XML into blobs, and sends them with a 30-second timeout. Only
            // after a successful send does it save the new cursor to the configuration file, where
            // StartToPull reads it on the next loop pass.
            string strXmlData = string.Empty;
            
            // Cleared before parsing, so whatever LatestQueryId holds afterwards was set during
            // this call.
            m_mcpBlackList.LatestQueryId = string.Empty;

            // 2015.11.9: get CM Server IP-PORT
            try
            {
                m_log.Info("[SyncSo_Pull]: -> Get CM Server IP from OS registry.");

                // 2016.3.11 fix: only get these values when m_registryKey_IP or m_registryKey_Port is empty string
                if (string.IsNullOrEmpty(m_registryKey_IP))
                {
                    m_registryKey_IP = CALLEDORRegistry.GetValue("\\", "WebAddress", "127.0.0.1").ToString();
                }
                m_log.DebugFormat("[SyncSo_Pull]: CM Server IP = {0}", m_registryKey_IP);

                m_log.Info("[SyncSo_Pull]: Get CM Server Port Number  from OS registry.");
                if (string.IsNullOrEmpty(m_registryKey_Port))
                {
                    m_registryKey_Port = CALLEDORRegistry.GetValue("\\", "HTTPPort", "80").ToString();
                }
                m_log.DebugFormat("[SyncSo_Pull]: CM Server Port Number = {0}", m_registryKey_Port);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Failed to get CM Server IP from registry.\n{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }

            try
            {
                m_log.DebugFormat("[SyncSo_Pull]: Succeed to get CALLEDOR GUID. The GUID = {0}", m_strCalledorGuid);

                m_log.Info("[SyncSo_Pull]: Execute -> Parse suspicious object XML list to suspicious object BLOB reports");
                // A zero count means the page held nothing to send; the method returns true
                // without sending and without touching the saved cursor.
                if (0 == m_mcpBlackList.ParseXmlToBlob(strXml))
                {
                    m_log.Info("[SyncSo_Pull]: No SO in XML");
                    return true;
                }

                m_strLastQueryId = m_mcpBlackList.LatestQueryId;
                m_log.DebugFormat("[SyncSo_Pull]: the last query ID in XML reports -> m_strLastQueryId={0}", m_strLastQueryId);

                // 2015.11.13: modify MCP API, no MCP server & IP input parameter, default is localhost CM Server IP
                m_log.Info("[SyncSo_Pull]: Execute -> Send suspicious object BLOB reports to cgidelegate");
                // Convert.ToInt32 throws for a non-numeric port value; the catch below turns that
                // into false like any other send failure.
                int iRet = m_mcpBlackList.SendToCgiDelegate(m_strCalledorGuid,
                                                            m_registryKey_IP,
                                                            Convert.ToInt32(m_registryKey_Port),
                                                            "http", 30);
                m_log.DebugFormat("[SyncSo_Pull]: MCP's resp.ReturnCode={0}", iRet);


                // Any non-zero return code counts as failure. The cursor is then not saved, so the
                // next StartToPull reloads the old cursor and asks for the same page again.
                if (0 != iRet)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: Failed to send SO blob to cgiDelegate, ReturnCode:{0}", iRet);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Parse XML data (blacklist report) to MCP unsuccessfully.\n{0}\n{1}", e.Message, e.StackTrace);
                return false;
            }
            
            // 
            // Step B. Update the last query ID, that has been sent to cms.
            // 
            if (false == UpdateValueToXml("m_iCalledorSoDist_edgeLastQueryId", m_strLastQueryId))
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Failed to update m_iCalledorSoDist_edgeLastQueryId !!");
                return false;
            }

            return true;
        }

        // 2016.3.15
        private bool CheckRoleAndRegistrationStatus()
        {
            // Returns true only when the configured role is exactly "edge" and the configuration,
            // reloaded first so changes on disk count, holds "1" as the edge register result.
            // StartToPull treats false as a reason to skip the run, not as an error.
            string strError = string.Empty;

            if (m_strRole != "edge")
                return false;

            m_sysConfig.ClearResource();
            m_sysConfig.LoadFromFile("");

            strError = m_sysConfig.GetValueByParameterName("m_iCalledorSoDist_edgeRegisterResult").Trim();
            if (strError != "1")
                return false;

            return true;
        }

        #endregion

        #region Pull Whitelist
        // 2015.11.18
        private RetVal Action_PullWhitelist()
        {
            // Whitelist counterpart of Action_PullVaUd with the same signed headers. Here, though,
            // a 421 status is returned as failure, which stops the page loop and leaves the sync
            // state at "syncing".
            RetVal retVal = new RetVal();
            // A new RetVal has bMoreReport false, so every early return also ends the page loop.
            retVal.bExecuteResult = false;
            bool bRet = false;
            uint uintHttpRespCode = 0;
            string strHttpRespBody = string.Empty;
            TimeSpan ts = (DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));

            // CurlWrapper
            Dictionary<string, string> dictRetHeaders = new Dictionary<string, string>();
            dictRetHeaders[Header_ProtocolVersion]  = "1.3";
            dictRetHeaders[Header_ClientUUID]       = m_strCalledorGuid;
            dictRetHeaders[Header_LastQueryID]      = m_strLastQueryId;
            dictRetHeaders[Header_Time]             = Convert.ToInt32(ts.TotalSeconds).ToString();
            dictRetHeaders[Header_Challenge]        = Guid.NewGuid().ToString();
            dictRetHeaders[Header_Checksum]         = GenerateHeaderChecksum(m_strHubRestfulApiKey, dictRetHeaders);

            bRet = CurlWrapper(m_strHubRestfulUri, dictRetHeaders, ref uintHttpRespCode, ref strHttpRespBody);

            if (!bRet)
            {
                return retVal;
            }
            else
            {
                if (421 == uintHttpRespCode)
                {
                    m_log.DebugFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.DebugFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return retVal;
                }
                else if (200 == uintHttpRespCode)
                {
                    m_log.DebugFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.DebugFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return AnalyzeXmlandStoreToDb(strHttpRespBody, ref retVal);
                }
                else
                {
                    m_log.WarnFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.WarnFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return retVal;
                }
            }
        }

        // 2015.11.1
        private RetVal AnalyzeXmlandStoreToDb(string strXml, ref RetVal retVal)
        {
            // Parses one whitelist page and bulk-copies its reports into v_WhitelistForSoDist_New.
            // Rows are first collected in a DataTable and then written in one bulk copy, so
            // nothing reaches the database unless every report converts. The cursor is saved
            // afterwards; retVal is changed in place and also returned.
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xnEleReturn;
            XmlNodeList xnReportList;
            string strReportSrcUuid = string.Empty;

            // from xml loading and walk
            try
            {
                xmlDoc.LoadXml(strXml);

                // Without a Return/SourceUUID element, SelectSingleNode gives null and the
                // InnerText access throws, so the page fails in the catch below.
                xnEleReturn = xmlDoc.SelectSingleNode("Return/SourceUUID");
                strReportSrcUuid = xnEleReturn.InnerText;

                xnEleReturn = xmlDoc.SelectSingleNode("Return/MoreReport");
                // Only the exact trimmed text "1" means more pages; a missing element, "0" or
                // "true" all end paging after this page.
                retVal.bMoreReport = ((xnEleReturn != null) && (xnEleReturn.InnerText.Trim() == "1")) ? true : false;
                
                // Get report count
                xnReportList = xmlDoc.SelectNodes("Return/REPORTS/REPORT");
                // SelectNodes gives an empty list when no REPORT matches. In that case an empty
                // table is bulk-copied, the cursor stays unchanged and the page still succeeds.
                if (null == xnReportList)
                {
                    retVal.bExecuteResult = false;
                    return retVal;
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: AnalyzeXmlandStoreToDb failed! Exception: ({0})\nCallstack ({1})", e.Message, e.StackTrace);
                retVal.bExecuteResult = false;
                return retVal;
            }

            // store to DB
            DataTable dt = new DataTable();
            // These column names and types match the bulk-copy mappings below. SLF_Risklevel and
            // ScanAction text is converted to int and short when assigned, so a value like "high"
            // throws and fails the whole page.
            dt.Columns.Add("SLF_Type", typeof(string));
            dt.Columns.Add("SLF_Data", typeof(string));
            dt.Columns.Add("UserDefinedNotes", typeof(string));
            dt.Columns.Add("SLF_Key", typeof(string));
            dt.Columns.Add("SLF_Risklevel", typeof(int));
            dt.Columns.Add("ScanAction", typeof(short));
            dt.Columns.Add("SLF_URLCorrelationKey", typeof(string));

            try
            {
                // 2015.12.14: Extracting whitelist content and corresponding note information
                for (int iReportIndex = 0; iReportIndex < xnReportList.Count; ++iReportIndex)
                {
                    XmlNode xnReport = xnReportList[iReportIndex];

                    DataRow row   = dt.NewRow();
                    // Type, Data, SLF_Key, SLF_Risklevel and ScanAction are required: a missing
                    // element yields null and the InnerText access throws. Note is optional and
                    // becomes an empty string, and a missing SLF_URLCorrelationKey is stored as
                    // database NULL.
                    row["SLF_Type"]                         = xnReport["Type"].InnerText;
                    row["SLF_Data"]                         = xnReport["Data"].InnerText;
                    row["SLF_Key"]                          = xnReport["SLF_Key"].InnerText;
                    row["SLF_Risklevel"]                    = xnReport["SLF_Risklevel"].InnerText;
                    row["ScanAction"]                       = xnReport["ScanAction"].InnerText;
                    if (xnReport["Note"] == null)
                        row["UserDefinedNotes"] = "";
                    else
                        row["UserDefinedNotes"]             = xnReport["Note"].InnerText;
                    if (xnReport["SLF_URLCorrelationKey"] == null)
                        row["SLF_URLCorrelationKey"]        = DBNull.Value;
                    else
                        row["SLF_URLCorrelationKey"]        = xnReport["SLF_URLCorrelationKey"].InnerText;
                    dt.Rows.Add(row);
                    
                    // The cursor is taken from the final report only; if that report has no ID
                    // element, the cursor keeps its previous value.
                    if (((iReportIndex + 1) == xnReportList.Count) && (xnReport["ID"] != null))
                    {
                        // update the latest query ID in CM (xml)
                        m_strLastQueryId = xnReport["ID"].InnerText;
                        m_log.DebugFormat("[SyncSo_Pull]: the last query ID in XML (whitelist) reports -> m_strLastQueryId={0}", m_strLastQueryId);
                    }
                }

                // store reports to DB
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    // The whole page is written in batches of 1000 rows with a 60-second timeout;
                    // a failure is caught below and the page reported as failed.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn.SqlConn))
                    {
                        bulkCopy.BatchSize = 1000;
                        bulkCopy.BulkCopyTimeout = 60;
                        bulkCopy.DestinationTableName = "v_WhitelistForSoDist_New";
                        bulkCopy.ColumnMappings.Add("SLF_Type",                 "SLF_Type");
                        bulkCopy.ColumnMappings.Add("SLF_Data",                 "SLF_Data");
                        bulkCopy.ColumnMappings.Add("UserDefinedNotes",         "UserDefinedNotes");
                        bulkCopy.ColumnMappings.Add("SLF_Key",                  "SLF_Key");
                        bulkCopy.ColumnMappings.Add("SLF_RiskLevel",            "SLF_RiskLevel");
                        bulkCopy.ColumnMappings.Add("ScanAction",               "ScanAction");
                        bulkCopy.ColumnMappings.Add("SLF_URLCorrelationKey",    "SLF_URLCorrelationKey");
                        
                        bulkCopy.WriteToServer(dt);
                        bulkCopy.Close();
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[SyncSo_Pull]: AnalyzeXmlandStoreToDb failed!! Exception: ({0})\nCallstack ({1})", e.Message, e.StackTrace);
                retVal.bExecuteResult = false;
                return retVal;
            }
                        
            // update the latest query ID
            if (false == UpdateValueToXml("m_iCalledorSoDist_edgeWhitelistLastQueryId", m_strLastQueryId))
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Failed to update m_iCalledorSoDist_edgeWhitelistLastQueryId !!");
                retVal.bExecuteResult = false;
                return retVal;
            }

            retVal.bExecuteResult = true;
            return retVal;
        }

        // 2015.12.31
        private bool GetHubWhitelistVersion(ref long i64Ver)
        {
            // Sets the shared URI to the version endpoint, so StartToPull must assign the
            // whitelist URI again after calling this. The request has no LastQueryID header, so
            // the checksum covers only version, GUID, time and challenge.
            m_strHubRestfulUri = "https://" + m_strHubRestfulPartialAddress + "/web_service/sample_upload/get_white_list_version";
            m_log.DebugFormat("[SyncSo_Pull]: compoased m_strHubRestfulUri = {0}", m_strHubRestfulUri);

            bool bRet = false;
            TimeSpan ts = (DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            uint uintHttpRespCode = 0;
            string strHttpRespBody = string.Empty;
            
            // CurlWrapper
            Dictionary<string, string> dictRetHeaders = new Dictionary<string, string>();
            dictRetHeaders[Header_ProtocolVersion]  = "1.3";
            dictRetHeaders[Header_ClientUUID]       = m_strCalledorGuid;
            dictRetHeaders[Header_Time]             = Convert.ToInt32(ts.TotalSeconds).ToString();
            dictRetHeaders[Header_Challenge]        = Guid.NewGuid().ToString();
            dictRetHeaders[Header_Checksum]         = GenerateHeaderChecksum(m_strHubRestfulApiKey, dictRetHeaders);

            bRet = CurlWrapper(m_strHubRestfulUri, dictRetHeaders, ref uintHttpRespCode, ref strHttpRespBody);

            if (!bRet)
            {
                return false;
            }
            else
            {
                if (200 == uintHttpRespCode)
                {
                    m_log.DebugFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.DebugFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    // The whole body must parse as a 64-bit integer, with surrounding whitespace
                    // allowed: "42" gives 42, while an empty or XML body gives false and no
                    // whitelist pull follows.
                    return Int64.TryParse(strHttpRespBody, out i64Ver);
                }
                else
                {
                    m_log.WarnFormat("[SyncSo_Pull]: uintHttpRespCode: {0}", uintHttpRespCode);
                    m_log.WarnFormat("[SyncSo_Pull]: strHttpRespBody: {0}", strHttpRespBody);
                    return false;
                }
            }
        }

        // 2015.12.31
        private bool HasNewWhitelistInHub(ref string strWLVersionInHub)
        {
            // Compares the version last received, read fresh from the configuration file, with the
            // one the service reports now. A missing local value counts as 0, and an unparsable
            // one stops with false.
            Int64 i64HubVer = (Int64)0;
            Int64 i64EdgeVer = (Int64)0;
            string strEdgeLastRcvVer = ReadDataFromSysConfig("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion");
            if (String.IsNullOrEmpty(strEdgeLastRcvVer))
            {
                i64EdgeVer = 0;
            }
            else
            {
                if (!Int64.TryParse(strEdgeLastRcvVer, out i64EdgeVer))
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: TryParse error ! Can't convert ({0}) to Int64", strEdgeLastRcvVer);
                    return false;
                }
            }
            
            if (!GetHubWhitelistVersion(ref i64HubVer))
            {
                m_log.ErrorFormat("[SyncSo_Pull]: GetHubWhitelistVersion error !");
                return false;
            }

            strWLVersionInHub = i64HubVer.ToString();
            m_log.DebugFormat("[SyncSo_Pull]: i64HubVer = {0}, i64EdgeVer = {1}", i64HubVer, i64EdgeVer);

            // Any difference counts as new, not only a larger remote number: remote 5 against
            // local 7 still returns true and starts a full pull. The remote version is passed back
            // through strWLVersionInHub so StartToPull can store it once the pull succeeds.
            return ((i64EdgeVer != i64HubVer) ? true : false);
        }
        #endregion

        /// <summary>
        /// Runs one pull cycle: VA/UD pages first, then the whitelist state machine. Returns false
        /// if initialisation did not complete and true when role or registration rules the task
        /// out. Otherwise it returns true when the whitelist part is skipped, and when it runs,
        /// true only if both the last VA/UD page and the whole whitelist pull succeeded.
        /// </summary>
        public bool StartToPull()
        {
            m_log.DebugFormat("[SyncSo_Pull] Enter StartToPull()...");

            if (false == m_bInitialStatus)
            {
                m_log.DebugFormat("[SyncSo_Pull] m_bInitialStatus is false !!!");
                return false;
            }

            bool bRet = false;
            RetVal retVal;
            string strWLVersionInHub = string.Empty;    
            string strSyncState = string.Empty;

            // 2016.3.15: GUI - edge role and registration status are not valid
            if (false == CheckRoleAndRegistrationStatus())
            {
                m_log.DebugFormat("[SyncSo_Push] just skip this task -> the current role and registration status are not valid to perform this task");
                return true;
            }
            
            ///////////////////////////////////////////////////////////////////////////////
            // sync VA/UD
            m_log.DebugFormat("[SyncSo_Pull]: ==============> start to pull VA/UD");
            // assemble Hub URI
            m_strHubRestfulUri = "https://" + m_strHubRestfulPartialAddress + "/web_service/sample_upload/get_black_lists_with_full_info";
            m_log.DebugFormat("[SyncSo_Pull]: compoased m_strHubRestfulUri = {0}", m_strHubRestfulUri);
            // Each pass reloads the last query ID from the configuration file, which
            // AnalyzeXmlandForwardToCgiDelegate wrote after the previous page. Pages continue for
            // as long as a page succeeds and the MCP parser reports more.
            do
            {
                // We don't want to reset m_strLastQueryId here, it may cause malicious URL re-deliver to edge and CB-CM
                m_strLastQueryId = ReadLastQueryIdFromXml("m_iCalledorSoDist_edgeLastQueryId");
                m_log.DebugFormat("[SyncSo_Pull]: VA's m_strLastQueryId = {0}", m_strLastQueryId);
                bRet = Action_PullVaUd();

                // 2015.11.21: Be sure that the configuration is updated by UI process.
                System.Threading.Thread.Sleep(1000);     
            } while (bRet && m_mcpBlackList.HasMoreReport == true);

            ///////////////////////////////////////////////////////////////////////////////
            // sync whitelist

            m_log.DebugFormat("[SyncSo_Pull]: ==============> start to pull whitelist");
            // A missing row or a read error ends the whitelist part with false.
            if (false == ReadValueFromDb("m_strCalledorSoDist_edgeWhitelistSyncState", ref strSyncState))
                return false;
         
            // An unknown stored state is reset, which empties the temp table and stores
            // "unfilled", and the run then goes on as "unfilled".
            if (-1 == Array.IndexOf(m_arrstrValidSyncState, strSyncState))
            {
                // save strSyncState to DB
                if (false == ResetPullWhietlistStatus())
                    return false;
                strSyncState = m_arrstrValidSyncState[0];
            }
            else
            {
                // Of the valid states, only "unhandled" reaches this branch, so the whitelist part
                // is skipped while the stored state stays "unhandled".
                if ((strSyncState != "unfilled" && strSyncState != "performed") && (strSyncState != "syncing"))
                {
                    return true;
                }
            }

            // For "performed", the staged rows are switched in through SwitchView and the temp
            // table is emptied; the state is then set back to "unfilled" and the run goes on to
            // the version check.
            if ((strSyncState == "performed"))
            {
                if (SwitchView() && CleanTable())
                    UpdateValueToDb("m_strCalledorSoDist_edgeWhitelistSyncState", "unfilled");
                else
                    return false;
            }
            // An interrupted pull left its pages in the temp table; they are cleared before the
            // pull starts again from the first page.
            else if ((strSyncState == "syncing") && false == CleanTable())
                return false;
            
            // With no version change the run ends here with true, leaving the state as set above.
            if (false == HasNewWhitelistInHub(ref strWLVersionInHub))
                return true;

            // assemble Hub URI
            m_strHubRestfulUri = "https://" + m_strHubRestfulPartialAddress + "/web_service/sample_upload/get_white_lists";
            m_log.DebugFormat("[SyncSo_Pull]: compoased m_strHubRestfulUri = {0}", m_strHubRestfulUri);
            
            // Whitelist paging always starts from cursor "0"; the cursor saved to the
            // configuration file by earlier pages is not read back here.
            m_strLastQueryId = "0";
            // "syncing" is stored before the first page, so a run that stops part-way leaves that
            // state, and the next run cleans the temp table and starts over.
            UpdateValueToDb("m_strCalledorSoDist_edgeWhitelistSyncState", "syncing");
            do
            {
                m_log.DebugFormat("[SyncSo_Pull]: whitelist's m_strLastQueryId = {0}", m_strLastQueryId);
                retVal = Action_PullWhitelist();
                
                // 2015.11.21: Be sure that the configuration is updated by UI process.
                System.Threading.Thread.Sleep(1000);     
            } while (retVal.bExecuteResult && retVal.bMoreReport);
            
            // The remote version is recorded only after every page succeeded, so a failed pull
            // keeps the old version and the next run sees a difference again.
            if (retVal.bExecuteResult && false == UpdateValueToXml("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion", strWLVersionInHub))
            {
                m_log.ErrorFormat("[SyncSo_Pull]: Failed to update m_iCalledorSoDist_edgeWhitelistLastReceivedVersion !!");
                return false;
            }

            if (retVal.bExecuteResult)
            {
                // "unhandled" marks the staged whitelist as complete; while it stays, later runs
                // skip the whitelist part.
                if (false == UpdateValueToDb("m_strCalledorSoDist_edgeWhitelistSyncState", "unhandled"))
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: Failed to update m_strCalledorSoDist_edgeWhitelistSyncState to {0} !!", "unhandled");
                    return false;
                }
            }

            // bRet is the result of the last VA/UD page, so a successful whitelist pull still
            // reports false when that page failed.
            return retVal.bExecuteResult ? bRet : false;
        }

        #region CURL Wrapper
        /// <summary>
        /// Performs one HTTP GET with the given headers and returns false only when libcurl
        /// initialisation or the transfer itself fails. Each call pairs Curl.GlobalInit with
        /// Curl.GlobalCleanup in finally. When an exception is thrown before the status is read, it
        /// is logged and the method still returns true with respCode unchanged (0 from every caller
        /// here), so callers take their non-200 branch.
        /// </summary>
        private bool CurlWrapper(string strHubRestfulUri, Dictionary<string, string> dictRetHeaders, ref uint respCode, ref string respBody)
        {
            CurlCode curlCode = CurlCode.LoginDenied;
            int respcode = 0;

            try
            {
                curlCode = Curl.GlobalInit(CurlInitFlag.All);
                if (curlCode != CurlCode.Ok)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: Curl.GlobalInit() return error ({0})", curlCode.ToString());
                    return false;
                }

                using (CurlEasy easy = new CurlEasy())
                {
                    using (CurlSlist list = new CurlSlist())
                    {
                        // OnWriteData appends into this buffer and treats the first zero byte as
                        // the end of the data received so far, which is why it starts all zeros.
                        byte[] bRetBuff = new byte[RESP_BODY_LEN];

                        // Clear the bRetBuff for reusable.
                        Array.Clear(bRetBuff, 0, RESP_BODY_LEN);

                        foreach (KeyValuePair<string, string> header in dictRetHeaders)
                        {
                            // Each header becomes one "Name: value" line.
                            list.Append(header.Key + ": " + header.Value);
                        }

                        easy.HttpHeader = list;

                        easy.SetOpt(CurlOption.HttpGet, 1);
                        easy.SetOpt(CurlOption.Url, strHubRestfulUri);
                        // libcurl passes every received chunk to OnWriteData, with bRetBuff as
                        // extraData.
                        easy.WriteFunction = OnWriteData;
                        easy.WriteData = bRetBuff;

                        curlCode = easy.Perform();
                        if (curlCode != CurlCode.Ok)
                        {
                            m_log.ErrorFormat("[SyncSo_Pull]: easy.Perform() return error ({0})", curlCode.ToString());
                            return false;
                        }

                        // get "respcode"
                        easy.GetInfo(CurlInfo.ResponseCode, ref respcode);
                        respCode = (uint)respcode;

                        // get response body string
                        int iRetEnd = GetFirstOccurance(bRetBuff, (byte)0);
                        if (iRetEnd > 0)
                        {
                            byte[] bNewRetBuff = new byte[iRetEnd];
                            Array.Copy(bRetBuff, bNewRetBuff, iRetEnd);
                            respBody = Encoding.UTF8.GetString(bNewRetBuff);
                        }
                        else
                        {
                            respBody = string.Empty;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: failed with curlCode ({1}), exception ({2}) callstack ({3})",
                    System.Reflection.MethodBase.GetCurrentMethod().Name, curlCode.ToString(), e.Message, e.StackTrace);
            }
            finally
            {
                Curl.GlobalCleanup();
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first matching byte, or -1 when there is none.
        /// </summary>
        private int GetFirstOccurance(byte[] byteArray, byte byteToFind)
        {
            return Array.IndexOf(byteArray, byteToFind);
        }

        #endregion
       
        // 2015.11.18: Get CM GUID
        private static string GetCalledorGuid()
        {
            // Reads the system GUID from the first row of tb_SystemInfo. Database errors are
            // logged and rethrown so InitialAndSetConnectionPool can stop; when the query returns
            // no row, the default SqlGuid is converted instead.
            string strCmd = @"SELECT SYS_SystemID_Guid FROM tb_SystemInfo WITH(NOLOCK)";
            string strRetGuid = string.Empty;
            SqlGuid sqlGuid = new SqlGuid();

            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                try
                {
                    SqlCommand cmd = new SqlCommand(strCmd, conn.SqlConn);
                    cmd.CommandType = CommandType.Text;

                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                        sqlGuid = reader.GetSqlGuid(0);

                    reader.Close();
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Pull]: GetCalledorGuid: Exception: {0}\n{1}", e.Message, e.StackTrace);
                    throw e;
                }
            }
            return sqlGuid.ToString();
        }

        // 2015.12.30
        #region GenerateHeaderChecksum
        public static string GenerateHeaderChecksum(string strAPIKey, Dictionary<string, string> dictHeaders)
        {
            // Starts with the API key, appends header values in order and returns the SHA-1 of the
            // result as 40 lowercase hex digits. For example, key "K" with ProtocolVersion "1.3",
            // ClientUUID "G", Time "100" and Challenge "C" hashes "K1.3G100C".
            string strConcatString                      = strAPIKey;
            string strGenChecksum                       = string.Empty;

            List<string> lstStrCheckSumCalculatingOrder = null;

            // A caller-supplied order is split on commas and each name trimmed. A name is used
            // only if it has the X-DTAS prefix, is present in the dictionary and is not the
            // checksum header itself, and a name listed twice adds its value twice.
            if (dictHeaders.ContainsKey(Header_CheckSumCalculatingOrder))
            {
                lstStrCheckSumCalculatingOrder = new List<string>(dictHeaders[Header_CheckSumCalculatingOrder].Split(','));
                m_log.DebugFormat("[SyncSo_Pull]: Defined CheckSumOrder. The order of the header is : {0}", dictHeaders[Header_CheckSumCalculatingOrder]);
            }
            else
                lstStrCheckSumCalculatingOrder = new List<string>(m_arrstrHeaderNames);

            foreach (string strHeaderName in lstStrCheckSumCalculatingOrder)
            {
                string strHeaderNameTrim = strHeaderName.Trim();

                if (strHeaderNameTrim.StartsWith(Header_CnC_PREFIX) &&
                    dictHeaders.ContainsKey(strHeaderNameTrim) &&
                    strHeaderNameTrim.CompareTo(Header_Checksum) != 0)
                {
                    m_log.DebugFormat("[SyncSo_Pull][header]: {0}", strHeaderNameTrim);
                    m_log.DebugFormat("[SyncSo_Pull][value]: {0}", dictHeaders[strHeaderNameTrim]);
                    strConcatString += dictHeaders[strHeaderNameTrim];
                }
            }

            // The string is hashed as the bytes StreamWriter writes, which by default are UTF-8
            // without a byte-order mark.
            SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider();
            using (Stream s = GenerateStreamFromString(strConcatString))
            {
                // BitConverter produces "AB-CD-..."; removing the dashes and lowering the case
                // gives the 40-character form.
                strGenChecksum = BitConverter.ToString(sha1Provider.ComputeHash(s)).Replace("-", "").ToLower();
            }

            m_log.DebugFormat("[SyncSo_Pull] X-DTAS-Checksum:{0}", strGenChecksum);

            return strGenChecksum;
        }

        private static Stream GenerateStreamFromString(string s)
        {
            // The writer is flushed so the text reaches the stream, and Position is reset to 0 so
            // ComputeHash reads from the start; left at the end, it would hash empty input.
            MemoryStream strm = new MemoryStream(m_iDefaultsize);
            StreamWriter writer = new StreamWriter(strm);
            writer.Write(s);
            writer.Flush();
            strm.Position = 0;
            return strm;
        }

        // 2016.3.25
        private int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            // libcurl callback that appends a chunk at the first zero byte of the buffer. A chunk
            // is accepted only when its length is strictly below the free space, so one zero byte
            // always remains as terminator: with 2,097,000 bytes used, 152 remain and a 152-byte
            // chunk is refused. Returning 0 makes libcurl abort, so Perform fails and CurlWrapper
            // returns false.
            byte[] bResp = (byte[])extraData;
            if (size * nmemb < (RESP_BODY_LEN - GetFirstOccurance(bResp, 0)))
            {
                // The write offset is worked out again from the buffer contents on every call, so
                // a chunk with a zero byte inside moves the next offset back to that byte.
                buf.CopyTo((byte[])extraData, GetFirstOccurance(bResp, 0));
                return size * nmemb;        // return (size * nmemb) to notify libcurl that we have already handled the data callback fully,
                                            // otherwise it should return the exact size of data copied into libcurl and expect next callback.
                                            // return 0 to abort libcurl if something is wrong. (Out of memory, etc.)
            }
            else
                return 0;                   // return 0 to abort libcurl if something is wrong. (Out of memory, etc.)
        }
        #endregion
    }
}
