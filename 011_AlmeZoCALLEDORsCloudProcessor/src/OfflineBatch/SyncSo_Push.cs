/*
 * Runs two batch jobs that share static settings loaded by InitialAndSetConnectionPool, which must
 * be called first because it sets the connection pool, the system GUID, the config values and the
 * ATSE folder. StartToPush runs only on a registered edge node: it reads blacklist rows from a
 * stored procedure, serialises them to XML and POSTs them over HTTPS with libcurl, adding X-DTAS
 * headers signed by a SHA1 checksum. StartToImportATSEFile runs only when the ATSE flag is "1": it
 * scans each file in the ATSE folder with a native engine and stores the SHA1 and filter CRC of
 * each file through sp_AddNewSODefinition. The engine's callback hands those values back through
 * two instance fields.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Reflection;
using System.Runtime.InteropServices;
using AlmeZo.CALLEDOR.Utilities.CommonUtility;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities;
using VSAFIH = AlmeZo.CALLEDOR.Utilities.ATSEWrapper.VSAFIH;
using VSAFI_CDMD_V1 = AlmeZo.CALLEDOR.Utilities.ATSEWrapper.VSAFI_CDMD_V1;
using AFI_FRAG_ID = AlmeZo.CALLEDOR.Utilities.ATSEWrapper.AFI_FRAG_ID;
using VS_ADV_FILE_INFO_CALLBACK_FUNC = AlmeZo.CALLEDOR.Utilities.ATSEWrapper.VS_ADV_FILE_INFO_CALLBACK_FUNC;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using CurlSharp;

namespace AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch
{
    /// <summary>
    /// Instance members hold per-scan results and the push logic, while configuration and the
    /// connection pool are static and shared across instances.
    /// </summary>
    internal class SyncSo_Push
    {
        /// <summary>
        /// Command timeout in seconds, applied only to the sp_AddNewSODefinition call.
        /// </summary>
        private const int SQL_LONG_TIMEOUT = 240;
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(sCloudProcessor.OfflineBatch.SyncSo_Push));
        /// <summary>
        /// Written by AFICallBackFunc while ScanFile runs and read right after ScanFile returns, so
        /// a scan and its read must happen on the same instance in sequence.
        /// </summary>
        private string strSHA1 = String.Empty;
        private string strFilterCRC = String.Empty;

        private static AlmeZo.CALLEDOR.Utilities.DB.IConnectionPool m_dbConnPool;
        /// <summary>
        /// Relative at first; GetATSEPath prepends the current working directory to it.
        /// </summary>
        private static string strPath = Path.DirectorySeparatorChar + "ATSE";
        private static string m_strIsATSEEnable = string.Empty;

        ///Obtain SystemConfig.xml value
        static AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.SystemConfigurationXmlWrapper m_sysConfig = null;

        private static string m_strCalledorGuid = String.Empty;
        private static string m_strHubRestfulUri = String.Empty;
        /// <summary>
        /// Default Regional API
        /// </summary>
        private static string m_strPushPath = "/web_service/sample_upload/push_black_lists";
        /// <summary>
        /// This key is the first part of the string hashed by GenerateHeaderChecksum, so the hub
        /// must hold the same key to check the checksum.
        /// </summary>
        private static string m_strHubRestfulApiKey = String.Empty;
        /// <summary>
        /// CALLEDOR role: centralized/standalone/edge
        /// </summary>
        private static string m_strRole = String.Empty;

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
        /// Only headers whose names start with this prefix take part in the checksum.
        /// </summary>
        private const string Header_CnC_PREFIX = "X-DTAS";
        /// <summary>
        /// When present, its value is a comma-separated list of header names giving the checksum
        /// order in place of m_strHeaderNames.
        /// </summary>
        private const string Header_CheckSumCalculatingOrder = "X-DTAS-ChecksumCalculatingOrder";

        /// <summary>
        /// Default checksum order. A name is hashed only if the header dictionary holds it, so
        /// headers never set, such as ProductName here, add nothing.
        /// </summary>
        private static string[] m_strHeaderNames =
            new string[] {
                Header_ProtocolVersion,
                Header_ProductName,
                Header_ClientHostname,
                Header_ClientUUID,
                Header_SourceID,
                Header_SourceName,
                Header_LastQueryID,
                Header_Time,
                Header_Challenge
            };
        /// <summary>
        /// Fixed response buffer of 2,097,152 bytes (2 MiB); larger responses make OnWriteData
        /// refuse data.
        /// </summary>
        const Int32 RESP_BODY_LEN = 2097152;

        /// <summary>
        /// Only the starting capacity of the MemoryStream; it grows for longer strings.
        /// </summary>
        private const int m_iDefaultsize = 4096;
        #region Function

        /// <summary>
        /// Returns false on the first failing read, and settings read before the failure keep their
        /// new values.
        /// </summary>
        private static bool ReadSettingsFromSystemConf()
        {
            // Created once and reused later by CheckRoleAndRegistrationStatus, which reloads it
            // from file.
            if (m_sysConfig == null)
                m_sysConfig = new SystemConfigurationXmlWrapper(true);

            try
            {
                m_strHubRestfulUri = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_HubCalledorRestfulUri").Trim();
                m_log.DebugFormat("[SyncSo_Push]: m_strCalledorSoDist_HubCalledorRestfulUri = {0}", m_strHubRestfulUri);

                m_strHubRestfulApiKey = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_HubCalledorApikey").Trim();
                // The API key is masked in the log and shown only as empty or "******".
                m_log.DebugFormat("[SyncSo_Push]: m_strCalledorSoDist_HubCalledorApikey = {0}", string.IsNullOrEmpty(m_strHubRestfulApiKey) ? "(empty)" : "******");

                m_strRole = m_sysConfig.GetValueByParameterName("m_strCalledorSoDist_Role");
                m_log.DebugFormat("[SyncSo_Push]: m_strCalledorSoDist_Role = {0}", m_strRole);

                m_strIsATSEEnable = m_sysConfig.GetValueByParameterName("m_iATSEEnable").Trim();
                m_log.DebugFormat("[SyncSo_ATSE]: m_iATSEEnable = {0}", m_strIsATSEEnable);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[SyncSo_Push]: Read values from SystemConfiguration.xml unsuccessfully.\n{0}\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The pool must be stored before GetCalledorGuid runs, because that method takes a
        /// connection from m_dbConnPool.
        /// </summary>
        public static void InitialAndSetConnectionPool(AlmeZo.CALLEDOR.Utilities.DB.TmConnectionPool connPool)
        {
            m_log.Info("[SyncSo_Push]: InitialAndSetConnectionPool -> Set connection pool and initial values");
            m_dbConnPool = connPool;

            m_strCalledorGuid = GetCalledorGuid();
            m_log.DebugFormat("[SyncSo_Push]: CALLEDOR GUID: {0}", m_strCalledorGuid);
            ReadSettingsFromSystemConf();
            GetATSEPath();
        }

        /// <summary>
        /// Get blacklist records that should be uploaded
        /// <returns>Black list records</returns>
        /// </summary>
        private static DataTable GetBlackList()
        {
            DataTable dtBlackList = new DataTable();
            // The connection is returned when the using block ends, including when the rethrow
            // below leaves it.
            using (IAutoConn dbConn = m_dbConnPool.GetConnection())
            {
                try
                {
                    /// Get blacklist records

                    SqlCommand sqlCmd_GetBlacklist = new SqlCommand("sp_GetBlacklistRestJournal", dbConn.SqlConn);
                    sqlCmd_GetBlacklist.CommandType = CommandType.StoredProcedure;
                    SqlDataAdapter sqlAdp = new SqlDataAdapter(sqlCmd_GetBlacklist);
                    sqlAdp.Fill(dtBlackList);
                }
                catch (SqlException sqlEx)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, sqlEx.Message);
                    // StartToPush does not catch this, so a database error leaves StartToPush as
                    // an exception and not as a false result.
                    throw sqlEx;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return dtBlackList;
        }

        /// <summary>
        /// Get GUID of CALLEDOR
        /// </summary>
        /// <returns></returns>
        private static String GetCalledorGuid()
        {
            // A NOLOCK read of the system GUID, which is sent in the SourceUUID element and the
            // ClientUUID header.
            string strCalledorGuid = "SELECT SYS_SystemID_Guid FROM tb_SystemInfo WITH(NOLOCK)";
            string strGuid = String.Empty;
            // Stays SqlGuid.Null when no row is returned, and its ToString then gives "Null" in
            // place of a GUID.
            SqlGuid sqlguid = new SqlGuid();
            using (IAutoConn dbConn = m_dbConnPool.GetConnection())
            {
                try
                {
                    SqlCommand sqlCmd_GetCalledorGuid = new SqlCommand(strCalledorGuid, dbConn.SqlConn);
                    sqlCmd_GetCalledorGuid.CommandType = CommandType.Text;
                    SqlDataReader sqlReader_GetCalledorGuid = sqlCmd_GetCalledorGuid.ExecuteReader();

                    // Only the first column of the first row is read.
                    if (sqlReader_GetCalledorGuid.Read())
                        sqlguid = sqlReader_GetCalledorGuid.GetSqlGuid(0);

                    sqlReader_GetCalledorGuid.Close();
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[SyncSo_Push]: GetCalledorGuid: Exception: {0}\n{1}", e.Message, e.StackTrace);
                    throw e;
                }
            }

            return sqlguid.ToString(); ;
        }

        /// <summary>
        /// Builds &lt;Return version="1.0"&gt;&lt;SourceUUID/&gt;&lt;REPORTS&gt; with one
        /// &lt;REPORT&gt; per row, holding one element per column named after that column. A row
        /// with Sha1="AB" and a null Notes becomes
        /// &lt;REPORT&gt;&lt;Sha1&gt;AB&lt;/Sha1&gt;&lt;/REPORT&gt;.
        /// </summary>
        private static string composeBlackListXml(DataTable records)
        {
            string xmlDataResult = string.Empty;

            try
            {
                MemoryStream stream = new MemoryStream();
                using (XmlTextWriter xmlMemOut = new XmlTextWriter(stream, System.Text.Encoding.UTF8))
                {
                    xmlMemOut.WriteStartDocument();
                    xmlMemOut.WriteStartElement("Return");
                    xmlMemOut.WriteAttributeString("version", "1.0");

                    //Compose CALLEDOR SOURCEUUID tag
                    xmlMemOut.WriteElementString("SourceUUID", m_strCalledorGuid);

                    xmlMemOut.WriteStartElement("REPORTS");
                    for (int i = 0; i < records.Rows.Count; i++)
                    {
                        xmlMemOut.WriteStartElement("REPORT");
                        for (int j = 0; j < records.Columns.Count; j++)
                        {
                            string tagName = records.Columns[j].ColumnName;
                            object tagValue = records.Rows[i][j];

                            // NULL fields are left out instead of being written as empty elements.
                            if (tagValue == DBNull.Value)
                            {
                                // nothing to do due to the field is NULL
                                continue;
                            }

                            xmlMemOut.WriteElementString(tagName, tagValue.ToString());
                        }

                        xmlMemOut.WriteEndElement(); // REPORT
                    }
                    xmlMemOut.WriteEndElement(); //REPORTS

                    xmlMemOut.WriteEndElement(); //Return

                    xmlMemOut.WriteEndDocument();
                    xmlMemOut.Flush();
                    // Encoding.UTF8 makes the writer emit a byte-order mark; encoding detection
                    // lets the reader consume it, so the string starts at the XML declaration.
                    StreamReader xmlDataOut = new StreamReader(stream, System.Text.Encoding.UTF8, true);
                    // The writer left the position at the end of the stream, so it must be rewound
                    // before reading.
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    xmlDataResult = xmlDataOut.ReadToEnd();
                }
            }
            catch (Exception XmlEx)
            {
                m_log.Error("SQLException", XmlEx);
                throw XmlEx;
            }
            return xmlDataResult;
        }
        /// <summary>
        /// Concatenates the API key with the values of the chosen headers in order, then returns
        /// the SHA1 as 40 lowercase hex digits. With key "k", ProtocolVersion "1.3", ClientUUID
        /// "g", Time "100" and Challenge "c", the default order hashes "k1.3g100c".
        /// </summary>
        public static string GenerateHeaderChecksum(string strAPIKey, Dictionary<string, string> dictHeaders)
        {
            string strConcatString = strAPIKey;
            string ret = String.Empty;

            // Used for determining the header order of CRC
            List<string> checkSumOrder = null;

            if (dictHeaders.ContainsKey(Header_CheckSumCalculatingOrder))
            {
                checkSumOrder = new List<string>(dictHeaders[Header_CheckSumCalculatingOrder].Split(',')); //our hub add this!
                m_log.DebugFormat("[SyncSo_Push]: Defined CheckSumOrder. The order of the header is : {0}", dictHeaders[Header_CheckSumCalculatingOrder]);
            }
            else
                checkSumOrder = new List<string>(m_strHeaderNames);


            // Use header order in config or default order to calculate
            foreach (string Header in checkSumOrder)
            {
                string trimmedHeader = Header.Trim();
                // Names are trimmed first, so a hub order such as "X-DTAS-Time, X-DTAS-Challenge"
                // still matches despite the spaces.
                if (trimmedHeader.StartsWith(Header_CnC_PREFIX) && dictHeaders.ContainsKey(trimmedHeader))
                {
                    // The checksum header itself is always left out of its own input.
                    if (trimmedHeader.CompareTo(Header_Checksum) != 0)
                    {
                        m_log.DebugFormat("[SyncSo_Push][header]: {0}", trimmedHeader);
                        m_log.DebugFormat("[SyncSo_Push][value]: {0}", dictHeaders[trimmedHeader]);
                        strConcatString = strConcatString + dictHeaders[trimmedHeader];
                    }
                }
            }

            SHA1 sha1 = new SHA1CryptoServiceProvider();
            using (Stream stream = GenerateStreamFromString(strConcatString))
            {
                // BitConverter gives "AB-CD-..."; removing the dashes and lowercasing yields plain
                // hex.
                ret = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLower();
            }

            return ret;
        }

        private static Dictionary<string, string> generateHeaders()
        {
            // Seconds between DateTime.Now and the Unix epoch; Convert.ToInt32 below rounds this
            // to the nearest whole second.
            TimeSpan t = DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));

            Dictionary<string, string> headers = new Dictionary<string, string>();

            headers[Header_ProtocolVersion] = "1.3";
            headers[Header_ClientUUID] = m_strCalledorGuid;
            headers[Header_Time] = Convert.ToInt32(t.TotalSeconds).ToString();
            // A new GUID for each request makes every checksum different even when the other
            // headers repeat.
            headers[Header_Challenge] = Guid.NewGuid().ToString();
            // Computed before the Checksum entry exists, using the default order because no
            // ChecksumCalculatingOrder header is set here.
            headers[Header_Checksum] = GenerateHeaderChecksum(m_strHubRestfulApiKey, headers);

            return headers;
        }

        /// <summary>
        /// Allows the push only when the role is exactly "edge" (case-sensitive) and the freshly
        /// reloaded registration result is "1"; the reload picks up changes made since startup.
        /// </summary>
        private bool CheckRoleAndRegistrationStatus()
        {
            String strEdgeSynResult;

            if (m_strRole != "edge")
                return false;

            ((XmlWrapper)m_sysConfig).ClearResource();
            ((XmlWrapper)m_sysConfig).LoadFromFile("");
            strEdgeSynResult = m_sysConfig.GetValueByParameterName("m_iCalledorSoDist_edgeRegisterResult").Trim();

            if (strEdgeSynResult != "1")
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when skipped or when there is nothing to push, true on HTTP 200, and false
        /// on a curl failure or any other status code.
        /// </summary>
        public bool StartToPush()
        {
            m_log.DebugFormat("[SyncSo_Push] Enter StartToPush()...");

            if (CheckRoleAndRegistrationStatus() == false)
            {
                m_log.DebugFormat("[SyncSo_Push] just skip this task -> the current role and registration status are not valid to perform this task");
                return true;
            }

            DataTable dtBlackList = GetBlackList();

            if (dtBlackList.Rows.Count > 0)
            {
                m_log.DebugFormat("[SyncSo_Push] dtBlackList Record Count:{0}", dtBlackList.Rows.Count);

                String strBody = composeBlackListXml(dtBlackList);
    
                m_log.DebugFormat("[SyncSo_Push] composeBlackListXml:{0}", strBody);

                String strURL = "https://" + m_strHubRestfulUri + m_strPushPath;

                uint uintHttpRespCode = 0;
                String strRespBody = string.Empty;
                Dictionary<string, string> dictHeaders = generateHeaders();

                m_log.DebugFormat("[SyncSo_Push] strURL:{0}", strURL);

                // uintHttpRespCode starts at 0, so if CurlWrapper returns true without setting it,
                // the result falls into the non-200 branch.
                if (CurlWrapper(strURL, dictHeaders, strBody, ref uintHttpRespCode, ref strRespBody))
                {
                    if (uintHttpRespCode == 200)
                    {
                        m_log.DebugFormat("[SyncSo_Push]: Response Body: {0}", strRespBody);
                        return true;
                    }
                    else
                    {
                        m_log.ErrorFormat("[SyncSo_Push]: uintHttpRespCode ({0})", uintHttpRespCode);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                m_log.DebugFormat("[SyncSo_Push] No Blacklist");
                return true;
            }
        }

        /// <summary>
        /// Initialises and cleans up libcurl globally on every call. It returns false when
        /// GlobalInit or Perform fails; if an exception is caught it is logged and the method still
        /// returns true, with respCode and strRespBody unchanged.
        /// </summary>
        private bool CurlWrapper(String strHubRestfulUri, Dictionary<String, String> dictRetHeaders, String strReqBody, ref uint respCode, ref String strRespBody)
        {
            /* Define RET code on libcurl */
            CurlCode curlCode;

            int iRespCode = 0;

            curlCode = Curl.GlobalInit(CurlInitFlag.All);

            if (curlCode != CurlCode.Ok)
            {
                m_log.ErrorFormat("[SyncSo_Push]: Curl.GlobalInit() return error ({0})", curlCode.ToString());
                return false;
            }

            try
            {
                using (CurlEasy easy = new CurlEasy())
                using (var slist = new CurlSharp.CurlSlist())
                {
                    // The content type is appended first, followed by every generated X-DTAS
                    // header in the form "Name: value".
                    slist.Append("Content-Type: text/html;charset=UTF-8");

                    // The zero-filled buffer lets the position of the first zero byte mark how
                    // much has been received; OnWriteData and the trimming below both depend on
                    // this.
                    byte[] respBody = new byte[RESP_BODY_LEN];
                    Array.Clear(respBody, 0, RESP_BODY_LEN);

                    foreach (KeyValuePair<string, string> entry in dictRetHeaders)
                        slist.Append(entry.Key + ": " + entry.Value);

                    easy.HttpHeader = slist;

                    easy.SetOpt(CurlOption.HttpPost, 1);

                    //POST
                    easy.SetOpt(CurlOption.PostFields, strReqBody);
                    // The size is given in UTF-8 bytes, not characters, so a body with multi-byte
                    // characters is sent in full.
                    easy.SetOpt(CurlOption.PostFieldSize, Encoding.UTF8.GetByteCount(strReqBody));
                    easy.SetOpt(CurlOption.Url, strHubRestfulUri);

                    //https
                    easy.SetOpt(CurlOption.SslVerifyPeer, 1L);
                    // The peer certificate is verified, and a value of 2 also requires the host
                    // name to match it.
                    easy.SetOpt(CurlOption.SslVerifyhost, 2L);

                    easy.WriteFunction = new CurlSharp.CurlWriteCallback(OnWriteData);
                    // libcurl passes this array to OnWriteData as extraData for every chunk.
                    easy.WriteData = respBody;

                    curlCode = easy.Perform();

                    if (curlCode != CurlCode.Ok)
                    {
                        m_log.ErrorFormat("[SyncSo_Push]: easy.Perform() return error ({0})", curlCode.ToString());
                        return false;
                    }

                    easy.GetInfo(CurlInfo.ResponseCode, ref iRespCode);
                    respCode = (uint)iRespCode;

                    //trim the respBody
                    int iFirstIdx = GetFirstOccurance(respBody, 0);
                    // -1 (buffer entirely full) and 0 (nothing received) both lead to an empty
                    // response string.
                    if (iFirstIdx > 0)
                    {
                        byte[] trimmedBody = new byte[iFirstIdx];
                        Array.Copy(respBody, trimmedBody, iFirstIdx);
                        strRespBody = System.Text.Encoding.UTF8.GetString(trimmedBody);
                    }
                    else
                    {
                        strRespBody = String.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: failed with curlCode ({1}), exception ({2}) callstack ({3})",
                    MethodBase.GetCurrentMethod().Name, curlCode.ToString(), e.Message, e.StackTrace);
            }
            finally
            {
                Curl.GlobalCleanup();
            }

            return true;
        }
        /// <summary>
        /// Writes with StreamWriter's default UTF-8 without a byte-order mark, so the hash covers
        /// exactly the string's UTF-8 bytes; the caller disposes the stream.
        /// </summary>
        private static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream(m_iDefaultsize);
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Appends each chunk at the first zero byte of the buffer and returns the number of bytes
        /// taken; returning 0 makes libcurl stop the transfer with a write error. With 100 bytes
        /// already stored, a 50-byte chunk goes to positions 100 to 149.
        /// </summary>
        int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            byte[] respBody = (byte[])extraData;
            int IndexToCopyFrom = GetFirstOccurance(respBody, 0);

            // The strict comparison keeps at least one zero byte after the data, so the end stays
            // findable for the next chunk and for the final trim.
            if ((size * nmemb) < (RESP_BODY_LEN - IndexToCopyFrom))
            {
                buf.CopyTo((byte[])extraData, IndexToCopyFrom);
                return (size * nmemb);
            }

            return 0; // error
        }

        /// <summary>
        /// Returns -1 when the byte is absent.
        /// </summary>
        private int GetFirstOccurance(byte[] byteArray, byte byteToFind)
        {
            return Array.IndexOf<byte>(byteArray, byteToFind);
        }

        private static void GetATSEPath()
        {
            string path = Directory.GetCurrentDirectory();

            // Gives the working directory followed by the separator and "ATSE"; the import scans
            // this folder.
            strPath = path + strPath;
            m_log.DebugFormat("ATSE Path:{0} ", strPath);

        }

        //function used to get data of each scan result
        private int AFICallBackFunc(int iVSC, IntPtr pVSAFIH, IntPtr pPara)
        {
            // Walks the native linked list of info fragments through pNext. Each SHA1 fragment
            // overwrites strSHA1 and strFilterCRC, so the last one wins, and the callback returns
            // 0 whether or not it failed.
            try
            {
                VSAFIH vsAfiH;

                if (pVSAFIH != IntPtr.Zero)
                {
                    vsAfiH = (VSAFIH)Marshal.PtrToStructure(pVSAFIH, typeof(VSAFIH));

                    while (pVSAFIH != IntPtr.Zero)
                    {
                        vsAfiH = (VSAFIH)Marshal.PtrToStructure(pVSAFIH, typeof(VSAFIH));
                        if (vsAfiH.uiID == (uint)AFI_FRAG_ID.VSAFI_CDM_SHA1)
                        {
                            VSAFI_CDMD_V1 vsCmdsha1;
                            vsCmdsha1 = (VSAFI_CDMD_V1)Marshal.PtrToStructure(pVSAFIH, typeof(VSAFI_CDMD_V1));
                            // The 20 SHA1 bytes become 40 uppercase hex digits.
                            strSHA1 = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}{8:X2}{9:X2}{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}{16:X2}{17:X2}{18:X2}{19:X2}",
                                vsCmdsha1.sha1[0], vsCmdsha1.sha1[1], vsCmdsha1.sha1[2], vsCmdsha1.sha1[3], vsCmdsha1.sha1[4],
                                vsCmdsha1.sha1[5], vsCmdsha1.sha1[6], vsCmdsha1.sha1[7], vsCmdsha1.sha1[8], vsCmdsha1.sha1[9],
                                vsCmdsha1.sha1[10], vsCmdsha1.sha1[11], vsCmdsha1.sha1[12], vsCmdsha1.sha1[13], vsCmdsha1.sha1[14],
                                vsCmdsha1.sha1[15], vsCmdsha1.sha1[16], vsCmdsha1.sha1[17], vsCmdsha1.sha1[18], vsCmdsha1.sha1[19]);

                            // "0x" plus 8 hex digits makes 10 characters, which matches the
                            // VarChar(10) @FilterCRC parameter.
                            strFilterCRC = string.Format("0x{0:X8}", vsCmdsha1.uiFilter);
                           
                        }
                        pVSAFIH = vsAfiH.pNext;
                    }
                }
                else
                {
                    m_log.Error("AFI callback error with null VSAFIH!!");
                }
                
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("Robin :!!{0}",ex.Message);
            }
            return 0;
        }
        /// <summary>
        /// Returns true when ATSE is disabled. Otherwise it returns true only if at least one file
        /// was stored with return code 0, and files that fail to scan or store stay in the folder
        /// for a later run.
        /// </summary>
        public bool StartToImportATSEFile()
        {
            int engineHandle = 0, Ret=0;
            int lRetcode;
            bool bRet = false;

            if (m_strIsATSEEnable.Equals("1") == false)
                return true;

            m_log.DebugFormat("[SyncSo_StartToImportATSEFile] Enter StartToImport()...");

            // 0 means the engine started; UninitATSE is called in the finally only on this path.
            Ret = ATSEWrapper.InitVS(ref engineHandle);
            if (Ret == 0)
            {
                try
                {
                    Ret = ATSEWrapper.SetAFIConfig(engineHandle, new VS_ADV_FILE_INFO_CALLBACK_FUNC(this.AFICallBackFunc));

                    if (Ret >= 0)
                    {
                        // Only files directly in the ATSE folder are listed; subfolders are not
                        // scanned.
                        string[] files = Directory.GetFiles(strPath);

                        foreach (string file in files)
                        {
                            m_log.DebugFormat("__StartToImportATSEFile__: File name:{0}", file.ToString());

                            // Cleared before each scan so that a file yielding no SHA1 fragment
                            // does not reuse the previous file's values.
                            strSHA1 = strFilterCRC = String.Empty;
                            // The File.Exists check covers a file that was removed after the
                            // listing.
                            if (File.Exists(file) && ATSEWrapper.ScanFile(engineHandle, file) >= 0)
                            {
                                // The values come from the callback during ScanFile; they stay
                                // empty if no SHA1 fragment was seen.
                                m_log.DebugFormat("__StartToImportATSEFile__: SHA1 for upload SO = {0}, filterCRC = {1}",strSHA1.ToUpper(),strFilterCRC);
                                using (IAutoConn dbAutoConn = m_dbConnPool.GetConnection())
                                {
                                    SqlCommand sqlCmd = new SqlCommand("sp_AddNewSODefinition", dbAutoConn.SqlConn);

                                    sqlCmd.CommandType = CommandType.StoredProcedure;
                                    sqlCmd.CommandTimeout = SQL_LONG_TIMEOUT;

                                    sqlCmd.Parameters.Add("@Data", SqlDbType.NVarChar).Value = strSHA1.ToUpper();
                                    sqlCmd.Parameters.Add("@FilterCRC", SqlDbType.VarChar, 10).Value = strFilterCRC;
                                    sqlCmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int)sCloud.SourceType.CLIENT_SHA1;
                                    sqlCmd.Parameters.Add("@Status", SqlDbType.Int).Value = (int)sCloud.SOStatus.REPORTED_CLEAN;
                                    sqlCmd.Parameters.Add("@SourceType", SqlDbType.Int).Value = (int)sCloud.ReportSourceType.LOCAL_DIST;
                                    sqlCmd.Parameters.Add("@ScanAction", SqlDbType.Int).Value = (int)TMUFE.ScanAction.Pass;
                                    sqlCmd.Parameters.Add("@Notes", SqlDbType.NVarChar).Value = "N/A";
                                    sqlCmd.Parameters.Add("@URLCorrelationKey", SqlDbType.VarChar, 64).Value = string.Empty;

                                    SqlParameter paraRetCode = sqlCmd.Parameters.Add("@ReturnCode", SqlDbType.Int);
                                    // Preset to -1, so a procedure that never assigns the output
                                    // is treated as a failure.
                                    paraRetCode.Value = -1;
                                    paraRetCode.Direction = ParameterDirection.Output;

                                    sqlCmd.ExecuteNonQuery();

                                    // A file is deleted only after the database reports success,
                                    // so a failed insert leaves it to be retried.
                                    if (0 == (int)paraRetCode.Value)
                                    {
                                        bRet = true;
                                        //delete file
                                        File.Delete(file);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One exception ends the whole loop, and files not yet processed wait for the
                    // next run.
                    m_log.ErrorFormat("__StartToImportATSEFile__:  Exception: {0}\n{1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    lRetcode = ATSEWrapper.UninitATSE(engineHandle);
                    m_log.DebugFormat("__StartToImportATSEFile__: Uninit ATSE ");
                }
            }
            else
            {
                m_log.ErrorFormat("__StartToImportATSEFile__: ATSE engine init fail");
            }

            return bRet;

        }
        
        #endregion
    }
}
