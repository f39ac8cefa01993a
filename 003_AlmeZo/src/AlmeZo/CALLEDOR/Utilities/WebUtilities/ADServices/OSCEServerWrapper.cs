/*
 * Talks to an OSCE management server over HTTP or HTTPS. It logs on with the configured account,
 * reads the server version from an INI-formatted response, and walks the domain and client
 * listings into in-memory collections. Logon keeps its request in myReq_, and that request's
 * cookie container carries the session into the later domain and client requests, which is why
 * GetDomain and GetClients call Login(false) first. Client lines are tab-separated and are parsed
 * field by field into dictionaries keyed by GUID, and container lines are followed recursively.
 * OSCEServerDataWrapper then writes the collected records into the tb_ADComputerOfOSCE table
 * through ADSettingDatabaseWrapper.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Data;
using Nini.Ini;
using Nini.Config;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Web;
using System.Net.Security;
using AlmeZo.CALLEDOR.Utilities.DB;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>
    /// Holds the connection settings and session state for one server. Nothing resets the
    /// collections, so domain entities and client records keep growing across calls on the same
    /// instance.
    /// </summary>
    public class OSCEServerWrapper
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(OSCEServerWrapper));

        /// <summary>
        /// Native export that writes its result into pszHash; GetMD5HashStr is the only caller here
        /// and passes a 1024-capacity builder as that buffer.
        /// </summary>
        [DllImport("libMessageDigest.dll")]
        public static extern UInt32 GetMD5Hash(byte[] input, UInt32 inputLen, StringBuilder pszHash, int hashLen);

        /// <summary>
        /// Returns true only when SslPolicyErrors is None, so a chain error, a name mismatch or a
        /// missing certificate rejects the connection.
        /// </summary>
        public static bool TrustAllCertificatesCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Runs once before the type is first used. ServicePointManager is process-wide, so the
        /// callback then applies to every HttpWebRequest in the application domain, not only to
        /// requests made by this class.
        /// </summary>
        static OSCEServerWrapper()
        {
          //  Accept certificates that pass the platform's chain and name validation
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(TrustAllCertificatesCallback);
        }

        private string id_ = String.Empty;
        private string pwd_ = String.Empty;
        private string host_ = String.Empty;
        private bool isHttps_ = false;
        /// <summary>
        /// Used only when the constructor without a port argument is chosen; the other constructor
        /// overwrites it.
        /// </summary>
        private int port_ = 4343;
        /// <summary>
        /// Null until Logon runs. It then serves both as the marker that a logon was attempted and
        /// as the holder of the CookieContainer that GetDomain and GetClients reuse.
        /// </summary>
        private HttpWebRequest myReq_ = null;
        /// <summary>
        /// Changes only when a logon response carries cookies. While it is false, GetVersion()
        /// returns the cached default without making a request.
        /// </summary>
        private bool loggedIn_ = false;
        private string domainOutput_ = String.Empty;
        /// <summary>
        /// ParseDomain appends to this list on every GetDomain call, and nothing clears it, so
        /// repeated calls add repeated GUIDs.
        /// </summary>
        private List<string> domainEntities_ = new List<string>();
        /// <summary>
        /// Keyed by the GUID from client field 72. ParseClient keeps only one record per key, the
        /// one with the latest pattern update time.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> clientRecords_ = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// A value that compares equal to 0, 0 means the version has not been fetched yet, so
        /// GetVersion() tries again.
        /// </summary>
        private OSCEVersion version_ = new OSCEVersion();

        public string ID
        {
            get { return id_; }
            set { id_ = value; }
        }

        public string Password
        {
            get { return pwd_; }
            set { pwd_ = value; }
        }

        public bool IsHTTPS
        {
            get { return this.isHttps_; }
            set { this.isHttps_ = value; }
        }
        public bool LoggedIn
        {
            get { return loggedIn_; }
        }

        public String DomainOutput
        {
            get { return domainOutput_; }
        }

        public List<string> DomainEntities
        {
            get { return domainEntities_; }
        }

        /// <summary>
        /// Every read goes through GetVersion(), which can send an HTTP request on each read until
        /// a nonzero version has been cached.
        /// </summary>
        public OSCEVersion Version
        {
            get
            {
                return GetVersion();
            }
        }

        public Dictionary<string, Dictionary<string, object>> ClientRecords
        {
            get
            {
                return clientRecords_;
            }
        }

        public OSCEServerWrapper(string id, string pwd, bool isHttps, string host, int port)
        {
            id_ = id;
            pwd_ = pwd;
            host_ = host;
            isHttps_ = isHttps;
            port_ = port;
            m_logger.DebugFormat("__OSCE__: New OSCE Server. IsHTTPS = {0}, URL = {1}, Port = {2}.",
                isHttps, host, port);
        }
        /// <summary>
        /// Leaves port_ at its 4343 default.
        /// </summary>
        public OSCEServerWrapper(string id, string pwd, bool isHttps, string host)
        {
            id_ = id;
            pwd_ = pwd;
            isHttps_ = isHttps;
            host_ = host;
            m_logger.DebugFormat("__OSCE__: New OSCE Server. IsHTTPS = {0}, URL = {1}.",
                isHttps, host);
        }

        private bool IsDomainUser(string user)
        {
            bool bIsDomainUser = false;
            if (user != null && user.Trim() != string.Empty)
            {
                bIsDomainUser = user.IndexOf("\\") > 1;
            }
            return bIsDomainUser;
        }

        /// <summary>
        /// Posts the account and the encrypted credential only once: while myReq_ is set, later
        /// calls skip the request and return true. Returns false only when the response has no
        /// cookies. A non-success HTTP status makes GetResponse throw WebException instead of
        /// returning.
        /// </summary>
        public bool Logon()
        {
            bool bCheckPwd = true;

            if (myReq_ == null)
            {
                EncryptDecrypt ed = new EncryptDecrypt();
                // Domain accounts pass the plain password to NewEncryptStr, and all other accounts
                // pass the string produced by GetMD5HashStr.
                string enc = ed.NewEncryptStr(IsDomainUser(id_) ? pwd_ : GetMD5HashStr(pwd_));

                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("TxtAccount", id_));
                parameters.Add(new KeyValuePair<string, string>("TMlogonEncrypted", enc));
                // Joins key=value pairs with &, URL-encoding only the values. The ASCII bytes of
                // the result set ContentLength before the body is written.
                var postData = string.Join("&", Array.ConvertAll(parameters.ToArray(),
                    item => item.Key + "=" + HttpUtility.UrlEncode(item.Value)));
                byte[] byteData = ASCIIEncoding.ASCII.GetBytes(postData);

                string URL = string.Format("{0}://{1}:{2}/officescan/console/html/cgi/cgiChkMasterPwd.exe",
                        isHttps_ ? "https" : "http", host_, port_);
                // myReq_ is assigned before the request is sent, so if sending or reading throws,
                // later Logon calls find it set and do not retry.
                myReq_ = (HttpWebRequest)System.Net.WebRequest.Create(URL);

                myReq_.Method = "POST";
                // A fresh container collects the session cookies, and later requests share it by
                // reference.
                myReq_.CookieContainer = new CookieContainer();
                myReq_.ContentType = "application/x-www-form-urlencoded";
                myReq_.ContentLength = byteData.Length;
                myReq_.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
                myReq_.Referer = "";
                myReq_.Expect = "";

                m_logger.DebugFormat("URL={0}", URL);
                using (Stream st = myReq_.GetRequestStream())
                {
                    st.Write(byteData, 0, byteData.Length);
                }

                using (HttpWebResponse myResp = (HttpWebResponse)myReq_.GetResponse())
                {
                    m_logger.DebugFormat("__OSCE__: Status code = {0}, Cookie count = {1}.",
                        myResp.StatusCode,
                        myResp.Cookies.Count);
                    // When cookies are present, the logon counts only if the status is OK and a
                    // non-empty cookie named key exists. The log line masks that cookie's value.
                    if (myResp.Cookies.Count > 0)
                    {
                        if (myResp.StatusCode == HttpStatusCode.OK &&
                            myResp.Cookies["key"] != null &&
                            myResp.Cookies["key"].Value != string.Empty)
                            loggedIn_ = true;
                        else
                            loggedIn_ = false;
                        m_logger.Debug(string.Format("__OSCE__: StatusCode({0}), Key({1})", myResp.StatusCode, myResp.Cookies["key"] != null ? "***" : string.Empty));
                    }
                    else
                        bCheckPwd = false;
                }
            }
            return bCheckPwd;
        }


        /// <summary>
        /// Optionally checks the version first, retrying once with the opposite scheme. That flip
        /// of isHttps_ persists and affects every later URL. Returns false when both attempts give
        /// no version or when the parsed version compares below 10, 5; otherwise returns the result
        /// of Logon.
        /// </summary>
        public bool Login(bool bQueryVersion)
        {
            if (bQueryVersion)
            {
                string strVersion = GetVersion(host_, port_,isHttps_);
                // If first failue, try another way.
                if (strVersion == string.Empty)
                {
                    m_logger.WarnFormat("__OSCE__: First try. Login the OSCE Server fail. IsHTTPS = {0}, URL = {1}, PORT = {2}.",
                        isHttps_, host_, port_);

                    isHttps_ = !isHttps_;
                    strVersion = GetVersion(host_, port_,isHttps_);

                    if (strVersion == string.Empty)
                    {
                        m_logger.WarnFormat("__OSCE__: Second try. Login the OSCE Server fail. IsHTTPS = {0}, URL = {1}, PORT = {2}.",
                            isHttps_, host_, port_);
                        return false;
                    }
                }

                //Server Type - OSCE 
                if (OSCEVersion.Parse(strVersion).CompareTo(10, 5) < 0)
                    return false;

                m_logger.DebugFormat("__OSCE__: Check version over. Version = {0}.", strVersion);
            }
            return Logon();
        }

        /// <summary>
        /// Compares both servers through their Version properties, so either side may send a
        /// version request if its cache still compares equal to 0, 0.
        /// </summary>
        public int CompareToVersion(OSCEServerWrapper osce)
        {
            return Version.CompareTo(osce.Version);
        }

        /// <summary>
        /// Fetches and caches the version only after a successful logon and only while the cache
        /// still compares equal to 0, 0. For "10.0.1134" the split gives 10 and 0, so 10, 0 is
        /// cached and the third part is ignored.
        /// </summary>
        public OSCEVersion GetVersion()
        {
            if ( LoggedIn && version_.CompareTo(0, 0) == 0 )
            {
                int mainVersion = 0, subVersion = 0;
                string strVersion = GetVersion(host_, port_, isHttps_);
                if (strVersion != string.Empty)
                {
                    string[] nums = strVersion.Split(new char[] { '.' });

                    if (nums.Length == 1)
                    {
                        int.TryParse(nums[0], out mainVersion);
                    }
                    else if (nums.Length > 1)
                    {
                        int.TryParse(nums[0], out mainVersion);
                        int.TryParse(nums[1], out subVersion);
                    }
                   
                    // Parse failures leave zeros, and a 0, 0 result is not cached, so the next
                    // call asks the server again.
                    if( mainVersion != 0 || subVersion != 0 )
                        version_ = new OSCEVersion(mainVersion, subVersion);
                    m_logger.DebugFormat("Retrieve OSCE version = {0}, Main version = {1}, Sub version = {2}.",
                        strVersion, mainVersion, subVersion);
                }
            }
            return version_;
        }

        /// <summary>
        /// Makes sure a session exists, fetches the domain list with the session cookies, stores
        /// the raw text and then parses it. Any HTTP failure propagates as an exception.
        /// </summary>
        public void GetDomain()
        {
            Login(false);
            //Get Domain Entities
            string EntitiesURI = string.Format("{0}://{1}:{2}/officescan/cgi/cgiGetDomain.exe?type=1&subtype=0&withNoAccess=1",
                isHttps_ ? "https" : "http", host_, port_);
            m_logger.DebugFormat("__OSCE__: GetDomain URL = {0}", EntitiesURI);
            HttpWebRequest myEntitiesReq = (HttpWebRequest)WebRequest.Create(EntitiesURI);
            myEntitiesReq.Method = "GET";

            // Sharing the logon container sends the session cookie with this request.
            myEntitiesReq.CookieContainer = myReq_.CookieContainer;
            myEntitiesReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";

            HttpWebResponse myEntitiesResp = (HttpWebResponse)myEntitiesReq.GetResponse();
            Stream stream = myEntitiesResp.GetResponseStream();
            StreamReader sr = new StreamReader(stream);
            // Replaces the previous raw output, while ParseDomain keeps appending to
            // domainEntities_.
            domainOutput_ = sr.ReadToEnd();
            m_logger.DebugFormat("__OSCE__: cgiGetDomain({0})", DomainOutput);

            ParseDomain();
        }

        /// <summary>
        /// Each CRLF-separated line contributes its first tab field; for example, "G1\tName" adds
        /// G1. The split drops blank lines, and an empty first field is skipped.
        /// </summary>
        private void ParseDomain()
        {
            String[] output = DomainOutput.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            m_logger.DebugFormat("__OSCE__: ParseDomain: {0}", output.Length);

            foreach (string item in output)
            {
                m_logger.DebugFormat("__OSCE__: DomainStr({0})", item);
                String[] infos = item.Split(new char[] { '\t' });
                if (infos.Length > 0)
                {
                    m_logger.DebugFormat("__OSCE__: DomainGuid({0})", infos[0]);
                    if (infos[0] != string.Empty)
                    {
                        domainEntities_.Add(infos[0]);
                    }
                }
            }
        }


        /// <summary>
        /// Lists one domain's entries and parses each line. A container line returns a sub-domain
        /// GUID that is fetched recursively, so the whole tree below domainGuid ends up in
        /// clientRecords_. Exceptions from the HTTP call or from ParseClient stop the walk.
        /// </summary>
        public void GetClients(string domainGuid)
        {
            Login(false);
            //Get Client Entities
            string AllClientsURI = string.Format("{0}://{1}:{2}/officescan/cgi/cgiGetClient.exe?domain={3}&type=1&subtype=0",
                isHttps_ ? "https" : "http", host_, port_, domainGuid);
            m_logger.DebugFormat("__OSCE__: GetClients URL = {0}", AllClientsURI);
            HttpWebRequest myAllClientsReq = (HttpWebRequest)WebRequest.Create(AllClientsURI);
            myAllClientsReq.Method = "GET";
            myAllClientsReq.CookieContainer = myReq_.CookieContainer;
            myAllClientsReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
            HttpWebResponse myAllClientsResp = (HttpWebResponse)myAllClientsReq.GetResponse();
            Stream stream = myAllClientsResp.GetResponseStream();
            StreamReader sr = new StreamReader(stream);

            String output = sr.ReadToEnd();
            // An empty body adds nothing and ends the recursion for this branch.
            if (output != string.Empty)
            {
                String[] items = output.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                //parse
                foreach (string item in items)
                {
                    m_logger.DebugFormat("__OSCE__: GetClients: ClientStr({0})", item);
                    string strSubDomainGUID = ParseClient(item);
                    if (strSubDomainGUID != string.Empty)
                        GetClients(strSubDomainGUID);
                }
            }
            m_logger.DebugFormat("__OSCE__: GetClients({0}):Output({1})", domainGuid, output);
        }

        /// <summary>
        /// Treats ctime as seconds since the start of 1970 and then converts the result with the
        /// current time zone. For example, 86400 gives midnight of the second day of 1970 before
        /// that conversion.
        /// </summary>
        private static DateTime CTimeToDate(long ctime)
        {
            TimeSpan timeSpan = TimeSpan.FromTicks(ctime * TimeSpan.TicksPerSecond);
            DateTime dt = new DateTime(1970, 1, 1).Add(timeSpan);
            return TimeZone.CurrentTimeZone.ToLocalTime(dt);
        }
        /// <summary>
        /// Parses one tab-separated client line. When field 21 is "2" the line is a container and
        /// its field 0 is returned. Otherwise an empty string is returned, and a record is stored
        /// only when the line has more than 72 fields and field 72 is non-empty. A line with fewer
        /// than 22 fields throws at the field 21 check.
        /// </summary>
        public string ParseClient(string clientOutput)
        {
            string strSubDomainGUID = string.Empty;
            String[] infos = clientOutput.Split(new char[] { '\t' });
            if (infos[21] != "2")
            {
                if (infos.Length > 72)
                {
                    if (infos[72].Length > 0)
                    {
                        Dictionary<string, object> record = new Dictionary<string, object>();
                        record[OSCEComputerDBField.FIELD_GUID] =
                            infos[72];
                        record[OSCEComputerDBField.FIELD_ENGINE] =
                            infos[12];

                        record[OSCEComputerDBField.FIELD_PATTERN] = infos[60];
                        // The pattern defaults to field 60 and switches to field 11 when field 61
                        // parses to 0. A non-numeric field 61 is logged and leaves field 60 in
                        // place.
                        try
                        {
                            if (int.Parse(infos[61]) == 0)
                            {
                                record[OSCEComputerDBField.FIELD_PATTERN] = infos[11];
                            }
                        }
                        catch (Exception e)
                        {
                            m_logger.WarnFormat("__OSCE__: Parse scan type error. FIELD_GUID = {0}, SCAN_TYPE = {1}, TRADITIONAL_SCAN_PATTERN = {2}, CLIENT_CLOUD_SCAN_PATTERN = {3}, err={4}",
                                infos[72],
                                infos[61],
                                infos[11],
                                infos[60],
                                e.ToString()
                                );
                        }
                        m_logger.DebugFormat("__OSCE__: FIELD_GUID = {0}, SCAN_TYPE = {1}, TRADITIONAL_SCAN_PATTERN = {2}, CLIENT_CLOUD_SCAN_PATTERN = {3}",
                            infos[72],
                            infos[61],
                            infos[11],
                            infos[60]
                            );
                        // This int.Parse is outside any try, so a non-numeric field 36 throws out
                        // of ParseClient and GetClients.
                        record[OSCEComputerDBField.FIELD_PATTERNLUT] =
                            CTimeToDate(int.Parse(infos[36]));
                        record[OSCEComputerDBField.FIELD_PROGRAMVERSION] =
                            infos[13];
                        // Field 19 values of 0x80000 (524288) or more give 1, and smaller values
                        // give 0; for example, 524287 gives 0.
                        record[OSCEComputerDBField.FIELD_VDI] =
                            (int.Parse(infos[19]) < 0x80000 ? 0 : 1);

                        m_logger.DebugFormat(
                            "__OSCE__: OSCEClientGuid({0}), OUGuid({1}), ComputerName({2}), IP({3}), Domain({4}), NodeType({5}), Eng({6}), Program({7}), VDI({8}), LUT({9}), Ptn({10})",
                            infos[0],
                            infos[72],
                            infos[1],
                            infos[9],
                            "N/A",
                            infos[21],
                            infos[12],
                            infos[13],
                            (int.Parse(infos[19]) < 0x80000 ? 0 : 1),
                            infos[36],
                            infos[60]
                            );
                        // When a GUID repeats, the stored record is replaced only if the new
                        // pattern update time is strictly later. Equal times keep the earlier
                        // record.
                        if (ClientRecords.ContainsKey(infos[72]))
                        {
                            Dictionary<string, object> oldRecord = ClientRecords[infos[72]];
                            DateTime oldTime = (DateTime)oldRecord[OSCEComputerDBField.FIELD_PATTERNLUT];
                            DateTime newTime = (DateTime)record[OSCEComputerDBField.FIELD_PATTERNLUT];
                            if (newTime.CompareTo(oldTime) > 0)
                            {
                                m_logger.DebugFormat("__OSCE__: FIELD_GUID = {0} duplicate and this record later than previous!", infos[72]);
                                ClientRecords[infos[72]] = record;
                            }
                            else
                            {
                                m_logger.DebugFormat("__OSCE__: FIELD_GUID = {0} duplicate and this record not later than previous!", infos[72]);
                            }
                        }
                        else
                            ClientRecords.Add(infos[72], record);
                    }
                    else
                    {
                        m_logger.DebugFormat(
                            "__OSCE__: NO OU Guid: OSCEClientGuid({0}), OUGuid({1}), ComputerName({2}), IP({3}), Domain({4}), NodeType({5}), Eng({6}), Program({7}), VDI({8}), LUT({9}), Ptn({10})",
                            infos[0],
                            infos[72],
                            infos[1],
                            infos[9],
                            "N/A",
                            infos[21],
                            infos[12],
                            infos[13],
                            (int.Parse(infos[19]) < 0x80000 ? 0 : 1),
                            infos[36],
                            infos[60]
                            );
                    }
                }
            }
            else // This is a container
            {
                strSubDomainGUID = infos[0].ToString();
                m_logger.DebugFormat("__OSCE__: Get a OSCE's container, infos[21]={0}, GUID = {1}.",
                    infos[21], strSubDomainGUID);
            }

            return strSubDomainGUID;
        }

        /// <summary>
        /// MD5 calculation wrapper
        /// </summary>
        /// <param name="src">Password need to be encrypt</param>
        /// <returns>Encrypted password</returns>
        public static string GetMD5HashStr(string src)
        {
            // Encodes with ASCII, so characters outside that range become '?' before hashing. The
            // result is whatever text the native call writes into the builder.
            Byte[] input = ASCIIEncoding.ASCII.GetBytes(src);
            UInt32 inputLen = (UInt32)input.Length;
            StringBuilder sb = new StringBuilder(1024);
            GetMD5Hash(input, inputLen, sb, sb.Capacity);

            return sb.ToString();
        }


        /// <summary>
        /// Get Version from OSCE server
        /// The response will like
        /// [INI_CRITICAL_SECTION]
        /// PN0=-1
        /// PtnVer0=
        /// PN1=0
        /// PtnVer1=GenericPack-0009150-9.766.cab
        /// SPNPtnVer2=
        /// PN3=0
        /// PtnVer3=
        /// SpywarePtnVer=0.767
        /// ESUpdateFlag=
        /// PswUpdateStatus=1
        /// PccNT_Counter=2
        /// PccNT_Version=10.0.1134
        /// </summary>
        /// <param name="hostname">hostname</param>
        /// <param name="port">port</param>
        /// <returns>Version: 10.0.1134</returns>
        public static string GetVersion(string hostname, int port, bool isHttps)
        {
            m_logger.Debug("__OSCE__: Start to GetVersion Function.");
            // The scheme comes from the isHttps argument, not from the instance field, which lets
            // Login probe both schemes.
            string xEmbededServerURI = string.Format("{0}://{1}:{2}/officescan/cgi/cgiRqINI.exe?UID=A619782e-01b1-424a-a048-4dd5e9ce08c9&RELEASE=10.5&TYPE=14",
                isHttps ? "https" : "http", hostname, port);
            string strVersion = string.Empty;
            string strResponse = string.Empty;
            try
            {
                /* get server online info */
                HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(xEmbededServerURI);
                myReq.Method = "GET";

                myReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
                // Any failure while creating, sending or reading the request, including a
                // non-success status, is caught below and returns an empty string.
                HttpWebResponse myResp = (HttpWebResponse)myReq.GetResponse();
                Stream st = myResp.GetResponseStream();
                m_logger.DebugFormat("System Text Encoding Info: {0}", Encoding.Default.ToString());
                StreamReader sr = new StreamReader(st, Encoding.Default);
                strResponse = sr.ReadToEnd();
            }
            catch (System.Exception ex)
            {
                m_logger.ErrorFormat("__OSCE__: GetVersion HTTP Connect Failed: {0}", ex.Message);
                return strVersion;
            }

            try
            {
                // The text decoded with the system default code page is re-encoded as ASCII so
                // that Nini's IniConfigSource can read it from a stream.
                Byte[] ba = Encoding.ASCII.GetBytes(strResponse);
                MemoryStream ms = new MemoryStream(ba);
                IConfigSource source = new IniConfigSource(ms);
                // [INI_CRITICAL_SECTION]
                // PccNT_Version=10.0.1134
                strVersion = source.Configs["INI_CRITICAL_SECTION"].Get("PccNT_Version");
            }
            catch (IniException ie)
            {
                // Every lookup or parse failure ends with an empty string, which callers treat as
                // no version.
                m_logger.ErrorFormat("__OSCE__: GetVersion query INI field Failed: Exception = {0}.", ie.Message);
                strVersion = string.Empty;
            }
            catch (System.Exception ex)
            {
                m_logger.ErrorFormat("__OSCE__: GetVersion parse INI Failed: Exception = {0}.", ex.Message);
            }
            return strVersion;
        }
    }

    /// <summary>
    /// Copies one wrapper's collected client records into tb_ADComputerOfOSCE under a given setting
    /// ID.
    /// </summary>
    public class OSCEServerDataWrapper
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(OSCEServerDataWrapper));

        public OSCEServerDataWrapper() { }

        /// <summary>
        /// Loads the table schema, then calls ClearTable and UpdateToDatabase before any rows are
        /// built. It then fills one new row per client record and saves again at the end. Records
        /// whose GUID is null or empty are skipped.
        /// </summary>
        public static void UpdateDatabase(IAutoConn conn, int settingID, OSCEServerWrapper osceData)
        {
            ADSettingDatabaseWrapper adSettingDB = new ADSettingDatabaseWrapper(conn,
                                "tb_ADComputerOfOSCE",
                                ADSettingType.AD_OSCESERVER);
            adSettingDB.RetrieveSchemaFromDatabase();
            adSettingDB.ClearTable();
            adSettingDB.UpdateToDatabase(settingID);
            m_logger.Debug("__OSCE__: Start to update OSCE computer list to database.");
            foreach (Dictionary<string, object> item in osceData.ClientRecords.Values)
            {
                m_logger.Debug(string.Format("FIELD_GUID : [{0}]", item[OSCEComputerDBField.FIELD_GUID].ToString()));

                if (item[OSCEComputerDBField.FIELD_GUID] == null || item[OSCEComputerDBField.FIELD_GUID].ToString().Length == 0)
                    continue;
                DataRow row = adSettingDB.NewRow();
                row[OSCEComputerDBField.FIELD_GUID] = item[OSCEComputerDBField.FIELD_GUID];
                row[OSCEComputerDBField.FIELD_ENGINE] =
                    item[OSCEComputerDBField.FIELD_ENGINE];
                row[OSCEComputerDBField.FIELD_PATTERN] =
                    item[OSCEComputerDBField.FIELD_PATTERN];
                row[OSCEComputerDBField.FIELD_PATTERNLUT] =
                    item[OSCEComputerDBField.FIELD_PATTERNLUT];
                row[OSCEComputerDBField.FIELD_PROGRAMVERSION] =
                    item[OSCEComputerDBField.FIELD_PROGRAMVERSION];
                row[OSCEComputerDBField.FIELD_VDI] =
                    item[OSCEComputerDBField.FIELD_VDI];


                // Each row carries the settingID that was passed in, the same one given to both
                // UpdateToDatabase calls.
                row[OSCEComputerDBField.FIELD_SETTINGID] = settingID;

                m_logger.InfoFormat(
               "__OSCE__: GUID({0}), Engine({1}), Pattern({2}), PatternLUT({3}), ProgramVersion({4}), VDI({5})",
               row[OSCEComputerDBField.FIELD_GUID],
               row[OSCEComputerDBField.FIELD_ENGINE],
               row[OSCEComputerDBField.FIELD_PATTERN],
               row[OSCEComputerDBField.FIELD_PATTERNLUT],
               row[OSCEComputerDBField.FIELD_PROGRAMVERSION],
               row[OSCEComputerDBField.FIELD_VDI]
               );

                
            }
            // This second save runs after all the rows have been created.
            adSettingDB.UpdateToDatabase(settingID);
            m_logger.Debug("__OSCE__: End to update OSCE computer list to database.");
        }
    }
}
